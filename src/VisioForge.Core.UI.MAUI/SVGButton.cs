/*
 * Shows an SVG from the app package as a tappable image on a SkiaSharp canvas. Setting AssetName
 * starts a background load. The parsed picture is swapped into the shared _svg field, the replaced
 * one is disposed on the main thread, and a repaint is queued there. Each paint clears the surface
 * and then draws the current picture centred and scaled to fit. A pointer press on the Windows
 * platform canvas raises OnClickOrTouch.
 */
using SkiaSharp.Views.Maui.Controls;
using Svg.Skia;

namespace VisioForge.Core.UI.MAUI
{
    public class SVGButton : SKCanvasView
    {
        private SKSvg _svg;
        private bool _svgLoaded;

        /// <summary>
        /// Holds the value of the DrawStates.
        /// </summary>
        private bool _drawStates = true;

        /// <summary>
        /// Holds the value of the AssetName.
        /// </summary>
        private string _assetName;

        public bool DrawStates
        {
            get
            {
                return _drawStates;
            }

            set
            {
                _drawStates = value;
                OnPropertyChanged("DrawStates");
            }
        }

        public string AssetName
        {
            get
            {
                return _assetName;
            }

            set
            {
                _assetName = value;
                // The load is started but not awaited, so the setter returns before the picture
                // exists, and a load failure is only traced. If the name is set twice quickly, two
                // loads run, and the one whose exchange happens last stays as _svg.
                Task.Run(async () => await LoadAsync(_assetName))
                    .ContinueWith(t => System.Diagnostics.Trace.TraceError($"SVGButton.LoadAsync failed: {t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);
                OnPropertyChanged("AssetName");
            }
        }

        public event EventHandler OnClickOrTouch;

        public SVGButton()
        {
            // A transparent background lets only the drawn picture show.
            this.BackgroundColor = Colors.Transparent;
            PaintSurface += CanvasViewOnPaintSurface;

            // The platform canvas exists only once a handler is attached, so the pointer hook
            // waits for HandlerChanged.
            HandlerChanged += SVGButton_HandlerChanged;
        }

        private void SVGButton_HandlerChanged(object sender, EventArgs e)
        {
            // Only a Windows SKXamlCanvas platform view is hooked. With any other platform view,
            // or with no handler, no press handler is attached.
            var pvx = (sender as SVGButton).Handler?.PlatformView as SkiaSharp.Views.Windows.SKXamlCanvas;
            if (pvx != null)
            {
                pvx.PointerPressed += Pvx_PointerPressed;
            }
        }

        private void Pvx_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            OnClickOrTouch?.Invoke(this, EventArgs.Empty);
        }

        private async Task LoadAsync(string name)
        {
            // The flag is lowered while the new file is read, so DrawSVG can skip drawing until
            // the exchange below has happened.
            _svgLoaded = false;

            using (var stream = await FileSystem.OpenAppPackageFileAsync(name))
            {
                SKSvg svg = new SKSvg();
                svg.Load(stream);
                // the replaced picture may still be drawn: dispose it on the UI thread
                var previous = Interlocked.Exchange(ref _svg, svg);
                _svgLoaded = true;
                if (previous != null)
                    MainThread.BeginInvokeOnMainThread(previous.Dispose);
            }

            // The repaint is requested on the main thread after the stream is closed, so the next
            // paint picks up the new picture.
            MainThread.BeginInvokeOnMainThread(InvalidateSurface);
        }

        private void CanvasViewOnPaintSurface(object sender, SkiaSharp.Views.Maui.SKPaintSurfaceEventArgs args)
        {
            args.Surface.Canvas.Clear();

            if (_svg == null)
            {
                return;
            }

            DrawSVG(args);
        }

        private void DrawSVG(SkiaSharp.Views.Maui.SKPaintSurfaceEventArgs args)
        {
            // Besides the null check in the paint handler, drawing is skipped while a load has
            // lowered _svgLoaded.
            if (_svg == null || !_svgLoaded)
            {
                return;
            }

            var canvas = args.Surface.Canvas;
            var info = args.Info;

            // center the image
            canvas.Translate(info.Width / 2f, info.Height / 2f);

            // get the bounds
            var bounds = _svg.Picture.CullRect;

            // find the correct scale
            var xRatio = info.Width / bounds.Width;
            var yRatio = info.Height / bounds.Height;
            // The smaller ratio keeps the whole picture inside the surface. For example, a 200x100
            // surface and a 50x50 picture give ratios 4 and 2, so scale 2 draws it 100x100 in the
            // centre.
            var ratio = Math.Min(xRatio, yRatio);

            // scale and offset the image
            canvas.Scale(ratio);

            // translate so it's drawn from the center
            canvas.Translate(-bounds.MidX, -bounds.MidY);

            // draw it
            canvas.DrawPicture(_svg.Picture);
        }
    }
}
