/*
 * Starts the Avalonia desktop app for App with platform detection and trace logging, using the
 * classic desktop lifetime.
 */
using System;
using Avalonia;

namespace VelteLin;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
