/*
 * Settings window where the user picks and saves a project base folder. The constructor applies
 * platform-specific styling or size, fills every label with localized text, and prefills the path
 * field from the stored configuration. When configuration is required, it shows a notice and opens
 * the folder picker once the window is shown. Saving reloads the stored configuration, replaces
 * only the base path and writes it back, then reports success or the exception message in the
 * status text.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using FenvivikConfiguration;

namespace VelteLin;

public sealed partial class MainWindow : Window
{
    public MainWindow() : this(false)
    {
    }

    public MainWindow(bool configurationRequired)
    {
        InitializeComponent();
        if (OperatingSystem.IsMacOS())
        {
            Classes.Add("macos");
        }
        else if (OperatingSystem.IsWindows())
        {
            Height = 290;
            MinHeight = 270;
        }

        Title = LocalizedText.WindowTitle;
        HeadingText.Text = LocalizedText.WindowTitle;
        DescriptionText.Text = LocalizedText.SettingsDescription;
        BasePathLabel.Text = LocalizedText.BasePath;
        BasePathField.PlaceholderText = LocalizedText.BasePathPlaceholder;
        BrowseButton.Content = LocalizedText.Browse;
        ChangePublicKeyText.Text = LocalizedText.ChangePublicKey;
        SaveButton.Content = LocalizedText.Save;

        try
        {
            // If loading fails, the field stays empty and the window still opens, with the error
            // message shown in the status text.
            BasePathField.Text = ConfigStore.Load().BasePath;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }

        if (configurationRequired)
        {
            // This overwrites any load error written just above.
            StatusText.Text = LocalizedText.ProjectFolderNotConfigured;
            // The picker is started from the Opened event, so it runs once the window is shown
            // rather than inside the constructor.
            Opened += ConfigurationRequiredOpened;
        }
    }

    private async void ChangePublicKeyClicked(object? sender, RoutedEventArgs args)
    {
        await new PublicKeyWindow().ShowDialog(this);
    }

    private async void BrowseClicked(object? sender, RoutedEventArgs args)
    {
        await ChooseProjectFolderAsync();
    }

    private async void ConfigurationRequiredOpened(object? sender, EventArgs args)
    {
        await ChooseProjectFolderAsync();
    }

    private async Task ChooseProjectFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = LocalizedText.FolderPickerTitle,
            AllowMultiple = false
        });

        // A cancelled picker returns no folders, so the field keeps its current text.
        if (folders.Count == 1)
        {
            // Falls back to the URI's local path when no local file-system path is available.
            BasePathField.Text = folders[0].TryGetLocalPath() ?? folders[0].Path.LocalPath;
        }
    }

    private void SaveClicked(object? sender, RoutedEventArgs args)
    {
        try
        {
            var config = ConfigStore.Load();
            // An empty or null field is saved as an empty string.
            config.BasePath = BasePathField.Text ?? "";
            ConfigStore.Save(config);
            StatusText.Text = LocalizedText.SettingsSaved;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }
}
