using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace NortaRio
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Registers the process and service installers that run as LocalSystem and start
        /// automatically.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
