// Stands in for OpenNETCF.Win32.Win32Window (OpenNETCF Smart Device Framework): GetCapture and
// SendMessage. There is no Windows CE window manager here: GetCapture gives the handle of the open
// form holding the mouse capture, and SendMessage delivers nothing and returns 0.
using System;
using System.Windows.Forms;

namespace OpenNETCF.Win32
{
	public sealed class Win32Window
	{
		private Win32Window()
		{
		}

		/// <summary>
		/// The window that has captured the mouse, or IntPtr.Zero.
		/// </summary>
		public static IntPtr GetCapture()
		{
			foreach(Form f in Application.OpenForms)
			{
				if(f.Capture)
					return f.Handle;
			}
			return IntPtr.Zero;
		}

		public static int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
		{
			return 0;
		}
	}
}
