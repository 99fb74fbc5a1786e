using System.ServiceProcess;

namespace MStarJournal
{
	internal static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		private static void Main()
		{
			ServiceBase[] servicesToRun =
			{
				new MStarJournal()
			};
			// Hands the service to the Service Control Manager; returns only when the service
			// stops.
			ServiceBase.Run(servicesToRun);
		}
	}
}
