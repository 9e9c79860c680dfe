// Stand-in for Avalonia.Android 11 (AvaloniaMainActivity<TApp>, AndroidViewControlHandle): the app runs on
// Avalonia.Headless with Skia drawing, its single view shown in a phone-sized headless window.
using System.Reflection;
using Android.OS;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform;
using AndroidView = Android.Views.View;

namespace Avalonia.Android;

public class AvaloniaMainActivity : global::Android.App.Activity
{
    static ISingleViewApplicationLifetime? s_lifetime;

    /// <summary>The window showing the app's view, in place of Android's AvaloniaView.</summary>
    internal Window? View;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        if (s_lifetime is null)
        {
            s_lifetime = DispatchProxy.Create<ISingleViewApplicationLifetime, SingleViewLifetime>();
            CustomizeAppBuilder(CreateAppBuilder()).SetupWithLifetime(s_lifetime);
        }
        View = new Window { Width = 400, Height = 800, Content = s_lifetime.MainView };
        View.Show();
    }

    protected virtual AppBuilder CreateAppBuilder() => AppBuilder.Configure<Application>().UseAndroid();
    protected virtual AppBuilder CustomizeAppBuilder(AppBuilder builder) => builder;

    // Avalonia forbids implementing ISingleViewApplicationLifetime in code; a proxy keeps the view the app sets.
    public class SingleViewLifetime : DispatchProxy
    {
        Control? _mainView;
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod!.Name == "set_MainView") _mainView = (Control?)args![0];
            return targetMethod.Name == "get_MainView" ? _mainView : null;
        }
    }
}

public class AvaloniaMainActivity<TApp> : AvaloniaMainActivity where TApp : Application, new()
{
    protected override AppBuilder CreateAppBuilder() => AppBuilder.Configure<TApp>().UseAndroid();
}

public class AndroidViewControlHandle(AndroidView view) : INativeControlHostDestroyableControlHandle
{
    public AndroidView View { get; } = view;
    public string HandleDescriptor => "JavaObjectHandle";
    IntPtr IPlatformHandle.Handle => View.Handle;
    public void Destroy() => View.Dispose();
}

static class AndroidApplicationExtensions
{
    public static AppBuilder UseAndroid(this AppBuilder builder) =>
        builder.UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
