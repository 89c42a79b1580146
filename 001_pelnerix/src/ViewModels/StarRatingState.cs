using GalaSoft.MvvmLight;

namespace pelnerix.ViewModels
{
    /// <summary>
    /// One star of the dashboard rating: its value (1 to 5) and whether it is lit.
    /// </summary>
    public class StarRatingState : ObservableObject
    {
        private bool _isChecked;

        public StarRatingState(bool isChecked, int starValue)
        {
            _isChecked = isChecked;
            StarValue = starValue;
        }

        public int StarValue { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }
    }
}
