/*
 * Constructing StartUpdater starts a WebSocketServer and stops it once StartAsync completes.
 */
using System;
using System.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;


namespace Belnenex {
	internal class StartUpdater {
		public StartUpdater () {
			// This call is not awaited, so the constructor returns while StartAsync is still
			// pending.
			ElectronUpdater(null);
		}

		// start updater
		static async Task ElectronUpdater(string[] args)	{
			var server = new WebSocketServer();
			await server.StartAsync();
			server.Stop();
		}
	}
}
