using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FeedingYoshi;
using SelfDiscoveringSpaces;
using Xunit;
using YoshiLib;
using YoshiLib.Animation;
using YoshiLib.Helpers;

namespace Tests
{
	/// <summary>
	/// What Form1 does itself: Start (with the first-run Information dialog), Sounds and Change
	/// visible name, Tools (About, Help, Exit) and Network pop-ups.
	/// </summary>
	public class FormTests
	{
		/// <summary>
		/// The name is the form's field name for the menu item, not the text the menu shows.
		/// </summary>
		static MenuItem Item(string name)
		{
			return Game.Field<MenuItem>(Game.Form, name);
		}

		/// <summary>
		/// CreateSubKey opens the key, or creates it when absent, so tests can read it before the
		/// game has written anything.
		/// </summary>
		static Microsoft.Win32.RegistryKey Key()
		{
			return Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\FeedingYoshi");
		}

		/// <summary>
		/// Starts open on the form's thread, waits for the one dialog T it shows, lets act use it,
		/// types name and closes it with its Close menu, then waits for open to end.
		/// </summary>
		static void Dialog<T>(Action open, string name, Action<T> act = null) where T : InfoForm
		{
			// BeginInvoke, not Invoke: open blocks in the modal dialog, so this thread must stay
			// free to find and close it.
			IAsyncResult done = Game.Form.BeginInvoke(open);
			T d = null;
			// This waits until exactly one visible dialog of type T is open. SingleOrDefault
			// throws if two are visible at once.
			Assert.True(Game.WaitFor(() => (d = Game.Ui(() => Application.OpenForms.OfType<T>().SingleOrDefault(f => f.Visible))) != null));
			Game.Ui(() =>
			{
				if (act != null)
					act(d);
				// The name must be in the box before menu item 0 (Close) is clicked, because the
				// checks after the dialog read it from there.
				Game.Field<TextBox>(d, "usernameTextBox").Text = name;
				d.Menu.MenuItems[0].PerformClick();
			});
			// The dialog has to be closed before open can return. EndInvoke then rethrows anything
			// open threw.
			Assert.True(Game.WaitFor(() => done.IsCompleted));
			Game.Form.EndInvoke(done);
		}

		[Fact]
		public void MainWindowShowsScoreListAndBasketAndToolsHasNoDebug()
		{
			Form1 form = Game.Form;
			Game.Ui(() =>
			{
				Control score = Game.Field<Control>(form, "scoreLabel"), panel = Game.Field<Control>(form, "yoshiListPanel");
				Control basket = Game.Field<Control>(form, "basketCtl"), list = panel.Controls.OfType<ListBox>().Single();
				// The list's bounds are relative to its panel, so the panel's offset is added to
				// put all three in form client coordinates.
				Rectangle[] shown = { score.Bounds, new Rectangle(panel.Left + list.Left, panel.Top + list.Top, list.Width, list.Height), basket.Bounds };
				Assert.True(score.Visible && list.Visible && basket.Visible);
				Assert.All(shown, r => Assert.True(form.ClientRectangle.Contains(r), r.ToString()));
				// The basket must fill the form right down to the client area's bottom-right
				// corner.
				Assert.Equal(new Point(form.ClientSize), new Point(basket.Right, basket.Bottom));
			});
			Assert.DoesNotContain("Debug", Item("menuItem1").MenuItems.Cast<MenuItem>().Select(m => m.Text));
		}

		[Fact]
		public void FirstRunAsksTheNameOnceAndLeavesTheWindowEnabled()
		{
			Form1 form = Game.Form;
			// The name is saved so the finally block can put it back, since every later test
			// shares this registry.
			string before = (string)Key().GetValue("name"), afterClear = null;
			try
			{
				// With reginfo 0, OnLoad shows the first-run dialog. Game.Start set it to 1 so the
				// shared form started without one.
				Key().SetValue("reginfo", 0);
				// OnLoad starts a new updater: only one may poll.
				Game.Field<AppUpdater>(form, "updater").Stop();
				Dialog<InfoForm>(() => Game.Call(form, "OnLoad", EventArgs.Empty), "FirstRun", info =>
				{
					// Clear Values is clicked while the dialog is open, and the name read straight
					// after must be unchanged.
					info.Menu.MenuItems[1].MenuItems[1].PerformClick(); // Debug > Clear Values
					afterClear = (string)Key().GetValue("name");
				});
				Assert.Equal(before, afterClear);
				Microsoft.Win32.RegistryKey k = Key();
				Assert.Equal(new object[] { "", "", "", "" }, new[] { "device_id", "fname", "lname", "teamname" }.Select(v => k.GetValue(v)));
				Assert.Equal("FirstRun", k.GetValue("name"));
				Assert.Equal(1, k.GetValue("reginfo"));
				Assert.True(Game.Ui(() => form.Enabled));
			}
			finally
			{
				Key().SetValue("name", before);
			}
		}

		/// <summary>
		/// This reads the private Mute flag of the sample that SoundFX's Samples table holds for
		/// fx.
		/// </summary>
		static bool Muted(SoundFX.FXName fx)
		{
			return Game.Field<bool>(Game.Field<Hashtable>(Game.Field<SoundFX>(Game.Form, "soundFX"), "Samples")[fx], "Mute");
		}

		[Fact]
		public void SoundItemsMuteTheirOwnSoundAndEnabledSwitchesAll()
		{
			// NOTIFY has no menu item, so items[i] drives fx[i + 1]. Each click must mute only
			// that sound, and a second click undoes it.
			SoundFX.FXName[] fx = { SoundFX.FXName.NOTIFY, SoundFX.FXName.NEWAP, SoundFX.FXName.GOTYOSHI, SoundFX.FXName.GOTPLANT };
			string[] items = { "menuSFXFoundNewAP", "menuSFXFoundYoshi", "menuSFXFoundPlant" };
			for (int i = 0; i < items.Length; i++)
			{
				MenuItem item = Item(items[i]);
				Game.Ui(() => item.PerformClick());
				Assert.Equal(fx.Select((f, j) => j == i + 1), fx.Select(Muted));
				Game.Ui(() => item.PerformClick());
			}
			Assert.DoesNotContain(true, fx.Select(Muted));

			// FoundYoshi is muted first, then Enabled (menuItem14) is switched off, which mutes
			// every sound. Switching it back must restore each item's own state, leaving only
			// GOTYOSHI muted.
			Game.Ui(() => { Item("menuSFXFoundYoshi").PerformClick(); Item("menuItem14").PerformClick(); });
			Assert.DoesNotContain(false, fx.Select(Muted));
			Game.Ui(() => Item("menuItem14").PerformClick());
			Assert.Equal(new[] { false, false, true, false }, fx.Select(Muted));
			// This unmutes GOTYOSHI so the shared form is left as it was found.
			Game.Ui(() => Item("menuSFXFoundYoshi").PerformClick());
		}

		[Fact]
		public void ChangedVisibleNameIsTheOneBroadcast()
		{
			Controller controller = Game.Field<Controller>(Game.Form, "controller");
			string before = (string)Key().GetValue("name");
			try
			{
				Dialog<VisibleName>(() => Item("menuItem12").PerformClick(), "Bob");
				// The broadcast's "user" entry must carry the name typed into the dialog.
				Assert.Equal("Bob", Game.Field<BroadcastMessage>(controller, "bm").TextRecord.Entries["user"]);
			}
			finally
			{
				Key().SetValue("name", before);
				// The broadcast is rebuilt after the name is restored, so it no longer carries
				// "Bob".
				Game.Ui(() => controller.recalculateBroadcast());
			}
		}

		[Fact]
		public void AboutShowsTheVersion()
		{
			Assert.Contains("Version 1.2", Game.Message(() => Item("menuItem10").PerformClick()));
		}

		[Fact]
		public void HelpOpensTheInstalledHelpPage()
		{
			string bin = Path.Combine(Game.Dir, "bin"), opened = Path.Combine(Game.Dir, "opened");
			Directory.CreateDirectory(bin);
			// This fake xdg-open records its argument count and first argument. It writes to .tmp
			// and then renames, so the file only appears once it is whole and the wait below never
			// reads half a line.
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$#:$1\" > '" + opened + ".tmp' && mv '" + opened + ".tmp' '" + opened + "'\n");
			Process.Start("chmod", "+x " + bin + "/xdg-open").WaitForExit();
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				Game.Ui(() => Item("helpMenuItem").PerformClick());
				Assert.True(Game.WaitFor(() => File.Exists(opened)));
			}
			finally
			{
				// PATH is restored before the asserts, so a failing assert cannot leave the fake
				// on PATH for later tests.
				Environment.SetEnvironmentVariable("PATH", path);
			}
			// "1:" means exactly one argument was passed. The page opened is the fixed install
			// path, and the next line checks that the page also ships beside the assembly.
			Assert.Equal("1:/Program Files/FeedingYoshi/help/help.html\n", File.ReadAllText(opened));
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "help", "help.html")));
		}

		/// <summary>
		/// The game runs as its own process in its own network namespace (UDP 55554 and TCP 7819 are
		/// taken here; lo is up because Mono's X11 driver wakes itself over loopback) and display; once
		/// its log is open, Tools is clicked and Exit chosen with the keys (About, Help, Exit).
		/// </summary>
		[Fact]
		public void ExitEndsEveryThreadAndClosesTheLog()
		{
			// The shared form cannot be exited, so a separate copy of the game runs from its own
			// folder.
			string dir = Path.Combine(Game.Dir, "exit"), bin = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
			string reg = Path.Combine(dir, "registry", "LocalMachine", "software", "feedingyoshi");
			Directory.CreateDirectory(reg);
			foreach (string f in new[] { "FeedingYoshi.exe", "Stubs.dll", "libcoredll.so", "ICSharpCode.SharpZipLib.dll" })
				File.Copy(Path.Combine(bin, f), Path.Combine(dir, f));
			// With reginfo 1 no first-run dialog opens, so the keys reach the main window.
			File.WriteAllText(Path.Combine(reg, "values.xml"), "<values><value name=\"reginfo\" type=\"int\">1</value></values>");
			File.WriteAllText(Path.Combine(dir, "aps.txt"), "0a5500000099 -50 1 infra ExitNet\n");
			// The clicks only start once a log exists. The third item under Tools is Exit, and
			// wait $! makes the script end with the game's own exit code.
			File.WriteAllText(Path.Combine(dir, "exit.sh"), "ip link set lo up\nmono FeedingYoshi.exe & until ls Logs/*.txt >/dev/null 2>&1; do sleep 0.2; done\n" +
				"xdotool search --sync --name FeedingYoshi sleep 1 mousemove --window %1 15 10 click 1 sleep 0.5 key Down Down Down Return\nwait $!\n");
			// timeout bounds a game that never exits, unshare -n gives it a network namespace of
			// its own, and xvfb-run -a picks a free display.
			ProcessStartInfo psi = new ProcessStartInfo("timeout", "120 unshare -n xvfb-run -a bash exit.sh");
			psi.UseShellExecute = false;
			psi.WorkingDirectory = dir;
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
			psi.EnvironmentVariables["HOME"] = dir;
			psi.EnvironmentVariables["WLAN_SCAN"] = Path.Combine(dir, "aps.txt");
			using (Process p = Process.Start(psi))
			{
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}
			string log = Directory.GetFiles(Path.Combine(dir, "Logs"), "*.txt").Single();
			// A log that ends in </log> was closed on exit, not cut off.
			Assert.EndsWith("</log>", File.ReadAllText(log).TrimEnd());
		}

		/// <summary>
		/// An animation made from a film strip file (frames 4 wide, the left half of the first one in
		/// the transparency colour), resized through Width and Height and painted over white.
		/// </summary>
		[Fact]
		public void FilmStripAnimationKeysOutTheTransparencyAndFillsItsNewSize()
		{
			string strip = Path.Combine(Game.Dir, "strip.png");
			// With frames 4 wide, the 8-pixel strip holds two frames. Filling x 0..1 keys out the
			// left half of the first frame.
			using (Bitmap b = new Bitmap(8, 2))
			{
				using (Graphics g = Graphics.FromImage(b))
				using (Brush key = new SolidBrush(AnimationControl.TRANSPARENCY))
				{
					g.Clear(Color.Red);
					g.FillRectangle(key, 0, 0, 2, 2);
				}
				b.Save(strip, ImageFormat.Png);
			}
			using (AnimationControl a = new AnimationControl(strip, 4, 100))
			using (Bitmap shot = new Bitmap(40, 10))
			using (Graphics g = Graphics.FromImage(shot))
			{
				// The 4x2 frame is scaled to 40x10, ten times over. The keyed half covers x 0..19,
				// so x = 5 shows the white background and x = 30 is red.
				a.Width = 40;
				a.Height = 10;
				g.Clear(Color.White);
				// OnPaint is called with a Graphics on the bitmap, so the control never needs a
				// window.
				Game.Call(a, "OnPaint", new PaintEventArgs(g, a.ClientRectangle));
				Assert.Equal(new[] { Color.White.ToArgb(), Color.Red.ToArgb() }, new[] { shot.GetPixel(5, 5).ToArgb(), shot.GetPixel(30, 5).ToArgb() });
			}
		}

		[Fact]
		public void NetworkPopUpTimerWalksTheWindowListEveryTwoSeconds()
		{
			Form1 form = Game.Form;
			Timer timer = Game.Field<Timer>(form, "ipCheckTimer");
			Assert.True(timer.Enabled);
			Assert.Equal(2000, timer.Interval);
			// This passes as long as a tick on the UI thread does not throw.
			Game.Ui(() => Game.Call(form, "ipCheckTimer_Tick", timer, EventArgs.Empty));
		}
	}
}
