/*
 * Registers the program as a Windows service named NortaRio when the .NET installer tool runs, and
 * the tool finds this class through RunInstaller(true).
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace NortaRio
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        /****************************************************************************
        *
        * Constructor
        *
        ****************************************************************************/
        public ProjectInstaller()
        {
            // Builds the two installers and adds them to Installers, and without this call nothing
            // is registered. The service runs as LocalSystem, starts automatically and depends on
            // the Spooler service, so Windows starts the spooler first.
            InitializeComponent();
        }

        private void ServiceProcessInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
        }

        /****************************************************************************
        *
        * Clean up any resources being used.
        *
        **************************************************************************/
        protected override void Dispose(bool disposing)
        {
            // Managed resources are released only when this is called from Dispose(), not from a
            // finalizer, while base.Dispose runs in both cases.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /****************************************************************************
        *
        * Initialize the service isntaller variables
        *
        ****************************************************************************/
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
            this.serviceProcessInstaller.AfterInstall += new InstallEventHandler(this.ServiceProcessInstaller_AfterInstall);
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "PT Publisher Service";
            this.serviceInstaller.DisplayName = "PT Publisher Service";
            this.serviceInstaller.ServiceName = "NortaRio";
            this.serviceInstaller.ServicesDependedOn = new string[] {
"Spooler"
};
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // NortaRio
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});

        }
    }//END OF ProjectInstaller
} //END OF NAMESPACE NortaRio
