/*
 * Version 14.0 variant that reuses the 12.0 profile layout and registry logic, changing only
 * Version and Name.
 */
using pelnerix.Utilities;
using log4net;
using Microsoft.Win32;
using System;

namespace pelnerix
{
    public class OutlookEmailClient2010 : OutlookEmailClient2007
    {
        public OutlookEmailClient2010(RegistryView regView) : base(regView)
        {
        }

        protected override void SetClientInfo()
        {
            Version = "14.0";
            Name = "Outlook 2010";
        }
    }
}
