using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using pelnerix.Models;
using GalaSoft.MvvmLight;
using log4net;
using pelnerix.Utilities;
using System.Reflection;
using pelnerix.Helper;

namespace pelnerix.ViewModels
{
    /// <summary>
    /// View model for one signature definition. Tracks whether its key or file content has been
    /// checked and is valid, and drives automatic updates and removals of installed signatures.
    /// </summary>
    public class SignatureDefinitionItemViewModel : ViewModelBase
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Cancels whatever check is currently running so that only the latest
        /// user edit determines the valid/invalid state.
        /// </summary>
        private CancellationTokenSource _checkCts;

        /// <summary>
        /// Delay applied before checking a pasted signature key, so the check
        /// only runs once the user has finished typing rather than on every
        /// keystroke.
        /// </summary>
        private const int KeyCheckDebounceMs = 300;

        private bool _contentValid;
        private bool _contentValidated;
        private bool _contentValidation;
        private string _errorMessageTooltip;
        private bool _isNew;
        private ApplicationMainViewModel _mainViewModel;
        private string _virtualFileName;

        public SignatureDefinitionItemViewModel(ApplicationMainViewModel model)
        {
            Definition = new SignatureDefinition();

            //reset visual validator flags
            ContentValidation = false;
            ContentValidated = false;
            ContentValid = false;

            _mainViewModel = model;
        }

        public SignatureDefinitionItemViewModel(ApplicationMainViewModel model, SignatureDefinition definition)
        {
            Definition = definition;

            //reset visual validator flags
            ContentValidation = false;
            ContentValidated = false;
            ContentValid = false;

            _mainViewModel = model;
        }

        public SignatureDefinition Definition { get; private set; }

        public bool IsNew
        {
            get => _isNew;
            set { _isNew = value; RaisePropertyChanged("IsNew"); }
        }
        public bool ContentValid
        {
            get => _contentValid;
            private set { _contentValid = value; RaisePropertyChanged("ContentValid"); }
        }
        public bool ContentValidated
        {
            get => _contentValidated;
            private set { _contentValidated = value; RaisePropertyChanged("ContentValidated"); }
        }
        public bool ContentValidation
        {
            get => _contentValidation;
            private set { _contentValidation = value; RaisePropertyChanged("ContentValidation"); }
        }
        public string ErrorMessageTooltip
        {
            get => _errorMessageTooltip;
            set { _errorMessageTooltip = value; RaisePropertyChanged("ErrorMessageTooltip"); }
        }

        public string VirtualFileName
        {
            get => _virtualFileName;
            internal set { _virtualFileName = value; RaisePropertyChanged("VirtualFileName"); }
        }

        /// <summary>
        /// The key is trimmed and, if blank, is marked as not validated without calling the server.
        /// </summary>
        public void SetKeyToUse(string key)
        {
            // Clear any previous signature
            ClearPreviousSignature();

            // Check the key starting a bit after the last keystroke; the
            // definition is only committed once the check has passed.
            SetCheckingResult(CheckKey, key?.Trim(), !string.IsNullOrWhiteSpace(key), KeyCheckDebounceMs);
        }

        public void SetFileToUse(string fileName)
        {
            // Clear any previous signature
            ClearPreviousSignature();

            // No debounce here - the file name only changes when a complete
            // path has been produced by the file dialog.
            SetCheckingResult(CheckFile, fileName, !string.IsNullOrWhiteSpace(fileName), 0);
        }

        /// <summary>
        /// Resets the definition back to a not-yet-used state. Called when the
        /// current source (key or file) is discarded before a valid one is set.
        /// </summary>
        private void ClearPreviousSignature()
        {
            Definition.HTML = string.Empty;
            Definition.Key = string.Empty;
            Definition.KeyHTML = string.Empty;
        }
        public string UpdateSignature()
        {
            string key = Definition.Key;

            // Only key-based signatures can be updated from the server
            if (string.IsNullOrEmpty(key))
                return null;

            // Never auto-update a definition that hasn't been installed yet
            if (_isNew)
                return null;

            SignatureCheckResult result = SignatureMethods.CheckSignature(key);
            IEmailClient client = EmailClientReader.getInstance().InstalledEmailClients?.FirstOrDefault(c => c.Name.Equals(Definition.Client));
            IEmailAccount account = client?.Accounts?.FirstOrDefault(a => a.Name.Equals(Definition.Email));

            if (result.Status == SignatureStatusEnum.NotFound)
            {
                // Removal needs three NotFound results in a row, so a single transient miss on the
                // server does not uninstall a signature. Any Valid result resets the count.
                int count = KeyNotFoundTracker.Increment(key);
                log.Warn($"Signature key {key} not found on server ({count}/3 consecutive polls)");

                if (count >= KeyNotFoundTracker.UninstallThreshold)
                {
                    // Only remove when both the client and the account are still
                    // installed - otherwise there is nothing left that could still
                    // hold a copy of the signature.
                    if (client != null && account != null)
                    {
                        log.Info($"Deactivating signature after {count} consecutive not-found results, Client: {client.Name}, Account {account.Name}");
                        SignatureRemove remove = new SignatureRemove(client, account, Definition, _mainViewModel.SignatureRepository);
                        remove.RemoveSignature();
                    }
                    else
                    {
                        log.Warn($"Key {key} confirmed gone but its client/account is no longer installed - nothing to remove");
                    }

                    // Reset after acting, so a key that comes back later starts counting from zero
                    // again.
                    KeyNotFoundTracker.Clear(key);
                }

                return null;
            }

            if (result.Status == SignatureStatusEnum.Valid)
                KeyNotFoundTracker.Clear(key);

            // Only rewrite the signature when its content has actually changed
            if (result.Status == SignatureStatusEnum.Valid &&
                !StringUtils.MD5Hash(Definition.KeyHTML).Equals(StringUtils.MD5Hash(result.Html)))
            {
                if (client == null || account == null)
                {
                    log.Warn($"Key {key} changed but its client/account is no longer installed - nothing to update");
                    return null;
                }

                log.Info($"Preparing to automatic update, Client: {client.Name}, Account {account.Name}");

                // Never replace a signature underneath a still-open dialog. Check whether
                // any of this app's own windows still have an Owner - i.e. a modal dialog
                // raised by this app is occupying the dialog loop.
                if (!Application.Current.Dispatcher.Invoke(() => Application.Current.Windows
                        .Cast<Window>()
                        .Any(w => w.Owner != null)))
                {
                    // KeyHTML is only updated when the install really happens, so an update
                    // skipped because of an open dialog is retried on the next poll.
                    Definition.KeyHTML = result.Html;
                    Definition.LastUpdated = result.LastUpdated;

                    // Keep the live preview in sync with what was just written.
                    if (_mainViewModel.CurrentSignature == this)
                        _mainViewModel.HTMLPreview = result.Html;

                    log.Info($"Automatic update, Client: {client.Name}, Account {account.Name}");

                    SignatureInstall install = new SignatureInstall(client, account, Definition, _mainViewModel.SignatureRepository);
                    // Returns whatever DoAll returns. Every path that skips the install returns
                    // null.
                    return install.DoAll();
                }
                else
                {
                    log.Info($"Modal dialog is shown, aborting automatic update, Client: {client.Name}, Account {account.Name}");
                }
            }

            return null;
        }

        /// <summary>
        /// Re-checks existing content without debounce. A definition that already has file HTML is
        /// marked valid without being read again.
        /// </summary>
        public void Validate()
        {
            if (!string.IsNullOrWhiteSpace(Definition.HTML))
            {
                // File-based source - the file was just checked, so there is nothing
                // left to fetch and no reason to debounce.
                ContentValidated = true;
                ContentValid = true;
                ContentValidation = false;
            }
            else
            {
                // Key-based or empty definitions are re-fetched from the server. With an empty key
                // the check simply reports invalid.
                SetCheckingResult(CheckKey, Definition.Key, true, 0);
            }
        }

        /// <summary>
        /// Runs a content check on a background thread , applying any debounce delay first.
        /// 
        /// The check is cancellable: a new one supersedes whatever is already running, and a
        /// check that finishes after it has been superseded is discarded rather than allowed
        /// to overwrite the state of a newer one. Without this the validity flags could end
        /// up reflecting a key the user edited several seconds ago.
        /// </summary>
        private async void SetCheckingResult(Func<string, CancellationToken, bool> action, string argument, bool setValidated, int debounceMs)
        {
            // Cancel the previous check before replacing the source, so its late result is dropped
            // by the IsCancellationRequested test below.
            _checkCts?.Cancel();
            CancellationTokenSource cts = new CancellationTokenSource();
            _checkCts = cts;
            CancellationToken token = cts.Token;

            // Show the "checking" state straight away; ContentValidated stays false until this
            // check completes, which keeps CanInstall false meanwhile.
            ContentValidated = false;
            ContentValidation = true;
            ErrorMessageTooltip = null;

            try
            {
                // With setValidated false (empty key or file name) no check runs, and the flags
                // end up as not valid and not validated.
                bool isValid = false;

                if (setValidated)
                {
                    // Let keystrokes settle, so a long paste-in-progress isn't
                    // validated character by character.
                    if (debounceMs > 0)
                        await Task.Delay(debounceMs, token);

                    // The action runs on a pool thread and sets ErrorMessageTooltip and Definition
                    // fields from there, while the flags below are set back on the caller's
                    // context after the await.
                    isValid = await Task.Run(() => action(argument, token), token);
                }

                // Discard the result if this check has been superseded
                if (token.IsCancellationRequested)
                    return;

                ContentValid = isValid;
                ContentValidated = setValidated;
                ContentValidation = false;
                RaisePropertyChanged("CanInstall");
            }
            catch (OperationCanceledException)
            {
                // A newer check was started - leave its status untouched
            }
            catch (Exception ex)
            {
                log.Error("Error during content check", ex);

                // Only let the failure through if it's still the latest check
                if (!token.IsCancellationRequested)
                {
                    ContentValid = false;
                    ContentValidated = setValidated;
                    ContentValidation = false;
                    RaisePropertyChanged("CanInstall");
                }
            }
        }

        private bool CheckFile(string fileName, CancellationToken token)
        {
            if (!File.Exists(fileName))
            {
                ErrorMessageTooltip = "File not exists.";
                return false;
            }

            string content;
            try
            {
                content = File.ReadAllText(fileName);

                // A simple presence test for an "<html" tag, ignoring case. It does not parse or
                // validate the document.
                if (content.IndexOf("<html", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    ErrorMessageTooltip = "File seems to not contain valid HTML";
                    return false;
                }
            }
            catch (Exception ex)
            {
                ErrorMessageTooltip = "File cannot be opened" + Environment.NewLine + ex.Message;
                return false;
            }

            // Stop here if a newer check has started, so a superseded file never overwrites
            // Definition.HTML.
            if (token.IsCancellationRequested)
                return false;

            DateTime d = DateTime.Now;
            Definition.HTML = content;
            // The generated name is only assigned once. Format is HHmmssddMM plus the last two
            // year digits, e.g. 14:05:09 on 3 July 2024 gives "pelnerix140509030724".
            if (string.IsNullOrEmpty(Definition.SignatureFileName))
                Definition.SignatureFileName = "pelnerix" + TwoDigits(d.Hour) + TwoDigits(d.Minute) + TwoDigits(d.Second) + TwoDigits(d.Day) + TwoDigits(d.Month) + TwoDigits(d.Year);
            return true;
        }

        /// <summary>
        /// Zero-pads to two digits and keeps only the last two, e.g. 7 gives "07" and 2024 gives
        /// "24".
        /// </summary>
        private string TwoDigits(int number)
        {
            string result = "00" + number.ToString();
            return result.Substring(result.Length - 2);
        }

        private bool CheckKey(string key, CancellationToken token)
        {
            try
            {
                SignatureCheckResult result = SignatureMethods.CheckSignature(key);

                if (token.IsCancellationRequested)
                    return false;

                ErrorMessageTooltip = result.CheckMessage;
                if (result.Status != SignatureStatusEnum.Valid)
                    return false;

                // The checked key is always kept; HTML and timestamp are only overwritten on a new
                // definition. An installed one keeps its stored KeyHTML, so UpdateSignature can
                // still detect the change.
                Definition.Key = key;
                if (_isNew)
                {
                    Definition.KeyHTML = result.Html;
                    Definition.LastUpdated = result.LastUpdated;
                }

                if (string.IsNullOrEmpty(Definition.SignatureFileName))
                {
                    string baseName = BaseEmailClient.ValidateSignatureName(key);
                    string fileName = baseName;
                    int i = 1;
                    // Adds a suffix until the name is unique, e.g. key "abc" gives "abc-01", then
                    // "abc-02". The suffix follows the ValidateSignatureName result, and past 99 it
                    // keeps only the last two digits.
                    while (_mainViewModel.Signatures.FirstOrDefault(d => string.Equals(d.Definition.SignatureFileName, fileName)) != null)
                    {
                        string number = "00" + (i++).ToString();
                        fileName = baseName + "-" + number.Substring(number.Length - 2);
                    }
                    Definition.SignatureFileName = fileName;
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error during checking signature", ex);
                return false;
            }
        }
    }
}
