/*
 * Base for wizard pages: a page gets ParentViewModel and the navigation actions NextPage,
 * PreviousPage, GoTo and Return from outside, and overrides the empty hooks as it needs.
 */
using System;
using System.Collections.ObjectModel;
using pelnerix.Helper;
using pelnerix.Models;
using GalaSoft.MvvmLight;

namespace pelnerix.ViewModels
{
    public abstract class WizardPageBase : ViewModelBase
    {
        public virtual bool AddEnabled => true;
        public virtual ApplicationMainViewModel ParentViewModel { get; set; }
        /// <summary>
        /// These actions stay null until assigned, and invoking one before then throws.
        /// </summary>
        public Action NextPage { get; set; }
        public Action PreviousPage { get; set; }
        public Action<int, bool> GoTo { get; set; }
        public Action Return { get; set; }

        public virtual void OnEnterPage()
        {
        }

        public virtual void OnLeavePage()
        {
        }

        public virtual void OnCurrentSignatureChanged()
        {
        }

        /// <summary>
        /// The installed email clients.
        /// </summary>
        public ObservableCollection<IEmailClient> EmailClients => EmailClientReader.getInstance().InstalledEmailClients;
    }
}
