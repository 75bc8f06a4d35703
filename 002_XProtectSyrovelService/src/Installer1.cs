/*
 * Registers the program as an automatically started Windows service running under LocalSystem.
 * RunInstaller(true) lets the installer tool find this class, and InitializeComponent adds both
 * installers.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace XProtectSyrovelService
{
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private IContainer components = null;
        private ServiceInstaller serviceInstaller1;
        private ServiceProcessInstaller serviceProcessInstaller1;

        public Installer1()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Detects malfunction of XProtect video servers.";
            this.serviceInstaller1.DisplayName = "Contoso XProtect SYROVEL Service";
            this.serviceInstaller1.ServiceName = "ContosoXProtectSyrovelService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // Installer1
            // 
            this.Installers.AddRange(new Installer[] {
                this.serviceInstaller1,
                this.serviceProcessInstaller1});
        }
    }
}
