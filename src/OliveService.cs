/*
 * Wraps the Windows service named OliveService, reading its status and starting, stopping or
 * restarting it through ServiceController. The waiting calls block for up to 60 seconds, and
 * OliveManager runs PerformAction through ServiceDelegate's BeginInvoke, off the icon's thread.
 * Every failure is swallowed and replaced by the status read afterwards. A status that cannot be
 * read at all counts as Stopped.
 */
using System;
using System.ServiceProcess;
using MutexManager;

namespace TrayTest
{
	class OliveService
	{
		private static string OLIVE_SERVICE_NAME = "OliveService";
		private static int DEFAULT_TIMEOUT = 1000 * 60; // 60 seconds
		
		public enum ServiceAction { START=0, STOP=1, RESTART=2}

		public delegate ServiceControllerStatus ServiceDelegate(ServiceAction action);

		public static ServiceControllerStatus CurrentStatus()
		{
			// Any failure, such as no service by this name, is reported as Stopped, so callers get
			// red rather than an exception.
			try
			{
				using (ServiceController controller = new ServiceController(OLIVE_SERVICE_NAME))
				{
					return controller.Status;
				}
			}
			catch (Exception)
			{
			}
			return ServiceControllerStatus.Stopped;
		}

		public static ServiceControllerStatus PerformAction(ServiceAction action)
		{
			switch (action)
			{
				case ServiceAction.START:
					return StartService();
				case ServiceAction.RESTART:
					return RestartService();
				case ServiceAction.STOP:
					return StopService();
				// An out-of-range action value stops the service.
				default:
					return StopService();
			}
		}

		private static ServiceControllerStatus StartService()
		{
			ServiceController controller = new ServiceController(OLIVE_SERVICE_NAME);
			try
			{
				TimeSpan timeout = TimeSpan.FromMilliseconds(DEFAULT_TIMEOUT);
				controller.Start();
				// WaitForStatus throws on timeout; the catch then returns the status as it stands,
				// which may be StartPending.
				controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
				return ServiceControllerStatus.Running;
			}
			catch
			{
			}
			return controller.Status;
		}

		public static void StopServiceQuietly()
		{
			ServiceController controller = new ServiceController(OLIVE_SERVICE_NAME);
			try
			{
				// Only the request is sent, with no wait, so exit is not held up; errors are
				// ignored.
				controller.Stop();
			}
			catch 
			{
			}
		}

		private static ServiceControllerStatus StopService()
		{
			ServiceController controller = new ServiceController(OLIVE_SERVICE_NAME);
			try
			{
				TimeSpan timeout = TimeSpan.FromMilliseconds(DEFAULT_TIMEOUT);
				controller.Stop();
				controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
				return ServiceControllerStatus.Stopped;
			}
			catch
			{
			}
			return controller.Status;
		}

		private static ServiceControllerStatus RestartService()
		{
			ServiceController controller = new ServiceController(OLIVE_SERVICE_NAME);
			try
			{
				int millisec1 = Environment.TickCount;
				TimeSpan timeout = TimeSpan.FromMilliseconds(DEFAULT_TIMEOUT);

				// Stop throws on a stopped service, which then only starts.
				if (controller.Status != ServiceControllerStatus.Stopped)
				{
					controller.Stop();
					controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
				}

				// count the rest of the timeout
				int millisec2 = Environment.TickCount;
				// The stop's duration comes off the budget: a stop taking 15000 ms leaves 45000 ms
				// for the start.
				timeout = TimeSpan.FromMilliseconds(DEFAULT_TIMEOUT - (millisec2 - millisec1));

				controller.Start();
				controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
				return ServiceControllerStatus.Running;
			}
			catch
			{
			}
			return controller.Status;
		}

	}
}
