// Stand-in for the Olive service, which is not here: it serves the status, the status socket and
// the configuration page on the port of olive.ini, and proxies nothing. Its client listens on a
// loopback port; its server goes from CONNECTING to CONNECTED a moment after the socket's first
// client.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using STA.Settings;
using WebSocketSharp.Server;

namespace OliveServiceStub
{
	class OliveSocket : WebSocketBehavior
	{
	}

	static class Program
	{
		private static int clientPort;
		private static string serverState = "CONNECTING";

		private static string ClientStatus
		{
			get { return "{\"type\": \"RUNNING\", \"port\": " + clientPort + "}"; }
		}

		private static string ServerStatus
		{
			get { return "{\"type\": \"" + serverState + "\"}"; }
		}

		static void Main()
		{
			int port = new INIFile("olive.ini").GetValue("Config", "Port", 40000);
			var client = new TcpListener(IPAddress.Loopback, 0);
			client.Start();
			clientPort = ((IPEndPoint)client.LocalEndpoint).Port;

			var server = new HttpServer(port);
			server.AddWebSocketService<OliveSocket>("/olive");
			server.OnGet += (sender, e) =>
			{
				string body = e.Request.RawUrl == "/status"
					? "{\"clientStatus\": " + ClientStatus + ", \"serverStatus\": " + ServerStatus + "}"
					: "<html><body><h1>Olive</h1><p>Port: " + port + "</p><p>Client: " + ClientStatus + "</p><p>Server: " + ServerStatus + "</p></body></html>";
				// Mono's WebClient can hang on a kept connection to a service that was stopped.
				e.Response.KeepAlive = false;
				e.Response.ContentType = e.Request.RawUrl == "/status" ? "application/json" : "text/html";
				byte[] bytes = Encoding.UTF8.GetBytes(body);
				e.Response.ContentLength64 = bytes.Length;
				e.Response.OutputStream.Write(bytes, 0, bytes.Length);
				e.Response.Close();
			};
			server.Start();
			Console.WriteLine("OliveService on port " + port + ", client on " + clientPort);

			// The server connects a moment after the socket's first client, and says so over it.
			var sessions = server.WebSocketServices["/olive"].Sessions;
			while (sessions.Count == 0)
				Thread.Sleep(100);
			Thread.Sleep(2000);
			serverState = "CONNECTED";
			sessions.Broadcast("{\"definition\": \"SERVER_STATUS\", \"response\": " + ServerStatus + "}");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
