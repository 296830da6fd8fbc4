/*
 * Holds one server connection state read from a JSON report.
 */
namespace TrayTest.Components
{

	public class ServerStatus
	{
		public enum ServerStatusType
		{
			UNREACHABLE,
			CONNECTING,
			CONNECTED
		};

		public ServerStatusType type { get; set; }
	}

}
