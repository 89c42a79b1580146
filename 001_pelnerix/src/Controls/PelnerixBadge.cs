/*
 * A control holding one boolean flag, IsActive, false by default; the static constructor makes WPF
 * use the default style keyed on this type.
 */
using System.Windows;
using System.Windows.Controls;

namespace pelnerix.Controls
{
    public class PelnerixBadge : Control
    {
        /// <summary>
        /// No change callback is registered, so setting IsActive runs no code in this class.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register("IsActive", typeof(bool),
                typeof(PelnerixBadge), new PropertyMetadata(false));

        static PelnerixBadge()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PelnerixBadge),
                new FrameworkPropertyMetadata(typeof(PelnerixBadge)));
        }

        public bool IsActive
        {
            get => (bool) GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }
    }
}
