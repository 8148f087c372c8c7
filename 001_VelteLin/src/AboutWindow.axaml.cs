/*
 * Builds an About dialog whose title, description and close label come from
 * FenvivikConfiguration.LocalizedText, while a button shows and opens one fixed web address.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;

namespace VelteLin;

/// <summary>
/// Small About window shipped with the configurator.
/// </summary>
public sealed partial class AboutWindow : Window
{
    private const string WebsiteUrl = "https://www.configurator-vendor.example/addon/";

    public AboutWindow()
    {
        InitializeComponent();

        // Adds a "macos" style class so the window's styles can target macOS.
        if (OperatingSystem.IsMacOS())
            Classes.Add("macos");

        Title = FenvivikConfiguration.LocalizedText.AboutTitle;
        HeadingText.Text = "Fenvivik Extension";
        DescriptionText.Text = FenvivikConfiguration.LocalizedText.AboutDescription;
        WebsiteButton.Content = WebsiteUrl;
        CloseButton.Content = FenvivikConfiguration.LocalizedText.Close;
    }

    private void WebsiteClicked(object? sender, RoutedEventArgs args)
    {
        // UseShellExecute lets the operating system open the address with its default handler
        // instead of running it as a program.
        Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
    }

    private void CloseClicked(object? sender, RoutedEventArgs args)
    {
        Close();
    }
}
