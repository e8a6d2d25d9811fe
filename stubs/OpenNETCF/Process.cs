// Stands in for OpenNETCF.Diagnostics.Process (OpenNETCF Smart Device Framework): Start, handed
// on to System.Diagnostics.Process with the device path's '\\' turned into '/'.
using System;

namespace OpenNETCF.Diagnostics
{
	public sealed class Process
	{
		private Process()
		{
		}

		public static System.Diagnostics.Process Start(string fileName)
		{
			return System.Diagnostics.Process.Start(fileName.Replace('\\', '/'));
		}

		public static System.Diagnostics.Process Start(string fileName, string arguments)
		{
			return System.Diagnostics.Process.Start(fileName.Replace('\\', '/'), arguments);
		}
	}
}
