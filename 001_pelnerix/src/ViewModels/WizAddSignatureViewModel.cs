/*
 * Drives the wizard page that adds a signature. On entering, it builds a new, uniquely named
 * signature item with the next palette color, adds it to the parent's list, makes it current and
 * remembers the previous current one. The page listens to the item's PropertyChanged to re-raise
 * CanInstall, and both AddSignature and Cancel unhook that handler before leaving. AddSignature
 * copies the chosen client, account and name into the definition and hands it to the dashboard
 * page, while Cancel removes the item and restores the earlier selection. When no client is
 * installed and no signature exists, or the Outlook store edition is chosen, a dialog offers to
 * open the store link.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using pelnerix.Helper;
using pelnerix.Models;
using pelnerix.Utilities;
using pelnerix.Views;

namespace pelnerix.ViewModels
{
    public class WizAddSignatureViewModel : WizardAccountPageBase
    {
        public SignatureDefinitionItemViewModel PreviousSignature { get; set; }

        public WizAddSignatureViewModel()
        {
            // Setting KeyMode runs SetKeyUse, which only sets the prompt and button texts here,
            // because Key is still null and no parent is touched.
            KeyMode = true;
        }
        public override void OnEnterPage()
        {
            base.OnEnterPage();

            // Drops any account or client left over from an earlier visit; the client setter also
            // empties EmailAccounts.
            CurrentEmailAccount = null;
            CurrentEmailClient = null;

            // With no supported client and no signature yet, show the store
            // edition prompt instead of an empty page.
            if (EmailClients.Count == 0 && ParentViewModel.Signatures.Count == 0)
            {
                // Passing false shows the no-clients line together with the store prompt.
                ShowOutlookStoreInfo(false);

                // Nothing else to do here - send them back to the
                // first page so the signature list doesn't sit empty.
                GoTo(0, false);
                // Returning before the item is built leaves the signature list and the current
                // signature unchanged.
                return;
            }

            // With exactly one client it is preselected, and the client setter then preselects its
            // account if that is the only one; a store-edition client also raises the store dialog
            // here.
            if (EmailClients.Count == 1)
                CurrentEmailClient = EmailClients[0];

            // New Signature building stuff
            int i = 1;
            // Tries "Signature Name 1", "Signature Name 2" and so on until no existing definition
            // has that name, compared case-insensitively; e.g. with 1 and 2 taken, the name
            // becomes "Signature Name 3".
            do
            {
                SignatureName = $"Signature Name {i++}";
            } while (ParentViewModel.Signatures.FirstOrDefault(c => c.Definition.Name.Equals(SignatureName, System.StringComparison.OrdinalIgnoreCase)) != null);

            SignatureDefinitionItemViewModel definitionItem = new SignatureDefinitionItemViewModel(ParentViewModel);

            // Cycle through the palette, one color per signature.
            int paletteSize = PaletteUtils.GetColors().Count;
            // The count is taken before the new item is added, so with 8 palette colors, 0
            // signatures gives ordinal 7, 1 gives 0 and 2 gives 1.
            definitionItem.Definition.ClientColor = PaletteUtils.GetColorName(PaletteUtils.GetColorByOrdinal((ParentViewModel.Signatures.Count + paletteSize - 1) % paletteSize));

            // Any change on the item, such as its check finishing, refreshes this page's
            // CanInstall.
            definitionItem.PropertyChanged += DefinitionItem_PropertyChanged;

            definitionItem.Definition.Name = SignatureName;
            // Marks the definition as not yet installed, so CheckKey stores the fetched HTML and
            // UpdateSignature leaves it alone.
            definitionItem.IsNew = true;
            PreviousSignature = ParentViewModel.CurrentSignature;
            ParentViewModel.Signatures.Add(definitionItem);
            // The item must be current before Key and FileName are reset below, because their
            // setters forward the value to ParentViewModel.CurrentSignature.
            ParentViewModel.CurrentSignature = definitionItem;

            // Passing null clears the new item's definition and leaves it unvalidated, so
            // CanInstall stays false until a key or file passes its check.
            Key = null;
            FileName = null;
            KeyMode = true;
        }

        /// <summary>
        /// After the base setter has set the client and its accounts, choosing the Outlook store
        /// edition raises the store-info dialog at once.
        /// </summary>
        public override IEmailClient CurrentEmailClient
        {
            get => base.CurrentEmailClient;

            set
            {
                base.CurrentEmailClient = value;

                if (value is OutlookStoreEdition)
                {
                    ShowOutlookStoreInfo(true);
                }
            }
        }

        /// <summary>
        /// Shows a modal confirm dialog owned by the main window. Only an explicit OK (a true
        /// result) opens the store link; cancel or close (false or null) does nothing.
        /// </summary>
        private void ShowOutlookStoreInfo(bool showStoreInfo)
        {
            ConfirmDialogViewModel confirmDialogViewModel;

            if (showStoreInfo)
            {
                confirmDialogViewModel = new ConfirmDialogViewModel { Message = Brand.NewOutlookPrompt };
            }
            else
            {
                confirmDialogViewModel = new ConfirmDialogViewModel
                {
                    Message = "No supported Email clients were detected.",
                    Message2 = Brand.NewOutlookPrompt
                };
            }

            confirmDialogViewModel.ShowCancel = true;
            confirmDialogViewModel.ShowStoreInfo = showStoreInfo;

            bool? dialogResult = new ConfirmDialog(confirmDialogViewModel)
            {
                Owner = Application.Current.MainWindow
            }.ShowDialog();

            if (dialogResult.HasValue && dialogResult.Value)
            {
                Process.Start(Brand.NewOutlookUrl);
            }
        }

        /// <summary>
        /// Re-raises CanInstall for every property change on the item, whatever its name.
        /// </summary>
        private void DefinitionItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged("CanInstall");
        }

        public string SignatureName { get; private set; }

        /// <summary>
        /// Flipping KeyMode re-sends the stored key or file to the item, so it is checked again
        /// from the other source.
        /// </summary>
        public SafeRelayCommand ToggleMode => new SafeRelayCommand(() => KeyMode = !KeyMode);
        public SafeRelayCommand AddSignature => new SafeRelayCommand(() =>
        {
            // Unhooked first so the item no longer drives this page once it has been handed on.
            ParentViewModel.CurrentSignature.PropertyChanged -= DefinitionItem_PropertyChanged;

            SignatureDefinition definition = ParentViewModel.CurrentSignature.Definition;

            // Client and account must both be set here; CanInstall is only true when they are.
            definition.Client = CurrentEmailClient.Name.ToString();
            definition.Email = CurrentEmailAccount.Name.ToString();
            definition.Name = SignatureName;

            // CreateSignature below relies on NextPage having made the dashboard the current page;
            // with any other page, the as cast yields null.
            NextPage();

            (ParentViewModel.CurrentPage as WizDashboardViewModel).CreateSignature(CurrentEmailClient, CurrentEmailAccount, ParentViewModel.SignatureRepository, definition);
        });

        public SafeRelayCommand Cancel => new SafeRelayCommand(() =>
        {
            ParentViewModel.CurrentSignature.PropertyChanged -= DefinitionItem_PropertyChanged;
            // Removes the unfinished item and makes the signature that was current before this
            // page current again.
            ParentViewModel.Signatures.Remove(ParentViewModel.CurrentSignature);
            ParentViewModel.CurrentSignature = PreviousSignature;
            Return();
        });

        /// <summary>
        /// This page turns off the add action that WizardPageBase enables by default.
        /// </summary>
        public override bool AddEnabled => false;
    }
}
