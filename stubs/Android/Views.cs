// Stand-in for Android.Views, Android.Views.InputMethods, Android.Widget, Android.Text and Android.Graphics
// of .NET for Android (Mono.Android): a view tree that lays out, focuses and dispatches touches.
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views.InputMethods;
using Avalonia.Threading;
using Java.Lang;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        View? _parent;
        IBinder? _token;
        IOnTouchListener? _touch;
        public View(Context? context) => Context = context;
        public Context? Context { get; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool Clickable { get; set; }
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }
        public bool HasFocus { get; private set; }
        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        /// <summary>
        /// Android returns null while a view is detached from a window. Here an unattached root
        /// makes its own token, and children share their root's token.
        /// </summary>
        public IBinder? WindowToken => _parent is { } p ? p.WindowToken : _token ??= new Binder();
        internal View? Parent { set => _parent = value; }

        public void SetOnTouchListener(IOnTouchListener? l) => _touch = l;
        /// <summary>
        /// Only the touch listener is consulted here. Android also falls back to the view's own
        /// touch handling and, in view groups, routes to children.
        /// </summary>
        public bool DispatchTouchEvent(MotionEvent? e) => _touch?.OnTouch(this, e) == true;
        /// <summary>
        /// Focus is granted exactly when Focusable is set, and the previously focused view is not
        /// cleared, unlike Android.
        /// </summary>
        public bool RequestFocus() => HasFocus = Focusable;
        public void ClearFocus() => HasFocus = false;
        /// <summary>
        /// This does nothing in the stub, where Android schedules a redraw.
        /// </summary>
        public void Invalidate() { }
        public virtual bool OnCheckIsTextEditor() => false;
        public virtual IInputConnection? OnCreateInputConnection(EditorInfo? outAttrs) => null;

        public void Layout(int l, int t, int r, int b)
        {
            int ow = Width, oh = Height;
            Width = r - l;
            Height = b - t;
            bool changed = Width != ow || Height != oh;
            if (changed) OnSizeChanged(Width, Height, ow, oh);
            OnLayout(changed, l, t, r, b);
        }
        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

        public interface IOnTouchListener { bool OnTouch(View? v, MotionEvent? e); }
    }

    public abstract class ViewGroup : View
    {
        readonly List<View> _children = new();
        protected ViewGroup(Context? context) : base(context) { }
        public int ChildCount => _children.Count;
        public View? GetChildAt(int index) => _children[index];
        public void AddView(View? child) => AddView(child, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
        public void AddView(View? child, LayoutParams? @params)
        {
            child!.Parent = this;
            child.LayoutParameters = @params;
            _children.Add(child);
        }
        /// <summary>
        /// No measure pass takes place and gravity is ignored. Each child is placed at the origin,
        /// either filling the parent for MatchParent or taking its fixed size.
        /// </summary>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            foreach (var c in _children)
            {
                var lp = c.LayoutParameters!;
                c.Layout(0, 0, lp.Width < 0 ? right - left : lp.Width, lp.Height < 0 ? bottom - top : lp.Height);
            }
        }

        public class LayoutParams(int width, int height) : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public int Width { get; set; } = width;
            public int Height { get; set; } = height;
        }
    }

    public class Window(Context context) : Java.Lang.Object
    {
        public View DecorView { get; } = new(context);
    }

    public enum StatusBarVisibility { Visible = 0, Hidden = 1 }

    [Flags]
    public enum SystemUiFlags { Fullscreen = 4, LayoutStable = 256, LayoutFullscreen = 1024 }

    public class TextureView : View
    {
        public TextureView(Context context) : base(context) { }
        public ISurfaceTextureListener? SurfaceTextureListener { get; set; }
        public SurfaceTexture? SurfaceTexture { get; private set; }
        internal Matrix Transform { get; } = new();
        /// <summary>
        /// The opaque flag is ignored in this stub.
        /// </summary>
        public void SetOpaque(bool opaque) { }
        public void SetTransform(Matrix? transform) => Transform.Set(transform);

        // The window's compositor creates the texture once the view has a size.
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            if (SurfaceTexture is { } st)
            {
                SurfaceTextureListener?.OnSurfaceTextureSizeChanged(st, w, h);
                return;
            }
            if (w <= 0 || h <= 0) return;
            SurfaceTexture = st = new SurfaceTexture(0);
            st.FrameAvailable = () => Dispatcher.UIThread.Post(() => SurfaceTextureListener?.OnSurfaceTextureUpdated(st));
            SurfaceTextureListener?.OnSurfaceTextureAvailable(st, w, h);
        }

        /// <summary>
        /// The stub never calls OnSurfaceTextureDestroyed, even when the view is detached.
        /// </summary>
        public interface ISurfaceTextureListener
        {
            void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height);
            bool OnSurfaceTextureDestroyed(SurfaceTexture surface);
            void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height);
            void OnSurfaceTextureUpdated(SurfaceTexture surface);
        }
    }

    public class Surface(SurfaceTexture surfaceTexture) : Java.Lang.Object
    {
        internal SurfaceTexture Texture => surfaceTexture;
        public bool IsValid { get; private set; } = true;
        public void Release() => IsValid = false;
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6 }

    [Flags]
    public enum MetaKeyStates { None = 0 }

    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly int _action;
        readonly float[] _xy;
        // action carries the pointer index in bits 8..15 like Android's; xy holds x,y per pointer.
        internal MotionEvent(int action, float[] xy) { _action = action; _xy = xy; }
        /// <summary>
        /// The event always has one pointer here, and the times and meta state are dropped, unlike
        /// Android, which stores them.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, MetaKeyStates metaState) => new((int)action, [x, y]);
        public MotionEventActions ActionMasked => (MotionEventActions)(_action & 0xff);
        public int ActionIndex => _action >> 8;
        public int PointerCount => _xy.Length / 2;
        public float GetX() => _xy[0];
        public float GetY() => _xy[1];
        public float GetX(int pointerIndex) => _xy[2 * pointerIndex];
        public float GetY(int pointerIndex) => _xy[2 * pointerIndex + 1];
    }

    public class ScaleGestureDetector : Java.Lang.Object
    {
        const float SpanSlop = 16;
        readonly IOnScaleGestureListener _listener;
        float _initial, _prev, _curr;
        bool _inProgress;
        public ScaleGestureDetector(Context? context, IOnScaleGestureListener? listener) => _listener = listener!;
        public float FocusX { get; private set; }
        public float FocusY { get; private set; }
        public float ScaleFactor => _prev > 0 ? _curr / _prev : 1;

        // Focus = mean of the pointers still down, span = twice their mean distance from it.
        public bool OnTouchEvent(MotionEvent? e)
        {
            var a = e!.ActionMasked;
            int skip = a == MotionEventActions.PointerUp ? e.ActionIndex : -1, n = 0;
            float sx = 0, sy = 0, dev = 0;
            for (int i = 0; i < e.PointerCount; i++)
                if (i != skip) { sx += e.GetX(i); sy += e.GetY(i); n++; }
            FocusX = sx / n;
            FocusY = sy / n;
            for (int i = 0; i < e.PointerCount; i++)
                if (i != skip) dev += MathF.Sqrt(MathF.Pow(e.GetX(i) - FocusX, 2) + MathF.Pow(e.GetY(i) - FocusY, 2));
            float span = dev / n * 2;
            if (a != MotionEventActions.Move)
            {
                if (_inProgress) _listener.OnScaleEnd(this);
                _inProgress = false;
                _initial = _prev = _curr = span;
            }
            if (!_inProgress && n >= 2 && Math.Abs(span - _initial) > SpanSlop)
            {
                _prev = _curr = span;
                _inProgress = _listener.OnScaleBegin(this);
            }
            if (a == MotionEventActions.Move)
            {
                _curr = span;
                if (_inProgress && _listener.OnScale(this)) _prev = _curr;
            }
            return true;
        }

        public interface IOnScaleGestureListener
        {
            bool OnScale(ScaleGestureDetector detector);
            bool OnScaleBegin(ScaleGestureDetector detector);
            void OnScaleEnd(ScaleGestureDetector detector);
        }
    }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public enum Keycode { DpadUp = 19, DpadDown = 20, DpadLeft = 21, DpadRight = 22, Tab = 61, Enter = 66, Del = 67, Escape = 111, ForwardDel = 112 }

    public class KeyEvent(KeyEventActions action, Keycode code) : Java.Lang.Object
    {
        public KeyEventActions Action => action;
        public Keycode KeyCode => code;
    }
}

namespace Android.Views.InputMethods
{
    public enum ShowFlags { Implicit = 1 }

    public enum HideSoftInputFlags { None = 0 }

    [Flags]
    public enum ImeFlags { NoExtractUi = 0x10000000 }

    public class EditorInfo : Java.Lang.Object
    {
        public Android.Text.InputTypes InputType { get; set; }
        public ImeFlags ImeOptions { get; set; }
    }

    public interface IInputConnection
    {
        bool CommitText(ICharSequence? text, int newCursorPosition);
        bool SendKeyEvent(KeyEvent? e);
    }

    // Without an editable of its own the base connection accepts everything and keeps nothing.
    public class BaseInputConnection : Java.Lang.Object, IInputConnection
    {
        public BaseInputConnection(View targetView, bool fullEditor) { }
        public virtual bool SetComposingText(ICharSequence? text, int newCursorPosition) => true;
        public virtual bool FinishComposingText() => true;
        public virtual bool CommitText(ICharSequence? text, int newCursorPosition) => true;
        public virtual bool DeleteSurroundingText(int beforeLength, int afterLength) => true;
        public virtual bool SendKeyEvent(KeyEvent? e) => true;
    }

    // The soft keyboard: shown for a focused text editor, it types through that view's input connection.
    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal View? Served;
        internal IInputConnection? Connection;

        public bool ShowSoftInput(View? view, ShowFlags flags)
        {
            if (view is null || !view.HasFocus || !view.OnCheckIsTextEditor()) return false;
            Served = view;
            Connection = view.OnCreateInputConnection(new EditorInfo());
            return true;
        }

        public bool HideSoftInputFromWindow(IBinder? windowToken, HideSoftInputFlags flags)
        {
            if (Served is null || Served.WindowToken != windowToken) return false;
            Served = null;
            Connection = null;
            return true;
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 1, TextFlagNoSuggestions = 524288 }
}

namespace Android.Widget
{
    public class FrameLayout : Android.Views.ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public new class LayoutParams(int width, int height) : Android.Views.ViewGroup.LayoutParams(width, height);
    }
}

namespace Android.Graphics
{
    public class SurfaceTexture : Java.Lang.Object
    {
        /// <summary>
        /// The texture name is ignored, and the stub holds no GL texture.
        /// </summary>
        public SurfaceTexture(int texName) { }
        internal long Frames;
        internal int Width, Height;
        internal Action? FrameAvailable;

        internal void Queue(int w, int h)
        {
            Width = w;
            Height = h;
            Interlocked.Increment(ref Frames);
            FrameAvailable?.Invoke();
        }
    }

    // Row-major 3x3 matrix acting on column vectors (x, y, 1), like android.graphics.Matrix.
    public class Matrix : Java.Lang.Object
    {
        float[] _m = [1, 0, 0, 0, 1, 0, 0, 0, 1];

        public void Reset() => _m = [1, 0, 0, 0, 1, 0, 0, 0, 1];
        public void Set(Matrix? src) => _m = src is null ? [1, 0, 0, 0, 1, 0, 0, 0, 1] : (float[])src._m.Clone();
        public bool PostScale(float sx, float sy, float px, float py) => Post([sx, 0, px - sx * px, 0, sy, py - sy * py, 0, 0, 1]);
        public bool PostTranslate(float dx, float dy) => Post([1, 0, dx, 0, 1, dy, 0, 0, 1]);

        bool Post(float[] a)
        {
            var r = new float[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 3; k++) r[i * 3 + j] += a[i * 3 + k] * _m[k * 3 + j];
            _m = r;
            return true;
        }

        public bool Invert(Matrix? inverse)
        {
            var (a, b, c, d, e, f, g, h, i) = (_m[0], _m[1], _m[2], _m[3], _m[4], _m[5], _m[6], _m[7], _m[8]);
            float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (det == 0) return false;
            inverse!._m = [(e * i - f * h) / det, (c * h - b * i) / det, (b * f - c * e) / det,
                           (f * g - d * i) / det, (a * i - c * g) / det, (c * d - a * f) / det,
                           (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det];
            return true;
        }

        public void MapPoints(float[]? pts)
        {
            for (int p = 0; p + 1 < pts!.Length; p += 2)
            {
                float x = pts[p], y = pts[p + 1], w = _m[6] * x + _m[7] * y + _m[8];
                pts[p] = (_m[0] * x + _m[1] * y + _m[2]) / w;
                pts[p + 1] = (_m[3] * x + _m[4] * y + _m[5]) / w;
            }
        }
    }
}
