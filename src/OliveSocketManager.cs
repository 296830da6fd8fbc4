using System;
using SuperSocket.ClientEngine;
using WebSocket4Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace TrayTest
{
	class OliveSocketManager
	{
		public string ServerHost
		{
			get;
			private set;
		}

		public int ServerPort
		{
			get;
			private set;
		}

		public string ServerURI
		{
			get;
			private set;
		}

		private WebSocket webSocket;
		private WebClient webClient;
		private Components.SocketManagerDelegate handler;

		public OliveSocketManager(Components.SocketManagerDelegate handler, string host, int port, string uri)
		{
			this.handler = handler;
			this.ServerHost = host;
			this.ServerPort = port;
			this.ServerURI = uri;

			webSocket = new WebSocket("ws://" + this.ServerHost + ":" + this.ServerPort + "/" + this.ServerURI);

			webClient = new WebClient();
			webClient.DownloadStringCompleted += RequestCompleted;

			webSocket.Closed += this.webSocket_Closed;

			webSocket.Error += this.webSocket_Error;

			webSocket.MessageReceived += this.webSocket_MessageReceived;

			webSocket.Opened += this.webSocket_Opened;

			// Opening starts the cycle; webSocket_Opened then asks for the snapshot.
			this.webSocket.Open();
		}

		private void performServiceStatusRequest()
		{
			webClient.DownloadStringAsync(new Uri("http://" + this.ServerHost + ":" + this.ServerPort + "/" + "status"));
		}

		private void RequestCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			if (e.Error == null)
			{
				string json = e.Result;
				// Members are matched by property name, serverStatus and clientStatus; a missing
				// member is passed on as null.
				var oliveStatus = JsonConvert.DeserializeObject<Components.OliveStatus>(json);

				handler.handleServerStatus(oliveStatus.serverStatus);
				handler.handleClientStatus(oliveStatus.clientStatus);
			}
			else
			{
				// Nothing is retried here; the next reopen of the socket requests the snapshot
				// again.
				Console.WriteLine("Error: " + e.Error.Message + ", retrying");
			}
		}  

		private void webSocket_Opened(object sender, EventArgs e)
		{
			Console.WriteLine("Openend");
			// The snapshot gives the current state at once, without waiting for the next pushed
			// message.
			performServiceStatusRequest();
			
		}

		private void webSocket_Error(object sender, ErrorEventArgs e)
		{
			// WebSocket4Net raises Closed after every Error, and webSocket_Closed reopens the socket.
			Console.WriteLine("Error: " + e.Exception.Message + ", retrying ("+ webSocket.State +")");
			Components.ServerStatus status = new Components.ServerStatus();
			status.type = Components.ServerStatus.ServerStatusType.UNREACHABLE;
			handler.handleServerStatus(status);
		}

		private void webSocket_Closed(object sender, EventArgs e)
		{
			Console.WriteLine("Closed, opening again");
			// Reopening on every close, including the one after an error, keeps the connection
			// attempts going until the service answers.
			webSocket.Open();
		}

		private void webSocket_MessageReceived(object sender, MessageReceivedEventArgs e)
		{
			// A message is an object whose "response" value is turned back into text and
			// deserialized a second time; messages without "response" or with any other definition
			// are ignored.
			JObject jobject = JObject.Parse(e.Message);
			string definition = jobject["definition"].ToString();
			string response = null;

			if (jobject["response"] != null)
			{
				response = jobject["response"].ToString();
				if (definition.Equals("CLIENT_STATUS"))
				{
					var status = JsonConvert.DeserializeObject<Components.ClientStatus>(response);
						handler.handleClientStatus(status);
				}
				else if (definition.Equals("SERVER_STATUS"))
				{
					var peerStatus = JsonConvert.DeserializeObject<Components.ServerStatus>(response);
						handler.handleServerStatus(peerStatus);
				}
			}
		}
	}
}
