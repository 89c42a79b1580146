using System.Windows.Controls;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for StarsRating.xaml
    /// </summary>
    public partial class StarsRating : UserControl
    {
        /// <summary>
        /// Markup-only control; the XAML holds only the ThumbUp image.
        /// </summary>
        public StarsRating()
        {
            InitializeComponent();
        }
    }
}
