/*
 * Shows the remote video in an Android TextureView hosted as an Avalonia native control, fits it
 * to the view with letterboxing, and turns touch gestures and soft-keyboard input into events for
 * MobileViewerPlatform.InputSink. CreateNativeControlCore builds the view tree and hooks keyboard
 * toggling and video-size changes into MobileViewerPlatform. SurfaceListener publishes a fresh
 * Surface through MobileViewerPlatform.VideoOutputSurface and reapplies the transform when the
 * view size changes. GestureListener sends taps, drags and press-and-hold as mouse events, and
 * turns pinches into Pan and Zoom; these share zoom, pan and letterbox state with ApplyTransform.
 * MapToRemote inverts the same matrix, so touch points map onto what is drawn, while
 * RemoteInputConnection sends typed text and special keys.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Avalonia.Android;
using Avalonia.Controls;
using AndroidView = Android.Views.View;
using Application = Android.App.Application;
using RemoteViewer.Client.Services.WebRtc;

namespace RemoteViewer.Mobile.Android;

internal sealed class AndroidVideoSurfaceControl : NativeControlHost
{
    /// <summary>
    /// _zoom stays within 1..MaxZoom; _lbScaleX/_lbScaleY are the letterbox scales computed in
    /// ApplyTransform; _panX/_panY are pixel offsets that ApplyTransform clamps.
    /// </summary>
    float _zoom = 1f, _lbScaleX = 1f, _lbScaleY = 1f, _panX, _panY;
    const float MaxZoom = 4f;
    TextureView? _textureView;
    RemoteKeyboardView? _keyboard;
    /// <summary>
    /// ApplyTransform rebuilds this matrix and MapToRemote inverts it, so touch mapping always
    /// follows the most recently applied transform.
    /// </summary>
    readonly Matrix _matrix = new();

    protected override Avalonia.Platform.IPlatformHandle CreateNativeControlCore(Avalonia.Platform.IPlatformHandle parent)
    {
        var ctx = Application.Context!;
        var textureView = new TextureView(ctx);
        textureView.SurfaceTextureListener = new SurfaceListener(this);
        textureView.SetOpaque(false);
        textureView.Clickable = true;
        textureView.SetOnTouchListener(new GestureListener(this));
        _textureView = textureView;
        var keyboard = new RemoteKeyboardView(ctx);
        _keyboard = keyboard;
        var content = new FrameLayout(ctx);
        content.AddView(textureView);
        // The keyboard view is only 1×1 pixel, so it can hold IME focus without covering the
        // video.
        content.AddView(keyboard, new FrameLayout.LayoutParams(1, 1));

        // Кнопка клавиатуры на тулбаре и смена размера видео приходят через MobileViewerPlatform.
        MobileViewerPlatform.ToggleKeyboard = ToggleKeyboard;
        // Goes through the Avalonia UI dispatcher, so the reset and transform run on the UI thread
        // whichever thread raises VideoSizeChanged; a new video size discards the old zoom and
        // pan.
        MobileViewerPlatform.VideoSizeChanged = () => Avalonia.Threading.Dispatcher.UIThread.Post(() => { ResetView(); ApplyTransform(); });

        return new AndroidViewControlHandle(content);
    }

    /// <summary>Открывает/закрывает системную клавиатуру для скрытой вьюхи ввода.</summary>
    void ToggleKeyboard()
    {
        var view = _keyboard;
        // Does nothing if the keyboard view does not exist yet or the input method service is
        // unavailable.
        if (view?.Context?.GetSystemService(Context.InputMethodService) is not InputMethodManager imm) return;
        // Focus on the hidden view stands in for the keyboard's state: focused means it was last
        // shown.
        if (view.HasFocus)
        {
            imm.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
            view.ClearFocus();                                                     // второй HasFocus-проверкой детектится, что уже скрыта
        }
        else
        {
            view.RequestFocus();
            imm.ShowSoftInput(view, ShowFlags.Implicit);
        }
    }

    /// <summary>Zoom centered in the middle of the view, clamped so the picture can't be dragged off-screen.</summary>
    public void Zoom(float factor)
    {
        // Example: at zoom 3, a factor of 1.5 gives 4.5, which is clamped to 4; at zoom 1, any
        // shrinking factor leaves it at 1.
        _zoom = Math.Clamp(_zoom * factor, 1f, MaxZoom);
        ApplyTransform();
    }

    public void Pan(float dx, float dy)
    {
        // Pan only accumulates here; ApplyTransform clamps the sum, so any overshoot past the edge
        // is discarded.
        _panX += dx;
        _panY += dy;
        ApplyTransform();
    }

    /// <summary>Сбросить панораму/зум при смене размера видео.</summary>
    private void ResetView()
    {
        _zoom = 1f;
        _panX = _panY = 0f;
    }

    void ApplyTransform()
    {
        if (_textureView is not { } tv) return;
        var vw = tv.Width; var vh = tv.Height;
        var srcW = MobileViewerPlatform.VideoWidth;
        var srcH = MobileViewerPlatform.VideoHeight;
        // Before layout the view has no size, so nothing is computed and the stored pan is left
        // unclamped.
        if (vw <= 0 || vh <= 0) return;
        // While the video size is unknown, the previous letterbox scales are kept.
        if (srcW > 0 && srcH > 0)
        {
            // TextureView по умолчанию растягивает поток по всей вьюхе — без этого
            // десктоп с другим соотношением сторон визуально растягивался.
            var videoAspect = (float)srcW / srcH;
            var viewAspect = (float)vw / vh;
            // Example: 1920×1080 video (aspect 1.78) in a 1000×1000 view (aspect 1.0) gives
            // _lbScaleX = 1 and _lbScaleY ≈ 0.5625, so the picture fills the width with bars above
            // and below.
            if (videoAspect > viewAspect) { _lbScaleX = 1f; _lbScaleY = viewAspect / videoAspect; }
            else                          { _lbScaleX = videoAspect / viewAspect; _lbScaleY = 1f; }
        }
        // Scaled content overhangs each side by (scale − 1) × size / 2. Continuing the example at
        // zoom 2: vertical limit (2 × 0.5625 − 1) × 1000 / 2 = 62.5 px, horizontal (2 − 1) × 500 =
        // 500 px. At zoom 1 the letterboxed axis would be negative, so Math.Max makes it 0.
        var maxPanX = Math.Max(0f, (_zoom * _lbScaleX - 1f) * vw / 2f);         // can pan exactly to the edge
        var maxPanY = Math.Max(0f, (_zoom * _lbScaleY - 1f) * vh / 2f);
        _panX = Math.Clamp(_panX, -maxPanX, maxPanX);
        _panY = Math.Clamp(_panY, -maxPanY, maxPanY);
        _matrix.Reset();
        // Order matters: letterbox first and zoom second, both about the view centre, then pan as
        // a plain translation.
        _matrix.PostScale(_lbScaleX, _lbScaleY, vw / 2f, vh / 2f);
        _matrix.PostScale(_zoom, _zoom, vw / 2f, vh / 2f);
        _matrix.PostTranslate(_panX, _panY);
        tv.SetTransform(_matrix);
        tv.Invalidate();
    }

    /// <summary>Maps a point in the (transformed) view back to remote coordinates 0..1.</summary>
    public (double X, double Y) MapToRemote(float vx, float vy)
    {
        // Falls back to (0, 0), the remote top-left, when there is no view, no size, or a matrix
        // that cannot be inverted.
        if (_textureView is not { } tv) return (0, 0);
        var w = tv.Width; var h = tv.Height;
        if (w <= 0 || h <= 0) return (0, 0);
        using var inverse = new Matrix();
        if (!_matrix.Invert(inverse)) return (0, 0);
        var pts = new[] { vx, vy };
        // The inverse takes the touch point back to untransformed view pixels; dividing by the
        // view size gives 0..1, and touches on the letterbox bars clamp to the nearest picture
        // edge.
        inverse.MapPoints(pts);
        return (Math.Clamp(pts[0] / w, 0.0, 1.0), Math.Clamp(pts[1] / h, 0.0, 1.0));
    }

    sealed class SurfaceListener : Java.Lang.Object, TextureView.ISurfaceTextureListener
    {
        readonly AndroidVideoSurfaceControl _o;
        public SurfaceListener(AndroidVideoSurfaceControl o) => _o = o;

        public void OnSurfaceTextureAvailable(SurfaceTexture st, int w, int h)
        {
            // Always a fresh Surface — never reuse one that has been released before.
            MobileViewerPlatform.VideoOutputSurface = new Surface(st);
            // The view now has a size, so the letterbox and zoom can be computed.
            _o.ApplyTransform();
        }

        public bool OnSurfaceTextureDestroyed(SurfaceTexture st)
        {
            // The shared reference is cleared before the old Surface is released; returning true
            // lets the TextureView release the SurfaceTexture itself.
            var old = MobileViewerPlatform.VideoOutputSurface as Surface;
            MobileViewerPlatform.VideoOutputSurface = null;
            try { old?.Release(); } catch { }
            return true;
        }
        public void OnSurfaceTextureSizeChanged(SurfaceTexture st, int w, int h) => _o.ApplyTransform();
        public void OnSurfaceTextureUpdated(SurfaceTexture st) { }
    }

    sealed class GestureListener : Java.Lang.Object, AndroidView.IOnTouchListener, ScaleGestureDetector.IOnScaleGestureListener
    {
        readonly AndroidVideoSurfaceControl _o;
        readonly ScaleGestureDetector _scale;
        /// <summary>
        /// A hold of 500 ms without movement becomes a button-2 click; movement past 24 px on
        /// either axis turns the touch into a drag.
        /// </summary>
        const int LongPressMs = 500;
        const float TapSlopPx = 24f;

        float _downX, _downY, _lastFocusX, _lastFocusY;
        bool _moved, _dragging, _longPressed, _twoFinger, _ignoreRest;
        Java.Lang.IRunnable? _longPress;
        /// <summary>
        /// Bound to the main looper, so the long-press runnable runs on the same thread as the
        /// touch callbacks that read and set the gesture flags.
        /// </summary>
        readonly Handler _handler = new(Looper.MainLooper!);

        public GestureListener(AndroidVideoSurfaceControl o)
        {
            _o = o;
            _scale = new ScaleGestureDetector(Application.Context, this);
        }

        public bool OnTouch(AndroidView? v, MotionEvent? e)
        {
            // Without an input sink the touch is not consumed, and the pinch detector is not fed
            // either.
            if (v is null || e is null || MobileViewerPlatform.InputSink is null) return false;
            // Feed every event to the scale detector first so it tracks the pinch.
            _scale.OnTouchEvent(e);

            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    _downX = e.GetX(); _downY = e.GetY();
                    // Each first-finger Down starts a new gesture with every flag cleared.
                    _moved = _dragging = _longPressed = _twoFinger = _ignoreRest = false;
                    ScheduleLongPress();
                    return true;

                case MotionEventActions.PointerDown:
                    CancelLongPress();
                    // The drag ends with an up at the position of pointer index 0, so the remote
                    // button is not left pressed during the pinch.
                    if (_dragging) { Up(e.GetX(), e.GetY()); _dragging = false; }   // release any drag before pinching
                    _twoFinger = true;                                         // full stop for 1-finger actions
                    return true;

                case MotionEventActions.Move:
                    if (_twoFinger) return true;                                  // pinch in progress
                    float dx = e.GetX() - _downX, dy = e.GetY() - _downY;
                    // Example: a 10 px wobble still counts as a tap; a 30 px move sends button 0
                    // down at the original touch point, then moves.
                    if (!_moved && (Math.Abs(dx) > TapSlopPx || Math.Abs(dy) > TapSlopPx))
                    {
                        _moved = true;
                        CancelLongPress();
                        // After a long press has fired, further movement neither starts a drag nor
                        // sends moves.
                        if (!_longPressed) { _dragging = true; Down(_downX, _downY, 0); }   // begin a drag
                    }
                    if (_dragging) Move(e.GetX(), e.GetY());
                    return true;

                case MotionEventActions.PointerUp:
                    // Once a second finger lifts, the final Up of this gesture can no longer
                    // produce a tap.
                    _ignoreRest = true;                                        // ignore secondary finger lifting
                    return true;

                case MotionEventActions.Up:
                case MotionEventActions.Cancel:
                    CancelLongPress();
                    // Cancel can end a drag, but it never produces a click.
                    if (_dragging) Up(e.GetX(), e.GetY());
                    else if (e.ActionMasked == MotionEventActions.Up && !_moved && !_longPressed && !_twoFinger && !_ignoreRest)
                        Click(_downX, _downY, 0);                              // normal single tap
                    _dragging = _twoFinger = _ignoreRest = false;
                    return true;
            }
            return true;
        }

        void ScheduleLongPress()
        {
            _longPress = new Java.Lang.Runnable(() =>
            {
                // Checked when the runnable fires, 500 ms after Down, because flags may have
                // changed since it was scheduled.
                if (_moved || _dragging || _twoFinger) return;                 // finger moved/pinched — not a press-and-hold
                _longPressed = true;
                Click(_downX, _downY, 2);                                      // press-and-hold (held context-menu shortcut)
            });
            _handler.PostDelayed(_longPress, LongPressMs);
        }
        void CancelLongPress()
        {
            if (_longPress is not null) { _handler.RemoveCallbacks(_longPress); _longPress = null; }
        }

        public bool OnScaleBegin(ScaleGestureDetector d)
        {
            // Marking two-finger here also covers pinches that the detector recognises before any
            // PointerDown handling.
            _twoFinger = true; _lastFocusX = d.FocusX; _lastFocusY = d.FocusY;
            return true;
        }
        public bool OnScale(ScaleGestureDetector d)
        {
            // Panning follows the movement of the pinch focus point; Pan and Zoom each call
            // ApplyTransform, so limits are enforced after every step.
            _o.Pan(d.FocusX - _lastFocusX, d.FocusY - _lastFocusY);
            _o.Zoom(d.ScaleFactor);
            _lastFocusX = d.FocusX; _lastFocusY = d.FocusY;
            return true;
        }
        public void OnScaleEnd(ScaleGestureDetector d) { }

        void Down(float vx, float vy, int button)
        {
            var (x, y) = _o.MapToRemote(vx, vy);
            // Events are anonymous objects with type, x, y and button, with x and y in 0..1 remote
            // coordinates.
            MobileViewerPlatform.InputSink?.Invoke(new { type = "down", x, y, button });
        }
        void Move(float vx, float vy)
        {
            var (x, y) = _o.MapToRemote(vx, vy);
            MobileViewerPlatform.InputSink?.Invoke(new { type = "move", x, y });
        }
        void Up(float vx, float vy)
        {
            var (x, y) = _o.MapToRemote(vx, vy);
            // Up always reports button 0; drags only ever start with button 0.
            MobileViewerPlatform.InputSink?.Invoke(new { type = "up", x, y, button = 0 });
        }
        void Click(float vx, float vy, int button)
        {
            var (x, y) = _o.MapToRemote(vx, vy);
            var sink = MobileViewerPlatform.InputSink;
            // A click is a down and an up at the same mapped point, with no move between them.
            sink?.Invoke(new { type = "down", x, y, button });
            sink?.Invoke(new { type = "up", x, y, button });
        }
    }

    // Поле ввода для системной клавиатуры: набранный текст (включая подсказки и автозамену)
    // уходит на удалённую машину как события text/key.
    sealed class RemoteInputConnection : BaseInputConnection
    {
        public RemoteInputConnection(AndroidView target) : base(target, false) { }

        /// <summary>
        /// Holds the draft last sent to the remote, so it can be erased with one Backspace per
        /// character.
        /// </summary>
        string _composing = "";
        static void Send(object o) => MobileViewerPlatform.InputSink?.Invoke(o);
        static void Backspaces(int n)
        {
            for (int i = 0; i < n; i++) { Send(new { type = "key", down = true, code = "Backspace" }); Send(new { type = "key", down = false, code = "Backspace" }); }
        }

        // Новый черновик заменяет прежний: стираем прежний Backspace'ами и шлём новый.
        public override bool SetComposingText(Java.Lang.ICharSequence? text, int newCursorPosition)
        {
            var t = text?.ToString() ?? "";
            // Example: draft "hel" followed by "help" sends 3 Backspaces and then "help", leaving
            // _composing = "help".
            Backspaces(_composing.Length);
            if (t.Length > 0) Send(new { type = "text", value = t });
            _composing = t;
            return true;
        }

        public override bool FinishComposingText()
        {
            // The sent text stays on the remote; only the record is cleared, so the next draft
            // will not erase it.
            _composing = "";
            return true;
        }

        public override bool CommitText(Java.Lang.ICharSequence? text, int newCursorPosition)
        {
            var t = text?.ToString() ?? "";
            Backspaces(_composing.Length);                                         // снимаем черновик, потом фиксируем
            _composing = "";
            if (t.Length > 0) Send(new { type = "text", value = t });
            return true;
        }

        public override bool DeleteSurroundingText(int beforeLength, int afterLength)
        {
            // afterLength is not used: only characters before the cursor are removed, with one
            // Backspace each.
            Backspaces(beforeLength);
            return true;
        }

        // Спецклавиши (Enter, Backspace, стрелки…) уходят как key-события, остальное — базовой реализации.
        public override bool SendKeyEvent(KeyEvent? e)
        {
            if (e is null) return true;
            var spec = e.KeyCode switch
            {
                Keycode.Enter => "Enter",
                Keycode.Del => "Backspace",
                Keycode.ForwardDel => "Delete",
                Keycode.Tab => "Tab",
                Keycode.Escape => "Escape",
                Keycode.DpadLeft => "ArrowLeft",
                Keycode.DpadRight => "ArrowRight",
                Keycode.DpadUp => "ArrowUp",
                Keycode.DpadDown => "ArrowDown",
                _ => null
            };
            // Keys missing from the table go to the base BaseInputConnection handling and are not
            // sent to the remote.
            if (spec is null) return base.SendKeyEvent(e);
            // Key actions other than Down and Up are consumed without sending anything.
            if (e.Action == KeyEventActions.Down) Send(new { type = "key", down = true, code = spec });
            else if (e.Action == KeyEventActions.Up) Send(new { type = "key", down = false, code = spec });
            return true;
        }
    }

    // Скрытая вьюха 1×1, принимающая фокус системной клавиатуры.
    sealed class RemoteKeyboardView : AndroidView
    {
        public RemoteKeyboardView(Context c) : base(c) { Focusable = true; FocusableInTouchMode = true; }
        public override bool OnCheckIsTextEditor() => true;
        public override IInputConnection? OnCreateInputConnection(EditorInfo? outAttrs)
        {
            // Suggestions are turned off and the full-screen extract editor is suppressed, so
            // typing stays over the video.
            if (outAttrs is not null) { outAttrs.InputType = global::Android.Text.InputTypes.ClassText | global::Android.Text.InputTypes.TextFlagNoSuggestions; outAttrs.ImeOptions = ImeFlags.NoExtractUi; }
            return new RemoteInputConnection(this);
        }
    }
}
