/*
 * Pairs a server and a client status in one JSON snapshot.
 */
namespace TrayTest.Components
{
	public class OliveStatus
	{
		public ServerStatus serverStatus { get; set; }
		public ClientStatus clientStatus { get; set; }
	}
}
