/*
 * Lets the user view and edit a PEM public key held in the configuration store. The constructor
 * fills the labels with localized text and loads the current key, and Save writes the edited key
 * back. Errors from loading or saving are shown in the status text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace VelteLin;

public sealed partial class PublicKeyWindow : Window
{
    public PublicKeyWindow()
    {
        InitializeComponent();

        // On macOS the window gets an extra "macos" style class that styles can match.
        if (OperatingSystem.IsMacOS())
        {
            Classes.Add("macos");
        }

        Title = FenvivikConfiguration.LocalizedText.PublicKeyWindowTitle;
        WarningText.Text = FenvivikConfiguration.LocalizedText.PublicKeyWarning;
        PublicKeyLabel.Text = FenvivikConfiguration.LocalizedText.PublicKeyLabel;
        EmptyHintText.Text = FenvivikConfiguration.LocalizedText.PublicKeyEmptyHint;
        CancelButton.Content = FenvivikConfiguration.LocalizedText.Cancel;
        SaveButton.Content = FenvivikConfiguration.LocalizedText.Save;

        try
        {
            PublicKeyField.Text = FenvivikConfiguration.ConfigStore.Load().PublicKeyPem;
        }
        catch (Exception exc)
        {
            // If loading fails, the key field stays empty and the error message is shown instead.
            StatusText.Text = exc.Message;
        }
    }

    private void CancelClicked(object sender, RoutedEventArgs args)
    {
        Close();
    }

    private void SaveClicked(object sender, RoutedEventArgs args)
    {
        try
        {
            // The config is loaded again at save time, so only the key changes and the other
            // settings are written back as they are stored now.
            var config = FenvivikConfiguration.ConfigStore.Load();
            // A null field text is stored as an empty string.
            config.PublicKeyPem = PublicKeyField.Text ?? "";
            FenvivikConfiguration.ConfigStore.Save(config);
            // The window closes only after Save returns; an exception keeps it open and shows the
            // message.
            Close();
        }
        catch (Exception exc)
        {
            StatusText.Text = exc.Message;
        }
    }
}
