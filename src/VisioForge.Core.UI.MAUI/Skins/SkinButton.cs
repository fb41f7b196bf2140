/*
 * Adds hover and press visuals to the skin icon by listening to pointer events on the SKXamlCanvas
 * that backs the MAUI handler. Each handler change detaches the pointer handlers from the previous
 * canvas and attaches them to the new one, so at most one canvas is subscribed. Entering sets
 * Hover, pressing sets Down, and releasing or leaving sets Normal. Each of these writes
 * ElementState, which makes the base class redraw. Dispose detaches everything before the base
 * class frees its own resources.
 */
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Input;
using SkiaSharp.Views.Windows;
using System;
using VisioForge.Core.UI.Skins;

namespace VisioForge.Core.UI.MAUI.Skins
{
    /// <summary>
    /// Class SkinButton.
    /// </summary>
    /// <seealso cref="SkinIconElement" />
    public class SkinButton : SkinIconElement
    {
        /// <summary>
        /// The canvas that the four pointer handlers of this class are attached to. It is null when
        /// there is no handler or when the platform view is not an SKXamlCanvas.
        /// </summary>
        private SKXamlCanvas _buttonWindowsPlatformView = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="SkinButton" /> class.
        /// </summary>
        public SkinButton()
        {
            // The base constructor has already run, so the base class's PointerPressed handler is
            // also attached to the same canvas and still raises OnClickOrTouch.
            this.HandlerChanged += SkinButton_HandlerChanged;
            this.HandlerChanging += SkinButton_HandlerChanging;
        }

        /// <summary>
        /// Detaches before the old handler goes away and clears the field, so the HandlerChanged
        /// handler below finds nothing left to detach.
        /// </summary>
        private void SkinButton_HandlerChanging(object sender, HandlerChangingEventArgs e)
        {
            if (_buttonWindowsPlatformView != null)
            {
                _buttonWindowsPlatformView.PointerEntered -= Pvx_PointerEntered;
                _buttonWindowsPlatformView.PointerExited -= Pvx_PointerExited;
                _buttonWindowsPlatformView.PointerReleased -= Pvx_PointerReleased;
                _buttonWindowsPlatformView.PointerPressed -= Pvx_PointerPressed;
                _buttonWindowsPlatformView = null;
            }
        }

        private void SkinButton_HandlerChanged(object sender, EventArgs e)
        {
            // The cast yields null when there is no handler or when its platform view is not an
            // SKXamlCanvas. In that case no pointer-driven states are produced.
            var pvx = ((sender as SkinButton).Handler?.PlatformView as SKXamlCanvas);

            // Detaches from any canvas that is still recorded, so one canvas never gets the same
            // handlers twice.
            if (_buttonWindowsPlatformView != null)
            {
                _buttonWindowsPlatformView.PointerEntered -= Pvx_PointerEntered;
                _buttonWindowsPlatformView.PointerExited -= Pvx_PointerExited;
                _buttonWindowsPlatformView.PointerReleased -= Pvx_PointerReleased;
                _buttonWindowsPlatformView.PointerPressed -= Pvx_PointerPressed;
            }

            _buttonWindowsPlatformView = pvx;

            // The field has already been set to null here, so Dispose and later changes have
            // nothing to detach.
            if (pvx == null)
            {
                return;
            }

            pvx.PointerEntered += Pvx_PointerEntered;
            pvx.PointerExited += Pvx_PointerExited;
            pvx.PointerReleased += Pvx_PointerReleased;
            pvx.PointerPressed += Pvx_PointerPressed;
        }

        private void Pvx_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // A Disabled element is never moved to another state by pointer activity. Only code
            // that sets ElementState directly can leave Disabled.
            if (this.ElementState == SkinElementState.Disabled)
            {
                return;
            }

            this.ElementState = SkinElementState.Down;
        }

        private void Pvx_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (this.ElementState == SkinElementState.Disabled)
            {
                return;
            }

            // Release goes to Normal, not Hover, even while the pointer is still over the button.
            this.ElementState = SkinElementState.Normal;
        }

        private void Pvx_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (this.ElementState == SkinElementState.Disabled)
            {
                return;
            }

            this.ElementState = SkinElementState.Normal;
        }

        private void Pvx_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (this.ElementState == SkinElementState.Disabled)
            {
                return;
            }

            this.ElementState = SkinElementState.Hover;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribes only when disposing; the base call still runs in both cases.
            if (disposing)
            {
                this.HandlerChanged -= this.SkinButton_HandlerChanged;
                this.HandlerChanging -= this.SkinButton_HandlerChanging;

                if (_buttonWindowsPlatformView != null)
                {
                    _buttonWindowsPlatformView.PointerEntered -= Pvx_PointerEntered;
                    _buttonWindowsPlatformView.PointerExited -= Pvx_PointerExited;
                    _buttonWindowsPlatformView.PointerReleased -= Pvx_PointerReleased;
                    _buttonWindowsPlatformView.PointerPressed -= Pvx_PointerPressed;

                    _buttonWindowsPlatformView = null;
                }
            }

            // Lets the base class detach its own handler and dispose the decoded images.
            base.Dispose(disposing);
        }
    }
}
