// Stand-in for the STA.Settings library, which no registry serves: reads key=value lines under
// [section] from an INI file.
using System;
using System.IO;

namespace STA.Settings
{
	class INIFile
	{
		private readonly string fileName;

		public INIFile(string fileName)
		{
			this.fileName = fileName;
		}

		/// <summary>
		/// The default stands where the file, the section or the key is absent.
		/// </summary>
		public T GetValue<T>(string section, string key, T defaultValue)
		{
			if (!File.Exists(fileName))
				return defaultValue;
			string current = null;
			foreach (string raw in File.ReadAllLines(fileName))
			{
				string line = raw.Trim();
				int equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
					current = line.Substring(1, line.Length - 2).Trim();
				else if (equals > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase) &&
					string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
					return (T)Convert.ChangeType(line.Substring(equals + 1).Trim(), typeof(T));
			}
			return defaultValue;
		}
	}
}
