/*
 * Reads window titles and lists windows through native window calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace YoshiLib.Helpers
{
	public class WindowHelper
	{
		private const int MAX_NAME_CHARS = 100;

		[DllImport("coredll")]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int maxCount);

		[DllImport("coredll")]
		public static extern IntPtr GetForegroundWindow();

		[DllImport("coredll")]
		public static extern IntPtr GetWindow(IntPtr hWnd, int gw);


		public static string GetWindowName(IntPtr window)
		{
			StringBuilder name = new StringBuilder(MAX_NAME_CHARS);
			// Titles longer than the 100-character buffer come back cut short, and the count the
			// call returns is ignored.
			GetWindowText(window, name, MAX_NAME_CHARS);
			return name.ToString();
		}

		/// <summary>
		/// GW_HWNDFIRST finds the first window at the same level of the z-order as the given
		/// handle. GW_HWNDNEXT then steps down until a zero handle ends the list, so the array
		/// comes back in z-order.
		/// </summary>
		public static IntPtr[] GetAllWindows(IntPtr anyValidWinHandle)
		{
			const int GW_HWNDFIRST = 0;
			const int GW_HWNDNEXT = 2;
			
			IntPtr wndCurr = GetWindow(anyValidWinHandle, GW_HWNDFIRST);
			System.Collections.ArrayList wndsAll = new System.Collections.ArrayList();

			while (wndCurr != IntPtr.Zero)
			{
				wndsAll.Add(wndCurr);
				wndCurr = GetWindow(wndCurr, GW_HWNDNEXT);
			}

			IntPtr[] windows = new IntPtr[wndsAll.Count];

			for (int i = 0; i < windows.Length; i++)
				windows[i] = (IntPtr)(wndsAll[i]);

			return windows;
		}
	}
}
