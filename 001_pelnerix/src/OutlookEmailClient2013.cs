/*
 * Variant of OutlookEmailClient2016 that skips its script-based detection and fixes Version at
 * "15.0", so registry paths use that branch.
 */
using pelnerix.Utilities;
using log4net;
using Microsoft.Win32;
using System;

namespace pelnerix
{
    class OutlookEmailClient2013 : OutlookEmailClient2016
    {
        public OutlookEmailClient2013(RegistryView regView) : base(regView)
        {
        }

        protected override void SetClientInfo()
        {
            Version = "15.0";
            Name = "Outlook 2013";
        }
    }
}
