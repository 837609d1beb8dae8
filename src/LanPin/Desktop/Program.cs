/*
 * The hand-written half of App that the XAML compiler would otherwise generate (it does not run on
 * Linux, and DISABLE_XAML_GENERATED_MAIN is set): Main starts WinUI on an STA thread with a
 * DispatcherQueue synchronization context, InitializeComponent merges the WinUI control styles,
 * and App answers XAML type lookups through the WinUI controls' metadata provider so those styles
 * resolve without generated type info.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace LanPin.Desktop;

public partial class App : IXamlMetadataProvider
{
    /// <summary>Created on first lookup, once the XAML framework exists.</summary>
    private XamlControlsXamlMetaDataProvider? controls;

    private XamlControlsXamlMetaDataProvider Controls => controls ??= new XamlControlsXamlMetaDataProvider();

    public IXamlType GetXamlType(Type type) => Controls.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => Controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => Controls.GetXmlnsDefinitions();

    private void InitializeComponent() =>
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());

    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Awaits in the window code resume on the UI thread through this context.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}
