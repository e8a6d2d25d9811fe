// Stands in for OpenNETCF.Diagnostics.Process (OpenNETCF Smart Device Framework): Start, handed
// on to System.Diagnostics.Process with the device path's '\\' turned into '/'; a document alone
// goes to xdg-open.
using System;

namespace OpenNETCF.Diagnostics
{
	public sealed class Process
	{
		private Process()
		{
		}

		/// <summary>
		/// A document opens in the desktop's program for it: Mono's shell execute finds xdg-open
		/// but does not hand it the document, so this does.
		/// </summary>
		public static System.Diagnostics.Process Start(string fileName)
		{
			return System.Diagnostics.Process.Start("xdg-open", "\"" + fileName.Replace('\\', '/') + "\"");
		}

		public static System.Diagnostics.Process Start(string fileName, string arguments)
		{
			return System.Diagnostics.Process.Start(fileName.Replace('\\', '/'), arguments);
		}
	}
}
