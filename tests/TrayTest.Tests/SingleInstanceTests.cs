/*
 * Checks that a second copy of the program exits with code 0 within ten seconds while this test
 * holds the single-instance lock.
 */
using System.Diagnostics;
using MutexManager;
using Xunit;

namespace TrayTest.Tests
{
	public class SingleInstanceTests
	{
		[Fact]
		public void SecondCopyExitsAtOnceWhileTheLockIsHeld()
		{
			Assert.True(SingleInstance.Start());
			try
			{
				var second = Process.Start(new ProcessStartInfo("mono", "TrayTest.exe") { UseShellExecute = false });
				bool exited = second.WaitForExit(10000);
				// A copy still running after ten seconds is killed before the assertion fails.
				if (!exited)
					second.Kill();
				Assert.True(exited);
				Assert.Equal(0, second.ExitCode);
			}
			finally
			{
				SingleInstance.Stop();
			}
		}
	}
}
