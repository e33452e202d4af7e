/*
 * Loads settings to start telemetry, sets the vendor-host flag from the command line, runs the
 * Avalonia desktop app, and logs any escaping exception as a crash.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System;

namespace TalleRix;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Init telemetry before Avalonia boots — catches early crashes.
        Services.Telemetry.Initialize(Services.AppSettings.Load());
        // Only an exact "--test-vendor-hosts" argument sets this; otherwise it is false.
        CyraRix.VendorHost.AcceptLocalTestHosts = args.Contains("--test-vendor-hosts");
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Services.Telemetry.LogCrash("MainException", ex);
            throw;
        }
        finally
        {
            // Runs after a normal exit and after crash logging, waiting up to five seconds.
            Services.Telemetry.Flush(TimeSpan.FromSeconds(5));
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
