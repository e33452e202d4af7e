using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Tests.TestAppBuilder))]

namespace Tests;

/// <summary>The app as it starts, on Avalonia's headless platform.</summary>
public static class TestAppBuilder
{
    /// <summary>
    /// The headless test runner, named by the assembly attribute, starts the app through this
    /// method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<global::TalleRix.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
