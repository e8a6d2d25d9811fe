/*
 * Tests that game state survives being stored and read back: the score and basket, the
 * access-point database, the username in the broadcast, the pop-up option and the FTP log upload.
 * Each test drives the shared Game.Form on its UI thread through Game.Ui and reaches private
 * members by name through Game.Field, Game.SetField and Game.Call. Each writes through the game's
 * own handlers, then reads back the way a new start or a reopened form would. The FTP test runs a
 * local pyftpdlib server on a free loopback port and waits for it to accept connections before
 * uploading.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using FeedingYoshi;
using SelfDiscoveringSpaces;
using Xunit;
using YoshiLib;
using YoshiLib.YoshiGameControls;

namespace Tests
{
	/// <summary>
	/// Keeping basket and score, the registry side of Start and Options (username, Block network pop
	/// ups) and the FTP log upload, with the registry, AP database and FTP stand-ins behind them.
	/// </summary>
	public class StoreTests
	{
		const string Notifications = "ControlPanel\\Notifications\\{8ddf46e7-56ed-4750-9e58-afc6ce486d03}";

		[Fact]
		public void BasketAndScoreSurviveARestart()
		{
			Form1 form = Game.Form;
			Game.Ui(() =>
			{
				Game.SetField(form, "Score", 40L);
				FruitBasketControl basket = Game.Field<FruitBasketControl>(form, "basketCtl");
				basket.fooditems = new ArrayList { FruitType.Cherry };
				basket.AddFruit(FruitType.Pear_seed);
			});
			// The stored Score must not be the plain text "40"; the Score getter below still has
			// to decode it back to 40.
			Assert.NotEqual("40", Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\FeedingYoshi").GetValue("Score"));

			// Read back as a new start reads them: the Score getter and InitViewerControls' decoding,
			// then the running game gets its own controls back.
			string[] controls = { "yoshiCtl", "plantationCtl", "basketCtl", "peerListPanel" };
			// Keeps the running controls, in the order of controls, so they can be put back after
			// InitViewerControls replaces them.
			object[] old = Array.ConvertAll(controls, c => Game.Field<object>(form, c));
			ArrayList restored = Game.Ui(() =>
			{
				Game.Call(form, "InitViewerControls");
				// Read before the old controls go back, since this is the basket
				// InitViewerControls rebuilt from stored values.
				ArrayList items = Game.Field<FruitBasketControl>(form, "basketCtl").fooditems;
				for (int i = 0; i < controls.Length; i++)
				{
					// Takes the rebuilt control off the form and restores the old field, so later
					// tests share the same controls.
					form.Controls.Remove(Game.Field<Control>(form, controls[i]));
					Game.SetField(form, controls[i], old[i]);
				}
				// old[2] is the basketCtl, by its place in controls; the controller must point at
				// it again too.
				Game.Field<Controller>(form, "controller").SetBasket((FruitBasketControl)old[2]);
				return items;
			});
			// Order is kept: Cherry was there first, and Pear_seed was added after it.
			Assert.Equal(new object[] { FruitType.Cherry, FruitType.Pear_seed }, restored.ToArray());
			Assert.Equal(40L, Game.Ui(() => Game.Field<long>(form, "Score")));
			Assert.Equal("Score: 40", Game.Field<Label>(form, "scoreLabel").Text);
		}

		[Fact]
		public void ApDatabaseKeepsTypeCropsAndWantsWhenReopened()
		{
			Assert.NotNull(Game.Form);
			APObject ap = new APObject("00aabbccdd08", "StoredNet", APType.Yoshi);
			ap.Fruit = FruitType.Grape;
			ap.Crops = 7;
			ap.Wants = new FruitType[] { FruitType.Apple, FruitType.Pear, FruitType.Apple_seed, FruitType.Orange, FruitType.Banana };
			// Called with true, the entry is expected to be listed by GetDirtyMacs afterwards.
			YoshiDatabase.AddOrUpdate(ap, true);

			APObject back = YoshiDatabase.GetAPObject("00aabbccdd08");
			Assert.Equal(APType.Yoshi, back.APType);
			Assert.Equal(FruitType.Grape, back.Fruit);
			Assert.Equal(7, back.Crops);
			// All five wants must come back in order.
			Assert.Equal(ap.Wants, back.Wants);
			Assert.Contains("00aabbccdd08", YoshiDatabase.GetDirtyMacs().ToArray());
		}

		/// <summary>
		/// All 30 crops picked, then seeded again: the picks are sent, and so is the new seeding.
		/// </summary>
		[Fact]
		public void ReseedOfAPlantationPickedBareIsSent()
		{
			Controller controller = Game.Field<Controller>(Game.Form, "controller");
			APObject ap = new APObject("00aabbccdd07", "ReseedNet", APType.Plantation);
			ap.Crops = 30;
			ap.Picked = 30;
			ap.Reseed = true;
			YoshiDatabase.AddOrUpdate(ap, true);
			// One doUpdates pass; Reseed cleared afterwards shows the reseed was handled although
			// no crops were left.
			Game.Call(controller, "doUpdates");
			Assert.False(YoshiDatabase.GetAPObject("00aabbccdd07").Reseed);
		}

		[Fact]
		public void NameSetInInformationIsTheOneTheGameBroadcasts()
		{
			Controller controller = Game.Field<Controller>(Game.Form, "controller");
			// before holds the old name so the finally block can write it back.
			string before = null, shown = null;
			try
			{
				shown = Game.Ui(() =>
				{
					using (InfoForm info = new InfoForm())
					{
						TextBox box = Game.Field<TextBox>(info, "usernameTextBox");
						before = box.Text;
						box.Text = "Alice";
						// Debug > Set Values writes under "SOFTWARE\\FeedingYoshi\\".
						Game.Call(info, "menuItem2_Click", info, EventArgs.Empty);
					}
					// Rebuilds bm from the name just saved; its "user" entry must match what a
					// fresh InfoForm shows.
					controller.recalculateBroadcast();
					using (InfoForm again = new InfoForm())
						return Game.Field<TextBox>(again, "usernameTextBox").Text;
				});
				Assert.Equal("Alice", Game.Field<BroadcastMessage>(controller, "bm").TextRecord.Entries["user"]);
				Assert.Equal("Alice", shown);
			}
			finally
			{
				// Runs even when an assertion fails, so other tests still see the original name in
				// the broadcast.
				Game.Ui(() =>
				{
					using (InfoForm info = new InfoForm())
					{
						Game.Field<TextBox>(info, "usernameTextBox").Text = before;
						Game.Call(info, "menuItem2_Click", info, EventArgs.Empty);
					}
					controller.recalculateBroadcast();
				});
			}
		}

		[Fact]
		public void InformationRefusesKeysTheBroadcastCannotCarry()
		{
			Game.Init();
			string kept = Game.Ui(() =>
			{
				string result = "";
				using (InfoForm info = new InfoForm())
				{
					// The handler refuses a key by setting KeyChar to '\0'. Here a, Z, backspace
					// and 7 pass, while =, é and the last character are refused, giving "aZ\b7".
					foreach (char c in "a\u00e9=Z\b7\u4e2d")
					{
						KeyPressEventArgs e = new KeyPressEventArgs(c);
						Game.Call(info, "usernameTextBox_KeyPress", info, e);
						if (e.KeyChar != '\0')
							result += e.KeyChar;
					}
				}
				return result;
			});
			Assert.Equal("aZ\b7", kept);
		}

		[Fact]
		public void BlockNetworkPopUpsWritesOptionsAndRereadsThem()
		{
			Form1 form = Game.Form;
			MenuItem item = Game.Field<MenuItem>(form, "popUpMenuItem");
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Notifications);

			// A click from unchecked writes 0, and a second click writes 8, so the handler toggles
			// the item before saving.
			Game.Ui(() => { item.Checked = false; Game.Call(form, "popUpMenuItem_Click", item, EventArgs.Empty); });
			Assert.Equal(0, key.GetValue("Options"));
			Game.Ui(() => Game.Call(form, "popUpMenuItem_Click", item, EventArgs.Empty));
			Assert.Equal(8, key.GetValue("Options"));

			// Options 0 written straight to the registry must show as checked when the menu pops
			// up.
			key.SetValue("Options", 0);
			Game.Ui(() => Game.Call(form, "menuItem5_Popup", item, EventArgs.Empty));
			Assert.True(item.Checked);
		}

		[Fact]
		public void FtpUploadMakesTheFolderUploadsAndDeletesTheLogs()
		{
			string root = Path.Combine(Game.Dir, "ftproot");
			string logs = Path.Combine(Game.Dir, "ftplogs");
			Directory.CreateDirectory(Path.Combine(root, "yoshi"));
			Directory.CreateDirectory(logs);
			string[] files = { Path.Combine(logs, "log1.zip"), Path.Combine(logs, "log2.zip") };
			File.WriteAllText(files[0], "first");
			File.WriteAllText(files[1], "second");

			// Port 0 makes the system pick a free port; stopping the listener leaves that port for
			// the FTP server.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			// -w allows writing and -d makes root the server's top folder, so "/yoshi" is
			// root/yoshi.
			ProcessStartInfo psi = new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + root + " -u yoshi -P secret");
			psi.UseShellExecute = false;
			psi.RedirectStandardError = true;
			using (Process server = Process.Start(psi))
			{
				try
				{
					// WaitFor polls Listening until the server accepts connections.
					Assert.True(Game.WaitFor(() => Listening(port)), "no FTP server");
					Assert.True(Uploader.UploadLogsFTP("127.0.0.1:" + port, "yoshi", "secret", "/yoshi", "0a1b2c3d4e5f", files));
				}
				finally
				{
					// The server is killed in every case, so it never outlives the test.
					server.Kill();
				}
			}
			string folder = Path.Combine(root, "yoshi", "0a1b2c3d4e5f");
			Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "log1.zip")));
			Assert.Equal("second", File.ReadAllText(Path.Combine(folder, "log2.zip")));
			// A successful upload also deletes the local log files.
			Assert.Empty(Directory.GetFiles(logs));
		}

		/// <summary>
		/// True once a TCP connect to the port succeeds; a refused connect throws SocketException
		/// and gives false.
		/// </summary>
		static bool Listening(int port)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
