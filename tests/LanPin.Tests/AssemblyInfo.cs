/*
 * Test classes run one after another: every self test announces its virtual world by multicast,
 * so a parallel class would discover the other's game and dial its stopped echo server.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
