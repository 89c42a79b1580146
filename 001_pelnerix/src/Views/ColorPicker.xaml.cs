/*
 * Provides a colour picker control that shows a palette in a popup. The chosen colour is stored on
 * the current signature's definition as the name of a PaletteColors member. Opening the popup
 * raises EditingStarted and closing it raises SaveData, so a host can bracket each edit. Property
 * changes are raised by hand because SelectedItem is computed from the data context rather than
 * stored.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using pelnerix.Utilities;
using pelnerix.ViewModels;
using System.Threading.Tasks;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for ColorPicker.xaml
    /// </summary>
    public partial class ColorPicker : UserControl, INotifyPropertyChanged
    {
        public ColorPicker()
        {
            InitializeComponent();
            InitializePalette();
        }

        public event EventHandler SaveData;
        public event EventHandler EditingStarted;

        private void _textBoxOnPopup_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Deferred through the dispatcher so the selection runs after the current mouse-up
            // handling finishes.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                Task.Delay(50);
                ((TextBox)sender).SelectAll();
            }));

        }
        private void TextBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                Task.Delay(50);
                IsOpened = true;
            }));

        }

        private void InitializePalette()
        {
            Palette = PaletteUtils.GetColors();
            RaisePropertyChanged("Palette");
            // SelectedItem is looked up in Palette, so bindings re-read it once the palette is
            // set.
            RaisePropertyChanged("SelectedItem");
        }

        public SingleColor SelectedItem
        {

            get
            {
                // The colour is stored on the signature as a PaletteColors name. An unknown or
                // null name falls back to AppDefault.
                var model = this.DataContext as WizDashboardViewModel;
                // Before the data context is a WizDashboardViewModel there is nothing to select.
                if (model == null)
                    return null;
                var colorName = model.ParentViewModel.CurrentSignature.Definition.ClientColor;
                int color;
                try
                {
                    // Enum.Parse throws on a null or unknown name, and either case falls back to
                    // AppDefault.
                    color = (int)Enum.Parse(typeof(PaletteColors), colorName);
                }
                catch
                {
                    color = (int)PaletteColors.AppDefault;
                }
                // Returns null when no palette entry has that colour value.
                return Palette.FirstOrDefault(x => x.Color == color);
            }

            // Stores the PaletteColors name for value.Color, which is the form the getter parses
            // back.
            set
            {
                (this.DataContext as WizDashboardViewModel).ParentViewModel.CurrentSignature.Definition.ClientColor = Enum.GetName(typeof(PaletteColors), value.Color);
                RaisePropertyChanged("SelectedItem");
            }


        }



        public bool IsClosed
        {
            get { return !IsOpened; }
        }

        private bool _isOpened;
        public bool IsOpened
        {
            get { return _isOpened; }
            set
            {
                _isOpened = value;
                // Only opening raises EditingStarted. Closing is reported through Popup_Closed as
                // SaveData.
                if (value)
                {
                    OnEditingStarted(this, EventArgs.Empty);
                }
                RaisePropertyChanged("IsOpened");
                // Makes bindings re-read the computed selection on each open or close.
                RaisePropertyChanged("SelectedItem");
                RaisePropertyChanged("IsClosed");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<SingleColor> Palette { get; set; }

        public void RaisePropertyChanged(string propertyname)
        {
            // Copied to a local so that a handler removed between the check and the call cannot
            // cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyname));
        }

        private void OnEditingStarted(object sender, EventArgs e)
        {
            EditingStarted?.Invoke(this, EventArgs.Empty);
        }

        private void OnSaveData(object sender, EventArgs e)
        {
            SaveData?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Because the property is expression-bodied, each read creates a new command.
        /// </summary>
        public SafeRelayCommand TogglePicker => new SafeRelayCommand(() =>
        {
            IsOpened = !IsOpened;
        });

        /// <summary>
        /// Every popup close, however it is triggered, raises SaveData.
        /// </summary>
        private void Popup_Closed(object sender, EventArgs e)
        {
            OnSaveData(this, EventArgs.Empty);
        }
    }
}
