/*
 * Android launcher activity that registers Android implementations of the video decoder, video
 * view, audio sink and immersive-mode switch with MobileViewerPlatform, then starts the Avalonia
 * app. Launch settings come from intent extras and are copied into static App fields: in OnCreate
 * before base startup, and in OnNewIntent, where they are also applied to the current view model.
 * Back presses leave fullscreen before falling through to the default behaviour.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Util;
using Android.OS;
using Android.Views;
using Avalonia;
using Avalonia.Android;
using Application = Android.App.Application;
using RemoteViewer.Client.Services.WebRtc;
using RemoteViewer.Mobile;

namespace RemoteViewer.Mobile.Android;

[Activity(Label = "RemoteViewer",
          Theme = "@style/MyTheme.NoActionBar",
          Icon = "@drawable/icon",
          ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenSize,
          MainLauncher = true)]
public class MainActivity : AvaloniaMainActivity<App>
{
    protected override AppBuilder CustomizeAppBuilder(AppBuilder builder)
    {
        // All factories and the immersive hook are assigned before the builder is returned to
        // Avalonia.
        MobileViewerPlatform.VideoDecoderFactory = () => new MediaCodecH264Decoder();
        MobileViewerPlatform.VideoViewFactory = () => new AndroidVideoSurfaceControl();
        MobileViewerPlatform.AudioSinkFactory = (rate, channels) => new AndroidAudioSink(rate, channels);
        MobileViewerPlatform.SetImmersive = SetImmersive;
        return base.CustomizeAppBuilder(builder).WithInterFont();
    }

    private void SetImmersive(bool on)
    {
        // Window flags are changed on the Android UI thread through RunOnUiThread, whichever
        // thread calls SetImmersive.
        RunOnUiThread(() =>
        {
            var v = Window?.DecorView;
            if (v is null) return;
            // Turning immersive mode off sets Visible, which clears all three flags at once.
            v.SystemUiVisibility = on ? (StatusBarVisibility)(SystemUiFlags.LayoutStable | SystemUiFlags.LayoutFullscreen | SystemUiFlags.Fullscreen) : StatusBarVisibility.Visible;
        });
    }

    /// <summary>Back-гестуре/кнопка «Назад» при открытом пульте — сначала выход из полноэкранного режима в окно, а не закрытие всей сессии.</summary>
    public override void OnBackPressed()
    {
        var vm = App.CurrentViewModel;
        if (vm is not null && vm.IsFullscreen)
        {
            vm.ExitFullscreen();
            return;
        }
        base.OnBackPressed();
    }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        // Extras are read before base.OnCreate, so App's launch values are already set when
        // Avalonia startup runs.
        ReadLaunchExtras(Intent);
        base.OnCreate(savedInstanceState);
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        ReadLaunchExtras(intent);
        // Deep link into an already-running app — apply it now instead of next OnCreate.
        App.CurrentViewModel?.ApplyLaunchArgs(
            App.LaunchGateway, App.LaunchCode, App.LaunchAutoConnect,
            App.LaunchMode, App.LaunchEmail, App.LaunchPassword, App.LaunchDevice);
    }

    private static void ReadLaunchExtras(Intent? intent)
    {
        if (intent is null) return;
        // Each extra overwrites its stored value only when present, so a later intent without it
        // keeps the earlier value.
        string? gw = intent.GetStringExtra("gw");
        string? code = intent.GetStringExtra("code");
        // Unlike the others, autoconnect is always assigned at the end, so an intent without it
        // turns auto-connect off.
        string? ac = intent.GetStringExtra("autoconnect");
        if (gw != null) App.LaunchGateway = gw;
        if (code != null) App.LaunchCode = code;
        string? mode = intent.GetStringExtra("mode");
        if (mode != null) App.LaunchMode = mode;
        string? email = intent.GetStringExtra("email");
        if (email != null) App.LaunchEmail = email;
        string? password = intent.GetStringExtra("password");
        if (password != null) App.LaunchPassword = password;
        string? device = intent.GetStringExtra("device");
        if (device != null) App.LaunchDevice = device;
        // Both «1» and «true» (any case) turn auto-connect on.
        App.LaunchAutoConnect = ac == "1" || string.Equals(ac, "true", StringComparison.OrdinalIgnoreCase);
    }
}
