/*
 * Plays the wizard intro as a chain of SVG animations in an embedded CefSharp browser. Once the
 * browser initializes, the first animation loads and a one-shot timer fires 5.5 seconds later to
 * swap in the second. That handler starts another one-shot timer, which loads the third animation
 * one second later. Timer callbacks run on a pool thread, so both timer handlers re-invoke
 * themselves on the UI dispatcher before touching the browser.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using pelnerix.Utilities;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for WizIntroView.xaml
    /// </summary>
    public partial class WizIntroView : UserControl
    {
        /// <summary>
        /// Keeps the current one-shot timer referenced so it is not collected before firing; each
        /// step replaces it.
        /// </summary>
        private Timer _switchAnimationTimer;

        public WizIntroView()
        {
            this.InitializeComponent();

            this.Intro.IsBrowserInitializedChanged += this.Intro_IsBrowserInitializedChanged;
        }

        private void Intro_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                string animationSvg = GetResources.ReadResource("pelnerix.Resources.Animations.pelnerix-first-animation-logo.svg");
                this.Intro.LoadHtml(animationSvg);
                this.SetTopMargin(120);
                // A period of Timeout.Infinite makes the timer fire once, 5500 ms after this line.
                this._switchAnimationTimer = new Timer(this.SecondMovie, null, 5500, Timeout.Infinite);
            }
            catch { }
        }

        private void SetTopMargin(int pixels)
        {
            Thickness margin = this.Intro.Margin;
            margin.Top = pixels;
            this.Intro.Margin = margin;
        }

        private void SecondMovie(object state)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => this.SecondMovie(state));
                return;
            }
            try
            {
                string animationSvg = GetResources.ReadResource("pelnerix.Resources.Animations.pelnerix-first-animation-speech-intro-17-09-19.svg");
                // Hidden while the new content and margin are applied, then shown again.
                this.Intro.Visibility = Visibility.Hidden;
                this.Intro.LoadHtml(animationSvg);
                this.SetTopMargin(28);
                this.Intro.Visibility = Visibility.Visible;
                this._switchAnimationTimer = new Timer(this.ThirdMovie, null, 1000, Timeout.Infinite);
            }
            catch { }
        }

        private void ThirdMovie(object state)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => this.ThirdMovie(state));
                return;
            }
            try
            {
                string animationSvg = GetResources.ReadResource("pelnerix.Resources.Animations.pelnerix-first-animation-speech-loop-17-09-19.svg");
                this.Intro.Visibility = Visibility.Hidden;
                this.Intro.LoadHtml(animationSvg);
                this.SetTopMargin(28);
                this.Intro.Visibility = Visibility.Visible;
            }
            catch { }
        }
    }
}
