#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using RemoteViewer.Client.Services.WebRtc;
using RemoteViewer.Mobile.ViewModels;

namespace RemoteViewer.Mobile.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        // Must come first, because VideoContainer exists only after the markup loads.
        InitializeComponent();
        var factory = MobileViewerPlatform.VideoViewFactory;
        if (factory != null)
        {
            var container = this.FindControl<Border>("VideoContainer");
            if (container != null)
            {
                var v = factory();
                // This replaces the Image bound to Frame; a missing factory or a null view keeps
                // that Image.
                if (v != null) container.Child = v;
            }
        }
    }
}
