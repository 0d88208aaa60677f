// Stand-in for the SkiaSharp.Views.Maui.Controls and SkiaSharp.Views.Maui.Core packages, which no
// registry serves here: only the members TalleNia calls. SKCanvasView has no screen here:
// InvalidateSurface() renders into an SKSurface of the view's size and raises PaintSurface with it.
using Microsoft.Maui.Controls;
using SkiaSharp.Views.Maui.Controls;

namespace SkiaSharp.Views.Maui
{
    /// <summary>What a PaintSurface handler gets: the surface to draw on and its size.</summary>
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Microsoft.Maui.Graphics.Color color) =>
            new((byte)Math.Round(color.Red * 255), (byte)Math.Round(color.Green * 255),
                (byte)Math.Round(color.Blue * 255), (byte)Math.Round(color.Alpha * 255));
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    using SkiaSharp.Views.Maui;

    /// <summary>A canvas view: InvalidateSurface() paints it through the PaintSurface event.</summary>
    public class SKCanvasView : View
    {
        /// <summary>Size used when the view has neither been laid out nor given a WidthRequest/HeightRequest.</summary>
        public const int FallbackSize = 390;

        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

        /// <summary>Renders now (on the UI thread) into a fresh surface of the view's size and raises PaintSurface.</summary>
        public void InvalidateSurface()
        {
            if (Dispatcher is { IsDispatchRequired: true } dispatcher)
            {
                dispatcher.Dispatch(Render);
                return;
            }
            Render();
        }

        private void Render()
        {
            var info = new SKImageInfo(Pixels(Width, WidthRequest), Pixels(Height, HeightRequest));
            using var surface = SKSurface.Create(info);
            if (surface is null)
                return;
            surface.Canvas.Clear(SKColors.Transparent);
            OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
            surface.Canvas.Flush();
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        private static int Pixels(double laidOut, double requested) =>
            laidOut > 0 ? (int)Math.Ceiling(laidOut) : requested > 0 ? (int)Math.Ceiling(requested) : FallbackSize;
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>Nothing to register: the stand-in views need no handlers.</summary>
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}
