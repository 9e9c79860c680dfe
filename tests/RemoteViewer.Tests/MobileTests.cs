/*
 * Headless Avalonia tests that drive MainViewModel and MainView through launch arguments, commands
 * and a real in-process GatewayServer, checking the Korean banners and buttons by exact text.
 * Every test starts and ends with Reset, which clears the static platform hooks and launch
 * arguments and installs TinyDecoder so that received video becomes 2x2 frames without a platform
 * decoder. Asynchronous flows are awaited with Until, which polls a condition while running queued
 * UI-thread jobs, up to a deadline. App startup is exercised through a DispatchProxy lifetime that
 * only records the main view.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RemoteViewer.Client.Services.WebRtc;
using RemoteViewer.Gateway;
using RemoteViewer.Mobile;
using RemoteViewer.Mobile.ViewModels;
using RemoteViewer.Mobile.Views;
using Xunit;

namespace RemoteViewer.Tests;

public sealed class MobileTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so the statics are
    /// reset both before and after every test.
    /// </summary>
    public MobileTests() => Reset();
    public void Dispose() => Reset();

    private static void Reset()
    {
        MobileViewerPlatform.VideoViewFactory = null;
        MobileViewerPlatform.VideoDecoderFactory = () => new TinyDecoder();
        MobileViewerPlatform.AudioSinkFactory = null;
        MobileViewerPlatform.ToggleKeyboard = null;
        MobileViewerPlatform.SetImmersive = null;
        MobileViewerPlatform.InputSink = null;
        // These launch values are static on App and would otherwise leak from one test into the
        // next.
        App.LaunchGateway = App.LaunchCode = App.LaunchMode = App.LaunchEmail = App.LaunchPassword = App.LaunchDevice = null;
        App.LaunchAutoConnect = false;
    }

    [AvaloniaFact]
    public void Start_AppShowsMainViewWithLaunchExtras()
    {
        App.LaunchGateway = "http://127.0.0.1:9";
        App.LaunchEmail = "demo@example.com";
        // DispatchProxy.Create builds an ISingleViewApplicationLifetime whose calls are routed to
        // Lifetime.Invoke, which captures the MainView the app assigns.
        var life = DispatchProxy.Create<ISingleViewApplicationLifetime, Lifetime>();
        new App { ApplicationLifetime = life }.OnFrameworkInitializationCompleted();
        // The proxy's runtime type derives from Lifetime, so the cast goes through object to reach
        // the captured View.
        var view = Assert.IsType<MainView>(((Lifetime)(object)life).View);
        var vm = Assert.IsType<MainViewModel>(view.DataContext);
        Assert.Same(App.CurrentViewModel, vm);
        // With a gateway and email supplied at launch, the view model is expected to start in
        // Unattended mode.
        Assert.Equal(("http://127.0.0.1:9", "demo@example.com", ViewMode.Unattended), (vm.Gateway, vm.Email, vm.Mode));

        // The view is placed in a shown window so that IsEffectivelyVisible reflects the real
        // visual state.
        new Window { Content = view }.Show();
        Assert.True(Shown(view, "로그인"));
        vm.BackCommand.Execute(null);
        Assert.True(Shown(view, "연결 코드로 연결"));
        Assert.False(Shown(view, "로그인"));
        // A launch code without auto-connect only fills the form, so the "연결" button appears but
        // no session starts.
        vm.ApplyLaunchArgs(null, "123456", false, null, null, null, null);
        Assert.True(Shown(view, "연결"));
    }

    [AvaloniaFact]
    public async Task ConnectByCode_ShowsPictureBannerAndLog()
    {
        await using var gw = await GatewayServer.StartAsync();
        // The gateway URL is given with a trailing slash, and the connection is still expected to
        // succeed.
        var vm = new MainViewModel { Gateway = gw.Url + "/" };
        vm.ChooseCodeCommand.Execute(null);
        vm.Code = "123456";
        await vm.ConnectCommand.ExecuteAsync(null);
        // The wait covers the banner, a decoded frame and a "[viewer] rx" log line, because these
        // can arrive at different times.
        await Until(() => vm is { StatusBanner: "연결됨", Frame: not null } && vm.Log.Contains("[viewer] rx"));
        Assert.True(vm.Busy);
        // The 2x2 size comes from TinyDecoder, which proves that frames passed through the
        // installed decoder factory.
        Assert.Equal(new PixelSize(2, 2), vm.Frame!.PixelSize);
        Assert.NotNull(MobileViewerPlatform.InputSink);
        vm.DisconnectCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task MyDevices_SignInListsDevicesAndConnectsNamedOne()
    {
        await using var gw = await GatewayServer.StartAsync();
        var vm = new MainViewModel();
        // Auto-connect with email, password and a device name signs in, lists devices and connects
        // to the device with that name.
        vm.ApplyLaunchArgs(gw.Url, null, true, null, "demo@example.com", "demo1234", "사무실 PC");
        await Until(() => vm.StatusBanner == "연결됨");
        Assert.True(vm.LoggedIn);
        Assert.Equal(["Windows 11 · 온라인", "Ubuntu 24.04 · 오프라인"], vm.Devices.Select(d => d.Subtitle));
        // The device name passed at launch resolves to the device with id pc-1.
        Assert.Equal("pc-1", vm.SelectedDevice?.Id);
        vm.DisconnectCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Toolbar_DisconnectKeyboardLogFullscreen()
    {
        await using var gw = await GatewayServer.StartAsync();
        var immersive = new List<bool>();
        int keyboard = 0;
        // Every SetImmersive call is recorded so that the order of enter and leave calls can be
        // checked at the end.
        MobileViewerPlatform.SetImmersive = immersive.Add;
        MobileViewerPlatform.ToggleKeyboard = () => keyboard++;
        var vm = new MainViewModel();
        vm.ApplyLaunchArgs(gw.Url, "123456", true, null, null, null, null);
        await Until(() => vm.Busy);

        vm.ToggleKeyboardCommand.Execute(null);
        vm.ToggleLogCommand.Execute(null);
        Assert.Equal((1, true), (keyboard, vm.ShowLogPanel));
        vm.ToggleFullscreenCommand.Execute(null);
        // Fullscreen hides the top bar and clears the grid margin to a zero Thickness.
        Assert.Equal((true, false, default(Thickness)), (vm.IsFullscreen, vm.ShowTop, vm.GridMargin));
        vm.ExitFullscreen();
        Assert.True(vm.ShowTop);
        vm.ToggleFullscreenCommand.Execute(null);
        vm.DisconnectCommand.Execute(null);
        // The expected sequence is enter, leave on ExitFullscreen, enter again, and leave when
        // disconnecting while still fullscreen.
        Assert.Equal([true, false, true, false], immersive);
        Assert.Equal((false, false, "연결을 끊었습니다"), (vm.Busy, vm.IsFullscreen, vm.StatusBanner));
        // Disconnect clears the input sink and the frame, whereas a live session had set the sink
        // in the code-connect test.
        Assert.Null(MobileViewerPlatform.InputSink);
        Assert.Null(vm.Frame);
    }

    [AvaloniaFact]
    public async Task Mistakes_EndInBannerWithoutSession()
    {
        await using var gw = await GatewayServer.StartAsync();
        var vm = new MainViewModel { Code = "123456", Email = "demo@example.com" };
        // Each failing command must set the expected banner and leave Busy false, showing that no
        // session was started.
        async Task Expect(IAsyncRelayCommand cmd, string banner)
        {
            await cmd.ExecuteAsync(null);
            Assert.Equal(banner, vm.StatusBanner);
            Assert.False(vm.Busy);
        }
        // No gateway is set yet, so validation fails before any network call.
        await Expect(vm.ConnectCommand, "게이트웨이 주소를 입력하세요");
        // Nothing is expected to listen on port 1, so the request cannot reach a gateway.
        vm.Gateway = "http://127.0.0.1:1";
        await Expect(vm.ConnectCommand, "게이트웨이에 연결할 수 없습니다");
        vm.Gateway = gw.Url;
        vm.Code = " ";
        await Expect(vm.ConnectCommand, "연결 코드를 입력하세요");
        // At the test gateway, 000000 matches no code or device, while 654321 matches an offline
        // device.
        vm.Code = "000000";
        await Expect(vm.ConnectCommand, "연결 코드나 기기를 찾을 수 없습니다");
        vm.Code = "654321";
        await Expect(vm.ConnectCommand, "기기가 오프라인입니다");

        await Expect(vm.LoginCommand, "이메일과 비밀번호를 입력하세요");
        vm.Password = "wrong";
        await Expect(vm.LoginCommand, "이메일, 비밀번호 또는 2단계 코드가 올바르지 않습니다");
        Assert.False(vm.LoggedIn);
        vm.Password = "demo1234";
        await vm.LoginCommand.ExecuteAsync(null);
        // After a successful sign-in, connecting with no device selected is rejected.
        await Expect(vm.ConnectDeviceCommand, "연결할 기기를 선택하세요");
        vm.SelectedDevice = vm.Devices.Single(d => d.Id == "pc-2");
        await Expect(vm.ConnectDeviceCommand, "기기가 오프라인입니다");
    }

    /// <summary>
    /// IsEffectivelyVisible is false when any ancestor is hidden, so buttons on an inactive page do
    /// not count as shown.
    /// </summary>
    private static bool Shown(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().Any(b => Equals(b.Content, content) && b.IsEffectivelyVisible);

    private static async Task Until(Func<bool> ok, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            // Posted UI-thread work is run here so that view-model updates land before the
            // condition is checked again.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public class Lifetime : DispatchProxy
    {
        public Control? View;
        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            // Only the MainView setter and getter are handled, and every other member of the
            // lifetime returns null.
            if (m?.Name == "set_MainView") View = (Control?)args![0];
            return m?.Name == "get_MainView" ? View : null;
        }
    }

    // Stands in for the platform's H264 decoder: every received frame becomes a 2x2 picture while showing.
    internal sealed class TinyDecoder(Func<bool>? showing = null) : IVideoDecoder
    {
        public int Width => 2;
        public int Height => 2;
        public string DecoderName => "test";
        public bool CorruptionSuspected => false;
        /// <summary>
        /// The 16 bytes give four bytes for each of the 2x2 pixels, and an empty result is returned
        /// whenever the showing callback reports false.
        /// </summary>
        public byte[] Decode(byte[] annexB) => showing?.Invoke() == false ? [] : new byte[16];
        public void Dispose() { }
    }
}
