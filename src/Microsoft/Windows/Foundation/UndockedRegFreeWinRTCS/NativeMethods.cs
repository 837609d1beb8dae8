/*
 * The native entry point that AutoInitialize calls: the Windows App runtime's loader, which finds
 * and loads the framework-dependent runtime for this process.
 */
using global::System.Runtime.InteropServices;

#nullable enable

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
