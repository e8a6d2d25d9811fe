/*
 * Checks the Ndisuio layer and the game's scanner against the scan file that Game.SetAps writes.
 * The tests cover which access points reach the controller's currentAps, how the BSSID list is
 * parsed, adaptor names, the error text of a refused request, concurrent requests, and recovery
 * after the driver is closed. Each test reads Game.Form first, so the driver is open before
 * NdisuioManager is used.
 */
using System.Collections;
using System.IO;
using System.Threading;
using Ndisuio;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Scanning and the NDISUIO rules it rests on, against the device stand-in. The driver is
	/// the one the game's APScanner opened, so Game.Form comes first.
	/// </summary>
	public class NdisuioTests
	{
		[Fact]
		public void ScanListsInfrastructureApsAndLosesOneThatLeaves()
		{
			Hashtable current = Game.Field<YoshiLib.Controller>(Game.Form, "controller").currentAps;
			// Each line holds the MAC, signal, privacy, mode and SSID.
			Game.SetAps("0a0000000101 -50 1 infra ScanYoshi", "0a0000000102 -60 0 infra ScanPlant",
				"0a0000000103 -40 0 adhoc ScanPeer");
			// 15 s leaves room for several scan rounds.
			Assert.True(Game.WaitFor(() => current.ContainsKey("0a0000000101") && current.ContainsKey("0a0000000102"), 15000));
			// The adhoc access point never enters currentAps.
			Assert.False(current.ContainsKey("0a0000000103"));

			// Leaving 0a0000000102 out of the file is what makes it leave range.
			Game.SetAps("0a0000000101 -50 1 infra ScanYoshi");
			Assert.True(Game.WaitFor(() => !current.ContainsKey("0a0000000102"), 15000));
			Assert.True(current.ContainsKey("0a0000000101"));
		}

		[Fact]
		public void ScannerStartsAgainAfterStop()
		{
			YoshiLib.Controller controller = Game.Field<YoshiLib.Controller>(Game.Form, "controller");
			YoshiLib.APScanner scanner = Game.Field<YoshiLib.APScanner>(controller, "scanner");
			// Stop followed by two Starts: the second Start must not break scanning.
			scanner.Stop();
			scanner.Start();
			scanner.Start();
			scanner.StartScanning();
			Game.SetAps("0a0000000104 -50 1 infra Restarted");
			Assert.True(Game.WaitFor(() => controller.currentAps.ContainsKey("0a0000000104"), 15000));
		}

		[Fact]
		public void BssidListReadsEntriesOfDifferentLengths()
		{
			Assert.NotNull(Game.Form);
			// The entries' IEs differ with the SSID and with privacy, so each Length differs.
			Game.SetAps("0A00000002AB -41 1 infra X", "# not an access point",
				"0a0000000202 -82 0 adhoc A rather longer network name", "0a0000000203 -63 0 infra Mid");

			// The comment line is skipped, and the adhoc entry is kept at this level. MACs come
			// back in lower case, so 0A00000002AB reads as 0a00000002ab. infra maps to
			// Ndis802_11Infrastructure, and adhoc to Ndis802_11IBSS.
			AccessPoint[] aps = NdisuioManager.GetAPList();

			Assert.Equal(3, aps.Length);
			Assert.Equal("0a00000002ab X -41 1 Ndis802_11Infrastructure",
				aps[0].MAC + " " + aps[0].SSID + " " + aps[0].SignalStrength + " " + aps[0].Privacy + " " + aps[0].InfrastructureMode);
			Assert.Equal("0a0000000202 A rather longer network name -82 0 Ndis802_11IBSS",
				aps[1].MAC + " " + aps[1].SSID + " " + aps[1].SignalStrength + " " + aps[1].Privacy + " " + aps[1].InfrastructureMode);
			Assert.Equal("0a0000000203 Mid -63 0 Ndis802_11Infrastructure",
				aps[2].MAC + " " + aps[2].SSID + " " + aps[2].SignalStrength + " " + aps[2].Privacy + " " + aps[2].InfrastructureMode);
		}

		[Fact]
		public void AdaptorNamesEndAtNoMoreItems()
		{
			Assert.NotNull(Game.Form);
			Assert.Equal(new[] { "WLAN1" }, NdisuioManager.AdaptorNames);
		}

		[Fact]
		public void RefusedOidGivesIOExceptionWithTheErrorText()
		{
			Assert.NotNull(Game.Form);
			// 33 characters is one more than the 32 bytes that 802.11 allows for an SSID, so the
			// request is refused. The system's error text follows the "WiFiMan: " prefix.
			IOException e = Assert.Throws<IOException>(() => NdisuioManager.SSID = new string('x', 33));
			Assert.Equal("WiFiMan: The parameter is incorrect.", e.Message);
		}

		[Fact]
		public void ConnectionStatusLeavesOtherRequestsAlone()
		{
			Assert.NotNull(Game.Form);
			bool done = false;
			// The stand-in has no connection status, so each read fails; it must not spoil the others.
			Thread t = new Thread(() => { while (!done) try { bool c = NdisuioManager.CONNECTED; } catch (IOException) { } });
			t.Start();
			try
			{
				// 20000 MAC reads on this thread, each of which must return the WLAN_MAC value
				// while the other thread's reads keep failing.
				for (int i = 0; i < 20000; i++)
					Assert.Equal("0a1b2c3d4e5f", NdisuioManager.PhysicalAddress().ToString());
			}
			finally
			{
				done = true;
				t.Join();
			}
		}

		[Fact]
		public void ScannerGetsOverALostDriverAndStopsAtDispose()
		{
			Assert.NotNull(Game.Form);
			string device = NdisuioManager.CurrentDevice;
			int scans = 0;
			// Closed before the Scanner exists, so the Scanner must open the driver itself.
			NdisuioManager.Close();
			Scanner s = new Scanner();
			s.ScanComplete += aps => scans++;
			s.Interval = 100;
			s.Enabled = true;
			Assert.True(Game.WaitFor(() => scans > 0));

			// With the driver gone both the list and the reopen fail; scanning goes on once it is back.
			NdisuioManager.Close();
			// At a 100 ms interval, this spans about three scans that fail.
			Thread.Sleep(300);
			NdisuioManager.Init();
			NdisuioManager.CurrentDevice = device;
			int before = scans;
			Assert.True(Game.WaitFor(() => scans > before));

			// After Dispose, no more scans may be reported, even with the driver back. 500 ms is
			// about five intervals.
			s.Dispose();
			int after = scans;
			NdisuioManager.Init();
			NdisuioManager.CurrentDevice = device;
			Thread.Sleep(500);
			Assert.Equal(after, scans);
		}
	}
}
