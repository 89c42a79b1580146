// PLACEHOLDER (lead): replaced by the screens helper.
namespace pelnerix.ViewModels
{
    public class StarRatingState : GalaSoft.MvvmLight.ObservableObject
    {
        public StarRatingState(bool isChecked, int starValue) { IsChecked = isChecked; StarValue = starValue; }
        public int StarValue { get; }
        public bool IsChecked { get; set; }
    }
}
