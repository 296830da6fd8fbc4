namespace TrayTest.Components
{
	/// <summary>
	/// Receives the status reports that OliveSocketManager reads from the service.
	/// </summary>
	interface SocketManagerDelegate
	{
		void handleServerStatus(ServerStatus status);
		void handleClientStatus(ClientStatus status);
	}
}
