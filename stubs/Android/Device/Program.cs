// The stand-in phone: starts the Android head's launcher activity like `am start -e key value`, plays the
// platform's part for the NativeControlHost, and turns stdin lines into touches, keys and intents.
using System.Globalization;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Avalonia;
using Avalonia.Android;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Application = Android.App.Application;

var head = Assembly.Load("RemoteViewer.Mobile.Android");
var type = head.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
var activity = (AvaloniaMainActivity)Activator.CreateInstance(type)!;
activity.Intent = ParseIntent(args);
Call("OnCreate", null);
var window = activity.View!;
var imm = (InputMethodManager)Application.Context.GetSystemService(Context.InputMethodService)!;
FrameLayout? holder = null;
TextureView? texture = null;
Rect video = default;
string last = "";
int ticks = 0;
Dispatcher.UIThread.RunJobs();
Sync();
Report(true);
DispatcherTimer.Run(() => { Sync(); if (++ticks % 8 == 0) Report(false); return true; }, TimeSpan.FromMilliseconds(250));
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;)
        Dispatcher.UIThread.InvokeAsync(() => Run(line)).Wait();
    Environment.Exit(0);
}) { IsBackground = true }.Start();
Dispatcher.UIThread.MainLoop(CancellationToken.None);

void Call(string method, object? arg) =>
    type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(activity, [arg]);

static Intent ParseIntent(string[] a)
{
    var intent = new Intent();
    // Reads the words in threes and keeps only "-e name value" as string extras; am start also
    // takes other options, whose words this loop does not parse.
    for (int k = 0; k + 2 < a.Length; k += 3)
        if (a[k] == "-e") intent.PutExtra(a[k + 1], a[k + 2]);
    return intent;
}

// Avalonia.Headless creates no native controls: attach the host's view tree as Android's platform does,
// and keep it sized to the control's bounds.
void Sync()
{
    var host = window.GetVisualDescendants().OfType<NativeControlHost>().FirstOrDefault();
    if (host is null) return;
    if (holder is null)
    {
        holder = new FrameLayout(Application.Context);
        var create = typeof(NativeControlHost).GetMethod("CreateNativeControlCore", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var view = ((AndroidViewControlHandle)create.Invoke(host, [new AndroidViewControlHandle(holder)])!).View;
        holder.AddView(view);
        texture = (TextureView)((ViewGroup)view).GetChildAt(0)!;
    }
    var at = host.TranslatePoint(default, window) ?? default;
    video = host.IsEffectivelyVisible ? new Rect(at, host.Bounds.Size) : default;
    if (video.Width >= 1 && video.Height >= 1)
        holder.Layout((int)video.X, (int)video.Y, (int)video.Right, (int)video.Bottom);
}

void Report(bool always)
{
    var st = texture?.SurfaceTexture;
    float[] pic = [0, 0, texture?.Width ?? 0, texture?.Height ?? 0];
    texture?.Transform.MapPoints(pic);
    bool immersive = activity.Window!.DecorView.SystemUiVisibility.HasFlag((StatusBarVisibility)SystemUiFlags.Fullscreen);
    var s = FormattableString.Invariant($"phone: immersive {(immersive ? "on" : "off")}, surface {st?.Width}x{st?.Height} frames {st?.Frames ?? 0}, picture {pic[0]:F0},{pic[1]:F0}-{pic[2]:F0},{pic[3]:F0} in video {video.Width:F0}x{video.Height:F0}, audio played {AudioTrack.FramesPlayed} frames, keyboard {(imm.Connection is null ? "hidden" : "shown")}");
    if (always || s != last) Console.WriteLine(last = s);
}

async Task Run(string line)
{
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    Point P(int i) => new(double.Parse(a[i], CultureInfo.InvariantCulture), double.Parse(a[i + 1], CultureInfo.InvariantCulture));
    try
    {
        switch (a.FirstOrDefault())
        {
            case "tap": await Stroke(P(1), P(1), 50); break;
            case "drag": await Stroke(P(1), P(3), 0); break;
            case "hold": await Stroke(P(1), P(1), 650); break;
            case "pinch": await Pinch(P(1), float.Parse(a[3], CultureInfo.InvariantCulture)); break;
            case "text" when imm.Connection is { } c: c.CommitText(new Java.Lang.String(line[5..]), 1); break;
            case "text": window.KeyTextInput(line[5..]); break;
            case "key": Key(a[1]); break;
            case "back":
                activity.OnBackPressed();
                if (activity.IsFinishing) { Console.WriteLine("phone: activity finished"); Environment.Exit(0); }
                break;
            case "intent": Call("OnNewIntent", ParseIntent(a[1..])); break;
            case "shot": window.CaptureRenderedFrame()!.Save(a[1]); Console.WriteLine("phone: saved " + a[1]); break;
            case "quit": Environment.Exit(0); break;
            case null: return;
            default: Console.WriteLine("phone: unknown command " + a[0]); return;
        }
    }
    catch (Exception ex) { Console.WriteLine("phone: " + ex.Message); }
    Dispatcher.UIThread.RunJobs();
    Sync();
    Report(true);
}

// One finger: on the video it is MotionEvents for the TextureView, elsewhere a pointer for Avalonia.
async Task Stroke(Point from, Point to, int holdMs)
{
    bool onVideo = video.Contains(from) && texture is not null;
    void Send(int action, Point p)
    {
        if (onVideo) texture!.DispatchTouchEvent(new MotionEvent(action, [(float)(p.X - video.X), (float)(p.Y - video.Y)]));
        else if (action == 0) window.MouseDown(p, MouseButton.Left);
        else if (action == 1) window.MouseUp(p, MouseButton.Left);
        else window.MouseMove(p);
    }
    Send(0, from);
    await Task.Delay(holdMs);
    for (int i = 1; i <= 10 && from != to; i++)
    {
        Send(2, new Point(from.X + (to.X - from.X) * i / 10, from.Y + (to.Y - from.Y) * i / 10));
        await Task.Delay(16);
    }
    Send(1, to);
}

// Two fingers 120 px apart around the point, moved apart (or together) by the factor.
async Task Pinch(Point c, float factor)
{
    if (!video.Contains(c) || texture is null) { Console.WriteLine("phone: pinch needs the video"); return; }
    float x = (float)(c.X - video.X), y = (float)(c.Y - video.Y);
    float[] At(float s) => [x - 60 * s, y, x + 60 * s, y];
    texture.DispatchTouchEvent(new MotionEvent(0, [x - 60, y]));
    texture.DispatchTouchEvent(new MotionEvent(5 | 1 << 8, At(1)));
    for (int i = 1; i <= 10; i++)
    {
        texture.DispatchTouchEvent(new MotionEvent(2, At(1 + (factor - 1) * i / 10)));
        await Task.Delay(16);
    }
    texture.DispatchTouchEvent(new MotionEvent(6 | 1 << 8, At(factor)));
    texture.DispatchTouchEvent(new MotionEvent(1, [x - 60 * factor, y]));
}

// Keys by their PhysicalKey name (Enter, Backspace, ArrowLeft, ...): to the soft keyboard's connection when shown.
void Key(string name)
{
    if (imm.Connection is { } c)
    {
        var code = name switch
        {
            "Backspace" => Keycode.Del,
            "Delete" => Keycode.ForwardDel,
            _ when name.StartsWith("Arrow") => Enum.Parse<Keycode>("Dpad" + name[5..]),
            _ => Enum.Parse<Keycode>(name),
        };
        c.SendKeyEvent(new KeyEvent(KeyEventActions.Down, code));
        c.SendKeyEvent(new KeyEvent(KeyEventActions.Up, code));
        return;
    }
    var key = Enum.Parse<PhysicalKey>(name);
    window.KeyPressQwerty(key, RawInputModifiers.None);
    window.KeyReleaseQwerty(key, RawInputModifiers.None);
}
