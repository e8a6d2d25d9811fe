/*
 * Plays the game through its own controls. SetAps puts a Yoshi access point with privacy 1 and an
 * open plantation with privacy 0 in range, and a row of the main list is selected. Buttons are
 * then clicked through Game.Message, so the text of any message box comes back for the assert.
 * Private controls are reached by field name, and reads and writes of their state go through
 * Game.Ui onto the form's thread. Each test leaves its screen with Close, and some reset APObject
 * fields, because the APObjects and the basket are shared across the run.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SelfDiscoveringSpaces;
using Xunit;
using YoshiLib;
using YoshiLib.YoshiGameControls;

namespace Tests
{
	/// <summary>
	/// The game's screens as a player uses them (visit, feed, take a seed, pick, plant and the peer
	/// panel): rows of the main list are tapped, buttons clicked, and Form1 does the rest.
	/// </summary>
	public class ScreenTests
	{
		const string YoshiMac = "0a5500000001", OpenMac = "0a5500000002";

		static T Ctl<T>(string name)
		{
			return Game.Field<T>(Game.Form, name);
		}

		static FruitBasketControl Basket
		{
			get { return Ctl<FruitBasketControl>("basketCtl"); }
		}

		/// <summary>
		/// Single throws unless exactly one button on the panel has this text.
		/// </summary>
		static Button ButtonOf(string panel, string text)
		{
			return Ctl<Control>(panel).Controls.OfType<Button>().Single(b => b.Text == text);
		}

		static string Click(string panel, string text)
		{
			Button b = ButtonOf(panel, text);
			// Returns the message box text, or null when the click shows no box.
			return Game.Message(() => b.PerformClick());
		}

		static string Text(string panel, string label)
		{
			return Game.Ui(() => Game.Field<Label>(Ctl<Control>(panel), label).Text);
		}

		/// <summary>
		/// Puts the two access points in range and waits for the row of mac in the main list.
		/// </summary>
		static APObject InRange(string mac)
		{
			// Both access points are written every time, so neither drops out of range between
			// tests.
			Game.SetAps(YoshiMac + " -50 1 infra ScreenYoshi", OpenMac + " -60 0 infra ScreenOpen");
			ListBox list = Ctl<Control>("yoshiListPanel").Controls.OfType<ListBox>().Single();
			APObject ap = null;
			// The row is caught in ap from inside the polled condition. Up to 20 s are allowed for
			// scans to reach the list.
			Assert.True(Game.WaitFor(() => (ap = Game.Ui(() => list.Items.Cast<APObject>().FirstOrDefault(a => a.Mac == mac))) != null, 20000));
			return ap;
		}

		/// <summary>
		/// Taps the row of ap, as a press on it does.
		/// </summary>
		static void Tap(APObject ap)
		{
			ListBox list = Ctl<Control>("yoshiListPanel").Controls.OfType<ListBox>().Single();
			// If ap is not in the list, IndexOf gives -1, which clears the selection.
			Game.Ui(() => list.SelectedIndex = list.Items.IndexOf(ap));
		}

		/// <summary>
		/// Visits the plantation, unseeded (the AP store outlives a test run).
		/// </summary>
		static APObject VisitOpen()
		{
			APObject open = InRange(OpenMac);
			// With no crops, the plantation reads as unseeded.
			open.Crops = 0;
			Tap(open);
			Assert.True(Game.WaitFor(() => Text("plantationCtl", "cropsLabel") == "Nothing grows here. Plant a seed." && Game.Ui(() => Ctl<Control>("plantationCtl").Visible)));
			return open;
		}

		/// <summary>
		/// Visits the Yoshi and waits until it is shown awake.
		/// </summary>
		static APObject VisitYoshi()
		{
			APObject yoshi = InRange(YoshiMac);
			Tap(yoshi);
			// An enabled Feed button means the Yoshi is shown awake.
			Assert.True(Game.WaitFor(() => Game.Ui(() => ButtonOf("yoshiCtl", "Feed").Enabled)));
			return yoshi;
		}

		static void Fill(params FruitType[] fruit)
		{
			// UnSelect comes before Clear. Fill() with no arguments leaves the basket empty.
			Game.Ui(() => { Basket.UnSelect(); Basket.Clear(); Basket.AddItems(fruit); });
		}

		static void Select(params FruitType[] fruit)
		{
			Game.Ui(() => { foreach (FruitType f in fruit) Basket.Select(f); });
		}

		[Fact]
		public void VisitMakesAYoshiOrAPlantationAndCloseReturns()
		{
			APObject yoshi = VisitYoshi();
			Assert.Equal(APType.Yoshi, yoshi.APType);
			// The favourite fruit follows from the MAC through Hasher.
			Assert.Equal(Hasher.GetFavourite(YoshiMac), yoshi.Fruit);
			Assert.Equal(yoshi.Wants.Cast<object>(), Game.Ui(() => Ctl<YoshiControl>("yoshiCtl").Basket.fooditems.ToArray()));
			Assert.DoesNotContain(yoshi.Wants, f => f.ToString().EndsWith("seed"));
			// The row text is the name, the type, then the SSID, joined by " - ".
			Assert.Equal(YoshiNamer.getName(YoshiMac, APType.Yoshi) + " - Yoshi - ScreenYoshi", Game.Call(Ctl<Control>("yoshiListPanel"), "RowText", yoshi));
			Click("yoshiCtl", "Close");
			Assert.False(Game.Ui(() => Ctl<Control>("yoshiCtl").Visible));

			// The connecting thread changes the screens only on the window's thread.
			bool offThread = false;
			// Records any visibility or text change made off the form's thread.
			EventHandler seen = (s, e) => offThread |= Game.Form.InvokeRequired;
			Control[] watched = { Ctl<Control>("yoshiCtl"), Ctl<Control>("plantationCtl"),
				Game.Field<Label>(Ctl<Control>("plantationCtl"), "nameLabel"), Game.Field<Label>(Ctl<Control>("yoshiCtl"), "stateLabel") };
			foreach (Control c in watched) { c.VisibleChanged += seen; c.TextChanged += seen; }
			APObject open = VisitOpen();
			Assert.Equal(APType.Plantation, open.APType);
			Assert.False(Game.Ui(() => Game.Field<Panel>(Ctl<Control>("plantationCtl"), "pickingPanel").Visible));
			Click("plantationCtl", "Close");
			Assert.False(Game.Ui(() => Ctl<Control>("plantationCtl").Visible));

			// A Yoshi whose connection is refused (here: no privacy) is shown asleep.
			yoshi.Privacy = 0;
			Tap(yoshi);
			Assert.True(Game.WaitFor(() => Text("yoshiCtl", "stateLabel") == "This Yoshi is asleep. Come back later."));
			Assert.False(Game.Ui(() => ButtonOf("yoshiCtl", "Feed").Enabled));
			foreach (Control c in watched) { c.VisibleChanged -= seen; c.TextChanged -= seen; }
			// Checked after the handlers are removed, so later changes cannot affect the result.
			Assert.False(offThread);
			// Privacy is restored, so later visits find the Yoshi awake.
			yoshi.Privacy = 1;
			Click("yoshiCtl", "Close");
		}

		/// <summary>
		/// Every draw 0: a want that is fed becomes the favourite.
		/// </summary>
		class Favourite : Random
		{
			/// <summary>
			/// Only Next(int) is overridden; other Random draws keep their normal values.
			/// </summary>
			public override int Next(int max)
			{
				return 0;
			}
		}

		/// <summary>
		/// Unwanted fruit first, wanted second scores -10 + 20. Feeding the last fruit empties the
		/// basket, which the stored basket must follow.
		/// </summary>
		[Fact]
		public void FeedingScoresEmptiesTheBasketAndChangesTheWants()
		{
			APObject yoshi = VisitYoshi();
			FruitType fav = yoshi.Fruit;
			// Takes enum values 0 to 5 as the fruits and drops the favourite, which leaves five
			// others.
			FruitType[] others = Enumerable.Range(0, 6).Cast<FruitType>().Where(f => f != fav).ToArray();
			yoshi.Wants = new[] { others[0], fav, fav, fav, fav };
			// Commit stores the changed wants for the game to read.
			yoshi.Commit();
			long score = Game.Ui(() => Game.Field<long>(Game.Form, "Score"));

			Fill(FruitType.Apple_seed);
			Select(FruitType.Apple_seed);
			Assert.Equal("Yoshi does not eat seeds. Plant them at a plantation.", Click("yoshiCtl", "Feed"));

			// others[1] is unwanted and others[0] is wanted, so the score moves by -10 + 20 = +10.
			Fill(others[1], others[0]);
			Select(others[1], others[0]);
			Random random = Game.Field<Random>(typeof(Hasher), "random");
			// Hasher's static Random is swapped for one that always draws 0. It is restored in
			// finally so other tests get normal draws.
			Game.SetField(typeof(Hasher), "random", new Favourite());
			try
			{
				Assert.Null(Click("yoshiCtl", "Feed"));
			}
			finally
			{
				Game.SetField(typeof(Hasher), "random", random);
			}
			Assert.Equal(score + 10, Game.Ui(() => Game.Field<long>(Game.Form, "Score")));
			Assert.Equal(0, Basket.Count);
			// The stored basket in the registry becomes an empty string once the basket is empty.
			Assert.Equal("", Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\FeedingYoshi").GetValue("contents"));
			// The fed want others[0] is replaced by the favourite, leaving five favourites.
			Assert.Equal(new[] { fav, fav, fav, fav, fav }, yoshi.Wants);
			Assert.Equal(yoshi.Wants.Cast<object>(), Game.Ui(() => Ctl<YoshiControl>("yoshiCtl").Basket.fooditems.ToArray()));
			Click("yoshiCtl", "Close");
		}

		[Fact]
		public void TakingASeedGivesTheFavouritesSeedUntilTheBasketIsFull()
		{
			APObject yoshi = VisitYoshi();
			Fill();
			Assert.Null(Click("yoshiCtl", "Take seed"));
			// The seed is the favourite's name with "_seed" added; Banana, for example, gives
			// Banana_seed.
			Assert.Equal(new object[] { (FruitType)Enum.Parse(typeof(FruitType), yoshi.Fruit + "_seed") }, Basket.fooditems.ToArray());
			// Five fruits fill the basket, so no seed can be taken.
			Fill(FruitType.Apple, FruitType.Apple, FruitType.Apple, FruitType.Apple, FruitType.Apple);
			Assert.Equal("Sorry your basket is full", Click("yoshiCtl", "Take seed"));
			Click("yoshiCtl", "Close");
		}

		[Fact]
		public void PlantingTakesExactlyOneSeedIntoAnUnseededPlantation()
		{
			APObject open = VisitOpen();
			Fill(FruitType.Pear_seed, FruitType.Cherry_seed);
			Select(FruitType.Pear_seed, FruitType.Cherry_seed);
			// Two selected seeds are refused; exactly one must be picked.
			Assert.Equal("You must pick one seed to plant", Click("plantationCtl", "Plant seed"));

			Fill(FruitType.Pear_seed);
			Select(FruitType.Pear_seed);
			Assert.Null(Click("plantationCtl", "Plant seed"));
			Assert.Equal(FruitType.Pear, open.Fruit);
			// Planting sets the fruit from the seed and gives 30 crops.
			Assert.Equal(30, open.Crops);
			Assert.Equal(0, Basket.Count);
			Assert.Equal("", Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\FeedingYoshi").GetValue("contents"));
			Assert.True(Game.Ui(() => Game.Field<Panel>(Ctl<Control>("plantationCtl"), "pickingPanel").Visible));

			Fill(FruitType.Apple_seed);
			Select(FruitType.Apple_seed);
			Assert.Equal("This has already been seeded", Click("plantationCtl", "Plant seed"));
			Click("plantationCtl", "Close");
		}

		[Fact]
		public void PickingFillsTheBasketAndThePanelHidesBelowFourCrops()
		{
			APObject open = VisitOpen();
			Click("plantationCtl", "Close");
			// Ripe with 4 crops: it opens at once.
			open.Fruit = FruitType.Banana;
			// Four crops make the plantation open ripe, with the picking panel shown.
			open.Crops = 4;
			Tap(open);
			Panel picking = Game.Ui(() => Game.Field<Panel>(Ctl<Control>("plantationCtl"), "pickingPanel"));
			Assert.True(Game.Ui(() => picking.Visible));

			Fill(FruitType.Apple, FruitType.Apple, FruitType.Apple, FruitType.Apple, FruitType.Apple);
			// A full basket refuses the pick and leaves the crops at 4.
			Assert.Equal("Your basket is full", Game.Message(() => Game.Call(picking, "OnClick", EventArgs.Empty)));
			Assert.Equal(4, open.Crops);

			Fill();
			Assert.Null(Game.Message(() => Game.Call(picking, "OnClick", EventArgs.Empty)));
			Assert.Equal(new object[] { FruitType.Banana }, Basket.fooditems.ToArray());
			// One pick takes a crop, 4 to 3, and below four crops the picking panel hides.
			Assert.Equal(3, open.Crops);
			Assert.Equal("Banana: 3 crops", Text("plantationCtl", "cropsLabel"));
			Assert.False(Game.Ui(() => picking.Visible));
			Click("plantationCtl", "Close");
		}

		/// <summary>
		/// A selection hidden by DontDrawSelected (the last frame after feeding) still shows the
		/// highlight colour, and Clear forgets the selection with the fruits.
		/// </summary>
		[Fact]
		public void TheBasketHighlightsAHiddenSelectionAndClearForgetsIt()
		{
			Tuple<int, int> seen = Game.Ui(() =>
			{
				FruitBasketControl basket = new FruitBasketControl(200, 40);
				basket.AddItems(new[] { FruitType.Apple, FruitType.Pear });
				basket.Select(FruitType.Pear);
				basket.DontDrawSelected = true;
				using (Bitmap shot = new Bitmap(200, 40))
				using (Graphics g = Graphics.FromImage(shot))
				{
					// Paints the Apple and Pear basket with Pear selected and hidden, before Clear
					// and AddFruit run.
					Game.Call(basket, "Paint", g);
					basket.Clear();
					basket.AddFruit(FruitType.Apple);
					return Tuple.Create(shot.GetPixel(60, 20).ToArgb(), basket.SelectedFruit.Length);
				}
			});
			// The pixel keeps the blue highlight, and after Clear no fruit is selected, even once
			// Apple is added again.
			Assert.Equal(Tuple.Create(Color.Blue.ToArgb(), 0), seen);
		}

		[Fact]
		public void ThePeerPanelListsPlayersInRangeWithTheirBaskets()
		{
			Controller controller = Ctl<Controller>("controller");
			PeerList list = Ctl<Control>("peerListPanel").Controls.OfType<PeerList>().Single();
			TextRecord record = new TextRecord();
			// Slots 0 to 4 hold fruit names, and "null" marks an empty slot, so carol holds one
			// fruit.
			record.Entries["user"] = "carol";
			record.Entries["0"] = "Apple";
			for (int i = 1; i < 5; i++)
				record.Entries["" + i] = "null";
			Peer carol = new Peer("CAROLDEVICE01", "YoshiPeer", 11001, record, System.Net.IPAddress.Loopback);

			// Raised on the discovery thread, as the Discoverer does.
			Game.Call(controller, "discoverer_PeerDiscovered", null, carol);
			// The list may fill after the call returns, so the test waits for it on the form's
			// thread.
			Assert.True(Game.WaitFor(() => Game.Ui(() => list.Items.Count) == 1));
			Assert.Null(Click("yoshiListPanel", "Peers"));
			Assert.True(Game.Ui(() => Ctl<Control>("peerListPanel").Visible));
			// Swap with no peer selected is refused.
			Assert.Equal("You must first select a person to swap with", Click("peerListPanel", "Swap"));

			Game.Ui(() => list.SelectedIndex = 0);
			PeerListPanel panel = Ctl<PeerListPanel>("peerListPanel");
			Assert.Equal(1, Game.Ui(() => panel.NumItemsHeldBySelectedPeer()));
			TextRecord changed = new TextRecord();
			foreach (string key in new[] { "user", "0", "1", "2", "3", "4" })
				changed.Entries[key] = record.Entries[key];
			// A copy of the record with slot 1 changed to Pear, so carol now holds two fruits.
			changed.Entries["1"] = "Pear";
			Game.Call(controller, "discoverer_TextRecordChanged", null, new Peer("CAROLDEVICE01", "YoshiPeer", 11001, changed, System.Net.IPAddress.Loopback));
			Assert.True(Game.WaitFor(() => Game.Ui(() => panel.NumItemsHeldBySelectedPeer()) == 2));

			// Losing the peer must empty the list. Peers then reports that no one is in range.
			Game.Call(controller, "discoverer_PeerLost", null, carol);
			Assert.True(Game.WaitFor(() => Game.Ui(() => list.Items.Count) == 0));
			Click("peerListPanel", "Close");
			Assert.Equal("There are no peers in range", Click("yoshiListPanel", "Peers"));
		}

		/// <summary>
		/// The peer scroller draws over all of its new size after a resize, and a drag stops at
		/// Maximum when Height is no multiple of it.
		/// </summary>
		[Fact]
		public void ThePeerScrollerFollowsAResizeAndADragStopsAtItsMaximum()
		{
			Tuple<int, int> seen = Game.Ui(() =>
			{
				PeerScroller scroller = new PeerScroller();
				scroller.Maximum = 2;
				scroller.Size = new Size(20, 100);
				using (Bitmap shot = new Bitmap(20, 200))
				using (Graphics g = Graphics.FromImage(shot))
				{
					PaintEventArgs paint = new PaintEventArgs(g, new Rectangle(0, 0, 20, 200));
					// Paints first at height 100, then again at height 200 onto the same bitmap.
					// The pixel at y 150 is painted only if the second paint uses the new height.
					Game.Call(scroller, "OnPaint", paint);
					scroller.Size = new Size(20, 200);
					scroller.Value = 1;
					Game.Call(scroller, "OnPaint", paint);
					scroller.Maximum = 100;
					// A height of 199 is not a multiple of Maximum 100. The drag from y 150 to 190
					// must stop Value at 100, not go past it.
					scroller.Size = new Size(20, 199);
					Game.Call(scroller, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 150, 0));
					Game.Call(scroller, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 1, 10, 190, 0));
					return Tuple.Create(shot.GetPixel(10, 150).ToArgb(), scroller.Value);
				}
			});
			// Red at (10, 150) and Value 100.
			Assert.Equal(Tuple.Create(Color.Red.ToArgb(), 100), seen);
		}
	}
}
