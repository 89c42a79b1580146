/*
 * Holds one signature and the options for installing it. Through MvvmLight's ViewModelBase it
 * raises property-change notifications for the properties a view binds to. LastUpdated is kept as
 * text and is turned into a local DateTime on demand.
 */
using GalaSoft.MvvmLight;
using System;

namespace pelnerix.Models
{
    public class SignatureDefinition : ViewModelBase
    {
        private string _clientColor;
        private string _name;
        private string _client;
        private string _email;
        // A new signature is installed for replies and forwards, as the repository upgrade and the seeds set it.
        private bool _forReplies = true;
        private bool _forForwards = true;
        private string _lastUpdated;
        private string _signatureFileName;

        public int Id { get; set; }

        public string Name { get { return this._name; } set { this._name = value; RaisePropertyChanged("Name"); } }
        public string Client { get { return this._client; } set { this._client = value; RaisePropertyChanged("Client"); } }
        public string Email { get { return this._email; } set { this._email = value; RaisePropertyChanged("Email"); } }
        public string ShortEmail { get; set; }
        /// <summary>
        /// Plain auto-properties such as this one raise no change notification.
        /// </summary>
        public string HTML { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// The email clients install this value when HTML is null, empty or whitespace.
        /// </summary>
        public string KeyHTML { get; set; }
        public int SignatureId { get; set; }
        public string ClientColor { get { return _clientColor; } set { _clientColor = value; RaisePropertyChanged("ClientColor"); } }

        /// <summary>
        /// Set by the email clients on install: eM Client stores the name its database returns, and
        /// Mailbird stores "-".
        /// </summary>
        public string SignatureFileName
        {
            get
            {
                return _signatureFileName;
            }
            set
            {
                this._signatureFileName = value;
                RaisePropertyChanged("SignatureFileName");
            }
        }

        public string LastUpdated
        {
            get { return this._lastUpdated; }
            set
            {
                this._lastUpdated = value;
                RaisePropertyChanged("LastUpdated");
                // LastUpdatedDateTime is derived from this text, so its binding is told to refresh
                // too.
                RaisePropertyChanged("LastUpdatedDateTime");
            }

        }

        public DateTime LastUpdatedDateTime
        {
            get
            {
                // Empty text yields the current local time. Parsing uses en-US formats, and a
                // failed parse leaves DateTime.MinValue. A parsed value without an offset has Kind
                // Unspecified, which ToLocalTime treats as UTC and shifts by the local offset;
                // DateTime.Now is already local and stays unchanged.
                DateTime parsedDate = DateTime.Now;
                if (!string.IsNullOrEmpty(this.LastUpdated))
                {
                    DateTime.TryParse(this.LastUpdated, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), System.Globalization.DateTimeStyles.None, out parsedDate);
                }
                return parsedDate.ToLocalTime();
            }
        }


        //
        // Install For Replies
        //
        public bool ForReplies { get { return this._forReplies; } set { this._forReplies = value; RaisePropertyChanged("ForReplies"); } }

        //
        // Install For Forwards
        //
        public bool ForForwards { get { return this._forForwards; } set { this._forForwards = value; RaisePropertyChanged("ForForwards"); } }
    }
}
