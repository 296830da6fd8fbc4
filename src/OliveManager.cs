/*
 * Tracks the Olive service together with its client and server reports, and turns them into a red,
 * yellow or green tray state. That state is applied to the icon, the system proxy and the menu.
 * OliveSocketManager calls handleServerStatus and handleClientStatus from worker threads; each
 * stores the report and calls handleStatusUpdate. handleStatusUpdate rereads the service status,
 * works out the state and posts updateState to the thread that built the manager. Start and stop
 * run PerformAction through a delegate's BeginInvoke, guarded by working, and ServiceCallback
 * works out the state again when the call ends. The Config/Port value in olive.ini sets both the
 * socket port and the configuration page address.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using STA.Settings;

namespace TrayTest
{
	class OliveManager : TrayTest.Components.SocketManagerDelegate
	{
		public static string OLIVE_CONFIG = "olive.ini";
		public static string OLIVE_HOST = "localhost";
		public static int DEFAULT_OLIVE_PORT = 40000;

		public enum OliveState
		{
			RED,
			YELLOW,
			GREEN,
			UNDEFINED
		};

		/// <summary>
		/// Last state applied to the icon. It starts as UNDEFINED so that the first real state
		/// always counts as a change; after construction, only updateState writes it.
		/// </summary>
		private OliveState oliveState;

		private readonly NotifyIcon notifyIcon;

		private OliveSocketManager manager;

		private Components.ClientStatus clientStatus;
		private Components.ServerStatus serverStatus;

		/// <summary>
		/// One icon per state, so updateState can index any state; UNDEFINED shares the red image.
		/// </summary>
		private Dictionary<OliveState, Icon> icons;

		/// <summary>
		/// True while a start or stop call is in flight; startStopService drops further requests
		/// until ServiceCallback clears it.
		/// </summary>
		private bool working;

		private INIFile ini;
		private int port;

		/// <summary>
		/// Set when a start is issued; the next change to GREEN opens the configuration page once
		/// and clears it again.
		/// </summary>
		private bool openOnStart;

		/// <summary>
		/// The thread that owns the icon; reports arrive on worker threads.
		/// </summary>
		private readonly SynchronizationContext uiContext = SynchronizationContext.Current;

		/// <summary>
		/// Cached service status. Every status read and ServiceCallback overwrite it, and
		/// startStopService picks its action from it without reading again.
		/// </summary>
		public ServiceControllerStatus CurrentStatus
		{
			get;
			private set;
		}

		public OliveManager(NotifyIcon notifyIcon)
		{
			this.notifyIcon = notifyIcon;

			icons = new Dictionary<OliveState, Icon>();
			icons.Add(OliveState.UNDEFINED, new Icon("Resources/olive-red.ico"));
			icons.Add(OliveState.RED, new Icon("Resources/olive-red.ico"));
			icons.Add(OliveState.YELLOW, new Icon("Resources/olive-yellow.ico"));
			icons.Add(OliveState.GREEN, new Icon("Resources/olive-green.ico"));

			this.openOnStart = true;

			ini = new INIFile(OLIVE_CONFIG);
			// Falls back to 40000 when the key is absent; the same port feeds both the socket URLs
			// and the configuration page URL.
			port = ini.GetValue("Config", "Port", DEFAULT_OLIVE_PORT);
			Console.WriteLine("HOST: " + OLIVE_HOST + " PORT: " + port);
			manager = new OliveSocketManager(this, OLIVE_HOST, port, "olive");

			this.oliveState = OliveState.UNDEFINED;
			// Must run before startStopService(true), because it fills CurrentStatus, which that
			// call reads; it also posts the first state, so a stopped service shows red with no
			// balloon.
			handleStatusUpdate();

			// With true, a Stopped service is started, and a running or pending one is left alone.
			this.startStopService(true);
		}

		public string getServiceStatusString()
		{
			// Caching the status here is what BuildContextMenu relies on to enable Configure.
			CurrentStatus = OliveService.CurrentStatus();
			switch (CurrentStatus)
			{
				case ServiceControllerStatus.Running:
					return "Running";
				case ServiceControllerStatus.Stopped:
					return "Stopped";
				case ServiceControllerStatus.Paused:
					return "Paused";
				case ServiceControllerStatus.StopPending:
					return "Stopping";
				case ServiceControllerStatus.StartPending:
					return "Starting";
				default:
					return "Status Changing";

			}
		}

		/// <summary>
		/// Paused and Stopped offer Start; every other status, pending ones included, offers Stop.
		/// </summary>
		public string getServiceStartStopString()
		{
			CurrentStatus = OliveService.CurrentStatus();
			switch (CurrentStatus)
			{
				case ServiceControllerStatus.Running:
					return "&Stop";
				case ServiceControllerStatus.Stopped:
					return "&Start";
				case ServiceControllerStatus.Paused:
					return "&Start";
				case ServiceControllerStatus.StopPending:
					return "&Stop";
				case ServiceControllerStatus.StartPending:
					return "&Stop";
				default:
					return "&Stop";
			}
		}

		public void BuildContextMenu(ContextMenuStrip contextMenuStrip)
		{
			contextMenuStrip.Items.Clear();
			// The status item is bold and enabled but has no click handler.
			contextMenuStrip.Items.Add(this.ToolStripMenuItemWithHandler("Status: " +  getServiceStatusString(), true, null));
			contextMenuStrip.Items.AddRange(
				new ToolStripItem[] {
					new ToolStripSeparator(),
					ToolStripMenuItemWithHandler("&Configure", CurrentStatus == ServiceControllerStatus.Running, false, this.openStatusPage_Click),
					ToolStripMenuItemWithHandler( getServiceStartStopString() + " Olive", false, this.handleStartStop_Click),
			});
		}

		void handleStartStop_Click(object sender, EventArgs e)
		{
			startStopService(false);
		}

		/// <summary>
		/// Stopped gives START, Running gives STOP, and any other status keeps STOP. When start is
		/// true, a STOP result is dropped and working is reset, so startup never stops the service.
		/// For example, Stopped with start false gives START, sets openOnStart and runs
		/// PerformAction off this thread, so the menu stays responsive during the wait of up to 60
		/// seconds.
		/// </summary>
		private void startStopService(bool start)
		{
			if (working)
			{
				return;
			}
			working = true;
			OliveService.ServiceAction action = OliveService.ServiceAction.STOP;
			switch (CurrentStatus)
			{
				case ServiceControllerStatus.Stopped:
					action = OliveService.ServiceAction.START;
					break;
				case ServiceControllerStatus.Running:
					action = OliveService.ServiceAction.STOP;
					break;
				default:
					break;
			}
			if (start && action == OliveService.ServiceAction.STOP)
			{
				working = false;
				return;
			}
			if (action == OliveService.ServiceAction.START)
			{
				this.openOnStart = true;
			}

			OliveService.ServiceDelegate serviceDelegate = new OliveService.ServiceDelegate(OliveService.PerformAction);
			// The delegate rides along as the async state so ServiceCallback can call EndInvoke on
			// the same instance.
			serviceDelegate.BeginInvoke(action, new AsyncCallback(this.ServiceCallback), serviceDelegate);
		}

		public void tellServiceToStopQuietly()
		{
			OliveService.StopServiceQuietly();
		}

		/// <summary>
		/// Runs on the thread that ran PerformAction, not on the icon's thread.
		/// </summary>
		private void ServiceCallback(IAsyncResult iar)
		{
			var del = (OliveService.ServiceDelegate)iar.AsyncState;
			// EndInvoke rethrows any exception from PerformAction, as when the service is not
			// installed; working is cleared all the same and the status is read again below.
			try
			{
				this.CurrentStatus = del.EndInvoke(iar);
			}
			catch (Exception)
			{
			}
			working = false;
			// The state is worked out afresh, whether the action succeeded or threw.
			handleStatusUpdate();
		}

		private void openConfigurationPage()
		{
			System.Diagnostics.Process process = new System.Diagnostics.Process();

			try
			{
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.FileName = "http://" + OLIVE_HOST+":"+  port+ "/";
				// Mono's shell execute finds xdg-open off Windows but never runs it, so it is named
				// here.
				if (Environment.OSVersion.Platform == PlatformID.Unix)
				{
					process.StartInfo.Arguments = process.StartInfo.FileName;
					process.StartInfo.FileName = "xdg-open";
				}
				process.Start();
			}
			catch (Exception e)
			{
				// A failure only shows this box; openOnStart has already been cleared by then if
				// the call came from updateState.
				MessageBox.Show(e.Message, "Failed to open configuration.", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		private void openStatusPage_Click(object sender, EventArgs e)
		{
			openConfigurationPage();
		}

		/// <summary>
		/// Builds the tooltip from the counts: 2 enabled and 1 disabled give "2 enabled, 1
		/// disabled", 2 and 0 give "2 enabled", and 0 and 0 give an empty tooltip, which both
		/// public overloads produce.
		/// </summary>
		private ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, bool enabled, bool bold, int enabledCount, int disabledCount, EventHandler eventHandler)
		{
			var item = new System.Windows.Forms.ToolStripMenuItem(displayText);
			item.Enabled = enabled;
			if (bold)
			{
				item.Font = new System.Drawing.Font(item.Font, item.Font.Style | System.Drawing.FontStyle.Bold);
			}
			if (eventHandler != null)
				item.Click += eventHandler;
			item.Image = null;
			item.ToolTipText = enabledCount > 0 && disabledCount > 0 ? String.Format("{0} enabled, {1} disabled", enabledCount, disabledCount) :
				enabledCount > 0 ? String.Format("{0} enabled", enabledCount) :
				disabledCount > 0 ? String.Format("{0} disabled", disabledCount) : "";
			return item;
		}

		public ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, bool bold, EventHandler eventHandler)
		{
			return ToolStripMenuItemWithHandler(displayText, true, bold, 0, 0, eventHandler);
		}

		public ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, bool enabled, bool bold, EventHandler eventHandler)
		{
			return ToolStripMenuItemWithHandler(displayText, enabled, bold, 0, 0, eventHandler);
		}

		public void handleServerStatus(Components.ServerStatus status)
		{
			// A null report, such as a snapshot missing this member, clears the stored status, and
			// the state falls back to red.
			this.serverStatus = status;
			handleStatusUpdate();
		}

		public void handleClientStatus(Components.ClientStatus status)
		{
			// A null report clears the stored status in the same way.
			this.clientStatus = status;
			handleStatusUpdate();
		}

		// Reports arrive on several threads at once; one at a time, the states reach the icon's
		// thread in the order they were worked out, so a late one cannot undo a newer one.
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void handleStatusUpdate()
		{
			CurrentStatus = OliveService.CurrentStatus();
			// RED is the default and stays the result when the service runs but either report is
			// still missing. For example, running with client RUNNING and server CONNECTING gives
			// YELLOW, while running with no server report yet stays RED.
			OliveState state = OliveState.RED;
			if (this.CurrentStatus != ServiceControllerStatus.Running)
			{
				state = OliveState.RED;
			}
			else  if (clientStatus != null && serverStatus != null)
			{
				if (this.CurrentStatus == ServiceControllerStatus.Running &&
					this.clientStatus.type == Components.ClientStatus.StatusType.RUNNING &&
					this.serverStatus.type == Components.ServerStatus.ServerStatusType.CONNECTED)
				{
					state = OliveState.GREEN;
				} else
				{
					state = OliveState.YELLOW;
				}
			}

			// The icon, its balloons and the state change on the icon's thread, one at a time.
			uiContext.Post(delegate { updateState(state); }, null);
		}

		private void updateState(OliveState newState)
		{
			// Only a change of state acts, so repeated reports of the same state show no further
			// balloons.
			if (oliveState != newState)
			{
				notifyIcon.Icon = icons[newState];
				int flags = 3;
				switch (newState)
				{
					case OliveState.RED:
						// Leaving UNDEFINED into red only sets the icon, so startup with a stopped
						// service neither unproxies nor shows a balloon.
						if (oliveState != OliveState.UNDEFINED)
						{
							TrayTest.Proxifier.unproxy();
							notifyIcon.ShowBalloonTip(1000, "Olive", "Olive is now stopped", ToolTipIcon.Info);
						}
						break;
					case OliveState.GREEN:
						TrayTest.Proxifier.proxy("127.0.0.1:" + this.clientStatus.port, flags);
						notifyIcon.ShowBalloonTip(1000, "Olive", "Olive is now connected", ToolTipIcon.Info);
						if (this.openOnStart)
						{
							this.openConfigurationPage();
							this.openOnStart = false;
						}
						break;
				}
				// Recorded after the effects; YELLOW changes only the icon.
				oliveState = newState;
			}
		}
	}
}
