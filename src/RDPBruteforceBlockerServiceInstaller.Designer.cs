using System.ComponentModel;
using System.ServiceProcess;
namespace ValmeFen
{
    [RunInstaller(true)]
    public class RDPBruteforceBlockerServiceInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            // serviceInstaller1
            this.serviceInstaller1.DelayedAutoStart = true;
            this.serviceInstaller1.Description = "Watches the event log for repeated failed RDP logins and blocks the originating IP address in the windows firewall.";
            this.serviceInstaller1.DisplayName = "RDP Brute Force Blocker";
            this.serviceInstaller1.ServiceName = "ValmeFen";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // serviceProcessInstaller1
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // RDPBruteforceBlockerServiceInstaller
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstaller1,
            this.serviceProcessInstaller1});
        }

        public RDPBruteforceBlockerServiceInstaller()
        {
            InitializeComponent();
        }
    }
}
