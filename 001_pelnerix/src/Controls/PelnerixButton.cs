/*
 * A templated button whose layout is adjusted in code after the template loads. OnApplyTemplate
 * looks up four named template parts and keeps them in fields, then ApplyRules sets the icon's and
 * text's visibility and margins and the panel's alignment from Icon, Text and CenterText. Changes
 * to Text or Icon re-run ApplyRules through their change callbacks, while CenterText is read only
 * when one of those or a new template triggers it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace pelnerix.Controls
{
    /// <summary>
    ///     Represents a Button control, which reacts to the Click event.
    /// </summary>
    public class PelnerixButton : Control
    {
        /// <summary>
        /// Has no change callback, so a new value shows only after the next template application or
        /// the next Text or Icon change.
        /// </summary>
        public static readonly DependencyProperty CenterTextProperty =
            DependencyProperty.Register("CenterText",
                typeof(bool),
                typeof(PelnerixButton),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsMultiLineTextProperty =
            DependencyProperty.Register("IsMultiLineText",
                typeof(bool),
                typeof(PelnerixButton),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ButtonClickProperty =
            DependencyProperty.Register("ButtonClick",
                typeof(ICommand),
                typeof(PelnerixButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text",
                typeof(string),
                typeof(PelnerixButton),
                new PropertyMetadata(null, OnTextChanged));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon",
                typeof(ImageSource),
                typeof(PelnerixButton),
                new PropertyMetadata(null, OnIconChanged));

        /// <summary>
        /// Template parts, null until OnApplyTemplate finds them by name; ApplyRules does nothing
        /// unless all four are present.
        /// </summary>
        private Image _icon;

        private Border _border;

        private TextBlock _text;

        private StackPanel _stackPanel;

        static PelnerixButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PelnerixButton), new FrameworkPropertyMetadata(typeof(PelnerixButton)));
        }

        public override void OnApplyTemplate()
        {
            // The as casts leave a field null when a part is missing or of another type, and
            // ApplyRules runs here so values set before the template existed are applied.
            _icon = GetTemplateChild("PART_Icon") as Image;
            _text = GetTemplateChild("PART_Text") as TextBlock;
            _stackPanel = GetTemplateChild("PART_Panel") as StackPanel;
            _border = GetTemplateChild("PART_Border") as Border;
            ApplyRules();

            base.OnApplyTemplate();
        }

        public bool IsMultiLineText
        {
            get => (bool) GetValue(IsMultiLineTextProperty);
            set
            {
                SetValue(IsMultiLineTextProperty, value);
            }
        }

        public bool CenterText
        {
            get => (bool) GetValue(CenterTextProperty);
            set
            {
                SetValue(CenterTextProperty, value);
            }
        }

        public ICommand ButtonClick
        {
            get =>
                (ICommand) GetValue(ButtonClickProperty);
            set =>
                SetValue(ButtonClickProperty, value);
        }

        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public ImageSource Icon
        {
            get =>
                (ImageSource) GetValue(IconProperty);
            set =>
                SetValue(IconProperty, value);
        }

        /// <summary>
        /// Can fire before any template is applied; ApplyRules then returns early and the later
        /// OnApplyTemplate call catches up.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PelnerixButton)?.ApplyRules();
        }

        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PelnerixButton)?.ApplyRules();
        }

        private void ApplyRules()
        {
            if (_icon == null || _text == null || _stackPanel == null || _border == null)
                return;

            // Only the left text margin changes; the other three sides are copied from the current
            // margin so template values survive.
            if (Icon != null)
            {
                _icon.Visibility = Visibility.Visible;
                _text.Margin = new Thickness(
                    10,
                    _text.Margin.Top,
                    _text.Margin.Right,
                    _text.Margin.Bottom);
            }
            else
            {
                _icon.Visibility = Visibility.Collapsed;
                _text.Margin = new Thickness(
                    0,
                    _text.Margin.Top,
                    _text.Margin.Right,
                    _text.Margin.Bottom);
            }

            // Null, empty or whitespace-only text collapses the text block.
            if (string.IsNullOrWhiteSpace(Text))
            {
                _text.Visibility = Visibility.Collapsed;
            }
            else
            {
                _text.Visibility = Visibility.Visible;
            }

            // Text != null is a looser test than the one above, so whitespace-only text with an
            // icon still takes this branch. With a border 40 high, the icon gets a left margin of
            // 16 and a right margin of 10, and the text's left margin goes back to 0, overriding
            // the 10 set above.
            if (Icon != null && Text != null && CenterText == false)
            {
                _stackPanel.HorizontalAlignment = HorizontalAlignment.Left;
                _icon.Margin = new Thickness(
                    _border.Height * 0.4,
                    _icon.Margin.Top,
                    _border.Height * 0.25,
                    _icon.Margin.Bottom);

                _text.Margin = new Thickness(
                    0,
                    _text.Margin.Top,
                    _text.Margin.Right,
                    _text.Margin.Bottom);
            }
        }
    }
}
