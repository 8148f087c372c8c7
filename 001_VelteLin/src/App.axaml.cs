using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FenvivikConfiguration;

namespace VelteLin;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // No configuration file yet means settings were never saved: the window asks for a
            // project folder on its first start.
            var mainWindow = new MainWindow(!File.Exists(ConfigStore.ConfigPath));
            desktop.MainWindow = mainWindow;

            var aboutItem = new NativeMenuItem(LocalizedText.AboutMenuItem);
            aboutItem.Click += async (_, _) => await new AboutWindow().ShowDialog(mainWindow);
            NativeMenu.SetMenu(this, new NativeMenu { aboutItem });
        }

        base.OnFrameworkInitializationCompleted();
    }
}
