/*
 * Stores the application's base directory and the current process id in environment variables,
 * then has native code load the Windows App runtime. The variables are set first, so they are
 * already present when the native load runs.
 */
#pragma warning disable

using global::System;
using global::System.Collections.Generic;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::Windows.Foundation.Metadata;

#nullable enable

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>AutoInitialize</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.SDK.NET.UndockedRegFreeWinRT", "10.0.26315.44")]
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
            // The id is formatted with the invariant culture, so the value is plain digits
            // whatever the user's locale.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", global::System.Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
