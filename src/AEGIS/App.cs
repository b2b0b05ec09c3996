using AEGIS.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace AEGIS;

/// <summary>
/// The application without App.xaml: it hands the WinUI controls' XAML metadata on itself, as the
/// XAML compiler's generated code would, and opens one window showing MainPage.
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _controlsMetadata = new();
    private Window? _window;

    public static IntPtr WindowHandle { get; private set; }

    /// <summary>
    /// True when the process runs elevated (root outside Windows).
    /// </summary>
    public static bool IsCurrentUserAdministrator()
    {
        return Environment.IsPrivilegedProcess;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        _window = new Window { Title = "AEGIS", Content = new MainPage() };
        _window.Activate();
        WindowHandle = WinRT.Interop.WindowNative.GetWindowHandle(_window);
    }

    public IXamlType GetXamlType(Type type)
    {
        return _controlsMetadata.GetXamlType(type);
    }

    public IXamlType GetXamlType(string fullName)
    {
        return _controlsMetadata.GetXamlType(fullName);
    }

    public XmlnsDefinition[] GetXmlnsDefinitions()
    {
        return _controlsMetadata.GetXmlnsDefinitions();
    }
}
