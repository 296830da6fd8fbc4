/*
 * Holds one client status report read from JSON, with its type carried as the enum name, such as
 * "RUNNING".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TrayTest.Components
{
	public class ClientStatus
	{
		public enum StatusType
		{
			RUNNING,
			STOPPED,
			QUERY
		}

		[JsonConverter(typeof(StringEnumConverter))]
		public StatusType type { get; set; }

		public int port { get; set; }

		public string error { get; set; }
	}

}
