// Stands in for OpenNETCF.Win32.Core (OpenNETCF Smart Device Framework): only GetDeviceID, the
// device's unique id, taken here from DEVICE_ID or, when that is unset, from /etc/machine-id.
using System;
using System.IO;

namespace OpenNETCF.Win32
{
	public sealed class Core
	{
		private Core()
		{
		}

		public static string GetDeviceID()
		{
			string id = Environment.GetEnvironmentVariable("DEVICE_ID");
			if(id != null && id != "")
				return id;
			return File.ReadAllText("/etc/machine-id").Trim();
		}
	}
}
