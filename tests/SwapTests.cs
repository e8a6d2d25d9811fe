using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AsynchronousSockets;
using SelfDiscoveringSpaces;
using Xunit;
using YoshiLib;
using YoshiLib.YoshiGameControls;

namespace Tests
{
	/// <summary>
	/// Players nearby and swapping. The game asks through its Controller; the
	/// other player is a second SwapString on port 7819, which the game's own one frees for it.
	/// </summary>
	public class SwapTests
	{
		[DllImport("libc", SetLastError = true)]
		static extern int setns(int fd, int nstype);

		static Controller Controller
		{
			get { return Game.Field<Controller>(Game.Form, "controller"); }
		}

		static Peer Bob()
		{
			TextRecord record = new TextRecord();
			record.Entries["user"] = "bob";
			return new Peer("BOBDEVICE0001", "YoshiPeer", 11001, record, IPAddress.Loopback);
		}

		static void Ip(string args)
		{
			Process p = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false });
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
		}

		/// <summary>
		/// Runs a on a thread moved into the network namespace; sockets and threads made there stay in it.
		/// </summary>
		static void InNamespace(string ns, Action a)
		{
			Exception error = null;
			Thread t = new Thread(delegate()
			{
				try
				{
					using (FileStream f = File.OpenRead("/var/run/netns/" + ns))
						if (setns(f.SafeFileHandle.DangerousGetHandle().ToInt32(), 0x40000000) != 0)
							throw new Exception("setns " + Marshal.GetLastWin32Error());
					a();
				}
				catch (Exception ex)
				{
					error = ex;
				}
			});
			t.Start();
			t.Join();
			if (error != null)
				throw error;
		}

		/// <summary>
		/// The game frees port 7819 for the peer while a runs, then listens again with a new SwapString.
		/// It still asks through the closed one: asking needs no listener.
		/// </summary>
		static void WithPeer(Action<SwapString> a)
		{
			Game.Field<SwapString>(Controller, "swapstring").Close();
			SwapString peer = new SwapString();
			try
			{
				a(peer);
			}
			finally
			{
				peer.Close();
				Controller.initSwapString();
			}
		}

		/// <summary>
		/// Waits for the next message box, on whichever thread, closes it with answer and returns its text.
		/// </summary>
		static string Box(DialogResult answer = DialogResult.OK)
		{
			Form box = null;
			Assert.True(Game.WaitFor(() => (box = (Form)Game.Call(typeof(Game), "MessageBoxShown")) != null));
			string text = Game.Field<string>(box, "msgbox_text");
			box.Invoke(new MethodInvoker(delegate { box.DialogResult = answer; }));
			Game.WaitFor(() => !box.Visible);
			return text;
		}

		/// <summary>
		/// The game asks bob as the Swap button does, and the boxes shown meanwhile get the answers.
		/// </summary>
		static string[] Swap(FruitType[] give, FruitType[] want, params DialogResult[] answers)
		{
			IAsyncResult swap = Game.Form.BeginInvoke(new MethodInvoker(() => Controller.Swap(Bob(), give, want)));
			string[] texts = new string[answers.Length];
			for (int i = 0; i < answers.Length; i++)
				texts[i] = Box(answers[i]);
			Game.Form.EndInvoke(swap);
			return texts;
		}

		[Fact]
		public void PlayersFindEachOtherByBroadcast()
		{
			Game.Init();
			// Two namespaces of this process's own, joined like the two players of stubs/players.sh
			// but on a /24, whose broadcast address 10.77.0.255 keeps the zero octet.
			string ns = "yoshitest" + Process.GetCurrentProcess().Id;
			Ip("netns add " + ns + "a");
			Ip("netns add " + ns + "b");
			try
			{
				Ip("link add ytest0 netns " + ns + "a type veth peer name ytest0 netns " + ns + "b");
				for (int n = 1; n <= 2; n++)
				{
					string side = " -n " + ns + (n == 1 ? "a" : "b");
					Ip(side + " addr add 10.77.0." + n + "/24 dev ytest0");
					Ip(side + " link set ytest0 up");
					Ip(side + " link set lo up");
				}
				// Names an interface only the two namespaces have.
				Environment.SetEnvironmentVariable("WLAN_INTERFACE", "ytest0");
				Peer found = null;
				Discoverer discoverer = null;
				InNamespace(ns + "b", delegate
				{
					discoverer = new Discoverer();
					discoverer.YOSHI = true;
					discoverer.PeerDiscovered += delegate(object s, Peer p) { found = p; };
					discoverer.Start();
				});
				TextRecord record = new TextRecord();
				record.Entries["user"] = "Zo\u00eb";
				record.Entries["0"] = "Apple";
				Announcer announcer = new Announcer();
				announcer.AddAnnouncement(new BroadcastMessage("BOBDEVICE0001", "YoshiPeer", 11001, record));
				InNamespace(ns + "a", announcer.Start);

				Assert.True(Game.WaitFor(() => found != null));
				// Six more passes leave no sockets open behind them.
				int fds = Directory.GetFiles("/proc/self/fd").Length;
				Thread.Sleep(3000);
				Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, fds + 2);
				// Stop waits for the announce thread's lock, which that thread takes again at once
				// after each pass: it can take long here, so it goes on aside.
				new Thread(announcer.Stop) { IsBackground = true }.Start();
				InNamespace(ns + "b", discoverer.Stop);
				Assert.Equal("BOBDEVICE0001", found.ID);
				Assert.Equal("10.77.0.1", found.IPAddress.ToString());
				Assert.Equal("Zo\u00eb", found.TextRecord.Entries["user"]);
				Assert.Equal("Apple", found.TextRecord.Entries["0"]);
			}
			finally
			{
				Environment.SetEnvironmentVariable("WLAN_INTERFACE", null);
				Process.Start("ip", "netns del " + ns + "a").WaitForExit();
				Process.Start("ip", "netns del " + ns + "b").WaitForExit();
			}
		}

		[Fact]
		public void SayingYesMovesTheFruitBothWays()
		{
			FruitBasketControl basket = Game.Field<FruitBasketControl>(Game.Form, "basketCtl");
			Game.Ui(() => { basket.Clear(); basket.AddFruit(FruitType.Apple); });
			SwapMessage answered = null;
			WithPeer(peer =>
			{
				peer.SwapHandler += (s, sm) => answered = sm;
				Swap(new[] { FruitType.Apple }, new[] { FruitType.Banana }, DialogResult.Yes);
			});
			Assert.Equal("Yes", answered.Accept);
			Assert.Equal("Apple", answered.Give);
			Assert.Equal("Banana", answered.Wanted);
			Assert.Equal(new object[] { FruitType.Banana }, Game.Ui(() => basket.fooditems.ToArray()));
		}

		[Fact]
		public void SayingNoIsReportedAsRefused()
		{
			string[] boxes = null;
			WithPeer(peer => boxes = Swap(new[] { FruitType.Apple }, new FruitType[0], DialogResult.No, DialogResult.OK));
			Assert.Contains(" wants to swap:\n \nfor:\n Apple", boxes[0]);
			Assert.Equal(" bob refused your swap request.", boxes[1]);
		}

		[Fact]
		public void NoAnswerOrNoConnectionDidNotRespond()
		{
			SwapString asking = Game.Field<SwapString>(Controller, "swapstring");
			Game.SetField(asking, "ResponseTimeOut", 1000);
			asking.Close();
			TcpListener silent = new TcpListener(IPAddress.Loopback, 7819);
			try
			{
				Assert.Equal("bob did not repsond to your swap request.", Game.Message(() => Controller.Swap(Bob(), new FruitType[0], new[] { FruitType.Pear })));
				silent.Start();
				Assert.Equal("bob did not repsond to your swap request.", Game.Message(() => Controller.Swap(Bob(), new FruitType[0], new[] { FruitType.Pear })));
			}
			finally
			{
				silent.Stop();
				Controller.initSwapString();
			}
		}

		/// <summary>
		/// Bob is at this device's own address, so the game reads its own broadcast as bob's device would.
		/// </summary>
		[Fact]
		public void AskingStopsThePeersScanningForHalfAMinute()
		{
			SwapString asking = Game.Field<SwapString>(Controller, "swapstring");
			Game.SetField(asking, "ResponseTimeOut", 1000);
			asking.Close();
			TextRecord sent = null;
			SwapTimedOut timedOut = (s, p) => sent = TextRecord.FromBinaryString(Game.Field<BroadcastMessage>(Controller, "bm").TextRecord.ToBinaryString());
			Controller.SwapTimedOut += timedOut;
			try
			{
				Game.Message(() => Controller.Swap(Bob(), new FruitType[0], new[] { FruitType.Pear }));
				Assert.True(Game.WaitFor(() => sent != null));
			}
			finally
			{
				Controller.SwapTimedOut -= timedOut;
				Controller.initSwapString();
			}
			Assert.Equal("127.0.0.1", sent.Entries["scanstop"]);
			// The peer that asked names this device by an address that the device resolves as its own.
			sent.Entries["scanstop"] = Dns.Resolve(Dns.GetHostName()).AddressList[0].ToString();
			APScanner scanner = Game.Field<APScanner>(Controller, "scanner");
			Peer alice = new Peer("ALICEDEVICE01", "YoshiPeer", 11001, sent, IPAddress.Loopback);
			Game.Call(Controller, "discoverer_PeerDiscovered", null, alice);
			Game.Call(Controller, "discoverer_TextRecordChanged", null, alice);
			Game.Call(Controller, "discoverer_PeerLost", null, alice);
			Assert.False(Game.Field<bool>(scanner, "scanning"));
			Assert.True(Game.WaitFor(() => Game.Field<bool>(scanner, "scanning"), 35000));
		}

		[Fact]
		public void AMalformedRequestIsAnsweredInvalid()
		{
			Controller.ToString();
			foreach (string request in new[] { "Swap:Apple,Banana", "Swap:Apple,Banana,x;y,z" })
			{
				string answer = null;
				AsyncClient client = new AsyncClient(IPAddress.Loopback, 7819);
				client.ResponseEvent += (s, m) => answer = m.Message;
				client.SendMessage(request);
				Assert.Equal("Invalid Message Recieved" + request, answer);
			}
		}
	}
}
