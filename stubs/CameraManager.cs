// Stand-in for the CameraManager library's Debug class, which NdisuioManager uses for its trace
// lines (`using CameraManager;`). It hands on to System.Diagnostics.Debug.
using System;

namespace CameraManager
{
	public class Debug
	{
		public static void WriteLine(string message)
		{
			System.Diagnostics.Debug.WriteLine(message);
		}
	}
}
