using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TrayTest
{
	/// <summary>
	/// Sets and clears the current user's system proxy in the Internet Settings of the registry.
	/// </summary>
	class Proxifier
	{
		private static readonly string INTERNET_SETTINGS = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
		private const int PROXY_TYPE_PROXY = 2;
		private const int INTERNET_OPTION_REFRESH = 37;
		private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

		[DllImport("wininet.dll")]
		private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

		/// <summary>
		/// flags are WinINet's connection flags; the proxy is on where PROXY_TYPE_PROXY is set.
		/// </summary>
		public static void proxy(string address, int flags)
		{
			setValues(address, (flags & PROXY_TYPE_PROXY) != 0 ? 1 : 0);
		}

		public static void unproxy()
		{
			setValues(null, 0);
		}

		private static void setValues(string address, int enable)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(INTERNET_SETTINGS))
			{
				if (address != null)
					key.SetValue("ProxyServer", address);
				key.SetValue("ProxyEnable", enable, RegistryValueKind.DWord);
			}
			// Only Windows has WinINet to tell of the change.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
				InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
			}
		}
	}
}
