/*
 * Installs the journal service as an automatically starting service under the NetworkService
 * account. Its service name matches the name the service assigns itself at runtime.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace MStarJournal
{
    [RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components;
		private ServiceProcessInstaller MStarJournalProcessInstaller;
		private ServiceInstaller MStarJournalInstaller;
		private EventLog MStarJournalEventLog;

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
            this.MStarJournalProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.MStarJournalInstaller = new System.ServiceProcess.ServiceInstaller();
            this.MStarJournalEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.MStarJournalEventLog)).BeginInit();

            this.MStarJournalProcessInstaller.Account = ServiceAccount.NetworkService;
            this.MStarJournalProcessInstaller.Password = null;
            this.MStarJournalProcessInstaller.Username = null;

            this.MStarJournalInstaller.Description = "MSTAR-TK Fiscal Printer Journaling Service";
            this.MStarJournalInstaller.DisplayName = "MSTAR-TK Journal";
            this.MStarJournalInstaller.ServiceName = "MSTAR-TK Journal Service";
            this.MStarJournalInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

			this.Installers.AddRange(new Installer[] {
            this.MStarJournalProcessInstaller,
            this.MStarJournalInstaller});

			((System.ComponentModel.ISupportInitialize)(this.MStarJournalEventLog)).EndInit();
        }
	}
}
