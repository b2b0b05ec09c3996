using AEGIS.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AEGIS;

public sealed class App : Application
{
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
}
