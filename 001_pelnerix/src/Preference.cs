/*
 * Holds one browser preference as a name/value pair and renders it as a user_pref line. Both
 * setters strip surrounding spaces and double quotes, and setting the name also splits it on dots
 * into SplitName.
 */
using System;

namespace pelnerix
{
    public class Preference
    {
        /// <summary>
        /// Given that the preference name is "browser.startup.page", this array would contain
        /// an entry for each token 
        /// </summary>
        public string[] SplitName { get; private set; }
        /// <summary>
        /// Chooses whether GetPreferenceLine wraps Value in quotes.
        /// </summary>
        public bool Quoted { get; set; }
        public string FullName
        {
            get
            {
                return _FullName;
            }
            set
            {
                if (_FullName != value)
                {
                    _FullName = value.Trim(new char[] { ' ', '\"' });
                    // For "browser.startup.page" this yields three tokens: browser, startup, page.
                    SplitName = _FullName.Split(new char[] { '.' });
                }
            }
        }
        private string _FullName;
        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                if (_Value != value)
                {
                    _Value = value.Trim(new char[] { ' ', '\"' });

                }
            }
        }
        private string _Value;

        public string GetPreferenceLine()
        {
            FullName.Trim(new char[]{' ', '\"'});
            Value.Trim(new char[]{' ', '\"'});
            // With Quoted true, name a.b and value x give user_pref("a.b", "x"); otherwise
            // user_pref("a.b", x);.
            return "user_pref(\"" + FullName + (Quoted ? "\", \"" : "\", ") + Value + (Quoted ? "\");" : ");");
        }
    }
}
