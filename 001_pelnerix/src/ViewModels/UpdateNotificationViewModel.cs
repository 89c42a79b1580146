/*
 * Supplies the fixed title and the message for a signature-update notice, which names the mail
 * client to restart, plus a command that calls RunUpdate on the main view model.
 */
using pelnerix.Utilities;
using GalaSoft.MvvmLight;

namespace pelnerix.ViewModels
{
    public class UpdateNotificationViewModel : ViewModelBase
    {
        ApplicationMainViewModel model;

        public UpdateNotificationViewModel(ApplicationMainViewModel model)
        {
            this.model = model;
        }
        public string MailClientName { get; set; }
        public string Title => "Signature updated";

        public string Message => $"Your email signature has been edited.\nPlease restart {MailClientName} to push changes.";

        /// <summary>
        /// A new command object is built each time this property is read.
        /// </summary>
        public SafeRelayCommand InstallUpdate => new SafeRelayCommand(() =>
        {
            model.RunUpdate();
        });
    }
}
