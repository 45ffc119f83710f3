/*
 * Registers the service at install time: RunInstaller(true) lets the install tool find this class.
 * It runs three installers, for the process account (LocalSystem), for the service itself
 * (EAndroidTransfer, automatic start) and for the Application event-log source EAndroidTransfer
 * that the service writes to.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace EAndroidTransfer
{   
    [RunInstaller(true)]
    public class EAndroidTransfInstall : Installer
    {
        /// <summary>
        /// The service name and event source set here match those used by EAndroidTransf; a change
        /// to one has to be made in both.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.Diagnostics.EventLogInstaller eventLogInstaller1;
        // Required designer variable.
        private System.ComponentModel.IContainer components = null;

        public EAndroidTransfInstall()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        // Clean up any resources being used.
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1= new System.ServiceProcess.ServiceInstaller();
            this.eventLogInstaller1 = new System.Diagnostics.EventLogInstaller();
            
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;            
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            
            this.serviceInstaller1.Description = "Jalridor Android Transfer Service";
            this.serviceInstaller1.DisplayName = "EAndroidTransfer";
            this.serviceInstaller1.ServiceName = "EAndroidTransfer";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            
            this.eventLogInstaller1.CategoryCount = 0;
            this.eventLogInstaller1.CategoryResourceFile = null;
            this.eventLogInstaller1.Log = "Application";
            this.eventLogInstaller1.MessageResourceFile = null;
            this.eventLogInstaller1.ParameterResourceFile = null;
            this.eventLogInstaller1.Source = "EAndroidTransfer";
            // 
            // EAndroidTransfInstall
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1,
            this.eventLogInstaller1});
        }

        #endregion
    }

   
}
