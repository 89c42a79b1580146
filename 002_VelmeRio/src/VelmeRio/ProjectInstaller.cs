/*
 * Installer component that registers the service to run under LocalSystem with automatic start,
 * using names taken from the brand settings.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace VelmeRio
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            // Runs first, so the brand values set below replace the fixed names from
            // InitializeComponent.
            InitializeComponent();

            // Service identity is per brand so both installs coexist
            // (install and uninstall use the same names).
            serviceInstaller.ServiceName = pelnerix.Brand.ServiceName;
            serviceInstaller.DisplayName = pelnerix.Brand.ServiceDisplayName;
            serviceInstaller.Description = pelnerix.Brand.ServiceDescription;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the account installer and the service installer and adds both to Installers; the
        /// constructor replaces the three name fields set here.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();
            //
            // serviceProcessInstaller
            //
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.ServiceName = "PelnerixUpdater";
            this.serviceInstaller.Description = "BrasaLin + AlnoTro updater";
            this.serviceInstaller.DisplayName = "PELNERIX + AlnoTro Updater";
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller,
                this.serviceInstaller});
        }
    }
}
