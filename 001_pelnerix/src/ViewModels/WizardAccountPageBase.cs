/*
 * Holds the shared state for wizard pages that pick an email client, an account and a signature
 * source. Key and FileName forward each change to the parent's current signature item, which runs
 * the check, and KeyMode decides which source is sent again when the mode flips. CanInstall joins
 * that item's check result with the chosen client and account, and the setters that affect it
 * raise its change notice. Choosing a client clears the account, loads the client's accounts and
 * preselects one when it is the only one.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using pelnerix.Models;
using pelnerix.Utilities;

namespace pelnerix.ViewModels
{
    public abstract class WizardAccountPageBase : WizardPageBase
    {
        protected bool _keyMode;
        protected string _key;
        protected string _fileName;
        private string _selectionModeText;
        private string _buttonDescription;
        private IEmailClient _currentEmailClient;
        private IEmailAccount _currentEmailAccount;
        private List<IEmailAccount> _emailAccounts;

        /// <summary>
        /// True only when there is a current signature whose latest check has finished and passed,
        /// and both a client and an account are chosen. Being computed, it is refreshed only when a
        /// setter raises "CanInstall" explicitly.
        /// </summary>
        public bool CanInstall
        {
            get
            {
                SignatureDefinitionItemViewModel target = ParentViewModel.CurrentSignature;

                if(target == null)
                {
                    return false;
                }
                else
                {
                    return target.ContentValidated &&
                        target.ContentValid 
                        && CurrentEmailAccount != null 
                        && CurrentEmailClient != null;
                }
            }
        }

        public string KeyHTML { get; set; }
        public bool KeyMode
        {
            get => _keyMode;
            // Switching mode re-sends the active source to the item; SetKeyToUse and SetFileToUse
            // both clear the definition first, so content from the other source does not linger.
            protected set
            {
                _keyMode = value;

                if (value)
                {
                    SetKeyUse();
                }
                else
                {
                    SetFileUse();
                }

                RaisePropertyChanged("KeyMode");
            }
        }
        public string FileName
        {
            get => _fileName;
            // Each assignment, null included, restarts the item's check; with no current
            // signature, the value is only stored.
            set
            {
                _fileName = value;
                ParentViewModel.CurrentSignature?.SetFileToUse(value);
                RaisePropertyChanged("FileName");
            }
        }
        public string Key
        {
            get => _key;
            // The item waits out its debounce before checking, so while typing, only the last
            // value is actually checked.
            set
            {
                _key = value;
                ParentViewModel.CurrentSignature?.SetKeyToUse(value?.Trim());
                RaisePropertyChanged("Key");
            }
        }
        public virtual IEmailClient CurrentEmailClient
        {
            get => _currentEmailClient;
            // Clearing the account first keeps a previous client's account from staying selected,
            // and a null client leaves EmailAccounts null; e.g. a client with one account gets it
            // preselected with no further choice needed.
            set
            {
                _currentEmailClient = value;

                CurrentEmailAccount = null;
                EmailAccounts = value != null ? value.Accounts : null;

                if ((EmailAccounts != null) && (EmailAccounts.Count == 1))
                {
                    CurrentEmailAccount = EmailAccounts[0];
                }

                RaisePropertyChanged("CurrentEmailClient");
                RaisePropertyChanged("CanInstall");
            }
        }
        public IEmailAccount CurrentEmailAccount
        {
            get => _currentEmailAccount;
            set
            {
                _currentEmailAccount = value;

                RaisePropertyChanged("CurrentEmailAccount");
                RaisePropertyChanged("CanInstall");
            }
        }

        public List<IEmailAccount> EmailAccounts
        {
            get => _emailAccounts;
            private set
            {
                _emailAccounts = value;
                RaisePropertyChanged("EmailAccounts");
            }
        }

        public string ButtonDescription
        {
            get => _buttonDescription;
            private set { _buttonDescription = value; RaisePropertyChanged("ButtonDescription"); }
        }
        public string SelectionModeText
        {
            get => _selectionModeText;
            protected set { _selectionModeText = value; RaisePropertyChanged("SelectionModeText"); }
        }

        /// <summary>
        /// Opens a single-file picker owned by the main window, filtered to HTML files with an
        /// all-files fallback; a confirmed choice goes through FileName and so starts the check.
        /// </summary>
        public SafeRelayCommand BrowseForFile => new SafeRelayCommand(() =>
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Multiselect = false,
                Title = "Use HTML File",
                Filter = "HTML Files (*.htm, *.html)|*.htm; *.html|All files|*.*"
            };

            // A cancelled dialog keeps the file chosen before.
            if (openFileDialog.ShowDialog(Application.Current.MainWindow) == true)
                FileName = openFileDialog.FileName;
        });

        /// <summary>
        /// The button text names the other mode. A key entered earlier is sent again for checking,
        /// while a null key leaves the item as it is.
        /// </summary>
        private void SetKeyUse()
        {
            SelectionModeText = "Insert your signature key";
            ButtonDescription = "USE" + Environment.NewLine + "FILE";

            if (Key != null)
            {
                ParentViewModel.CurrentSignature?.SetKeyToUse(Key.Trim());
            }
        }

        /// <summary>
        /// Mirrors SetKeyUse for file mode: a stored file name is checked again, and a null one
        /// leaves the item untouched.
        /// </summary>
        private void SetFileUse()
        {
            SelectionModeText = "Your HTML signature file";
            ButtonDescription = "USE" + Environment.NewLine + "KEY";

            if (FileName != null)
            {
                ParentViewModel.CurrentSignature?.SetFileToUse(FileName);
            }
        }
    }
}
