/*
 * Maps each FXName to a wave file and a mute flag, and plays the mapped file through SoundPlayer
 * unless that effect is muted. The first three effects use files under \Windows, and the other
 * three use files in the folder of the program's first module.
 */
using System.Reflection;
using System.IO;
using System.Collections;

namespace YoshiLib.Helpers
{
	public class SoundFX
	{
		public enum FXName { INFBEG, LOUDEST, NOTIFY, NEWAP, GOTYOSHI, GOTPLANT };

		private static string EXECUTING_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);


		private class Sample
		{
			public string FXFilename;
			public bool Mute;
			
			public Sample(string FXFilename)
			{
				this.FXFilename = FXFilename;
				this.Mute = false;
			}
		}

		SoundPlayer soundPlayer = new SoundPlayer();

		Hashtable Samples = new Hashtable();

		public SoundFX()
		{
			Samples.Add(FXName.INFBEG, new Sample("\\Windows\\infbeg.wav"));
			Samples.Add(FXName.LOUDEST, new Sample("\\Windows\\Loudest.wav"));
			Samples.Add(FXName.NOTIFY, new Sample("\\Windows\\notify.wav"));
			Samples.Add(FXName.NEWAP, new Sample(EXECUTING_DIR + "\\8.wav"));
			Samples.Add(FXName.GOTYOSHI, new Sample(EXECUTING_DIR + "\\1.wav"));
			Samples.Add(FXName.GOTPLANT, new Sample(EXECUTING_DIR + "\\7.wav"));
		}

		public void Play(FXName fx)
		{
			// Every FXName value is added in the constructor, so this lookup finds an entry for
			// any defined member.
			Sample s = (Sample)Samples[fx];
			if (s.Mute)
				return;
			this.soundPlayer.Play(s.FXFilename);
		}

		public void SetMute(FXName fx, bool mute)
		{
			((Sample)Samples[fx]).Mute = mute;
		}

	}
}
