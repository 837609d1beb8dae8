/*
 * At module load, before other code in this assembly runs, hands off to the runtime's access
 * routine so the Windows App SDK is located and loaded before any WinUI type is touched.
 */
#pragma warning disable

using global::System;
using global::System.Collections.Generic;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::Windows.Foundation.Metadata;

#nullable enable

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>AutoInitialize</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("cswinrt", "2.2.0.0")]
    internal class AutoInitialize
    {
        /// <summary>
        /// Being a module initializer, this runs once per process without any explicit call.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
