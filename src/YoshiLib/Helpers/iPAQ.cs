/*
 * Gathers static native declarations: radio and backlight calls from a device utility library, a
 * PlaySound declaration matching SoundPlayer's, and SoftReset, which asks the kernel to reboot.
 */
using System;
using System.Runtime.InteropServices;

namespace YoshiLib.Helpers
{
	public class iPAQ
	{
		/// <summary>
		/// Each utility call takes an int by reference and returns a bool; the meaning of the value
		/// is set by the native library.
		/// </summary>
		[DllImport("iPAQUtil.dll")]
		public static extern bool iPAQGetWLANRadioStatus(ref int val);

		[DllImport("iPAQUtil.dll")]
		public static extern bool iPAQSetWLANRadio(ref int val);

		[DllImport("iPAQUtil.dll")]
		public static extern bool iPAQSetOnBatteryBrightnessLevel(ref int val);

		[DllImport("iPAQUtil.dll")]
		public static extern bool iPAQSetBlueToothRadio(ref int val);

		[DllImport("iPAQUtil.dll")]
		public static extern bool iPAQGetBlueToothRadioStatus(ref int val);

		[DllImport("iPAQUtil.dll")]
		public static extern bool iPAQGetBlueToothRadioPresent(ref int val);

		[Flags]
		public enum PlaySoundFlags : int
		{
			SND_SYNC = 0x0,
			SND_ASYNC = 0x0001,
			SND_NODEFAULT = 0x0002,
			SND_MEMORY = 0x0004,
			SND_LOOP = 0x0008,
			SND_NOSTOP = 0x0010,
			SND_NOWAIT = 0x00002000,
			SND_ALIAS = 0x00010000,
			SND_ALIAS_ID = 0x00110000,
			SND_FILENAME = 0x00020000,
			SND_RESOURCE = 0x00040004,
			SND_PURGE = 0x0040
		}

		[DllImport("coredll")]
		public static extern bool PlaySound(string szSound, IntPtr hMod, PlaySoundFlags flags);

		[DllImport("Coredll.dll")]
		private extern static int KernelIoControl(int dwIoControlCode, IntPtr lpInBuf, int nInBufSize, IntPtr lpOutBuf, int nOutBufSize, ref int lpBytesReturned);

		public static void SoftReset()
		{
			int IOCTL_HAL_REBOOT = 0x101003C;
			int bytesReturned = 0;

			// No buffers are passed in or out, and both the call's result and bytesReturned are
			// ignored.
			KernelIoControl(IOCTL_HAL_REBOOT, IntPtr.Zero, 0, IntPtr.Zero, 0, ref bytesReturned);
		}
	}
}
