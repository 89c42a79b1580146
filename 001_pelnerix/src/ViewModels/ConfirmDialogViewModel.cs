/*
 * Holds the texts, checkbox state and visibility switches a confirmation dialog binds to. Both
 * commands report the choice through Close, true for OK and false for Cancel, so Close must be set
 * before either runs.
 */
using System;
using pelnerix.Utilities;

namespace pelnerix.ViewModels
{
	public class ConfirmDialogViewModel
	{
		public ConfirmDialogViewModel()
		{
			ShowCancel = true;
			ShowCheckbox = false;
		}

		public string Message { get; set; }
		public string Message2 { get; set; }
		public string Message3 { get; set; }
		public string CheckBoxText { get; set; }
		public bool CheckBoxValue { get; set; }
		public bool ShowCheckbox { get; set; }
		public bool ShowStoreInfo { get; set; }

		public Action<bool> Close { get; set; }

		/// <summary>
		/// A new command is built on every read.
		/// </summary>
		public SafeRelayCommand CancelClick =>
                       new SafeRelayCommand(delegate()
                       {
                           Close(false);
                       });

		public SafeRelayCommand OkClick => 
                       new SafeRelayCommand(delegate
                       {
                           Close(true);
                       });


		public bool ShowCancel
		{
			get;
			set;
		}
	}
}
