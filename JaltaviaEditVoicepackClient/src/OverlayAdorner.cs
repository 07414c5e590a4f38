using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Jaltavia.EditVoicepack.Client
{
    /// <summary>
    /// Shows an element above another one, sized to it, in the other's adorner layer. While the
    /// overlay is visible it takes the mouse input of the element it covers.
    /// </summary>
    public class OverlayAdorner<T> : Adorner where T : UIElement
    {
        private readonly T overlay;

        private OverlayAdorner(UIElement adornedElement, T overlay)
            : base(adornedElement)
        {
            this.overlay = overlay;
            this.AddVisualChild(overlay);
        }

        public static void Overlay(UIElement adornedElement, T overlay)
        {
            AdornerLayer.GetAdornerLayer(adornedElement).Add(new OverlayAdorner<T>(adornedElement, overlay));
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => this.overlay;

        protected override Size MeasureOverride(Size constraint)
        {
            this.overlay.Measure(this.AdornedElement.RenderSize);
            return this.AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            this.overlay.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
