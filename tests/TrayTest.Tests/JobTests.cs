using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TrayTest.Components;
using Xunit;

// The tests share the port, the service and the single-instance lock, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrayTest.Tests
{
	/// <summary>
	/// One program for all the jobs, launched with a stopped service and an opener of the tests'
	/// own on PATH that records what it is asked to open.
	/// </summary>
	public class Tray : IDisposable
	{
		public static readonly string Opened = Path.Combine(Path.GetTempPath(), "TrayTest.opened");
		public static readonly string OpenerFolder = Path.Combine(Path.GetTempPath(), "TrayTest.opener");
		internal CustomApplicationContext Context;
		internal NotifyIcon Icon;
		internal readonly OliveManager Manager;
		public Color LaunchColour;
		private Control invoker;
		public readonly bool StartedByLaunch;

		public Tray()
		{
			Directory.CreateDirectory(OpenerFolder);
			File.WriteAllText(Path.Combine(OpenerFolder, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + Opened + "\n");
			System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(OpenerFolder, "xdg-open")).WaitForExit();
			Environment.SetEnvironmentVariable("PATH", OpenerFolder + ":" + Environment.GetEnvironmentVariable("PATH"));
			File.Delete(Opened);
			OliveService.PerformAction(OliveService.ServiceAction.STOP);

			// The program's icon lives on a thread of its own that runs a message loop, as the
			// program's main thread does; the reports arrive on other threads.
			var launched = new ManualResetEvent(false);
			var ui = new Thread(() =>
			{
				Context = new CustomApplicationContext();
				Icon = Field<NotifyIcon>(Context, "notifyIcon");
				LaunchColour = Colour();
				invoker = new Control();
				invoker.CreateControl();
				launched.Set();
				Application.Run();
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			launched.WaitOne();
			Manager = Field<OliveManager>(Context, "oliveManager");
			StartedByLaunch = WaitFor(() => OliveService.CurrentStatus() == ServiceControllerStatus.Running);
		}

		/// <summary>
		/// Runs an action of the user's on the icon's thread.
		/// </summary>
		public T OnUi<T>(Func<T> action)
		{
			return (T)invoker.Invoke(action);
		}

		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
		}

		public static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 600 && !condition(); i++)
				Thread.Sleep(50);
			return condition();
		}

		public Color Colour()
		{
			return Icon.Icon.ToBitmap().GetPixel(16, 16);
		}

		public bool Shows(Color colour)
		{
			return WaitFor(() => Colour().ToArgb() == colour.ToArgb());
		}

		/// <summary>
		/// Brings the service up, whatever an earlier test left, and waits until the program has
		/// done all that turning green does.
		/// </summary>
		public void Connected()
		{
			if (OliveService.CurrentStatus() != ServiceControllerStatus.Running)
			{
				// The icon follows the stop first, so that a green from before is not taken.
				Assert.True(Shows(Color.Red));
				OliveService.PerformAction(OliveService.ServiceAction.START);
			}
			Assert.True(Shows(Color.Green));
			Assert.True(WaitFor(() => Field<object>(Manager, "oliveState").Equals(OliveManager.OliveState.GREEN)));
		}

		/// <summary>
		/// Opens the menu with a left click, as a user does, and closes it again.
		/// </summary>
		public ToolStripItem[] Menu()
		{
			return OnUi(() =>
			{
				Handler("notifyIcon_MouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
				Icon.ContextMenuStrip.Close();
				return Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
			});
		}

		public void Click(string text)
		{
			// The menu ignores a start or stop while the last one is still running.
			WaitFor(() => !Field<bool>(Manager, "working"));
			var item = Menu().Single(each => each.Text == text);
			OnUi(() => { item.PerformClick(); return 0; });
		}

		public object Handler(string name, EventArgs e)
		{
			return Context.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Context, new object[] { null, e });
		}

		public void Dispose()
		{
			OliveService.PerformAction(OliveService.ServiceAction.STOP);
			OnUi(() => { Context.Dispose(); Application.ExitThread(); return 0; });
		}
	}

	public class JobTests : IClassFixture<Tray>
	{
		private readonly Tray tray;

		public JobTests(Tray tray)
		{
			this.tray = tray;
		}

		private static object Setting(string name)
		{
			return Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings").GetValue(name);
		}

		[Fact]
		public void LaunchShowsRedWithTheTooltipAndStartsTheService()
		{
			Assert.Equal(Color.Red.ToArgb(), tray.LaunchColour.ToArgb());
			Assert.Equal("Olive P2P Proxy", tray.Icon.Text);
			Assert.True(tray.StartedByLaunch);
		}

		[Fact]
		public void MenuShowsTheServiceStateAndItsActions()
		{
			tray.Connected();
			var items = tray.Menu();
			Assert.Equal(new[] { "Status: Running", "", "&Configure", "&Stop Olive", "", "&Help/About", "", "&Exit" }, items.Select(item => item.Text));
			Assert.True(items[2].Enabled);

			OliveService.PerformAction(OliveService.ServiceAction.STOP);
			items = tray.Menu();
			Assert.Equal("Status: Stopped", items[0].Text);
			Assert.False(items[2].Enabled);
			Assert.Equal("&Start Olive", items[3].Text);
		}

		[Fact]
		public void StartAndStopFromTheMenuMoveTheServiceAndTheIcon()
		{
			tray.Connected();
			tray.Click("&Stop Olive");
			Assert.True(Tray.WaitFor(() => OliveService.CurrentStatus() == ServiceControllerStatus.Stopped));
			Assert.True(tray.Shows(Color.Red));

			// A start that fails, here as the service is not installed, leaves the menu working.
			string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OliveService.exe");
			File.Move(program, program + ".hidden");
			try
			{
				tray.Click("&Start Olive");
				Assert.True(Tray.WaitFor(() => !Tray.Field<bool>(tray.Manager, "working")));
			}
			finally
			{
				File.Move(program + ".hidden", program);
			}

			File.Delete(Tray.Opened);
			tray.Click("&Start Olive");
			Assert.True(tray.Shows(Color.Green));
			// A start opens the configuration page once, at the next green.
			Assert.True(Tray.WaitFor(() => File.Exists(Tray.Opened)));
			Thread.Sleep(500);
			Assert.Equal(new[] { "http://localhost:40000/" }, File.ReadAllLines(Tray.Opened));
		}

		[Fact]
		public void StateFollowsTheServiceAndItsReportsAndSetsTheProxy()
		{
			tray.Connected();
			Assert.True(Tray.WaitFor(() => 1.Equals(Setting("ProxyEnable"))));
			Assert.Equal("127.0.0.1:" + Tray.Field<ClientStatus>(tray.Manager, "clientStatus").port, Setting("ProxyServer"));

			// Both reports in but not both good: yellow, and the proxy stays.
			tray.Manager.handleServerStatus(new ServerStatus() { type = ServerStatus.ServerStatusType.CONNECTING });
			Assert.True(tray.Shows(Color.Yellow));
			Assert.Equal(1, Setting("ProxyEnable"));

			// With the service gone the icon turns red and the proxy is cleared; the socket keeps
			// trying and connects again once the service is back.
			new ServiceController("OliveService").Stop();
			Assert.True(tray.Shows(Color.Red));
			Assert.True(Tray.WaitFor(() => 0.Equals(Setting("ProxyEnable"))));
			new ServiceController("OliveService").Start();
			Assert.True(tray.Shows(Color.Green));
			Assert.True(Tray.WaitFor(() => 1.Equals(Setting("ProxyEnable"))));
		}

		[Fact]
		public void ConfigureOpensThePageOrShowsTheError()
		{
			tray.Connected();
			File.Delete(Tray.Opened);
			tray.Click("&Configure");
			Assert.True(Tray.WaitFor(() => File.Exists(Tray.Opened)));
			Assert.Equal(new[] { "http://localhost:40000/" }, File.ReadAllLines(Tray.Opened));

			// Without an opener on PATH the error box shows; a timer closes it.
			string path = Environment.GetEnvironmentVariable("PATH");
			string shown = null;
			var timer = tray.OnUi(() => new System.Windows.Forms.Timer() { Interval = 200, Enabled = true });
			timer.Tick += (sender, e) =>
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().Where(each => each.Text == "Failed to open configuration.").ToArray())
				{
					shown = form.Text;
					form.Close();
				}
			};
			Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
			try
			{
				tray.Click("&Configure");
			}
			finally
			{
				tray.OnUi(() => { timer.Dispose(); return 0; });
				Environment.SetEnvironmentVariable("PATH", path);
			}
			Assert.NotNull(shown);
		}

		[Fact]
		public void HelpAboutAndDoubleClickShowOneAboutWindow()
		{
			tray.Click("&Help/About");
			var about = Application.OpenForms.OfType<About>().Single();
			Assert.True(about.Visible);
			tray.OnUi(() => tray.Handler("notifyIcon_DoubleClick", EventArgs.Empty));
			Assert.Same(about, Application.OpenForms.OfType<About>().Single());

			tray.OnUi(() => { about.Controls.OfType<Button>().Single().PerformClick(); return 0; });
			Assert.Empty(Application.OpenForms.OfType<About>());
		}

		[Fact]
		public void ExitRemovesTheProxyStopsTheServiceAndEndsTheProgram()
		{
			tray.Connected();
			bool ended = false;
			tray.Context.ThreadExit += (sender, e) => ended = true;
			tray.Click("&Exit");
			Assert.Equal(0, Setting("ProxyEnable"));
			Assert.True(Tray.WaitFor(() => OliveService.CurrentStatus() == ServiceControllerStatus.Stopped));
			Assert.True(ended);
			Assert.False(tray.Icon.Visible);
		}
	}
}
