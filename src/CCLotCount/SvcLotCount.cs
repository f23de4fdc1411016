/*
 * Runs as a Windows service whose five-second timer calls Proc.Execute with one shared log. The
 * tick handler disables the timer while working and re-enables it afterwards, so later ticks wait
 * for Execute to finish, and exceptions are logged rather than stopping the service.
 */
using NorleRio;
using System;
using System.ServiceProcess;
using System.Timers;

namespace CCLotCount {
	public partial class svcLotCount : ServiceBase {
		System.Timers.Timer mainTimer = new System.Timers.Timer();
		private Proc proc = new Proc();
		private MessLog mess = new MessLog(@"log\CCLotCount.log");
		public svcLotCount() {
			InitializeComponent();
			mainTimer.Elapsed += mainTimer_Tick;
		}

		protected override void OnStart(string[] args) {
			mainTimer.Interval = 5000;
			mainTimer.AutoReset = true;
			mainTimer.Enabled = true;
		}

		protected override void OnStop() {
			mainTimer.Enabled = false;
			mess.Flush("CCLotCount stopped");
		}

		private void mainTimer_Tick(object sender, EventArgs e) {
			mainTimer.Enabled = false;
			try {
				proc.Execute(mess);
			} catch (Exception exception) {
				mess.Flush("Timer exception:" + exception.Message);
			} finally {
				mainTimer.Enabled = true;
			}
		}
	}
}
