using System.Windows.Controls;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for StarsRating.xaml
    /// </summary>
    public partial class StarsRating : UserControl
    {
        /// <summary>
        /// Markup-only control; it binds the dashboard view model's stars and rating commands.
        /// </summary>
        public StarsRating()
        {
            InitializeComponent();
        }
    }
}
