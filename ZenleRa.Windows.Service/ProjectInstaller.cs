/*
 * Registers the service to run as LocalSystem with automatic start under AutoUpdater.SERVICE_NAME
 * and starts it once installed. It also stores the licenseKey install parameter in settings.bin in
 * the install folder.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using ZenleRa.Windows.Service.Updater;

namespace ZenleRa.Windows.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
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
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.ServiceName = AutoUpdater.SERVICE_NAME;
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

            //# Service Events
            this.serviceInstaller1.AfterInstall += serviceInstaller1_AfterInstall;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.serviceProcessInstaller1, this.serviceInstaller1});
        }

        /// <summary>
        /// Starts the service straight after registration, so no reboot or manual start is needed.
        /// </summary>
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            var scManager = new System.ServiceProcess.ServiceController(AutoUpdater.SERVICE_NAME);
            scManager.Start();
        }

        public override void Install(IDictionary stateSaver)
        {
            // base.Install runs both child installers, including the service start above, before
            // settings.bin is written.
            base.Install(stateSaver);

            // A missing licenseKey parameter yields an empty line in the file.
            var licenseKey = Context.Parameters["licenseKey"];

            using (TextWriter writer = new StreamWriter(Path.Combine(Context.Parameters["INSTALLDIR"], "settings.bin")))
            {
                writer.WriteLine(licenseKey);
                writer.Close();
            }
        }

        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
    }
}
