using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(RemoteViewer.Tests.TestAppBuilder))]
// The platform hooks and App.CurrentViewModel are process-wide statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteViewer.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<RemoteViewer.Mobile.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
