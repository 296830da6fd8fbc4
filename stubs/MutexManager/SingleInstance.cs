// Stand-in for the MutexManager library, which no registry serves: one copy of the program at a
// time, held by a lock on a file, since Mono shares no named Mutex between processes.
using System.IO;

namespace MutexManager
{
	static class SingleInstance
	{
		private static readonly string LockFileName = Path.Combine(Path.GetTempPath(), "TrayTest.lock");
		private static FileStream lockFile;

		/// <summary>
		/// False where another process holds the lock.
		/// </summary>
		public static bool Start()
		{
			var file = new FileStream(LockFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			try
			{
				file.Lock(0, 1);
			}
			catch (IOException)
			{
				file.Dispose();
				return false;
			}
			lockFile = file;
			return true;
		}

		public static void Stop()
		{
			if (lockFile != null)
			{
				lockFile.Unlock(0, 1);
				lockFile.Dispose();
				lockFile = null;
			}
		}
	}
}
