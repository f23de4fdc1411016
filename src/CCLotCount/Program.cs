using System.ServiceProcess;

namespace CCLotCount {
	static class Program {
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main() {
			// Hands svcLotCount to ServiceBase.Run, which blocks until the service stops.
			ServiceBase[] ServicesToRun = new ServiceBase[] { new svcLotCount() };
			ServiceBase.Run(ServicesToRun);
		}
	}
}
