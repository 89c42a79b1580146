/*
 * Drives the main window of the signature tool. It loads signature definitions from the repository
 * into a bound collection and picks the start page of a four-page wizard (intro, add signature,
 * dashboard, preview). It also keeps each signature's label numbered per mail client. A
 * thread-pool timer first fires ten seconds after start; each pass installs pending installer
 * seeds, then asks the server which signature keys changed and refreshes those signatures, sending
 * one notification message when any update reports something. Pages receive navigation delegates
 * from this view model and are told when the current signature or page changes. Commands start a
 * service-driven update, a bug report or the support page.
 */
using CefSharp.Wpf;
using pelnerix.Api.Repository;
using pelnerix.Helper;
using pelnerix.Models;
using pelnerix.Utilities;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using pelnerix.Provisioning;

namespace pelnerix.ViewModels
{
    public class ApplicationMainViewModel : ViewModelBase
    {
        /// <summary>
        /// Set until the first pass that reaches the update loop finishes without throwing; that
        /// pass refreshes every keyed signature whatever the server reports.
        /// </summary>
        bool _firstTime = true;
        readonly IClientRepository _signatureRepository = new Repository(); // Makes a call to SignatureRepository => to UserProfile.SQLite3()
        /// <summary>
        /// Keeps passes from overlapping: a tick arriving while a pass, from the timer or from the
        /// startup seed task, is still running returns at once.
        /// </summary>
        private bool _timerInProcess = false;
        /// <summary>
        /// Once set, later exceptions in timer passes are no longer logged, so a recurring failure
        /// is written to the log a single time.
        /// </summary>
        private bool _timerErrorReported = false;
        /// <summary>
        /// Kept in a field so Dispose can stop it.
        /// </summary>
        private readonly System.Threading.Timer _updateSignaturesTimer;
        public ApplicationMainViewModel()
        {
            try
            {
                EditingInProcess = false;  // Not in the signature edit page yet!

                log.Info("Starting main view model initialization");

                // init email client helper
                EmailClientReader ec = EmailClientReader.getInstance();
                // Installed clients must be known before CreateVirtualFileNames runs below, since
                // it looks their display names up.
                ec.InitEmailClients();
                log.Info($"InitEmailClients succeeded, Clients count: {ec.InstalledEmailClients.Count}");

                // Setup wizard pages
                Pages = GeneratePages();
                log.Info($"Pages generated");


                // Read Signatures defenitions
                Signatures = new ObservableCollection<SignatureDefinitionItemViewModel>(_signatureRepository.Clients().Select(c => new SignatureDefinitionItemViewModel(this, c)));
                // Names are built once here, before the handler is attached; from then on every
                // add or remove in Signatures renumbers all of them.
                CreateVirtualFileNames();
                Signatures.CollectionChanged += Signatures_CollectionChanged;
                log.Info("Signatures read from database " + Signatures.Count);

                // Go to the first page with signatures or settings at the end
                if (Signatures.Count == 0)
                {
                    // Page indexes follow the order in GeneratePages: 0 intro, 1 add signature, 2
                    // dashboard, 3 preview.
                    CurrentPageNumber = 0;
                    log.Info("Go to intro page");
                }
                else
                {
                    // Chosen while the page number is still 0 and no signature was current, so the
                    // setter saves nothing.
                    CurrentSignature = Signatures[0];                        // pick first
                    CurrentPageNumber = 2;   // dashboard
                    log.Info($"Go to dashboard page");

                    // Only runs when signatures exist; fills colors and other blank fields of
                    // definitions loaded without them.
                    CheckColors();
                    log.Info("Go to dashboard page");
                }

                CurrentPage = Pages[CurrentPageNumber];

                log.Info($"Initializing logs");
                // The path comes from the logfilelocation app setting or, when absent, SQLite.txt
                // in the logs folder under the brand data folder of the user profile; environment
                // variables such as %USERPROFILE% are expanded either way.
                var textWriterTraceListener = new TextWriterTraceListener(Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["logfilelocation"] ?? ("%USERPROFILE%\\" + Brand.DataFolderName + @"\logs\SQLite.txt")),  "textWriterListener");
                Trace.Listeners.Add(textWriterTraceListener);


                // Validate Items
                log.Info($"Before checking signatures");
                // Runs synchronously on the constructing thread, before the timer exists.
                ValidateItems();

                // update signatures
                int checkMinutes;
                // A missing setting uses 120; a non-numeric value or one below 1 also falls back
                // to 120, so "0" and "abc" both give a two-hour period.
                if (!int.TryParse(ConfigurationManager.AppSettings["checkForSignatureUpdatesMinutesInterval"] ?? "120", out checkMinutes) || checkMinutes < 1)
                    checkMinutes = 120;                 // check every two hours
                log.Info($"Setup validation timer, interval {checkMinutes} min");

                // The callback runs on a thread-pool thread; TimerValidateItems itself skips runs
                // that overlap or that come during editing.
                _updateSignaturesTimer = new System.Threading.Timer(e =>
                   {
                       TimerValidateItems();
                   },
                   null,
                   TimeSpan.FromSeconds(10),              // Wait 10 sec. then start to check after app update.
                   TimeSpan.FromMinutes(checkMinutes));   // Frequency of updates.

                // If the installer left seeds in the registry, install them in the
                // background instead of waiting for the next timer tick
                if (SeedStore.HasPending(_seedState))
                {
                    // _seedState has a field initializer, which runs before the constructor body,
                    // so it is already set when HasPending reads it.
                    log.Info("Seeds: pending seeds found, running the seed pass now");
                    // This task shares the _timerInProcess guard with the timer, so a first tick
                    // arriving while it runs is skipped.
                    Task.Run(() => TimerValidateItems());
                }
            }
            catch (Exception e)
            {
                // A failure anywhere above skips every later step, including creating the timer.
                log.Error($@"Exception in application MainViewModel Constructor", e);
            }
        }

        /// <summary>
        /// Passed both to SeedStore.HasPending in the constructor and to each SeedProvisioner, so
        /// both read the same store.
        /// </summary>
        private readonly ISeedStateStore _seedState = new RegistrySeedStateStore();

        /// <summary>
        /// Reads the seeds dropped by the installer and applies every one of them that
        /// was not applied yet.
        /// </summary>
        private void RunSeedPass()
        {
            // Called from TimerValidateItems, which runs on thread-pool threads, hence the
            // dispatcher hop below.
            SeedList seeds = SeedStore.ReadSeeds();
            if (seeds.Count == 0)
            {
                return;
            }

            // The provisioner gets delegates rather than values: installed clients, current
            // definitions, the per-key check, and an installer that runs SignatureInstall.DoAll
            // for a client, account and definition.
            var provisioner = new SeedProvisioner(
                () => EmailClientReader.getInstance().InstalledEmailClients,
                // Refresh at call time on purpose, so that signatures applied
                // earlier in the same run are seen as installed.
                () => Signatures.Select(s => s.Definition).ToList(),
                SignatureMethods.CheckSignature,
                (client, account, definition) => new SignatureInstall(client, account, definition, _signatureRepository).DoAll(),
                _seedState);

            IList<SeedResult> results = provisioner.Run(seeds);

            // Only applied seeds that produced a definition are added to the list; other outcomes
            // are only counted in the log line.
            var installed = results.Where(r =>
                r.Outcome == SeedOutcome.Applied && r.Definition != null).ToList();

            log.Info($"Seeds: pass for push {seeds.PushStamp} finished, {installed.Count} installed, " +
                     $"{results.Count(r => r.Outcome == SeedOutcome.Pending)} pending, " +
                     $"{results.Count(r => r.Outcome == SeedOutcome.Skipped || r.Outcome == SeedOutcome.AlreadyInstalled)} already done, " +
                     $"{results.Count(r => r.Outcome == SeedOutcome.NotFound || r.Outcome == SeedOutcome.Failed)} failed");

            if (installed.Count == 0)
            {
                return;
            }

            // The provisioner ran off-thread; the view model binds a collection the
            // GUI is listening to, so hop onto the GUI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Each Add raises CollectionChanged, so virtual file names are rebuilt once per
                // installed signature.
                foreach (SeedResult result in installed)
                {
                    Signatures.Add(new SignatureDefinitionItemViewModel(this, result.Definition));
                }

                // On the intro page Signatures[0] becomes current and the dashboard opens with the
                // return page reset to 0.
                if (CurrentPageNumber == 0)
                {
                    // first run, no signatures yet: jump to the dashboard
                    CurrentSignature = Signatures[0];
                    GoTo(2, false);
                }
            });
        }

        /// <summary>
        /// Labels each signature with its client's display name, cut before the parenthesis, plus a
        /// two-digit counter per client. Example: two signatures whose client shows as "Mail
        /// (Desktop)" become "Mail 01" and "Mail 02"; the substring ends one character before "(",
        /// dropping the space.
        /// </summary>
        public void CreateVirtualFileNames()
        {
            EmailClientReader ec = EmailClientReader.getInstance();
            Dictionary<string, int> clientDictionary = new Dictionary<string, int>();

            for (int i = 0; i < Signatures.Count; i++)
            {
                int counter = 0;
                string clientName = Signatures[i].Definition.Client;
                // Signatures with a blank client keep their label and advance no counter.
                if (string.IsNullOrWhiteSpace(clientName)) continue;

                try
                {
                    // With no matching client FirstOrDefault yields null and reading DisplayName
                    // throws; a display name without "(" makes Substring throw; both cases land in
                    // the catch.
                    string clientDisplayName = ec.InstalledEmailClients?.FirstOrDefault(c => c.Name.Equals(clientName)).DisplayName;
                    clientDisplayName = clientDisplayName.Substring(0, (clientDisplayName.IndexOf("(") - 1));
                    if (!clientDictionary.TryGetValue(clientDisplayName, out counter))
                        clientDictionary[clientDisplayName] = counter = 1;
                    else
                        clientDictionary[clientDisplayName] = counter = counter + 1;
                    Signatures[i].VirtualFileName = $"{clientDisplayName} {counter.ToString("D2")}";
                }
                catch (Exception)
                {
                    // Without a display name the raw client name is numbered the same way.
                    clientDictionary[clientName] = counter = (clientDictionary.TryGetValue(clientName, out counter) ? counter : 0) + 1;
                    // Raw names share the dictionary with trimmed display names, so a raw name
                    // equal to one of them continues that count.
                    Signatures[i].VirtualFileName = clientName + " " + counter.ToString("D2");
                }
            }
        }

        /// <summary>
        /// Fires on every add, remove or replace in Signatures.
        /// </summary>
        private void Signatures_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            CreateVirtualFileNames();
        }

        public bool EditingInProcess { get; set; }

        public string InstallFileName { get; internal set; }

        #region Update logic

        private bool _isUpdateAvailable;
        /// <summary>
        /// Setting it also re-evaluates InstallUpdate, whose CanExecute reads this flag.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get => _isUpdateAvailable;
            set
            {
                _isUpdateAvailable = value;
                RaisePropertyChanged("IsUpdateAvailable");
                _installUpdate?.RaiseCanExecuteChanged();
            }
        }


        private SafeRelayCommand _installUpdate = null;

        /// <summary>
        /// Created on first read and cached; enabled only while IsUpdateAvailable is true.
        /// </summary>
        public SafeRelayCommand InstallUpdate => _installUpdate ?? (_installUpdate = new SafeRelayCommand(() =>
        {
            this.RunUpdate();
        }, () => IsUpdateAvailable));

        /// <summary>
        /// Sends custom command 222 to the service named by Brand.ServiceName, waits up to 30
        /// seconds for it to report Running, then shuts this app down. A missing service or a
        /// timeout throws; the error is logged, false is returned and the app keeps running.
        /// </summary>
        public bool RunUpdate()
        {
            try
            {
                using var controller = new System.ServiceProcess.ServiceController(Brand.ServiceName);
                controller.ExecuteCommand(222);
                controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                Microsoft.Shell.SingleInstance<ValreNia.App>.Cleanup();
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception e)
            {
                log.Error("Error in RunUpdate", e);
                return false;
            }
        }

        #endregion

        #region Timer logic 
        /// <summary>
        /// One polling pass. It installs pending seeds, then refreshes signatures whose keys the
        /// server reports as changed. It also refreshes, on the first pass, every keyed signature,
        /// and on every pass keys still marked not-found and keys IsSigStudioKey accepts. Returned
        /// notifications are joined, one per line, into a single message.
        /// </summary>
        private void TimerValidateItems()
        {
            // A tick skipped while another pass runs, while editing or while the add page (1) is
            // open is not retried before the next period.
            if (_timerInProcess) return;
            if (EditingInProcess) return;
            if (CurrentPageNumber == 1) return;             // This is the add account screen. It means we are in the process of registering a new signature

            _timerInProcess = true;
            try
            {

                // Seeds go first, so signatures they install are refreshed in this same pass.
                RunSeedPass();

                // The finally block still clears the in-process flag on this early return.
                if (!Signatures.Any()) return;

                StringBuilder stringBuilder = new StringBuilder();
                // Keys accepted by IsSigStudioKey are left out of the server query; the loop below
                // refreshes them on every pass anyway.
                var allKeys = Signatures.Where(r => !string.IsNullOrEmpty(r.Definition.Key) && !SignatureMethods.IsSigStudioKey(r.Definition.Key)).Select(r => (r.Definition.Key, r.Definition.LastUpdated)).ToList();

                log.Info($"Polling server for signature updates, keys: {allKeys.Count}");

                // With no keys the server is not called and nothing counts as changed.
                var changedList = (allKeys.Count > 0 ? SignatureMethods.CheckSignatures(allKeys) : Enumerable.Empty<(string Key, string HTML, string LogoSrc)>()).Select(c => c.Key).ToList();

                log.Info($"Signature updates returned: {changedList.Count()}");

                // A copy, so a signature added on the UI thread meanwhile does not break the loop.
                foreach (var signature in Signatures.ToList())
                {
                    string key = signature.Definition.Key;
                    if (string.IsNullOrEmpty(key))
                        continue;

                    // Also re-check keys whose lookup returned "not found" earlier.
                    bool pending = KeyNotFoundTracker.IsPending(key);

                    if (_firstTime || changedList.Contains(key) || pending || SignatureMethods.IsSigStudioKey(key))
                    {
                        // A null result means there is nothing to report for this signature.
                        string notification = signature.UpdateSignature();
                        if (notification != null)
                            stringBuilder.AppendLine(notification);

                        // If the user starts editing or opens the add page mid-loop, the remaining
                        // signatures wait for the next pass.
                        if (EditingInProcess) break;
                        if (CurrentPageNumber == 1) break;
                    }
                }
                // Cleared even when the loop stopped early, so signatures after the break were not
                // force-refreshed.
                _firstTime = false;
                if (stringBuilder.Length > 0)
                {
                    Messenger.Default.Send(new SignatureNotificationMessage(stringBuilder.ToString()));
                }
            }
            catch (Exception e)
            {
                if (!_timerErrorReported)
                {
                    log.Error("Error TimerValidateItems", e);
                    _timerErrorReported = true;
                }
            }
            finally
            {
                _timerInProcess = false;
            }
        }


        /// <summary>
        /// Runs Validate on each signature in list order; called once, at startup.
        /// </summary>
        private void ValidateItems()
        {
            foreach (var itemToValidate in Signatures)
            {
                itemToValidate.Validate();  // Validate that sig. files are installed
            }
        }
        #endregion

        /// <summary>
        /// Runs only when the first signature has no color. It then assigns colors to every
        /// signature, fills any blank file name and last-updated stamp, and saves each definition.
        /// </summary>
        public void CheckColors()
        {
            if (Signatures.Count == 0) return;
            if (!string.IsNullOrWhiteSpace(Signatures[0].Definition.ClientColor)) return; // there are defined colors return (bail out)

            // there were no signatures earlier, so colors were never assign, fix now
            int i = 0;
            int j = 0;
            while (i < Signatures.Count)
            {
                // j runs 0 to 13 and then restarts at 1: at 13 it is reset to 0 after use and then
                // incremented, so ordinals go 0, 1, …, 13, 1, 2, …
                int color = PaletteUtils.GetColorByOrdinal(j);
                Signatures[i].Definition.ClientColor = PaletteUtils.GetColorName(color);

                var def = Signatures[i].Definition;

                if (string.IsNullOrWhiteSpace(def.SignatureFileName))
                    def.SignatureFileName = BaseEmailClient.ValidateSignatureName(def.Name);

                // A blank stamp gets the current local time in the en-US general pattern, month
                // first with a 12-hour clock.
                if (string.IsNullOrWhiteSpace(def.LastUpdated))
                    def.LastUpdated = DateTime.Now.ToString("G", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));

                _signatureRepository.SaveSignature(Signatures[i].Definition);
                if (j > 12) j = 0;

                ++i;
                ++j;
            }
        }



        #region INotifyPropertyChanged / models

        public IClientRepository SignatureRepository => _signatureRepository;

        /// <summary>
        /// Subscribed only on the current signature, so any property change on it notifies every
        /// page.
        /// </summary>
        private void _currentSignature_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            foreach (var page in Pages)
            {
                page.OnCurrentSignatureChanged();
            }
        }

        SignatureDefinitionItemViewModel _currentSignature;
        /// <summary>
        /// Setting it saves the outgoing definition when the dashboard (page 2) is showing. It also
        /// moves the PropertyChanged subscription to the new item, refreshes the preview and
        /// notifies every page.
        /// </summary>
        public SignatureDefinitionItemViewModel CurrentSignature
        {
            get => _currentSignature;
            set {
                if (_currentSignature != null && CurrentPageNumber == 2) //Save only in the dashboard
                   SignatureRepository.SaveSignature(_currentSignature.Definition);
                if (_currentSignature != null)
                    _currentSignature.PropertyChanged -= _currentSignature_PropertyChanged;

                _currentSignature = value;
                if (value != null)
                    _currentSignature.PropertyChanged += _currentSignature_PropertyChanged;
                SetPreview();

                // notify pages
                foreach (var page in Pages)
                {
                    page.OnCurrentSignatureChanged();
                }

                RaisePropertyChanged("CurrentSignature");
            } 
        }

        /// <summary>
        /// When no signature is current the preview keeps its previous text.
        /// </summary>
        public void SetPreview()
        {
            if (CurrentSignature != null)
                HTMLPreview = string.IsNullOrWhiteSpace(CurrentSignature.Definition.HTML) ? CurrentSignature.Definition.KeyHTML : CurrentSignature.Definition.HTML;
        }

        public ObservableCollection<SignatureDefinitionItemViewModel> Signatures { get; private set; }


        string _htmlPreview;
        public string HTMLPreview
        {
            get => _htmlPreview;
            set
            {
                _htmlPreview = value;
                RaisePropertyChanged("HTMLPreview");
            }
        }

        public ObservableCollection<WizardPageBase> Pages { get; private set; }
        int _currentPageNumber;
        private int _returnPageNumber = -1;
        /// <summary>
        /// Each change stores the old number in _returnPageNumber, which Return goes back to, and
        /// swaps CurrentPage, running the leave and enter hooks. The Pages indexer throws for a
        /// number outside 0 to 3.
        /// </summary>
        public int CurrentPageNumber
        {
            get => _currentPageNumber;
            private set
            {
                _returnPageNumber = _currentPageNumber;
                _currentPageNumber = value;
                this.CurrentPage = Pages[CurrentPageNumber];
                this.RaisePropertyChanged("CurrentPageNumber");
            }
        }
    

        WizardPageBase _currentPage;
        /// <summary>
        /// The outgoing page's OnLeavePage runs before the new page's OnEnterPage.
        /// </summary>
        public WizardPageBase CurrentPage
        {
            get => _currentPage;
            private set
            {
                if (_currentPage != null)
                    _currentPage.OnLeavePage();
                _currentPage = value;
                if (_currentPage != null)
                    _currentPage.OnEnterPage();
                this.RaisePropertyChanged("CurrentPage");
            }
        }


        void NextPage()
        {
            CurrentPageNumber += 1;
        }

        void PreviousPage()
        {
            CurrentPageNumber -= 1;
        }

        /// <summary>
        /// With leaveTraceBack false the return page becomes 0 instead of the page just left, so
        /// Return leads to the intro page.
        /// </summary>
        void GoTo(int pageNumber, bool leaveTraceBack)
        {
            CurrentPageNumber = pageNumber;
            if (!leaveTraceBack)
                _returnPageNumber = 0;
        }

        /// <summary>
        /// Return itself records the page it leaves, so two Returns in a row alternate between two
        /// pages.
        /// </summary>
        void Return()
        {
            CurrentPageNumber = _returnPageNumber;
        }

        /// <summary>
        /// The order here fixes the page numbers used elsewhere in this class.
        /// </summary>
        ObservableCollection<WizardPageBase> GeneratePages()
        {
            return new ObservableCollection<WizardPageBase>() { AttachEvents(new WizIntroViewModel()),
                AttachEvents(new WizAddSignatureViewModel()),
                AttachEvents(new WizDashboardViewModel()),
                AttachEvents(new WizPreviewViewModel()),
            };
        }

        /// <summary>
        /// Gives the page this view model's navigation methods and a reference back to it.
        /// </summary>
        WizardPageBase AttachEvents(WizardPageBase page)
        {
            page.NextPage = NextPage;
            page.PreviousPage = PreviousPage;
            page.GoTo = GoTo;
            page.Return = Return;
            page.ParentViewModel = this;

            return page;
        }
        #endregion

        private SafeRelayCommand _bugReport = null;
        /// <summary>
        /// Created on first read; builds a bug report with no parent view model.
        /// </summary>
        public SafeRelayCommand BugReport => _bugReport ?? (_bugReport = new SafeRelayCommand(() =>
        {
            SignatureMethods.CreateBugReport(parentViewModel: null, log: log);
        }));

        private SafeRelayCommand _askQuestion = null;

        public SafeRelayCommand AskQuestion => _askQuestion ?? (_askQuestion = new SafeRelayCommand(() =>
        {
            try
            {
                // The support URL is built from the running assembly's version; if it cannot be
                // opened the failure is only logged.
                Process.Start(Brand.SupportUrl(Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            }
            catch (Exception e)
            {
                log.Error("Could not open the contact page in the browser", e);
            }
        }));

        /// <summary>
        /// Disposes the timer first so no new pass starts, then the repository that installs in
        /// those passes use.
        /// </summary>
        public void Dispose()
        {
            _updateSignaturesTimer?.Dispose();
            _signatureRepository.Dispose();
        }

        #region Add new signature command
        private SafeRelayCommand _addNewSignature = null;

        public SafeRelayCommand AddNewSignature => _addNewSignature ?? (_addNewSignature = new SafeRelayCommand(() =>
        {
            GoTo(1, true);
            // This means push, so that the "stepBack" button will get the user back to the page he came from, not to the 0 page
        }));
        #endregion

        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// One static logger shared by every instance of this class.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }


    /// <summary>
    /// Holds the text of a signature-update notification under a fixed title.
    /// </summary>
    public class NotificationViewModel : ViewModelBase
    {
        public NotificationViewModel(string message)
        {
            this.Message = message;
        }
        public string Title
        {
            get
            {
                return "Signature updated";
            }
        }

        public string Message { get; set; }

    }

}
