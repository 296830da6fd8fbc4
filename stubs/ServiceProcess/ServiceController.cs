// Stand-in for the Windows service manager, which Mono implements only on Windows: a service is
// the program named after it in this program's folder, run by Mono, and its process id is kept in
// a file so that every controller, in every process, sees the same service. Without that program
// the service is not installed, and its status cannot be read.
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

	class ServiceController : ComponentModel.Component
	{
		private readonly string serviceName;

		public ServiceController(string name)
		{
			serviceName = name;
		}

		private string ProgramFileName
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, serviceName + ".exe"); }
		}

		private string PidFileName
		{
			get { return Path.Combine(Path.GetTempPath(), serviceName + ".pid"); }
		}

		/// <summary>
		/// The id of the service's process while it lives, else 0; a process that has ended has
		/// no folder under /proc.
		/// </summary>
		private int ServiceProcessId
		{
			get
			{
				try
				{
					// The file is shared, as other controllers read and write it at any time.
					using (var reader = new StreamReader(new FileStream(PidFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
					{
						int id = int.Parse(reader.ReadToEnd());
						return Directory.Exists("/proc/" + id) ? id : 0;
					}
				}
				catch (Exception)
				{
					return 0;
				}
			}
		}

		public ServiceControllerStatus Status
		{
			get
			{
				if (!File.Exists(ProgramFileName))
					throw new InvalidOperationException(serviceName + " is not installed.");
				return ServiceProcessId == 0 ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
			}
		}

		public void Start()
		{
			if (Status != ServiceControllerStatus.Stopped)
				throw new InvalidOperationException(serviceName + " is already running.");
			var startInfo = new ProcessStartInfo("mono", "\"" + ProgramFileName + "\"");
			startInfo.UseShellExecute = false;
			using (var writer = new StreamWriter(new FileStream(PidFileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
				writer.Write(Process.Start(startInfo).Id);
		}

		public void Stop()
		{
			int id = ServiceProcessId;
			if (id == 0)
				throw new InvalidOperationException(serviceName + " is not running.");
			Process.GetProcessById(id).Kill();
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
