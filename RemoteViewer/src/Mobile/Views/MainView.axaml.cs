/*
 * Loads the mobile main view and, if a platform video view factory is set, places the control it
 * creates inside the VideoContainer border.
 */
using Avalonia.Controls;
using RemoteViewer.Client.Services.WebRtc;

namespace RemoteViewer.Mobile.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        // This must run before FindControl, because the named Border exists only after the markup
        // loads.
        InitializeComponent();
        var factory = MobileViewerPlatform.VideoViewFactory;
        if (factory != null)
        {
            var container = this.FindControl<Border>("VideoContainer");
            if (container != null)
            {
                var v = factory();
                if (v != null) container.Child = v;
            }
        }
    }
}
