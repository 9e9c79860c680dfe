// Stand-in for Android.App, Android.Content, Android.OS and Android.Util of .NET for Android (Mono.Android).
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Avalonia.Threading;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Label { get; set; }
        public string? Theme { get; set; }
        public string? Icon { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        Window? _window;
        public virtual Intent? Intent { get; set; }
        public virtual Window? Window => _window ??= new Window(this);
        public bool IsFinishing { get; private set; }
        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        protected virtual void OnNewIntent(Intent? intent) { }
        public virtual void OnBackPressed() => Finish();
        public virtual void Finish() => IsFinishing = true;

        // The main looper is the Avalonia UI thread.
        public void RunOnUiThread(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess()) action();
            else Dispatcher.UIThread.Post(action);
        }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        static readonly InputMethodManager s_imm = new();
        /// <summary>
        /// This stub gives a service only for the input-method name and null for every other name,
        /// while Android returns its system services for many more names.
        /// </summary>
        public virtual Java.Lang.Object? GetSystemService(string name) => name == InputMethodService ? s_imm : null;
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, string?> _extras = new();
        public Intent PutExtra(string name, string? value)
        {
            _extras[name] = value;
            return this;
        }
        public string? GetStringExtra(string name) => _extras.GetValueOrDefault(name);
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 128, UiMode = 512, ScreenSize = 1024 }
}

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public sealed class Looper : Java.Lang.Object
    {
        public static Looper? MainLooper { get; } = new();
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper) { }
        readonly HashSet<Java.Lang.IRunnable> _pending = new();

        public bool PostDelayed(Java.Lang.IRunnable r, long delayMillis)
        {
            // A set keeps each runnable once, so posting the same runnable twice before it runs
            // gives one run here, whereas Android's Handler queues and runs both.
            lock (_pending) _pending.Add(r);
            Task.Delay((int)delayMillis).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                bool due;
                lock (_pending) due = _pending.Remove(r);
                if (due) r.Run();
            }), TaskScheduler.Default);
            return true;
        }

        public void RemoveCallbacks(Java.Lang.IRunnable r)
        {
            lock (_pending) _pending.Remove(r);
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Warn(string tag, string msg)
        {
            var line = $"W/{tag}: {msg}";
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }
}
