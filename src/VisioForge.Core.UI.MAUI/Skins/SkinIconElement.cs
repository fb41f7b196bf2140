/*
 * Draws one skin element on a SkiaSharp canvas, either an SVG picture or a bitmap, scaled to fit
 * and centered, with overlays that depend on the element's state. The bindable properties
 * ElementType, ElementState and SkinName each have a change callback that caches the value and
 * calls UpdateUI. UpdateUI looks up the element's image bytes in the skin, decodes them into _svg
 * or _png, and invalidates the surface so PaintSurface draws whichever one is set. When the skin
 * has no image for the current state, the Normal image is used and the hover, down and disabled
 * looks are drawn in code. Pointer presses on the WinUI canvas from the handler raise
 * OnClickOrTouch.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.UI.Xaml.Input;
using Svg.Skia;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using SkiaSharp.Views.Windows;
using System;
using System.IO;
using VisioForge.Core.UI.Skins;
using SKPaintSurfaceEventArgs = SkiaSharp.Views.Maui.SKPaintSurfaceEventArgs;

namespace VisioForge.Core.UI.MAUI.Skins
{
    /// <summary>
    /// Class SkinIconElement.
    /// Implements the <see cref="SKCanvasView" />
    /// </summary>
    /// <seealso cref="SKCanvasView" />
    public class SkinIconElement : SKCanvasView, IDisposable
    {
        /// <summary>
        /// Parsed SVG for the current element. At most one of _svg and _png is non-null after
        /// UpdateUI.
        /// </summary>
        private SKSvg _svg;
        /// <summary>
        /// Decoded bitmap used when the skin element is not SVG. It is a native Skia object that
        /// UpdateUI and Dispose release.
        /// </summary>
        private SKBitmap _png;
        /// <summary>
        /// True only when the Normal image stands in for a missing state image. The draw methods
        /// then add overlays or offset copies to show the current state.
        /// </summary>
        private bool _drawStates;
        /// <summary>
        /// Stays null until a non-empty skin name is set. Until then UpdateUI returns early and
        /// nothing is drawn.
        /// </summary>
        private Skin _skin;
        private SkinElementType _type;
        /// <summary>
        /// Cached copies of the bindable values, so UpdateUI and the draw methods read fields
        /// instead of calling GetValue.
        /// </summary>
        private SkinElementState _state;

        /// <summary>
        /// Canvas whose PointerPressed raises OnClickOrTouch. It is null when no handler is
        /// attached or when the platform view is not an SKXamlCanvas.
        /// </summary>
        private SKXamlCanvas _windowsPlatformView = null;
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Gets or sets the type of the element.
        /// </summary>
        /// <value>The type of the element.</value>
        public SkinElementType ElementType
        {
            get
            {
                return (SkinElementType)GetValue(ElementTypeProperty);
            }

            set
            {
                SetValue(ElementTypeProperty, value);
            }
        }

        /// <summary>
        /// Change callback target for ElementTypeProperty. It caches the type before UpdateUI runs,
        /// because UpdateUI reads _type to pick the skin element.
        /// </summary>
        private void ElementTypePropertyChanged(SkinElementType elementType)
        {
            _type = elementType;
            UpdateUI();
        }

        /// <summary>
        /// Static callback required by BindableProperty.Create. It does nothing when the bindable
        /// object is not a SkinIconElement.
        /// </summary>
        private static void ElementTypePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            (bindable as SkinIconElement)?.ElementTypePropertyChanged((SkinElementType)newvalue);
        }

        /// <summary>
        /// Gets or sets the state of the element.
        /// </summary>
        /// <value>The state of the element.</value>
        public SkinElementState ElementState
        {
            get
            {
                return (SkinElementState)GetValue(ElementStateProperty);
            }

            set
            {
                SetValue(ElementStateProperty, value);
            }
        }

        /// <summary>
        /// This is the path by which derived controls such as SkinButton trigger a redraw when they
        /// set ElementState.
        /// </summary>
        private void ElementStatePropertyChanged(SkinElementState elementState)
        {
            _state = elementState;
            UpdateUI();
        }

        private static void ElementStatePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            (bindable as SkinIconElement)?.ElementStatePropertyChanged((SkinElementState)newvalue);
        }

        /// <summary>
        /// Gets or sets the name of the skin.
        /// </summary>
        /// <value>The name of the skin.</value>
        public string SkinName
        {
            get
            {
                return (string)GetValue(SkinNameProperty);
            }

            set
            {
                SetValue(SkinNameProperty, value);
            }
        }

        /// <summary>
        /// A null or empty name makes LoadSkin return without change, so UpdateUI redraws with
        /// whatever skin was loaded before.
        /// </summary>
        private void SkinNamePropertyChanged(string skinName)
        {
            LoadSkin(skinName);
            UpdateUI();
        }

        private static void SkinNamePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            (bindable as SkinIconElement)?.SkinNamePropertyChanged((string)newvalue);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkinIconElement" /> class.
        /// </summary>
        public SkinIconElement()
            : base()
        {
            // A transparent background, together with the Clear at the start of painting, lets the
            // letterboxed area around the fitted image show what lies behind the control.
            BackgroundColor = Colors.Transparent;
            // These four subscriptions are removed in Dispose(bool).
            this.PaintSurface += CanvasViewOnPaintSurface;
            this.HandlerChanged += this.SkinIconElement_HandlerChanged;
            this.HandlerChanging += SkinIconElement_HandlerChanging;
            this.Touch += this.SkinIconElement_Touch;
        }

        private void SkinIconElement_Touch(object sender, SKTouchEventArgs e)
        {
        }

        /// <summary>
        /// Detaches from the outgoing canvas before the handler is replaced and clears the field.
        /// </summary>
        private void SkinIconElement_HandlerChanging(object sender, HandlerChangingEventArgs e)
        {
            if (_windowsPlatformView != null)
            {
                _windowsPlatformView.PointerPressed -= Pvx_PointerPressed;
                _windowsPlatformView = null;
            }
        }

        private void SkinIconElement_HandlerChanged(object sender, EventArgs e)
        {
            // The cast is null when the platform view is not an SKXamlCanvas. Then no press events
            // are wired and OnClickOrTouch never fires.
            var pvx = ((sender as SkinIconElement).Handler?.PlatformView as SKXamlCanvas);

            if (_windowsPlatformView != null)
            {
                _windowsPlatformView.PointerPressed -= Pvx_PointerPressed;
            }

            _windowsPlatformView = pvx;

            if (pvx == null)
            {
                return;
            }

            pvx.PointerPressed += Pvx_PointerPressed;
        }

        /// <summary>
        /// Occurs when [on click or touch].
        /// </summary>
        public event EventHandler OnClickOrTouch;

        /// <summary>
        /// The sender passed on is this element rather than the canvas, with empty event arguments.
        /// </summary>
        private void Pvx_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            this.OnClickOrTouch?.Invoke(this, EventArgs.Empty);
        }

        private static Stream LoadAsset(string name)
        {
            // Blocks the calling thread until the app package file stream has been opened.
            return FileSystem.OpenAppPackageFileAsync(name).Result;
        }

        /// <summary>
        /// Resolves the skin by name through SkinManager and redraws. An empty or null name keeps
        /// the current skin.
        /// </summary>
        private void LoadSkin(string skinName)
        {
            if (string.IsNullOrEmpty(skinName))
            {
                return;
            }

            _skin = SkinManager.GetSkinByName(SkinName);
            UpdateUI();
        }

        /// <summary>
        /// Rebuilds the drawable image from the cached skin, type and state. It must run after any
        /// of the three changes, because painting uses only _svg and _png.
        /// </summary>
        private void UpdateUI()
        {
            if (_skin == null)
            {
                return;
            }

            SkinElementData el = _skin.GetElement(_type);

            // For example, if the skin has Normal and Hover images but the state is Down, data is
            // null here. The Normal image is then used with _drawStates set, and the draw methods
            // add the offset copies for Down.
            var data = el.GetByState(_state); // Get element by specific state
            _drawStates = false;

            if (data == null) // Getting Normal state as default
            {
                data = el.GetByState(SkinElementState.Normal);
                _drawStates = true;
            }

            // SVG if needed
            if (el.IsSVG)
            {
                // The old picture is released before a new one is parsed, so repeated state
                // changes do not accumulate native objects.
                _svg?.Dispose();
                _svg = null;
                var svg = new SKSvg();
                // The stream wraps the element's bytes only for SKSvg.Load, which builds Picture
                // from them. After that the stream is disposed.
                MemoryStream stream = new MemoryStream(data);
                svg.Load(stream);
                stream?.Dispose();
                _svg = svg;

                // Clears the bitmap so painting takes the SVG path.
                _png?.Dispose();
                _png = null;
            }
            else
            {
                _png?.Dispose();
                // SKBitmap.Decode returns null for data it cannot decode. Both fields are then
                // null and painting only clears the surface.
                _png = SKBitmap.Decode(data);
                _svg?.Dispose();
                _svg = null;
            }

            // Schedules a PaintSurface event, where the actual drawing happens.
            InvalidateSurface();
        }

        private void CanvasViewOnPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            // Clears to transparent, so an earlier frame does not remain under a smaller or
            // missing image.
            args.Surface.Canvas.Clear();

            if (_svg == null && _png == null)
            {
                return;
            }

            // The SVG takes precedence, although UpdateUI leaves only one of the two set.
            if (_svg != null)
            {
                DrawSVG(args);
                return;
            }

            DrawPNG(args);
        }

        private void DrawPNG(SKPaintSurfaceEventArgs args)
        {
            SKCanvas canvas = args.Surface.Canvas;
            SKImageInfo info = args.Info;

            // Fit-and-center transform: move the origin to the canvas center, scale uniformly,
            // then move the image center onto the origin. For example, a 200x100 canvas and a
            // 50x50 bitmap give ratios 4 and 2. Scale 2 makes the image 100x100, centered
            // horizontally.
            canvas.Translate(info.Width / 2.0f, info.Height / 2.0f);

            SKRect bounds = _png.Info.Rect;

            float xRatio = info.Width / bounds.Width;
            float yRatio = info.Height / bounds.Height;

            float xyRatio = Math.Min(xRatio, yRatio);

            canvas.Scale(xyRatio);
            canvas.Translate(-bounds.MidX, -bounds.MidY);

            using (var paint = new SKPaint())
            {
                paint.IsAntialias = true;
                var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);

                using (var image = SKImage.FromBitmap(_png))
                {
                    // Each state branch draws the same image with different overlays. Without
                    // _drawStates the state image is drawn plainly.
                    if (_drawStates)
                    {
                        if (this._state == SkinElementState.Hover)
                        {
                            // The overlay is filled over the image bounds with Darken before the
                            // image, so the image is drawn on top of the tinted rectangle.
                            if (_skin.ButtonHoverColor != null)
                            {
                                using (SKPaint overlayPaint = new SKPaint())
                                {
                                    overlayPaint.Color = _skin.ButtonHoverColor.Value;
                                    overlayPaint.BlendMode = SKBlendMode.Darken;
                                    canvas.DrawRect(bounds, overlayPaint);
                                }
                            }
                            canvas.DrawImage(image, new SKPoint(0, 0), sampling, paint);
                        }
                        else
                        if (this._state == SkinElementState.Down)
                        {
                            // Down uses the same color without a blend mode, then stacks copies at
                            // offsets 1, 2 and 3 under the final copy at the origin. The offsets
                            // are in image units, so at scale 2 they become 2, 4 and 6 pixels.
                            if (_skin.ButtonHoverColor != null)
                            {
                                using (SKPaint overlayPaint = new SKPaint())
                                {
                                    overlayPaint.Color = _skin.ButtonHoverColor.Value;
                                    canvas.DrawRect(bounds, overlayPaint);
                                }
                            }

                            canvas.DrawImage(image, new SKPoint(1, 1), sampling, paint);
                            canvas.DrawImage(image, new SKPoint(2, 2), sampling, paint);
                            canvas.DrawImage(image, new SKPoint(3, 3), sampling, paint);
                            canvas.DrawImage(image, new SKPoint(0, 0), sampling, paint);
                        }
                        else
                        if (this._state == SkinElementState.Disabled)
                        {
                            canvas.DrawImage(image, new SKPoint(0, 0), sampling, paint);

                            using (SKPaint overlayPaint = new SKPaint())
                            {
                                // Black at alpha 127, about half opacity, is drawn after the image
                                // and dims it.
                                overlayPaint.Color = new SKColor(0, 0, 0, 127);
                                canvas.DrawRect(bounds, overlayPaint);
                            }
                        }
                        else
                        {
                            // Normal, or any state without special handling, draws the image
                            // unchanged.
                            canvas.DrawImage(image, new SKPoint(0, 0), sampling, paint);
                        }
                    }
                    else
                        canvas.DrawImage(image, new SKPoint(0, 0), sampling, paint);
                }
            }
        }

        private void DrawSVG(SKPaintSurfaceEventArgs args)
        {
            SKCanvas canvas = args.Surface.Canvas;
            SKImageInfo info = args.Info;

            canvas.Translate(info.Width / 2.0f, info.Height / 2.0f);

            // Unlike the bitmap rectangle, CullRect need not start at 0,0. Translating by its
            // midpoint still centers it.
            SKRect bounds = _svg.Picture.CullRect;

            float xRatio = info.Width / bounds.Width;
            float yRatio = info.Height / bounds.Height;

            float xyRatio = Math.Min(xRatio, yRatio);

            canvas.Scale(xyRatio);
            canvas.Translate(-bounds.MidX, -bounds.MidY);
           
                using (var paint = new SKPaint())
                {
                // Mirrors the bitmap branches, using picture offsets instead of image positions.
                if (_drawStates)
                    {
                        if (this._state == SkinElementState.Hover)
                        {
                            if (this._skin.ButtonHoverColor != null)
                            {
                            using (SKPaint overlayPaint = new SKPaint())
                                {
                                    overlayPaint.Color = this._skin.ButtonHoverColor.Value;
                                    overlayPaint.BlendMode = SKBlendMode.Darken;
                                    canvas.DrawRect(bounds, overlayPaint);
                                }
                            }

                            canvas.DrawPicture(_svg.Picture, paint);
                        }
                        else
                        if (this._state == SkinElementState.Down)
                        {
                            if (this._skin.ButtonHoverColor != null)
                            {
                                using (SKPaint overlayPaint = new SKPaint())
                                {
                                    overlayPaint.Color = this._skin.ButtonHoverColor.Value;
                                    canvas.DrawRect(bounds, overlayPaint);
                                }
                            }

                            // Three offset copies under the final picture, drawn in the same
                            // scaled units as in DrawPNG.
                            canvas.DrawPicture(_svg.Picture, new SKPoint(1,1), paint);
                            canvas.DrawPicture(_svg.Picture, new SKPoint(2,2), paint);
                            canvas.DrawPicture(_svg.Picture, new SKPoint(3,3), paint);
                            canvas.DrawPicture(_svg.Picture, paint);
                        }
                        else
                        if (this._state == SkinElementState.Disabled)
                        {
                            canvas.DrawPicture(_svg.Picture, paint);

                            using (SKPaint overlayPaint = new SKPaint())
                            {
                                // The same half-opacity black overlay as in the bitmap path dims
                                // the disabled picture.
                                overlayPaint.Color = new SKColor(0, 0, 0, 127);
                                canvas.DrawRect(bounds, overlayPaint);
                            }
                        }
                        else
                            canvas.DrawPicture(_svg.Picture, paint);
                    }
                    else
                        canvas.DrawPicture(_svg.Picture, paint);
                }
            
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // All cleanup runs at most once; later calls do nothing.
            if (!this._disposed)
            {
                if (disposing)
                {
                    if (this._windowsPlatformView != null)
                    {
                        this._windowsPlatformView.PointerPressed -= this.Pvx_PointerPressed;
                        this._windowsPlatformView = null;
                    }

                    // Frees the native Skia bitmap and SVG objects and nulls them so that painting
                    // skips them.
                    this._png?.Dispose();
                    this._png = null;

                    this._svg?.Dispose();
                    this._svg = null;

                    // Removes every subscription made in the constructor.
                    this.PaintSurface -= this.CanvasViewOnPaintSurface;
                    this.HandlerChanged -= this.SkinIconElement_HandlerChanged;
                    this.HandlerChanging -= this.SkinIconElement_HandlerChanging;
                    this.Touch -= this.SkinIconElement_Touch;
                }

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            // Runs the full managed cleanup, including the override in SkinButton.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Element type bindable property.
        /// </summary>
        public static readonly BindableProperty ElementTypeProperty = BindableProperty.Create(
            "ElementType",
            typeof(SkinElementType),
            typeof(SkinIconElement),
            SkinElementType.PlayButton,
            BindingMode.OneWay,
            null,
            ElementTypePropertyChanged);

        /// <summary>
        /// Element state bindable property.
        /// </summary>
        public static readonly BindableProperty ElementStateProperty = BindableProperty.Create(
            "ElementState",
            typeof(SkinElementState),
            typeof(SkinIconElement),
            SkinElementState.Normal,
            BindingMode.OneWay,
            null,
            ElementStatePropertyChanged);

        /// <summary>
        /// Skin name bindable property.
        /// </summary>
        public static readonly BindableProperty SkinNameProperty = BindableProperty.Create(
            "SkinName",
            typeof(string),
            typeof(SkinIconElement),
            null,
            BindingMode.OneWay,
            null,
            SkinNamePropertyChanged);
    }
}
