/*
 * Drives the dashboard page for the signature selected in the parent view model. SwitchSignature
 * mirrors that signature into key or file mode and picks the installed client and account named in
 * its definition. The update, rename and delete commands close the client through a helper and
 * play a 5-second animation. They then work on background tasks, reopen the client and persist
 * through the parent's repository. A star rating is read from the current user's registry and
 * written back when chosen. A downloaded banner is replaced by a bundled image while it loads.
 */
using pelnerix.Api.Repository;
using pelnerix.Models;
using pelnerix.Provisioning;
using pelnerix.Utilities;
using ValreNia;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace pelnerix.ViewModels
{
	public class WizDashboardViewModel : WizardAccountPageBase
	{
		private string _actionAnimation;
		private const string RATING_KEY_NAME = "Rating";
		private bool _isActionInProgress;
		private Timer _endAnimation;
		/// <summary>
		/// Name of the signature when it was last selected. SaveData compares it with the edited
		/// name to choose between a rename and a plain save, and updates it after a rename.
		/// </summary>
		private string _originalName;
		private readonly BitmapImage _fallback;
		private bool _showStars;
		private int _starsRatingValue;

		private SafeRelayCommand _preview;

		protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private SafeRelayCommand _navigateToPage;

		private SafeRelayCommand _forceUpdate;

		private SafeRelayCommand _startEditing;

		private SafeRelayCommand _saveData;

		private SafeRelayCommand _deleteSignature;

		private SafeRelayCommand _toggleStars;

		private RelayCommand<StarRatingState> _setRating;

		private RelayCommand<StarRatingState> _previewRating;

		private SafeRelayCommand _resetRating;
		private BitmapImage _banner;


		/// <summary>
		/// Builds five unchecked stars valued 1 to 5, then reads the stored rating. A missing key
		/// or an unparsable value leaves Rating at 0.
		/// </summary>
		public WizDashboardViewModel()
		{
			StarsRating = new ObservableCollection<StarRatingState>();

			for (var i = 0; i < 5; ++i)
			{
				StarsRating.Add(new StarRatingState(false, i + 1));
			}

			var rating = 0;

			using (var rk = Registry.CurrentUser.OpenSubKey(Config.REGISTRY_KEY_LOCATION, false))
			{
				if (rk != null)
				{
                    rating = int.TryParse(rk.GetRegValueAsString(RATING_KEY_NAME), out var tmpRating) ? tmpRating : 0;
                }
			}

			Rating = rating;
			
			// Sets TLS 1.2 as the protocol for connections the process makes afterwards through
			// ServicePointManager.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			_fallback = new BitmapImage(new Uri("pack://application:,,,/Resources/banner_fallback.png"));

			// The banner loads asynchronously. Banner returns the bundled fallback while
			// IsDownloading is true, and the completion handler raises the change that swaps the
			// real image in.
			_banner = new BitmapImage();
			_banner.BeginInit();
			_banner.CacheOption = BitmapCacheOption.None;
			_banner.DownloadCompleted += Banner_DownloadCompleted;
			_banner.DownloadFailed += _banner_DownloadFailed;
			_banner.UriSource = new Uri("https://cdn.product.example/img/win/banner-windowsapp.png");
			_banner.EndInit();


		}

		private void _banner_DownloadFailed(object sender, ExceptionEventArgs e)
		{
			
		}


		public override void OnEnterPage()
		{
			base.OnEnterPage();
			// Re-syncs the page with the current signature each time the page is entered.
			OnCurrentSignatureChanged();
		}

		public override void OnCurrentSignatureChanged()
		{
			base.OnCurrentSignatureChanged();

			// Any exception from the sync is logged together with the client and account counts,
			// and is not rethrown.
			try
			{
				SwitchSignature();
			}
			catch (Exception exc)
			{
				log.Error($"Exception in current signature changed",exc);
				log.Debug($"Email clients {EmailClients?.Count}");
				log.Debug($"Email accounts {EmailAccounts?.Count}");
			}
		
		}

		private void SwitchSignature()
		{
			_originalName = ParentViewModel.CurrentSignature?.Definition.Name;

			// With no signature, the page falls back to key mode with no key, file, client or
			// account selected.
			if (ParentViewModel.CurrentSignature == null)
			{
				CurrentEmailAccount = null;
				CurrentEmailClient = null;
				_keyMode = true;
				_key = null;
				FileName = null;
			}
			else
			{
				try
				{
					// Client and account are matched by exact name against the stored definition.
					// When none matches, or the lists are null, the selection becomes null, which
					// DeleteSignature treats as a client that is no longer available.
					CurrentEmailClient = EmailClients?.FirstOrDefault(c =>
                                        c.Name.Equals(ParentViewModel.CurrentSignature.Definition.Client));
					CurrentEmailAccount = EmailAccounts?.FirstOrDefault(a =>
                                       a.Name.Equals(ParentViewModel.CurrentSignature.Definition.Email));
				}
				catch (Exception exception)
				{
					log.Error("Error matching the stored signature to an installed client/account", exception);
				}

				// A non-zero SignatureId marks a key-based signature; zero means the signature was
				// installed from an HTML file.
				if (ParentViewModel.CurrentSignature.Definition.SignatureId != 0)
				{
					_keyMode = true;
					_key = ParentViewModel.CurrentSignature.Definition.Key;
					KeyHTML = ParentViewModel.CurrentSignature.Definition.KeyHTML;
					SelectionModeText = "Your installed signature key";
				}
				else
				{
					_keyMode = false;
					_fileName = ParentViewModel.CurrentSignature.Definition.SignatureFileName;
					SelectionModeText = "Your installed HTML file";
				}
			}
			
			// The mode, key and file-name fields above were written directly, so these
			// notifications are what tell the view that they and the texts derived from them
			// changed.
			RaisePropertyChanged(nameof(KeyMode));
			RaisePropertyChanged(nameof(Key));
			RaisePropertyChanged(nameof(FileName));
			RaisePropertyChanged(nameof(CurrentSignature));
			RaisePropertyChanged(nameof(CanInstall));
			RaisePropertyChanged(nameof(CurrentSignatureText));
			RaisePropertyChanged(nameof(CurrentFileName));
		}

		public bool ShowStars
		{
			get => _showStars;
			set
			{
				_showStars = value;
				RaisePropertyChanged(nameof(ShowStars));
			}
		}


		public string ActionAnimation
		{
			get => _actionAnimation;
			set
			{
				_actionAnimation = value;
				RaisePropertyChanged(nameof(ActionAnimation));
			}
		}

		public bool IsActionInProgress
		{
			get => _isActionInProgress;
			set
			{
				_isActionInProgress = value;
				RaisePropertyChanged(nameof(IsActionInProgress));
			}
		}

		public SignatureDefinitionItemViewModel CurrentSignature => ParentViewModel.CurrentSignature;

		public string CurrentSignatureText
		{
			get
			{
				if(!KeyMode)
					return ParentViewModel.CurrentSignature.Definition.SignatureFileName;

				return Key;
			}
		}

		public string CurrentFileName
		{
			get
			{
				// Shows '-' when there is no signature. Clients that use files show the real
				// signature file name; all others show the virtual one.
				if(ParentViewModel.CurrentSignature == null)
					return "-";

				if(CurrentEmailClient != null && CurrentEmailClient.UsesFiles)
					return ParentViewModel.CurrentSignature.Definition.SignatureFileName;

				return ParentViewModel.CurrentSignature.VirtualFileName;
			}
		}

		public SafeRelayCommand Preview =>
                       _preview ?? (_preview = new SafeRelayCommand(delegate
                       {
	                       GoTo(3, true);
                       }));
		
		/// <summary>
		/// Shows the animation markup read from an embedded resource and marks an action as in
		/// progress. The timer ends it after 5000 ms, the same delay the commands wait before
		/// reopening the client. The field keeps the timer referenced until it fires.
		/// </summary>
		private void RunAnimation(string animation)
		{
			ActionAnimation = GetResources.ReadResource(animation);

			IsActionInProgress = true;

			// A period of Timeout.Infinite makes the timer fire once; it runs on a thread-pool thread, not the
			// UI thread.
			_endAnimation = new Timer(EndAnimation, null, 5000, Timeout.Infinite);
		}



		private void EndAnimation(object state)
		{
			IsActionInProgress = false;
			ActionAnimation = "";
		}


		public SafeRelayCommand NavigateToPage => 
                       _navigateToPage ?? (_navigateToPage = new SafeRelayCommand(delegate
                       {
                           Process.Start("https://product.example");
                       }));

        public bool ShowBanner => Brand.ShowBanner;

		public BitmapImage Banner => _banner.IsDownloading ? _fallback : _banner;

		private void Banner_DownloadCompleted(object sender, EventArgs e)
		{
			RaisePropertyChanged(nameof(Banner));
		}

		/// <summary>
		/// Reinstalls the current signature into its client. CreateSignature reuses this command
		/// for first installs.
		/// </summary>
		public SafeRelayCommand ForceUpdate => 
                       _forceUpdate ?? (_forceUpdate = new SafeRelayCommand(delegate
                       {
                           log.Info("Update signature started");
                           // A non-empty key means a server-backed signature whose HTML is
                           // refreshed first. File-based signatures go straight to installing.
                           var key = ParentViewModel.CurrentSignature.Definition.Key;

                           if (!string.IsNullOrEmpty(key))
                           {
                               log.Info("Key based signature - checking server data");

                               var sigResult = SignatureMethods.CheckSignature(key);

                               // Any status other than Valid stops the update. NotFound gets its
                               // own message and every other status gets the connection message;
                               // Validate is then called on the signature before returning.
                               if (sigResult.Status != SignatureStatusEnum.Valid)
                               {
		                           var message = new SignatureNotificationMessage(
			                           sigResult.Status == SignatureStatusEnum.NotFound
				                           ? "This signature key no longer exists on the server."
				                                            : "Could not download signature from server! Please check internet connection.");

		                           Messenger.Default.Send(message);

								   log.Info("Key based signature - invalid signature - change state and quit");

                                   ParentViewModel.CurrentSignature.Validate();

                                   return; 
                               }

                               log.Info("Key based signature - valid signature - updating HTML to newest");
                               // The newest HTML, preview and update time are written into the
                               // definition before installing.
                               ParentViewModel.CurrentSignature.Definition.KeyHTML = sigResult.Html;
                               ParentViewModel.HTMLPreview = sigResult.Html;
                               ParentViewModel.CurrentSignature.Definition.LastUpdated = sigResult.LastUpdated;

                           }

                           log.Info("Preparing to update");

                           var details = ParentViewModel.CurrentSignature.Definition;

                           // The definition records the client and account now selected, so a
                           // successful install saves them with it.
                           ParentViewModel.CurrentSignature.Definition.Client = CurrentEmailClient.Name;
                           ParentViewModel.CurrentSignature.Definition.Email = CurrentEmailAccount.Name;

						   log.Info($"Preparing to update, Client: {CurrentEmailClient.Name}, Account {CurrentEmailAccount.Name}");

                           var installer = new SignatureInstall(CurrentEmailClient, CurrentEmailAccount, details, ParentViewModel.SignatureRepository);

                           // When this returns false, the update is abandoned before any animation
                           // starts or the client is changed.
                           if (!installer.MakeSureAppIsNotRunning())
                           {
                               log.Info("Application didn't quit, aborting process");
                               return;
                           }

                           log.Info("Starting animation");
                           RunAnimation("pelnerix.Resources.Animations.pelnerix-success-placeholder-17-09-19.svg");

                           // The steps run in order: install, wait 5 seconds to match the
                           // animation, reopen the client, save, then refresh on the UI thread.
                           // A failed install is reported, restarts only a client closed for it and is
                           // not saved again.
                           AggregateException failure = null;
                           Task.Run(() => { installer.InstallSignature(); }).ContinueWith(delegate (Task install)
                           {
                               // Exception is null when the install task succeeded, and holds its
                               // AggregateException when the task threw.
                               failure = install.Exception;
                               Thread.Sleep(5000);

                           }).ContinueWith(delegate
                           {
                               // The argument is true only after a failed install.
                               installer.Reopen(failure != null);
                               if (failure != null)
                               {
                                   log.Error("Signature install failed", failure);
                                   Messenger.Default.Send(new SignatureNotificationMessage("The signature could not be installed."));
                               }
                               else
                                   ParentViewModel.SignatureRepository.SaveSignature(ParentViewModel.CurrentSignature.Definition);
                               // RefreshData posts the re-sync to the UI thread, and it runs after
                               // both success and failure.
                               RefreshData();
                           });
                       }));

		private void RefreshData()
		{
			DispatcherHelper.CheckBeginInvokeOnUI(new Action(delegate
			{
				OnCurrentSignatureChanged();
			}));
		}

		/// <summary>
		/// Finishes a newly built signature. It sets the preview, chooses key mode by whether the
		/// definition has a key, marks the signature as no longer new and creates the virtual file
		/// names. It then installs the signature through ForceUpdate.
		/// </summary>
		internal void CreateSignature(IEmailClient currentEmailClient, IEmailAccount currentEmailAccount,
			IClientRepository signatureRepository, SignatureDefinition def)
		{
			ParentViewModel.SetPreview();

			if(!string.IsNullOrEmpty(def.Key))
				_keyMode = true;
			else
				_keyMode = false;

			ParentViewModel.CurrentSignature.IsNew = false;
			ParentViewModel.CreateVirtualFileNames();
			ForceUpdate.Execute(null);
		}

		public SafeRelayCommand StartEditing => 
            _startEditing ?? (_startEditing = new SafeRelayCommand(delegate
            {
                ParentViewModel.EditingInProcess = true;
            }));

       public SafeRelayCommand SaveData => 
            _saveData ?? (_saveData = new SafeRelayCommand(delegate
            {
                try
                {
                    // A changed name goes through the client rename path. An unchanged name means
                    // only other settings changed, and the definition is saved directly.
                    if (!_originalName.Equals(ParentViewModel.CurrentSignature.Definition.Name))
                    {
                        log.Info($"Rename signature started, old name {_originalName}, new name {ParentViewModel.CurrentSignature.Definition.Name}");

                        var details = ParentViewModel.CurrentSignature.Definition;

                        ParentViewModel.CurrentSignature.Definition.Client = CurrentEmailClient.Name;
                        ParentViewModel.CurrentSignature.Definition.Email = CurrentEmailAccount.Name;

                        log.Info($"Preparing to rename, Client: {CurrentEmailClient.Name}, Account {CurrentEmailAccount.Name}");

                        var renamer = new SignatureRename(CurrentEmailClient, CurrentEmailAccount, details,
                            ParentViewModel.SignatureRepository);

                        if (!renamer.MakeSureAppIsNotRunning())
                        {
                            log.Info("Application didn't quit, aborting process");
                            return;
                        }

                        log.Info("Application didn't quit, aborting process");

                        // When the rename is refused, the edited name is reverted to the original
                        // and nothing is saved.
                        if (!renamer.RenameSignature(_originalName, ParentViewModel.CurrentSignature.Definition.Name))
                        {
                            log.Info("Rename aborted - probably signature with this name already exists");
                            ParentViewModel.CurrentSignature.Definition.Name = _originalName;

                            return;
                        }

                        log.Info("Running animation");

                        RunAnimation("pelnerix.Resources.Animations.pelnerix-success-placeholder-17-09-19.svg");

                        // After the animation delay the client is reopened. Only then does the new
                        // name become the original and get saved.
                        Task.Run(() => { Thread.Sleep(5000); }).ContinueWith(delegate
                            {
                                renamer.Reopen(false);
                             _originalName = ParentViewModel.CurrentSignature.Definition.Name;
                             ParentViewModel.SignatureRepository.SaveSignature(ParentViewModel.CurrentSignature.Definition);
						});
                    }
                    else
                    {
                        log.Info($"Saving changes - only color");

                        ParentViewModel.SignatureRepository.SaveSignature(ParentViewModel.CurrentSignature.Definition);
                    }
                }
                finally
                {
                    // Editing ends on every path, including early returns and exceptions. For a
                    // rename it ends before the delayed save has run.
                    ParentViewModel.EditingInProcess = false;
                }
            }));

		public SafeRelayCommand DeleteSignature => 
                       _deleteSignature ?? (_deleteSignature = new SafeRelayCommand(delegate
                       {
                           // The definition is captured now, so the record deleted later is the
                           // one that was selected when the command started.
                           var signature = ParentViewModel.CurrentSignature.Definition;

                           // Client is no more available
                           if (CurrentEmailClient == null || CurrentEmailAccount == null)
                           {
                               // Without a matched client and account there is nothing to remove
                               // from a mail client. After the same animation delay, only the
                               // stored record and its list entry are removed.
                               log.Info("Running animation");

                               RunAnimation("pelnerix.Resources.Animations.pelnerix-success-placeholder-17-09-19.svg");

                               Task.Run(() => { Thread.Sleep(5000); }).ContinueWith(

                                   delegate
                                   {
                                       DispatcherHelper.CheckBeginInvokeOnUI(new Action(delegate
                                       {
                                           // Repository and list changes run on the UI thread. An
                                           // emptied list sends the wizard back to page 0;
                                           // otherwise the first remaining signature is selected.
                                           ParentViewModel.SignatureRepository.DeleteSignature(signature);

                                           ParentViewModel.Signatures.Remove(ParentViewModel.CurrentSignature);

                                           if (ParentViewModel.Signatures.Count == 0)
                                           {
                                               GoTo(0, false);
                                           }
                                           else
                                               ParentViewModel.CurrentSignature = ParentViewModel.Signatures[0];
                                           
                                       }));
                                   }
                               );

                               return;
                           }

                           // The definition is stamped with the client and account it is being
                           // removed from before the remover is built.
                           ParentViewModel.CurrentSignature.Definition.Client = CurrentEmailClient.Name;
                           ParentViewModel.CurrentSignature.Definition.Email = CurrentEmailAccount.Name;

                           log.Info(
                               $"Preparing to remove, Client: {CurrentEmailClient.Name}, Account {CurrentEmailAccount.Name}");

                           var remover = new SignatureRemove(CurrentEmailClient, CurrentEmailAccount, signature,
                               ParentViewModel.SignatureRepository);

                           // A false return means the client was not closed, and the delete stops
                           // with nothing changed.
                           if (!remover.MakeSureAppIsNotRunning())
                           {
                               log.Info("Deleting aborted by user");
                               return;
                           }

                           log.Info("Running animation");

                           RunAnimation("pelnerix.Resources.Animations.pelnerix-success-placeholder-17-09-19.svg");

                           // Order: remove from the client, wait out the animation, reopen, then
                           // update the repository and list on the UI thread. A failed removal is
                           // reported and keeps the record and the list entry.
                           AggregateException failure = null;
                           Task.Run(() => { remover.RemoveSignature(); }).ContinueWith(delegate (Task remove)
                               {
                                   failure = remove.Exception;
                                   Thread.Sleep(5000);
                               }).ContinueWith(delegate
                               {
                                   // The argument is true only after a failed removal.
                                   remover.Reopen(failure != null);
                               }).
                               ContinueWith(
                                    delegate
                                    {
                                        if (failure != null)
                                        {
                                            log.Error("Signature removal failed", failure);
                                            Messenger.Default.Send(new SignatureNotificationMessage("The signature could not be removed."));
                                            return;
                                        }
                                        // On success this follows the same UI-thread repository
                                        // and list update as the no-client path above.
                                        DispatcherHelper.CheckBeginInvokeOnUI(new Action(delegate
                                        {
                                            ParentViewModel.SignatureRepository.DeleteSignature(signature);

                                            ParentViewModel.Signatures.Remove(ParentViewModel.CurrentSignature);

                                            if (ParentViewModel.Signatures.Count == 0)
                                            {
                                                GoTo(0, false);
                                            }
                                            else
                                                ParentViewModel.CurrentSignature = ParentViewModel.Signatures[0];

                                        }));
                                    }
                               );
                       }));

		public SafeRelayCommand ToggleStars => 
                       _toggleStars ?? (_toggleStars = new SafeRelayCommand(delegate
                       {
                           // Opens the star picker; SetRating closes it again.
                           ShowStars = true;
                       }));

		public RelayCommand<StarRatingState> SetRating => 
                       _setRating ?? (_setRating = new RelayCommand<StarRatingState>(delegate(StarRatingState state)
                       {
                           try
                           {
                               // The chosen star count is shown and kept in Rating. It is then
                               // stored as a string under the current user's registry key, which
                               // the constructor reads back; any failure is only logged.
                               StarsRatingValue = state.StarValue;
                               Rating = state.StarValue;

                               ShowStars = false;

                               using (var rk = Registry.CurrentUser.CreateSubKey(Config.REGISTRY_KEY_LOCATION))
                               {
	                               rk.SetRegValueFromString(RATING_KEY_NAME, Rating.ToString(),
		                               RegistryValueKind.String);
                               }
                           }
                           catch (Exception exception)
                           {
                               log.Error("Error saving rating", exception);
                           }
                       }));

		public RelayCommand<StarRatingState> PreviewRating => 
                       _previewRating ?? (_previewRating = new RelayCommand<StarRatingState>(delegate(StarRatingState state)
                       {
                           try
                           {
                               // Hover preview: lights stars without changing Rating, and
                               // ResetRating later restores the stored count.
                               StarsRatingValue = state.StarValue;
                           }
                           catch (Exception exception)
                           {
                               log.Error("Error previewing rating", exception);
                           }
                       }));

		public SafeRelayCommand ResetRating => 
                       _resetRating ?? (_resetRating = new SafeRelayCommand(delegate
                       {
                           StarsRatingValue = Rating;
                       }));

		public ObservableCollection<StarRatingState> StarsRating { get; set; }

		public int Rating { get; set; }

		public int StarsRatingValue
		{
			// The value is counted from the checked stars rather than read from the field, so it
			// matches what is shown.
			get => StarsRating.Count(p => p.IsChecked);
			set
			{
				_starsRatingValue = value;

				// Stars below the value are checked and the rest are cleared. A value of 3 checks
				// stars 1 to 3 and clears 4 and 5; 0 or less clears all, and 5 or more checks all.
				for (var i = 0; i < 5; ++i)
				{
					if (i < value)
					{
						StarsRating[i].IsChecked = true;
					}
					else
					{
						StarsRating[i].IsChecked = false;
					}
				}
                   
				RaisePropertyChanged(nameof(StarsRatingValue));
			}
		}
	}
}
