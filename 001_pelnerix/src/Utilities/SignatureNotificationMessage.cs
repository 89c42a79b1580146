namespace pelnerix.Utilities
{
    /// <summary>
    /// Sent through the Messenger by the view models; the main window shows Message in a tray
    /// notification.
    /// </summary>
    public class SignatureNotificationMessage
    {
        public SignatureNotificationMessage(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
