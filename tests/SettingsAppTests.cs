/*
 * Drives the Avalonia settings app headlessly. Windows are built directly, buttons are clicked by
 * raising their Click event, and results are read from the status text and from ConfigStore on
 * disk. The tests cover a first start without settings, saving the project folder, storing or
 * refusing a public key, the website button, and the German window titles.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using FenvivikConfiguration;
using VelteLin;
using static Fenvivik.Tests.TestEnvironment;

namespace Fenvivik.Tests;

public class SettingsAppTests
{
    /// <summary>
    /// Raising the routed Click event runs the button's handlers without any pointer input.
    /// </summary>
    private static void Click(Window window, string buttonName) =>
        window.FindControl<Button>(buttonName)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The windows tested here report their outcome through a TextBlock named StatusText.
    /// </summary>
    private static string? Status(Window window) => window.FindControl<TextBlock>("StatusText")!.Text;

    [AvaloniaFact]
    public void FirstStartAsksForAFolderAndTheAboutItemOpensItsWindow()
    {
        // With no saved settings, the main window must show the not-configured status.
        File.Delete(ConfigStore.ConfigPath);
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        // The lifetime is assigned before OnFrameworkInitializationCompleted runs, so the app can
        // set MainWindow on it.
        var app = new App { ApplicationLifetime = desktop };

        app.OnFrameworkInitializationCompleted();
        var mainWindow = Assert.IsType<MainWindow>(desktop.MainWindow);
        mainWindow.Show();
        // The app's native menu must hold exactly one item.
        var aboutItem = (NativeMenuItem)Assert.Single(NativeMenu.GetMenu(app)!.Items);
        // The menu's platform raises Click through this interface, which Avalonia keeps internal.
        typeof(NativeMenuItem).GetInterface("INativeMenuItemExporterEventsImplBridge")!
            .GetMethod("RaiseClicked")!.Invoke(aboutItem, null);

        Assert.Equal(LocalizedText.ProjectFolderNotConfigured, Status(mainWindow));
        Assert.Equal(LocalizedText.AboutMenuItem, aboutItem.Header);
        Assert.IsType<AboutWindow>(Assert.Single(mainWindow.OwnedWindows));
    }

    [AvaloniaFact]
    public void MainWindowShowsAndSavesTheProjectFolder()
    {
        string stored = CreateProject();
        string chosen = Path.Combine(stored, "chosen");
        var window = new MainWindow();
        var field = window.FindControl<TextBox>("BasePathField")!;
        // The window shows the stored folder as soon as it is constructed.
        Assert.Equal(stored, field.Text);

        field.Text = chosen;
        Click(window, "SaveButton");

        Assert.Equal(LocalizedText.SettingsSaved, Status(window));
        Assert.Equal(chosen, ConfigStore.Load().BasePath);
        // Saving the folder leaves the stored public key unchanged. Trim ignores differences in
        // trailing line endings.
        Assert.Equal(TestPublicKeyPem.Trim(), ConfigStore.Load().PublicKeyPem.Trim());

        // An empty folder is refused, and the previously saved value stays in place.
        field.Text = "";
        Click(window, "SaveButton");

        Assert.Equal(LocalizedText.BasePathRequired, Status(window));
        Assert.Equal(chosen, ConfigStore.Load().BasePath);
    }

    [AvaloniaFact]
    public void PublicKeyWindowStoresAValidKeyAndCloses()
    {
        CreateProject(publicKeyPem: "");
        var window = new PublicKeyWindow();
        window.Show();

        window.FindControl<TextBox>("PublicKeyField")!.Text = TestPublicKeyPem;
        Click(window, "SaveButton");

        Assert.False(window.IsVisible);
        // The key is stored trimmed, with one platform newline appended.
        Assert.Equal(TestPublicKeyPem.Trim() + Environment.NewLine, ConfigStore.Load().PublicKeyPem);
    }

    [AvaloniaFact]
    public void PublicKeyWindowRefusesABadKey()
    {
        CreateProject();
        var window = new PublicKeyWindow();
        window.Show();

        window.FindControl<TextBox>("PublicKeyField")!.Text = "-----BEGIN PUBLIC KEY-----\nbroken\n-----END PUBLIC KEY-----";
        Click(window, "SaveButton");

        // A refused key leaves the window open and keeps the previous key stored.
        Assert.True(window.IsVisible);
        Assert.Equal(LocalizedText.InvalidPublicKey, Status(window));
        Assert.Equal(TestPublicKeyPem.Trim(), ConfigStore.Load().PublicKeyPem.Trim());
    }

    [AvaloniaFact]
    public void AboutWindowWebsiteButtonReachesTheOpener()
    {
        // UseOpenerStandIn returns a log path, and OpenedPaths reads back what was handed to the
        // opener.
        string log = UseOpenerStandIn();
        var window = new AboutWindow();

        Click(window, "WebsiteButton");

        // The button's caption must be the only address opened.
        Assert.Equal([(string)window.FindControl<Button>("WebsiteButton")!.Content!], OpenedPaths(log));
    }

    [AvaloniaFact]
    public void WindowsSpeakGermanUnderAGermanCulture()
    {
        CultureInfo previous = CultureInfo.CurrentUICulture;
        // The UI culture is changed only for this test and restored in finally, so later tests see
        // the previous culture.
        CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("Fenvivik-Erweiterung – Einstellungen", new MainWindow().Title);
            Assert.Equal("Öffentlichen Fenvivik-Schlüssel ändern", new PublicKeyWindow().Title);
            Assert.Equal("Über JalsaNex", new AboutWindow().Title);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }
}
