/*
 * Plays a wave file by path through the native PlaySound call. SND_FILENAME makes the string be
 * read as a file name, and SND_ASYNC lets Play return without waiting for the sound to end.
 */
using System;
using System.Runtime.InteropServices;

namespace YoshiLib.Helpers
{
	public class SoundPlayer
	{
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

		public void Play(string file)
		{
			lock(this)
			{
				PlaySound(file, IntPtr.Zero, PlaySoundFlags.SND_FILENAME | PlaySoundFlags.SND_ASYNC);
			}
		}
	}
}
