/*
 * Avalonia application of the mobile viewer: once the framework is ready it builds one
 * MainViewModel, keeps it in CurrentViewModel, shows it through a MainView when the lifetime is
 * single-view, and then hands it the launch values the platform head stored in the static Launch
 * properties.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RemoteViewer.Mobile.ViewModels;
using RemoteViewer.Mobile.Views;

namespace RemoteViewer.Mobile;

public partial class App : Application
{
    public static MainViewModel? CurrentViewModel { get; private set; }

    // Launch extras; the platform head sets them before the app starts.
    public static string? LaunchGateway { get; set; }
    public static string? LaunchCode { get; set; }
    public static bool LaunchAutoConnect { get; set; }
    public static string? LaunchMode { get; set; }
    public static string? LaunchEmail { get; set; }
    public static string? LaunchPassword { get; set; }
    public static string? LaunchDevice { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        var vm = new MainViewModel();
        CurrentViewModel = vm;
        if (ApplicationLifetime is ISingleViewApplicationLifetime single)
            single.MainView = new MainView { DataContext = vm };
        // Runs after MainView is set, so an auto-connect started here already has a view bound to
        // the model.
        vm.ApplyLaunchArgs(LaunchGateway, LaunchCode, LaunchAutoConnect, LaunchMode, LaunchEmail, LaunchPassword, LaunchDevice);
        base.OnFrameworkInitializationCompleted();
    }
}
