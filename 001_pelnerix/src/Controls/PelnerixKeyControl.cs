/*
 * Exposes bindable properties for a key or file input control, each backed by a registered
 * dependency property so XAML can bind, style and animate it. The control has no logic of its own;
 * its look and any behaviour come from its default style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pelnerix.Controls
{
    public class PelnerixKeyControl : Control
    {
        public static readonly DependencyProperty ContentValidationProperty =
            DependencyProperty.Register("ContentValidation", typeof(bool), typeof(PelnerixKeyControl), new PropertyMetadata(false));

        /// <summary>
        /// Holds a command supplied by the caller; it defaults to null, so nothing runs until one
        /// is bound.
        /// </summary>
        public static readonly DependencyProperty BrowseForFileProperty =
            DependencyProperty.Register("BrowseForFile", typeof(ICommand), typeof(PelnerixKeyControl), new PropertyMetadata(null));

        public static readonly DependencyProperty ContentValidProperty =
            DependencyProperty.Register("ContentValid", typeof(bool), typeof(PelnerixKeyControl), new PropertyMetadata(false));

        public static readonly DependencyProperty ContentValidatedProperty =
            DependencyProperty.Register("ContentValidated", typeof(bool), typeof(PelnerixKeyControl), new PropertyMetadata(false));

        public static readonly DependencyProperty ErrorMessageTooltipProperty =
            DependencyProperty.Register("ErrorMessageTooltip", typeof(string), typeof(PelnerixKeyControl), new PropertyMetadata(null));

        public static readonly DependencyProperty KeyProperty =
            DependencyProperty.Register("Key", typeof(string), typeof(PelnerixKeyControl), new PropertyMetadata(null));

        public static readonly DependencyProperty FileNameProperty =
            DependencyProperty.Register("FileName", typeof(string), typeof(PelnerixKeyControl), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to true; all the bool properties other than this one default to false.
        /// </summary>
        public static readonly DependencyProperty KeyModeProperty =
            DependencyProperty.Register("KeyMode", typeof(bool), typeof(PelnerixKeyControl), new PropertyMetadata(true));

        /// <summary>
        /// Overriding DefaultStyleKey makes WPF look up the style keyed by this type in the theme
        /// resources rather than inheriting Control's style.
        /// </summary>
        static PelnerixKeyControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                    typeof(PelnerixKeyControl),
                    new FrameworkPropertyMetadata(typeof(PelnerixKeyControl)));
        }

        /// <summary>
        /// Every wrapper only forwards to GetValue or SetValue, so bindings and styles that set the
        /// dependency property directly bypass these setters.
        /// </summary>
        public bool KeyMode
        {
            get => (bool)GetValue(KeyModeProperty);
            set => SetValue(KeyModeProperty, value);
        }

        public string FileName
        {
            get => (string)GetValue(FileNameProperty);
            set => SetValue(FileNameProperty, value);
        }

        public string Key
        {
            get => (string) GetValue(KeyProperty);
            set => SetValue(KeyProperty, value);
        }

        public string ErrorMessageTooltip
        {
            get => (string)GetValue(ErrorMessageTooltipProperty);
            set => SetValue(ErrorMessageTooltipProperty, value);
        }

        public bool ContentValidated
        {
            get => (bool) GetValue(ContentValidatedProperty);
            set => SetValue(ContentValidatedProperty, value);
        }

        public bool ContentValid
        {
            get => (bool)GetValue(ContentValidProperty);
            set => SetValue(ContentValidProperty, value);
        }

        public ICommand BrowseForFile
        {
            get { return (ICommand)GetValue(BrowseForFileProperty); }
            set { SetValue(BrowseForFileProperty, value); }
        }

        public bool ContentValidation
        {
            get => (bool)GetValue(ContentValidationProperty);
            set => SetValue(ContentValidationProperty, value);
        }
    }
}
