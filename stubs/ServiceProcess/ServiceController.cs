// Stand-in for the Windows service manager, which Mono implements only on Windows: a service is
// the program named after it in this program's folder, run by Mono, and its process id is kept in
// a file so that every controller, in every process, sees the same service.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		Paused = 7
	}

	class ServiceController
	{
		private readonly string serviceName;

		public ServiceController(string name)
		{
			serviceName = name;
		}

		private string PidFileName
		{
			get { return Path.Combine(Path.GetTempPath(), serviceName + ".pid"); }
		}

		private Process ServiceProcess
		{
			get
			{
				try
				{
					var process = Process.GetProcessById(int.Parse(File.ReadAllText(PidFileName)));
					return process.HasExited ? null : process;
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		public ServiceControllerStatus Status
		{
			get { return ServiceProcess == null ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running; }
		}

		public void Start()
		{
			if (ServiceProcess != null)
				throw new InvalidOperationException(serviceName + " is already running.");
			var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, serviceName + ".exe") + "\"");
			startInfo.UseShellExecute = false;
			File.WriteAllText(PidFileName, Process.Start(startInfo).Id.ToString());
		}

		public void Stop()
		{
			var process = ServiceProcess;
			if (process == null)
				throw new InvalidOperationException(serviceName + " is not running.");
			process.Kill();
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			var watch = Stopwatch.StartNew();
			while (Status != desiredStatus)
			{
				if (watch.Elapsed > timeout)
					throw new TimeoutException("Timed out waiting for " + serviceName + " to reach " + desiredStatus + ".");
				Thread.Sleep(100);
			}
		}
	}
}
