/*
 * Draws watermark content at half opacity over a control as an adorner layer. The adorner ignores
 * hit testing so input reaches the control underneath, and it hides itself whenever the adorned
 * element is not visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Window=System.Windows.Window;

namespace pelnerix.Controls
{
    internal class WatermarkAdorner : Adorner
    {
        private readonly ContentPresenter _contentPresenter;

        public WatermarkAdorner(UIElement adornedElement, object watermark) : base(adornedElement)
        {
            // Without this, clicks on the watermark would not reach the control beneath it.
            IsHitTestVisible = false;

            _contentPresenter = new ContentPresenter();
            _contentPresenter.Content = watermark;
            _contentPresenter.Opacity = 0.5;
            // Offsets the content by the control's margin plus padding so it lines up with the
            // control's own content.
            _contentPresenter.Margin = new Thickness(Control.Margin.Left + Control.Padding.Left, Control.Margin.Top + Control.Padding.Top, 0, 0);

            //Stuff specific to ItemsControl
            if (Control is ItemsControl && !(Control is ComboBox))
            {
                _contentPresenter.VerticalAlignment = VerticalAlignment.Center;
                _contentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
            }

            // Binding to IsVisible keeps the watermark hidden whenever the adorned element is
            // hidden.
            var binding = new Binding("IsVisible") { Source = adornedElement, Converter = new BooleanToVisibilityConverter() };
            SetBinding(VisibilityProperty, binding);
        }

        protected override int VisualChildrenCount => 1;

        /// <summary>
        /// The cast throws when the adorned element is not a Control, so only controls can be
        /// adorned.
        /// </summary>
        private Control Control => (Control)AdornedElement;

        protected override Visual GetVisualChild(int index)
        {
            return _contentPresenter;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Uses the control's rendered size, so the adorner covers exactly the control.
            _contentPresenter.Measure(Control.RenderSize);
            return Control.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
