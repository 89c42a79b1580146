/*
 * Base for signature operations on one client and account. It holds the targets and offers two
 * UI-thread steps: closing the client with the user's consent before a change, and reopening it
 * afterwards. MakeSureAppIsNotRunning sets WasRunning when it closes the client, and Reopen reads
 * it. Both calls must therefore go to the same instance, in that order.
 */
using System.Windows.Threading;
using log4net;
using System.Reflection;
using pelnerix.Api.Repository;
using pelnerix.Models;
using pelnerix.ViewModels;

namespace pelnerix.Utilities
{
    public abstract class SignatureMethodsBase
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public abstract string ReopenMessage { get; }
        public IClientRepository Repository { get; private set; }
        public IEmailClient Client { get; private set; }
        public IEmailAccount Account { get; private set; }
        public SignatureDefinition Definition { get; private set; }
        public Dispatcher Dispatcher { get; set; }
        public bool WasRunning { get; set; }

        public SignatureMethodsBase(IEmailClient client, IEmailAccount account, SignatureDefinition definition, IClientRepository repository)
        {
            Client = client;
            Account = account;
            Definition = definition;
            Repository = repository;
            WasRunning = false;
            // Read from Application.Current when the instance is built, so construction needs a
            // running WPF application.
            Dispatcher = System.Windows.Application.Current.Dispatcher;
        }


        public virtual bool MakeSureAppIsNotRunning()
        {
            // Off the UI thread it calls itself again, synchronously, through the Dispatcher, so
            // the dialog is built on the UI thread and the caller still gets the result.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() =>
                {
                    return MakeSureAppIsNotRunning();
                });
            }
            // A client that is not running returns true at once, with no dialog and WasRunning
            // unchanged.
            if (Client.Process.IsRunning())
            {
                log.Info("Process is running, try to shutdown");
                var dialog = new Views.ConfirmDialog(new ConfirmDialogViewModel()
                {
                    Message = Client.Name + " must be closed before continuing.",
                    Message2 = "Close " + Client.Name + " now?"
                });
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                var result = dialog.ShowDialog();
                // ShowDialog returns a nullable; only an explicit true counts as consent, and
                // false or null aborts.
                if (result.HasValue && result.Value == true)
                {
                    log.Info("Continue with closing");
                    if (Client.Process.Close(Client))
                    {
                        log.Info("Client " + Client.DisplayName + " closed");
                    }
                    else
                    {
                        log.Info("Client " + Client.DisplayName + " not closed, process aborted");
                        return false;
                    }
                    // Set only after a successful close, so Reopen restarts only a client this
                    // instance closed.
                    WasRunning = true;
                }
                else
                {
                    log.Info("User-aborted process");
                    return false;
                }
            }
            return true;
        }

        public void Reopen(bool withoutOpeningProposition)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() =>
                {
                    Reopen(withoutOpeningProposition);
                });
                return;
            }
            // A client closed by this instance is restarted without asking. Otherwise the user is
            // asked, unless withoutOpeningProposition is true.
            if (WasRunning)
            {
                Client.Process.Start();
            }
            else if (!WasRunning && !withoutOpeningProposition)
            {
                var dialog = new Views.ConfirmDialog(new ConfirmDialogViewModel()
                {
                    Message = ReopenMessage,
                    Message2 = "Would you like to open " + Client.Name + " now?"
                });
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value == true)
                {
                    Client.Process.Start();
                }
            }
        }
    }
}
