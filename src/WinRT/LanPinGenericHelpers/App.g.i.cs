#pragma warning disable 1591

namespace WinRT.LanPinGenericHelpers
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("WinUIBindingsGenerator", "1.7.250606001")]
    internal static class GlobalVtableLookup
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            global::WinRT.ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            global::WinRT.ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
        {
            var name = type.ToString();
            switch (name)
            {
                case "System.Net.Security.SslStream":
                case "System.Net.Sockets.NetworkStream":
                case "System.Net.Sockets.TcpClient":
                    var iface__System_IDisposable = new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry();
                    iface__System_IDisposable.IID = global::ABI.System.IDisposableMethods.IID;
                    iface__System_IDisposable.Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr;
                    return [iface__System_IDisposable];
            }
            return null;
        }

        private static string LookupRuntimeClassName(global::System.Type type)
        {
            var name = type.ToString();
            switch (name)
            {
                case "System.Net.Security.SslStream":
                case "System.Net.Sockets.NetworkStream":
                case "System.Net.Sockets.TcpClient":
                    return "Windows.Foundation.IClosable";
            }
            {
                return null;
            }
        }
    }
}

namespace WinRT.LanPinVtableClasses
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("WinUIBindingsGenerator", "1.7.250606001")]
    internal sealed class LanPin_Desktop_LanPin_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            var iface__Microsoft_UI_Xaml_Markup_IXamlMember = new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry();
            iface__Microsoft_UI_Xaml_Markup_IXamlMember.IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID;
            iface__Microsoft_UI_Xaml_Markup_IXamlMember.Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr;
            return [iface__Microsoft_UI_Xaml_Markup_IXamlMember];
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("WinUIBindingsGenerator", "1.7.250606001")]
    internal sealed class LanPin_Desktop_LanPin_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            var iface__Microsoft_UI_Xaml_Markup_IXamlMetadataProvider = new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry();
            iface__Microsoft_UI_Xaml_Markup_IXamlMetadataProvider.IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID;
            iface__Microsoft_UI_Xaml_Markup_IXamlMetadataProvider.Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr;
            return [iface__Microsoft_UI_Xaml_Markup_IXamlMetadataProvider];
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("WinUIBindingsGenerator", "1.7.250606001")]
    internal sealed class LanPin_Desktop_LanPin_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            var iface__Microsoft_UI_Xaml_Markup_IXamlType = new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry();
            iface__Microsoft_UI_Xaml_Markup_IXamlType.IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID;
            iface__Microsoft_UI_Xaml_Markup_IXamlType.Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr;
            return [iface__Microsoft_UI_Xaml_Markup_IXamlType];
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("WinUIBindingsGenerator", "1.7.250606001")]
    internal sealed class LanPin_Desktop_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            var iface__Microsoft_UI_Xaml_IApplicationOverrides = new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry();
            iface__Microsoft_UI_Xaml_IApplicationOverrides.IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID;
            iface__Microsoft_UI_Xaml_IApplicationOverrides.Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr;
            var iface__Microsoft_UI_Xaml_Markup_IXamlMetadataProvider = new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry();
            iface__Microsoft_UI_Xaml_Markup_IXamlMetadataProvider.IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID;
            iface__Microsoft_UI_Xaml_Markup_IXamlMetadataProvider.Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr;
            return [iface__Microsoft_UI_Xaml_IApplicationOverrides, iface__Microsoft_UI_Xaml_Markup_IXamlMetadataProvider];
        }
    }
}
