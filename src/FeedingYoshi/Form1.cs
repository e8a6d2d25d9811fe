/*
 * Runs the game's main window. A Controller reports access points and peers, and the form turns
 * those events into Yoshi, plantation and peer-list screens. These sit over the list panel, with a
 * fruit basket along the bottom. Feeding, picking, seeding and swapping change the basket and the
 * score. The basket is saved encoded in the registry on each change and reloaded at startup, while
 * the score is encoded with the device ID. Connecting runs on a worker thread, so its screen
 * updates go through the ControlInvoker, and once the updater reports internet the score is sent
 * and log zips are uploaded one by one.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Web.Services;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Security.Cryptography;
using System.Reflection;
using System.Diagnostics;

using YoshiLib.YoshiGameControls;
using YoshiLib;
using YoshiLib.Helpers;

namespace FeedingYoshi
{
	public class Form1 : System.Windows.Forms.Form
	{
		private const bool PUBLIC_VERSION = true;


		public static string APP_NAME = "FeedingYoshi";
		/// <summary>
		/// Folder of the first module of the running assembly; initStartShortcut builds the
		/// executable's path from it.
		/// </summary>
		private static string EXECUTING_DIR = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName.ToString());		
	


		private YoshiLib.Helpers.SoundFX soundFX = new YoshiLib.Helpers.SoundFX();
		YoshiNamer yoshiNamer = new YoshiNamer();


		/// <summary>
		/// Stays zero until OnLoad finds this form's window handle; ipCheckTimer_Tick starts its
		/// window scan from it.
		/// </summary>
		IntPtr		  hWndThis = IntPtr.Zero;
		System.Windows.Forms.MainMenu mainMenu1;

		/// <summary>
		/// Set together with timeLastApSeen in controller_APSpotted, so both describe the same
		/// sighting.
		/// </summary>
		APObject lastApSeen = null;
		System.DateTime timeLastApSeen;
		
		private YoshiLib.Controller controller;

		/// <summary>
		/// connectButtonClicked reads both of these, then removes, disposes and nulls the panel, so
		/// it needs both set before it runs.
		/// </summary>
		System.Windows.Forms.Control popupPanel = null;
		YoshiLib.APObject popupObject = null;



		YoshiLib.YoshiGameControls.YoshiControl yoshiCtl;
		int DEFAULT_CROP_NUM = 30; //number of crops a plantation has on startup
		YoshiLib.YoshiGameControls.FruitBasketControl basketCtl;
		YoshiLib.Helpers.ControlInvoker invoker;

		System.Windows.Forms.MenuItem menuItem1;
		System.Windows.Forms.MenuItem exitMenuItem;
		System.Windows.Forms.Label scoreLabel;

		System.Windows.Forms.MenuItem menuItem2;
		System.Windows.Forms.MenuItem showLabelsMenuItem;
		System.Windows.Forms.MenuItem cheatMenuItem;
		System.Windows.Forms.MenuItem giveFruitMenuItem;

		YoshiLib.YoshiGameControls.PlantationControl plantationCtl;
		private System.Windows.Forms.MenuItem resetScore;

		/// <summary>
		/// Set on the UI thread just before the connect thread starts; connect reads it on that
		/// thread to decide which screen to show.
		/// </summary>
		YoshiLib.APObject currConnectorObject;
		/// <summary>
		/// Goes up on each PeerFound and down on each PeerGone; gameMap_PeerButtonClicked opens the
		/// peer list only while it is above zero.
		/// </summary>
		int numPeersInview = 0;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem menuSFXFoundNewAP;
		private System.Windows.Forms.MenuItem menuSFXFoundYoshi;
		private System.Windows.Forms.MenuItem menuSFXFoundPlant;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem helpMenuItem;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.Timer ipCheckTimer;

		YoshiLib.YoshiGameControls.YoshiListPanel yoshiListPanel;

		YoshiLib.YoshiGameControls.PeerListPanel peerListPanel;
		private System.Windows.Forms.MenuItem menuItem7;



		int playerPoints = 0;
		System.Windows.Forms.MenuItem menuItem9;
		private System.Windows.Forms.MenuItem menuItem12;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem10;

		YoshiLib.PublicPhp publicPhp;
		private System.Windows.Forms.MenuItem menuItem13;
		private System.Windows.Forms.MenuItem menuItem14;
		private System.Windows.Forms.MenuItem popUpMenuItem;

		private int connNotificationSetting;
		Random random = new Random();

		UploadFileEx uploader;
		AppUpdater updater;

		WebReference.Service1 serv;

		CodePanel codePanel; 

		public Form1()
		{
			YoshiLogger.Init();
			
			// Makes sure a player name exists: on the first run it becomes YoshiPlayer, which
			// InfoForm later shows for editing.
			OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey( "\\Software\\" + Form1.APP_NAME );
			string username = (string)rk.GetValue("name", "");
			if(username=="")
			{
				rk.SetValue("name", "YoshiPlayer");
			}
			rk.Close();
			invoker = new ControlInvoker(this);


		
			YoshiNamer.init();
			
		
			Images.init();
			
			// InitializeComponent must come before the screens are built, because
			// InitViewerControls sizes them from scoreLabel.Height and from the 240 x 294 form
			// size set there.
			InitializeComponent();
			initStartShortcut();
			
			// The controller must exist before InitViewerControls hands it the basket and before
			// the list panels are built around it. Start comes only after every handler is
			// attached.
			initController();
			
			InitViewerControls();
			initListView();
			
			initCodePanel();
			
			controller.Start();

			scoreLabel.BringToFront();

					
			// Reading Score also writes the stored value into scoreLabel, so the label is right
			// from startup.
			long score = Score;
			// Takes the Debug submenu, which InitializeComponent built, back out of Tools, so its
			// reset, MAC, code and cheat items are not reachable from the menu.
			menuItem1.MenuItems.Remove(menuItem3);

			publicPhp = new PublicPhp("http://fruitfeed.example/");
			publicPhp.OnSendScore +=new PublicPhp.SendScoreEventHandler(publicPhp_OnSendScore);

			serv = new FeedingYoshi.WebReference.Service1();

			// The panels fill Width x Height as on the device, where the menu bar is outside the form.
			this.ClientSize = this.Size;
		}

		public void DisableDisplayToday()
		{
			
			OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey( "SOFTWARE\\Microsoft\\Shell\\Rai" );
			rk.SetValue( "SessionTimeout", 0 );
			rk.Close();
		}

		/// <summary>
		/// Returns early when Yoshi.lnk exists under Programs. Otherwise it writes Yoshi.lnk into
		/// the Start Menu folder as text naming FeedingYoshi.exe in EXECUTING_DIR, replacing any
		/// earlier file there.
		/// </summary>
		private void initStartShortcut()
		{
			if(System.IO.File.Exists( "\\Windows\\Start Menu\\Programs\\Yoshi.lnk" ))
				return;
			
			System.IO.StreamWriter sw = new System.IO.StreamWriter( "\\Windows\\Start Menu\\Yoshi.lnk");
			string exe2 = EXECUTING_DIR + "\\FeedingYoshi.exe";
			sw.Write("100#\"" + exe2 + "\"");
			sw.Close();
		}

		private void initCodePanel()
		{
			codePanel = new CodePanel();
			// With the 240-wide form this is 171 wide (1200 / 7 in integer division), placed at x
			// 34 and y 50.
			codePanel.Size=new Size(Width*5/7, 100);
			codePanel.Location  = new Point(Width/7, 50);
			this.Controls.Add( codePanel );
			
		}

	


		private void initListView()
		{
			yoshiListPanel = new YoshiLib.YoshiGameControls.YoshiListPanel(controller, Width, Height );
			yoshiListPanel.Location = new Point(0, 0);
			yoshiListPanel.Size = new Size(240, 320);
			this.Controls.Add( yoshiListPanel );
			
			// APClicked gets two handlers in this order: an empty one, then
			// gameMap_ConnectionButtonClicked, which opens the chosen Yoshi or plantation.
			yoshiListPanel.PeerButtonClicked += new PeerButtonClicked(gameMap_PeerButtonClicked);
			yoshiListPanel.APClicked +=new APClicked(radarPanel_APClicked);
			yoshiListPanel.APClicked +=new APClicked(gameMap_ConnectionButtonClicked);

			yoshiListPanel.ToMap +=new ToMap(ReturnToMap);

			
		}

		private void initPeerListView()
		{
			
		}


		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			
			// Using the Capture property to determine the Hwnd
			Capture = true;
			hWndThis = OpenNETCF.Win32.Win32Window.GetCapture();
			// Turn off mouse capturing
			Capture = false;
		
			
			// Every 2 seconds the tick scans windows starting from hWndThis, which the capture
			// step above has already filled in.
			ipCheckTimer = new System.Windows.Forms.Timer();
			ipCheckTimer.Interval = 2000;
			ipCheckTimer.Tick+=new EventHandler(ipCheckTimer_Tick);
			ipCheckTimer.Enabled=true;


			OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey( "\\Software\\" + Form1.APP_NAME );

			// reginfo is set to 1 before InfoForm is shown, so the name dialog appears only on the
			// first run, even if the app is closed while it is open.
			int reginfo = (int)rk.GetValue("reginfo", 0);
			
			if(reginfo != 1)
			{
				rk.SetValue( "reginfo", 1);
				InfoForm ifm = new InfoForm();
				ifm.ShowDialog();
				this.Show();
			}

			rk.Close();
			
			// OnGotInternet from the updater starts the score send, and that in turn starts the
			// log upload chain.
			updater = new AppUpdater( "http://fruitfeed.example/connect.txt", "" );
			updater.OnGotInternet +=new AppUpdater.GotInternetEventHandler(updater_OnGotInternet);
			
			updater.Initialize();

		}

		private void InitViewerControls()
		{



			yoshiCtl = new YoshiControl();
			// The Yoshi and plantation screens fill the form below the score label; they start
			// hidden and are shown by the connection handlers.
			yoshiCtl.Size = new Size(Width,Height -scoreLabel.Height);
			yoshiCtl.Location = new Point(0,scoreLabel.Height);
			yoshiCtl.SeedPicked += new YoshiLib.YoshiGameControls.YoshiSeedPickedEventHandler(yoshiCtl_SeedPicked);
			yoshiCtl.YoshiFed +=new YoshiLib.YoshiGameControls.YoshiFedEventHandler(yoshiCtl_YoshiFed);
			yoshiCtl.Visible = false;
			yoshiCtl.CloseClick += new YoshiLib.YoshiGameControls.ClosePanelClick (Panel_CloseClick);
			
	
			plantationCtl = new PlantationControl();
			plantationCtl.Size =new Size(Width, Height- scoreLabel.Height);
			plantationCtl.Location = new Point(0,scoreLabel.Height);
			plantationCtl.Visible = false;
			plantationCtl.FruitPicked+=new FruitPickedEventHandler(plantationCtl_FruitPicked);
			plantationCtl.SeedPlantation +=new PlantationSeededEventHandler(plantationCtl_SeedPlantation);
			plantationCtl.CloseClick += new YoshiLib.YoshiGameControls.ClosePanelClick (Panel_CloseClick);


			// The basket is 5/8 of the width and 30 high, pinned to the bottom right. With 240 x
			// 294 it is 150 wide at (90, 264).
			basketCtl = new FruitBasketControl( 5*(Width / 8) ,30 );
			basketCtl.Location = new Point( this.Width-5*(Width / 8), this.Height-30 );
			basketCtl.Visible = true;
			basketCtl.BasketChanged +=new BasketChanged(basketCtl_BasketChanged);
			this.controller.SetBasket( basketCtl );

			
			// Restores the basket. contents holds comma-separated encoded entries, each decoded
			// with the counter inc under ClassesRoot\wavfile, the same counter
			// basketCtl_BasketChanged used when it encoded them.
			OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey("\\Software\\" + Form1.APP_NAME);
			string contents = (string)rk.GetValue( "contents", string.Empty );
			rk.Close();
			
			OpenNETCF.Win32.RegistryKey rkk = OpenNETCF.Win32.Registry.ClassesRoot.CreateSubKey("\\wavfile");
			string inc = (string)rkk.GetValue( "inc", "" );
			// Writes inc back as read, which leaves an empty value when none existed;
			// basketCtl_BasketChanged treats an empty value as needing a fresh random start.
			rkk.SetValue( "inc", inc );
			rkk.Close();
			
			
			if(contents != null && contents != string.Empty)
			{
				string[] tokens = contents.Split(new char[] {','});
			
				foreach(string st in tokens)
				{
					try
					{
						// Keeps the text after the first comma as the fruit's number. A token that
						// fails to decode or parse is skipped silently, so a damaged entry loses
						// only that fruit.
						string val = Encryption.GetDecodedString(st, inc);
						val = val.Substring( val.IndexOf(",")+1 );
				
						int type = int.Parse( val );
						// Casting through byte mirrors the (byte) cast used when the basket is
						// encoded.
						FruitType fruit = (FruitType)((byte)type	);
						basketCtl.AddFruit( fruit );
					}
					catch
					{
						
					}
				}
			}
			
			peerListPanel = new PeerListPanel( this.controller, Width, Height);
			peerListPanel.Location = new Point(0, scoreLabel.Height );

			// The peer list starts hidden; gameMap_PeerButtonClicked shows it, and
			// Panel_CloseClick hides it with the other screens.
			peerListPanel.Size = new Size(240, Height - scoreLabel.Height );
			peerListPanel.Visible= false;
			peerListPanel.SwapButtonClick += new PeerListSwapButtonHandler(peerListPanel_SwapButtonClick);
			peerListPanel.CloseClick += new YoshiLib.YoshiGameControls.ClosePanelClick (Panel_CloseClick);
			
			this.Controls.Add( basketCtl );
			this.Controls.Add( peerListPanel );
			this.Controls.Add( yoshiCtl );
			this.Controls.Add( plantationCtl );
			
		}

		private void CheckSetup()
		{
			throw new Exception("CheckSetup is Deprecated");
		}

		/// <summary>
		/// Stored encoded under Software\FeedingYoshi with the device ID as key. The getter decodes
		/// it, keeps the text after the first comma (all of it when there is none), parses an int
		/// and mirrors it into scoreLabel. Any failure reads as 0.
		/// </summary>
		private long Score
		{
			get
			{
				try
				{
					OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey( "Software\\" + Form1.APP_NAME );				
					string val = (string)rk.GetValue( "Score", "0" );
					rk.Close();
					string decodedScore = YoshiLib.Encryption.GetDecodedString( val, OpenNETCF.Win32.Core.GetDeviceID() );
					decodedScore = decodedScore.Substring( decodedScore.IndexOf(",")+1 );
					int finalScore = int.Parse( decodedScore );
					scoreLabel.Text ="Score: " + finalScore;
					return finalScore;
					
				}
				catch
				{
					scoreLabel.Text ="Score: "+ 0;
					return 0;
				}
			}
			set
			{
				// Truncates to int before encoding, then updates the label and logs the value, so
				// Score += x reads, decodes, adds and re-encodes.
				OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey("Software\\" + Form1.APP_NAME);
				string key = OpenNETCF.Win32.Core.GetDeviceID();
				string encodedScore = YoshiLib.Encryption.GetEncodedString( ((int)value), key);
				rk.SetValue( "Score", encodedScore );
				rk.Close();
				this.scoreLabel.Text = "Score: " + value;
				YoshiLib.YoshiLogger.LogScore( value );
				
			}
		}
		
	
		
		private void initController()
		{
			controller = new Controller();
			controller.APLost +=new APLost(controller_APLost);
			controller.APSpotted +=new APSpotted(controller_APSpotted);
			controller.StrongestApChanged +=new StrongestApChangedHandler(controller_StrongestApChanged);


			controller.PeerFound+=new YoshiLib.PeerFound(controller_PeerFound);
			controller.PeerGone +=new PeerGone(controller_PeerGone);
			controller.PeerUpdate +=new PeerUpdate(controller_PeerUpdate);

			controller.RecieverSwapHandler +=new RecieverSwapHandler(controller_RecieverSwapHandler);
			controller.SenderSwapHandler +=new SenderSwapHandler(controller_SenderSwapHandler);
			controller.SwapTimedOut +=new SwapTimedOut(controller_SwapTimedOut);
			controller.SwapRefused +=new SwapRefused(controller_SwapRefused);

			controller.NewAPDiscovered +=new NewAPDiscovered(controller_NewAPDiscovered);
			
		}

	
	

		/// <summary>
		/// Stops the controller and the updater, then aborts the score request and any upload in
		/// progress. An upload cancelled this way ends its chain in uploader_OnUploadFile without
		/// restarting the poller. The log is closed last.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			this.controller.Stop();
			updater.Stop();
			publicPhp.Abort();
			this.Abort();
	
			YoshiLib.YoshiLogger.CloseCurrentLog();
			base.OnClosed (e);

		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Builds the menus by hand. Tools holds About, Help, a separator, Debug and Exit; Options
		/// holds pop-up blocking, Sounds and the visible name. Debug holds Reset Score, Mac, Code,
		/// Cheat and a disabled Display.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.helpMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.resetScore = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.cheatMenuItem = new System.Windows.Forms.MenuItem();
			this.giveFruitMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.showLabelsMenuItem = new System.Windows.Forms.MenuItem();
			this.exitMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.popUpMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuSFXFoundNewAP = new System.Windows.Forms.MenuItem();
			this.menuSFXFoundYoshi = new System.Windows.Forms.MenuItem();
			this.menuSFXFoundPlant = new System.Windows.Forms.MenuItem();
			this.menuItem13 = new System.Windows.Forms.MenuItem();
			this.menuItem14 = new System.Windows.Forms.MenuItem();
			this.menuItem12 = new System.Windows.Forms.MenuItem();
			this.scoreLabel = new System.Windows.Forms.Label();


			#region Initialise Menu Items
			MenuItem[] menuStripItems;

			//Main Menu List
			menuStripItems = new MenuItem[]{ this.menuItem1 ,this.menuItem5};

			this.mainMenu1.MenuItems.AddRange(menuStripItems);

			//Tools List
			menuStripItems = new MenuItem[]{ this.menuItem10, this.helpMenuItem,  this.menuItem4, this.menuItem3,this.exitMenuItem};
			
			this.menuItem1.MenuItems.AddRange( menuStripItems );
			


			this.menuItem1.Text = "Tools";

			this.menuItem10.Text = "About";
			this.menuItem10.Click+=new EventHandler(menuItem10_Click_1);

			this.helpMenuItem.Text = "Help";
			helpMenuItem.Click +=new EventHandler(helpMenuItem_Click);
			
			this.menuItem4.Text = "-";

			//Debug List
			menuStripItems = new MenuItem[]{ this.resetScore, this.menuItem11, this.menuItem7, this.cheatMenuItem , this.menuItem2};

			this.menuItem3.MenuItems.AddRange( menuStripItems );
			this.menuItem3.Text = "Debug";
			
			this.resetScore.Text = "Reset Score";
			this.resetScore.Click += new System.EventHandler(this.resetScore_Click);

			this.menuItem11.Text = "Mac";
			this.menuItem11.Click +=new EventHandler(menuItem11_Click);

			this.menuItem7.Text = "Code";
			this.menuItem7.Click +=new EventHandler(menuItem7_Click);

			//Cheat List
			menuStripItems = new MenuItem[]{ this.giveFruitMenuItem , this.menuItem8, this.menuItem9};
			
			this.cheatMenuItem.MenuItems.AddRange( menuStripItems  );
			this.cheatMenuItem.Text = "Cheat";
				
			this.giveFruitMenuItem.Text = "Give Fruit";
			this.giveFruitMenuItem.Click += new System.EventHandler(this.giveFruitMenuItem_Click);

			this.menuItem8.Text = "Give Random";
			this.menuItem8.Click += new System.EventHandler(this.menuItem8_Click);

			this.menuItem9.Text = "AddSingleRandom";
			this.menuItem9.Click += new System.EventHandler(this.menuItem9_Click);
			
			//Display
			menuItem2.Enabled = false;
			
			this.menuItem2.MenuItems.AddRange( 	new MenuItem[]{this.showLabelsMenuItem} );
			this.menuItem2.Text = "Display";
			this.showLabelsMenuItem.Checked = true;
			this.showLabelsMenuItem.Text = "Labels";
			this.exitMenuItem.Text = "Exit";
			this.exitMenuItem.Click+=new EventHandler(exitMenuItem_Click);
			this.menuItem5.MenuItems.AddRange( new MenuItem[]{this.popUpMenuItem,this.menuItem6,this.menuItem12} );
			this.menuItem5.Text = "Options";
			this.menuItem5.Popup +=new EventHandler(menuItem5_Popup);
			this.popUpMenuItem.Text = "Block network pop ups";
			this.popUpMenuItem.Click +=new EventHandler(popUpMenuItem_Click);
			this.menuItem6.MenuItems.AddRange(new MenuItem[]{ this.menuSFXFoundNewAP, this.menuSFXFoundYoshi, this.menuSFXFoundPlant, this.menuItem13, this.menuItem14 });
			this.menuItem6.Text = "Sounds";
			this.menuSFXFoundNewAP.Checked = true;
			this.menuSFXFoundNewAP.Text = "Found New AP";
			this.menuSFXFoundNewAP.Click +=new EventHandler(menuItemToggleSound_Click);
			this.menuSFXFoundYoshi.Checked = true;
			this.menuSFXFoundYoshi.Text = "Found Yoshi";
			this.menuSFXFoundYoshi.Click +=new EventHandler(menuItemToggleSound_Click);
			this.menuSFXFoundPlant.Checked = true;
			this.menuSFXFoundPlant.Text = "Found Plant";
			this.menuSFXFoundPlant.Click +=new EventHandler(menuItemToggleSound_Click);
			this.menuItem13.Text = "-";
			this.menuItem14.Checked = true;
			this.menuItem14.Text = "Enabled";

			this.menuItem14.Click +=new EventHandler(menuItem14_Click);
			this.menuItem12.Text = "Change visible name";
			this.menuItem12.Click +=new EventHandler(menuItem12_Click);
			#endregion

			// 
			// scoreLabel
			// 
			this.scoreLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, FontStyle.Bold);
			this.scoreLabel.ForeColor = Color.Blue;
			this.scoreLabel.Location = new System.Drawing.Point(64, 0);
			this.scoreLabel.Size = new System.Drawing.Size(112, 20);
			this.scoreLabel.Text = "Score: ";

			this.Controls.Add( this.scoreLabel );
			this.Menu = mainMenu1;
			this.Text = "FeedingYoshi";
			// The device's form: 240 wide, 294 high under the task bar.
			this.Size = new System.Drawing.Size(240, 294);

		}
		#endregion

		[STAThread]
		static void Main() 
		{
			Application.Run( new Form1() );
			
		}
		
		private void controller_APLost(object sender, YoshiLib.APObject ap)
		{
			YoshiLib.YoshiLogger.WriteLine( "<aplost>" + YoshiLib.YoshiLogger.LogApObject(ap) + "</aplost>" );
		}

		/// <summary>
		/// Only plantations and Yoshis have a sighting sound; other types are just logged and
		/// remembered as the last seen.
		/// </summary>
		private void controller_APSpotted(object sender, YoshiLib.APObject ap)
		{
			YoshiLib.YoshiLogger.WriteLine("<apspotted>" + YoshiLib.YoshiLogger.LogApObject(ap) + "</apspotted>" );
			lastApSeen = ap;
			timeLastApSeen = DateTime.Now;
			

			switch(ap.APType)
			{
				
				case YoshiLib.APType.Plantation:
					soundFX.Play( SoundFX.FXName.GOTPLANT );
					
					break;

				case YoshiLib.APType.Yoshi:

					soundFX.Play( SoundFX.FXName.GOTYOSHI );
					break;
				
			}
			
		}

		private void controller_NewAPDiscovered(object sender, APObject ap, bool addToMap)
		{
			// The sound plays for every newly discovered access point, whatever addToMap says.
			soundFX.Play( SoundFX.FXName.NEWAP );
		}

		private void controller_StrongestApChanged(object sender, APObject ap)
		{

		}

		private void radarPanel_APClicked(object sender, YoshiLib.APObject apObject)
		{

		}

		/// <summary>
		/// o[0] must be a Label and o[1] its new text, passed as one object array.
		/// </summary>
		private void ChangeLabel( params object[] o)
		{
			Label lbl = (Label)o[0];
			string text = (string)o[1];
			lbl.Text = text;

		}

		/// <summary>
		/// Runs on a worker thread started by the connection handlers, so it touches controls only
		/// through the invoker. A Yoshi that ConnectToInfrastructure reaches gets the notify sound
		/// and a thought animation, and one it cannot reach is put to sleep. Any other type, in
		/// practice a plantation with no crops, is shown on the plantation screen whether or not
		/// the connection worked.
		/// </summary>
		private void connect()
		{

			Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			bool connectedToNetwork = controller.ConnectToInfrastructure(currConnectorObject);
						
			if (currConnectorObject.APType == YoshiLib.APType.Yoshi)
			{
				if(connectedToNetwork)
				{

					soundFX.Play( SoundFX.FXName.NOTIFY );
                    invoker.Invoke( new MethodCallInvoker(RunThoughtAnim), yoshiCtl, currConnectorObject );
				}
				else
				{
					invoker.Invoke( new MethodCallInvoker(SleepYoshi), yoshiCtl );
				}
				
			}
			else
			{
				invoker.Invoke( new MethodCallInvoker(SetControlVisible), plantationCtl, true );
				YoshiLogger.LogCurrentScreen( "planation" );

				invoker.Invoke( new MethodCallInvoker(SetControlVisible), yoshiCtl, false );
				
				invoker.Invoke( new MethodCallInvoker(ShowPlantation), plantationCtl, currConnectorObject );
				
			}
			
			
			Cursor.Current = System.Windows.Forms.Cursors.Default;
		}

        /// <summary>
        /// args[0] must be the YoshiControl passed to invoker.Invoke and args[1] the Yoshi it shows.
        /// </summary>
        private void RunThoughtAnim(object[] args)
        {
            ((YoshiLib.YoshiGameControls.YoshiControl)args[0]).SetYoshi = (APObject)args[1];
            ((YoshiLib.YoshiGameControls.YoshiControl)args[0]).Thought();
        }

		/// <summary>
		/// args[0] must be the YoshiControl; connect shows a Yoshi it could not reach through this.
		/// </summary>
		private void SleepYoshi(object[] args)
		{
			((YoshiLib.YoshiGameControls.YoshiControl)args[0]).Sleeping();
		}

		/// <summary>
		/// args[0] must be the Control and args[1] its new Visible; connect shows and hides the
		/// screens through this.
		/// </summary>
		private void SetControlVisible(object[] args)
		{
			((Control)args[0]).Visible = (bool)args[1];
		}

		/// <summary>
		/// args[0] must be the PlantationControl and args[1] the plantation it shows.
		/// </summary>
		private void ShowPlantation(object[] args)
		{
			((YoshiLib.YoshiGameControls.PlantationControl)args[0]).SetPlantation((APObject)args[1]);
		}
		
	
		private void controller_PeerFound(object sender, SelfDiscoveringSpaces.Peer peer)
		{
			YoshiLib.YoshiLogger.WriteLine( "<peerfound>" + YoshiLib.YoshiLogger.LogPeerObject(peer) + "</peerfound>" );
			// A counter only; it is not checked against the peers the list panel holds.
			numPeersInview++;	
		}

		private void controller_PeerGone(object sender, SelfDiscoveringSpaces.Peer peer)
		{
			YoshiLib.YoshiLogger.WriteLine( "<peergone>" + YoshiLib.YoshiLogger.LogPeerObject(peer) + "</peergone>" );
			numPeersInview--;
		}

		private void controller_PeerUpdate(object sender, SelfDiscoveringSpaces.Peer peer)
		{
			YoshiLib.YoshiLogger.WriteLine( "<peerupdate>" + YoshiLib.YoshiLogger.LogPeerObject(peer) + "</peerupdate>" );
		}

		private void yoshiCtl_YoshiFed(object sender, YoshiLib.APObject yi)
		{
			// Seeds are refused before anything is logged or sent.
			if(basketCtl.SeedSelected())
			{
				MessageBox.Show( "Yoshi does not eat seeds. Plant them at a plantation." );
				return;
			}
			else
			{
				try
				{
					FruitType[] ft = basketCtl.SelectedFruit;
					YoshiLib.YoshiLogger.WriteLine( "<yoshiFed>" + this.basketCtl.SelectedFruitAsString + "</yoshiFed>" );
					YoshiLib.YoshiLogger.LogFeeding(yi, this.basketCtl.SelectedFruitAsString );
					// The feeding is sent for this Yoshi's Mac, and the state read back afterwards
					// as yi2 is what the screen shows next.
					YoshiLib.PhpFaker .FeedYoshi( yi.Mac , this.basketCtl.SelectedFruitAsString );
					YoshiLib.APObject yi2 =  YoshiLib.PhpFaker.GetAccessPointInfo( yi.Mac );
					YoshiLib.YoshiLogger.WriteLine( "<apupdate>" + YoshiLib.YoshiLogger.LogApObject(yi2) + "</apupdate>" );
					// After Feed, the loops below flash the fed fruit three times. DoEvents pumps
					// messages so each repaint appears while this handler is still running, and a
					// last draw is made with the selected items hidden.
					yoshiCtl.Feed();
				
					//Animation
					for(int r=0; r<3 ; r++)
					{
						foreach(FruitType f in ft)
						{
							this.yoshiCtl.Basket.Select( f );
						}
						this.yoshiCtl.Basket.Invalidate();
						Application.DoEvents();
						yoshiCtl.Basket.UnSelect();
					
						yoshiCtl.Basket.Invalidate();
						Application.DoEvents();
					}


					yoshiCtl.Basket.DontDrawSelected = true;

					foreach(FruitType f in ft)
					{
						this.yoshiCtl.Basket.Select( f );
					}
					yoshiCtl.Basket.Invalidate();
					Application.DoEvents();
					yoshiCtl.Basket.DontDrawSelected = false;
					
					yoshiCtl.Basket.UnSelect();

						
					ArrayList ar = new ArrayList(ft);
					ArrayList yiWants = new ArrayList(yi.Wants);
					string fruits = "";
					int points = 0;
					// Fruit at position b earns (b+1)*10 when Yoshi still wants it, and that want
					// is used up; any other fruit costs 10. Selection [A, B, C] against wants [B,
					// A] gives 10 + 20 - 10 = 20, and [A, A] against [A] gives 10 - 10 = 0.
					for(int b = 0; b<ar.Count; b++)
					{
						if(yiWants.IndexOf( ar[b] ) > -1)
						{
							//Got fruit right
							points +=((b+1)*10);
							yiWants.RemoveAt( yiWants.IndexOf( ar[b] ) );
						}
						else
						{
							//Wrong fruit
							points-=10;
							fruits += ar[b];
						}
					}
					
					// The score is written before the basket is emptied, so a failure in
					// RemoveItems below leaves the points counted and the fruit still in the
					// basket.
					Score += points;
					
					
					YoshiLib.PhpFaker.UpdatePlayerInfo( OpenNETCF.Win32.Core.GetDeviceID(), "no name", "No Team", Score, this.basketCtl );
					YoshiLib.YoshiLogger.WriteLine( "<points>" + Score + "</points>" );

					// yi takes yi2's refreshed state and is committed before the screen shows it
					// again.
					yi2.CopyTo( yi );
					
					yi.Commit();
					
					yoshiCtl.SetYoshi = yi;
					yoshiCtl.Thought();
					try
					{
						this.basketCtl.RemoveItems( ft );
					}
					catch(Exception ex)
					{
						MessageBox.Show(ex.Message);
					}

				}
				catch (Exception ex )
				{
					// Any failure from sending through to scoring ends here with one message;
					// steps already done, such as a score change, are not undone.
					System.Windows.Forms.MessageBox.Show( "Yoshi didn't seem to respond that time. You can try that again or return the map." );
					
				}
							
			}

		}
		
	
		
		/// <summary>
		/// The fruit is added first, so a full basket leaves the plantation unchanged. Each pick
		/// lowers Crops and raises Picked before Commit. When Crops falls below 4 the sending
		/// screen is hidden, so a pick that takes 4 to 3 closes it; the cast needs sender to be a
		/// Panel.
		/// </summary>
		private void plantationCtl_FruitPicked(object sender, YoshiLib.APObject pi)
		{
			
			if(this.basketCtl.AddFruit(pi.Fruit))
			{
				YoshiLib.YoshiLogger.LogPicking( pi, pi.Fruit.ToString() );
				pi.Crops--;
				if(pi.Crops<4)
				{
					((Panel)sender).Visible=false;
				}
				pi.Picked++;
				pi.Commit();
			}
			else
				MessageBox.Show("Your basket is full");
		}

		private void plantationCtl_SeedPlantation(object sender, APObject pi)
		{

			// Only a plantation with no crops left can be seeded.
			if(pi.Crops > 0)
			{
				MessageBox.Show("This has already been seeded");
				return;
			}

			FruitType[] ft = this.basketCtl.SelectedFruit;
			// Exactly one selected item is allowed, and its name must contain _seed.
			if(ft.Length==1 && ft[0].ToString().IndexOf( "_seed" ) > -1 )
			{
				try
				{
					// Removing _seed gives the fruit's name, so X_seed becomes X. If FruitType has
					// no such name, Parse throws, the catch shows a message and the seed stays in
					// the basket.
					string fruit= ft[0].ToString().Replace( "_seed", "");
					
					pi.Fruit = (FruitType)OpenNETCF.EnumEx.Parse( typeof(FruitType), fruit);
					pi.Crops = DEFAULT_CROP_NUM;
					pi.Reseed=true;
					pi.Commit();

					this.plantationCtl.SetPlantation(pi);
					plantationCtl.GrowPlantation();
					YoshiLib.YoshiLogger.LogSeeding( pi, fruit );
					basketCtl.RemoveSelected();
				}
				catch(Exception )
				{
					MessageBox.Show("You Must Pick A Seed To Plant");
				}
				
			}
			else
				MessageBox.Show( "You must pick one seed to plant" );
			
		}

		private void yoshiCtl_SeedPicked(YoshiLib.APObject sender, FruitType seed)
		{

			// The pick is logged even when the basket was full and nothing was added.
			if (!this.basketCtl.AddFruit(seed))
			{
				MessageBox.Show("Sorry your basket is full");
			}
			
			YoshiLib.YoshiLogger.LogPickSeed( sender, seed.ToString() );
			
		}


		private void exitMenuItem_Click(object sender, System.EventArgs e)
		{
			
			this.Close();
			

		}

		private void giveFruitMenuItem_Click(object sender, System.EventArgs e)
		{
			
		}


		
		
		private void resetScore_Click(object sender, System.EventArgs e)
		{
			this.Score = 0;
		}

		private void menuItem5_Click(object sender, System.EventArgs e)
		{
			this.controller.FindStrongestAP = !this.controller.FindStrongestAP;
			menuItem5.Checked = this.controller.FindStrongestAP;
		}

		/// <summary>
		/// Flips the clicked item. Each of the three sounds is then muted unless both its own item
		/// and the master Enabled item are checked: Found Plant checked with Enabled unchecked
		/// still mutes GOTPLANT.
		/// </summary>
		private void menuItemToggleSound_Click(object sender, System.EventArgs e)
		{
			((MenuItem)sender).Checked = !((MenuItem)sender).Checked;
			
			soundFX.SetMute( SoundFX.FXName.NEWAP, !(menuSFXFoundNewAP.Checked && menuItem14.Checked) );
			soundFX.SetMute( SoundFX.FXName.GOTYOSHI, !(menuSFXFoundYoshi.Checked && menuItem14.Checked) );
			soundFX.SetMute( SoundFX.FXName.GOTPLANT, !(menuSFXFoundPlant.Checked && menuItem14.Checked) );
		
		}


		/// <summary>
		/// Routes the same way as gameMap_ConnectionButtonClicked, but for the object behind the
		/// popup, and tears the popup down first.
		/// </summary>
		private void connectButtonClicked()
		{
			this.Controls.Remove( popupPanel);
			popupPanel.Dispose();
			popupPanel = null;
			this.Invalidate();
			
			APObject sel = popupObject;
			if(sel.APType==YoshiLib.APType.Plantation && sel.Crops>0)
			{
				currConnectorObject = sel;
				plantationCtl.Visible = true;
				YoshiLogger.LogCurrentScreen( "plantation" );

				yoshiCtl.Visible = false;
				
				plantationCtl.SetPlantation(currConnectorObject);
			}
			else
			{
				yoshiCtl.Visible = true;
				YoshiLogger.LogCurrentScreen( "yoshi" );
	
				yoshiCtl.Hide();
				currConnectorObject = sel;
				
				Thread t = new Thread(new ThreadStart(this.connect) );
				t.Start();
			}
		}
		/// <summary>
		/// A plantation with crops opens directly without a connection. Anything else, a Yoshi or a
		/// plantation with no crops, shows yoshiCtl with its content hidden and connects on a new
		/// thread, where connect picks the final screen.
		/// </summary>
		private void gameMap_ConnectionButtonClicked(object sender, YoshiLib.APObject popUpObject)
		{
			APObject sel = popUpObject;
			
			if(sel.APType==YoshiLib.APType.Plantation && sel.Crops>0)
			{
				
				currConnectorObject = sel;
				plantationCtl.Visible = true;
                YoshiLogger.LogCurrentScreen("planation");

				yoshiCtl.Visible = false;
				
				plantationCtl.SetPlantation(currConnectorObject);
			}
			else
			{
				yoshiCtl.Visible = true;
				YoshiLogger.LogCurrentScreen( "yoshi" );
				yoshiCtl.Hide();
				currConnectorObject = sel;
				
				Thread t = new Thread(new ThreadStart(this.connect) );
				t.Start();
			}
		}
		private void gameMap_PeerButtonClicked(object sender)
		{
			if(numPeersInview > 0 )
			{
				this.peerListPanel.Visible=true;
				YoshiLogger.LogCurrentScreen( "peer" );
			}
			else
			{
				MessageBox.Show("There are no peers in range");
			}

		}
		
		/// <summary>
		/// Cheat: empties the basket and adds five fruit types drawn at random from FruitType's
		/// names; AddFruit's results are ignored.
		/// </summary>
		private void menuItem8_Click(object sender, System.EventArgs e)
		{
			this.basketCtl.Clear();
			string[] fruitTypes = OpenNETCF.EnumEx.GetNames( typeof(YoshiLib.FruitType));
			for(int i = 0 ; i < 5; i++)
			{
				string ft = fruitTypes[random.Next(0, fruitTypes.Length-1)];
				YoshiLib.FruitType newfruit = (YoshiLib.FruitType)OpenNETCF.EnumEx.Parse(typeof(YoshiLib.FruitType), ft);
				this.basketCtl.AddFruit( newfruit );
			}
		}


		/// <summary>
		/// Shared close handler for the Yoshi, plantation and peer screens. It stops any controller
		/// update, hides all three so the map underneath shows, then drops the network connection.
		/// </summary>
		private void Panel_CloseClick(object sender)
		{
			controller.CancelUpdate = true;
			YoshiLogger.LogCurrentScreen( "map" );
			
			yoshiCtl.Visible = false;
			plantationCtl.Visible = false;
			peerListPanel.Visible = false;


			controller.Disconnect();
			
		}


		private void helpMenuItem_Click(object sender, EventArgs e)
		{
			OpenNETCF.Diagnostics.Process.Start( "\\Program Files\\FeedingYoshi\\help\\help.html" );
		}

		private void resetMap_Click(object sender, EventArgs e)
		{
			
		}
		
		/// <summary>
		/// Saves the basket on every change and then updates what the controller broadcasts.
		/// </summary>
		private void basketCtl_BasketChanged()
		{

			YoshiLib.YoshiLogger.WriteLine( "<bktChng>" + YoshiLib.YoshiLogger.LogBasket(basketCtl) + "</bktChng>" );

			controller.recalculateBroadcast();
			
			OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey("\\Software\\" + Form1.APP_NAME);
			OpenNETCF.Win32.RegistryKey rkk = OpenNETCF.Win32.Registry.ClassesRoot.CreateSubKey("\\wavfile");
			string inc = (string)rkk.GetValue( "inc", "" );
			// The counter inc starts from a random 0 to 4999 when empty, rises by one per save and
			// is reset to a random value once it passes 0x7FFFFFF5. It is stored before the fruit
			// are encoded with it, which matches the decode at startup: a stored 41 becomes 42,
			// and every fruit is encoded with 42.
			if(inc=="")
			{
				inc = random.Next( 5000 ) + "";
			}
			int incINT = Int32.Parse( inc ) + 1;
			if(incINT>0x7FFFFFF5)
			{
				incINT = random.Next(5000);
			}
			inc = "" + incINT;
			rkk.SetValue( "inc", inc );
			rkk.Close();

			string contents="";
			
			foreach(FruitType f in basketCtl.fooditems)
			{
				
				contents += Encryption.GetEncodedString( (byte)f, inc ) + ",";
			}
			// Drops the trailing comma; an empty basket stores an empty string, which startup
			// skips.
			if(contents.Length > 0)
				contents = contents.Substring(0, contents.Length-1);
			rk.SetValue( "contents", contents);
			rk.Close();
		}

		private void ipCheckTimer_Tick(object sender, EventArgs e)
		{
			// Enumerate through all of the windows and
			// store the handles in an array
			IntPtr[] hWnds = YoshiLib.Helpers.WindowHelper.GetAllWindows(hWndThis);
			
			// Now we enumerate through the list of windows and
			// get the text for each window
			foreach(IntPtr hWnd in hWnds)
			{
				// Each window titled Pocket PC Networking that the scan finds is sent message
				// 0x111 with wParam 1, every 2 seconds for as long as the timer runs.
				if(YoshiLib.Helpers.WindowHelper.GetWindowName(hWnd) == "Pocket PC Networking")
				{
					OpenNETCF.Win32.Win32Window.SendMessage( hWnd, 0x111, 1, 0 );
				}
			}
			
		}

		/// <summary>
		/// Hides whichever panel raised ToMap, uncovering what lies beneath it.
		/// </summary>
		private void ReturnToMap( object sender )
		{
			Control c = (Control)sender;
			c.Visible = false;
		}

		private void gameMap_ListButtonClicked(object sender)
		{
			yoshiListPanel.Visible=true;
		}

		/// <summary>
		/// Shows the score encoded with the adapter's MAC address as the key, together with a time
		/// three minutes from now; nothing here checks that time.
		/// </summary>
		private void menuItem7_Click(object sender, EventArgs e)
		{
			Ndisuio.MacAddress mac = Ndisuio.NdisuioManager.PhysicalAddress();
			string code = Encryption.GetEncodedString( (int)Score, mac.ToString() );
			System.DateTime endTime = System.DateTime.Now.Add( new TimeSpan(0,3,0) );
			
			MessageBox.Show( "Your access code is " + code + "\nValid until " + endTime.ToShortTimeString(), "Access code", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1 );
			
		}

		/// <summary>
		/// Baskets hold at most 5 on both sides. A basket of 4 giving 1 and wanting 3 would end at
		/// 6, so the swap is refused; the peer's basket is checked the same way with the roles
		/// reversed. Any NullReferenceException in the checks or the swap is reported as no peer
		/// being selected.
		/// </summary>
		private void peerListPanel_SwapButtonClick(SelfDiscoveringSpaces.Peer selectedPeer, FruitType[] fruitWanted)
		{
			
			Cursor.Current = Cursors.WaitCursor;

			try
			{	
				FruitType[] fruitGiven = basketCtl.SelectedFruit;

				//Check that our basket is big enough for the swap
				if( basketCtl.Count - fruitGiven.Length + fruitWanted.Length > 5 )
				{
					MessageBox.Show( "Your basket is not big enough for this swap" );
					Cursor.Current = Cursors.Default;
					return;
				}
				if(this.peerListPanel.NumItemsHeldBySelectedPeer() - fruitWanted.Length + fruitGiven.Length > 5 )
				{
					MessageBox.Show( "Their basket is not big enough for this swap" );
					Cursor.Current = Cursors.Default;
					return;
				}
				
				if(fruitGiven.Length==0 && fruitWanted.Length ==0)
				{
					MessageBox.Show( "You have not choosen anything you want to give or anything you want to recieve" );
					Cursor.Current = Cursors.Default;
					return;
				}
				

				this.controller.Swap( selectedPeer , fruitGiven, fruitWanted );
				
			}
			catch(NullReferenceException )
			{
				MessageBox.Show( "You must first select a person to swap with" );
			}

			 Cursor.Current = Cursors.Default;

		}

		/// <summary>
		/// On the receiving side, Wanted lists what the other player asked for, so it leaves this
		/// basket, and Give lists what they sent, which is added. Each list is semicolon-separated
		/// FruitType names, and an empty string means none. Basket changes go through the invoker,
		/// and the peer list is repainted last.
		/// </summary>
		private void controller_RecieverSwapHandler(object sender, YoshiLib.SwapMessage sm)
		{
			if(sm.Wanted!="")
			{
				string[] stHaveToSend = sm.Wanted.Split(new char[]{';'});
				FruitType[] ftHaveToSend = new FruitType[stHaveToSend.Length];
				for(int a = 0; a < ftHaveToSend.Length ; a++)
				{
					ftHaveToSend[a] = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), stHaveToSend[a]);
				}
				this.invoker.Invoke( new MethodCallInvoker( RemoveFromBasket), this.basketCtl, ftHaveToSend );

			}

			if(sm.Give != "")
			{
				string[] stGotIn = sm.Give.Split(new char[]{';'});
				FruitType[] ftGotIn = new FruitType[stGotIn.Length];
				for(int b = 0; b < ftGotIn.Length ; b++)
				{
					ftGotIn[b] = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), stGotIn[b]);
				}
				
				this.invoker.Invoke( new MethodCallInvoker(AddToBasket), this.basketCtl, ftGotIn );
				
			}
			this.invoker.Invoke( new MethodCallInvoker( PeerListPanelInvalidate ) );

		}

		private void AddToBasket(params object[] args)
		{
			FruitBasketControl fb = (FruitBasketControl)args[0];
			FruitType[] ftGotIn = (FruitType[])args[1];
			
			fb.AddItems( ftGotIn );
			fb.Invalidate();
		}
		
		private void RemoveFromBasket(params object[] args)
		{
			FruitBasketControl fb = (FruitBasketControl)args[0];
			FruitType[] ftRemove = (FruitType[])args[1];

			fb.RemoveItems( ftRemove );
			fb.Invalidate();
		}

		private void PeerListPanelInvalidate(params object[] args)
		{
			this.peerListPanel.Invalidate();
		}

		/// <summary>
		/// Mirror of the receiver handler: the sender removes what it gives and adds what it
		/// wanted.
		/// </summary>
		private void controller_SenderSwapHandler(object sender, YoshiLib.SwapMessage sm)
		{			
			
			if(sm.Give!="")
			{
				string[] stHaveToSend = sm.Give.Split(new char[]{';'});
				FruitType[] ftHaveToSend = new FruitType[stHaveToSend.Length];
				for(int a = 0; a < ftHaveToSend.Length ; a++)
				{
					ftHaveToSend[a] = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), stHaveToSend[a]);
				}
				this.invoker.Invoke( new MethodCallInvoker( RemoveFromBasket), this.basketCtl, ftHaveToSend );
			}

			if(sm.Wanted != "")						
			{
				
				string[] stWant = sm.Wanted.Split(new char[]{';'});
				FruitType[] ftWanted = new FruitType[stWant.Length];
				for(int a = 0; a < ftWanted.Length ; a++)
				{
					ftWanted[a] = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), stWant[a]);
				}
				this.invoker.Invoke( new MethodCallInvoker(AddToBasket), this.basketCtl,  ftWanted);

			}
			this.invoker.Invoke( new MethodCallInvoker( PeerListPanelInvalidate ) );

		
		}

		

		private void controller_SwapTimedOut(object sender, SelfDiscoveringSpaces.Peer peer)
		{
			
			// The peer's display name is read from the user entry of its text record.
			string name = (string)peer.TextRecord.Entries["user"];
			MessageBox.Show( name + " did not repsond to your swap request." );
		}

		private void controller_SwapRefused(object sender, YoshiLib.SwapMessage sm)
		{
			string name = (string)sm.RecieveingPeer.TextRecord.Entries["user"];
			MessageBox.Show( name + " refused your swap request." );
		}

		private void menuItem9_Click(object sender, EventArgs e)
		{
			basketCtl.Clear();
			basketCtl.AddFruit( YoshiLib.Hasher.GetRandomFood(YoshiLib.Hasher.GetFavourite( "aabbccddeeff" ) ));
			
		}

		private void menuItem10_Click(object sender, EventArgs e)
		{
			YoshiLib.YoshiLogger.LogVideoStarted();
		}

		private void menuItem11_Click(object sender, EventArgs e)
		{
			Ndisuio.MacAddress mac = Ndisuio.NdisuioManager.PhysicalAddress();
			MessageBox.Show( "Your MAC address is " + mac.ToString(), "MAC Address", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1  );
		}

		private void menuItem12_Click(object sender, EventArgs e)
		{
			VisibleName vb = new VisibleName();
			vb.ShowDialog();
			// The broadcast is recalculated after the dialog closes, so a new visible name goes
			// out.
			controller.recalculateBroadcast();
		}

		private void menuItem13_Click(object sender, EventArgs e)
		{
			string[] logFiles = Uploader.findYoshiTxtFiles();
			YoshiLib.YoshiLogger.CloseCurrentLog();
		
			Ndisuio.MacAddress mac = Ndisuio.NdisuioManager.PhysicalAddress();
			Uploader.UploadLogsHTTP( "logs.fruitfeed.example", "UPLOAD_USER", "UPLOAD_PASSWORD", "/yoshi/uploads", mac.ToString(), logFiles );
			
			YoshiLib.YoshiLogger.FilesUploaded(logFiles);
			
		}

		void updater_OnGotInternet(object sender, EventArgs e)
		{
			Ndisuio.MacAddress mac = Ndisuio.NdisuioManager.PhysicalAddress();
			
			// Falls back to YoshiPlayer when no name is stored.
			OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey("\\Software\\" + Form1.APP_NAME );
			string playerName = rk.GetValue("name", "YoshiPlayer").ToString();
			rk.Close();

			// The score is encoded with the MAC address for sending, not with the device ID used
			// for storage.
			string encScore = YoshiLib.Encryption.GetEncodedString( (int)this.Score, mac.ToString() );
			this.publicPhp.SendScore( playerName, mac.ToString(), encScore );

		}

		void publicPhp_OnSendScore( YoshiLib.SendScoreResult res)
		{
			// A result of new resets the stored score to 0. The upload chain starts whatever the
			// result.
			if(res.val=="new")
				Score = 0;
			RecursiveUpload();
			
		}

		/// <summary>
		/// Uploads one zip from LOG_DIR at a time and the callback calls back in here after each
		/// success. Once no zip is left, or an upload fails, the updater's poller is restarted.
		/// </summary>
		private void RecursiveUpload()
		{
			
			// Only the first zip found is read whole into memory and sent, named by its file name
			// without the folder; the callback moves on to the next.
			string[] s = System.IO.Directory.GetFiles( YoshiLib.YoshiLogger.LOG_DIR, "*.zip");
			if(s.Length>0 )
			{
				FileStream fs = new FileStream(s[0], FileMode.Open);
				byte[] b = new byte[fs.Length];
				fs.Read( b, 0, b.Length );
				fs.Close();
				webClientResult = (System.Web.Services.Protocols.WebClientAsyncResult)serv.BeginUpload( s[0].Substring(s[0].LastIndexOf( Path.DirectorySeparatorChar )+1), b, new AsyncCallback(uploader_OnUploadFile), s[0] );
								
			}
			else
			{
				updater.Poller.Start();
			}
		}

		/// <summary>
		/// Holds the latest upload. Abort swallows any exception, including the one raised while no
		/// upload has started and this is still null.
		/// </summary>
		public System.Web.Services.Protocols.WebClientAsyncResult webClientResult;
		public void Abort()
		{
			try
			{	
				webClientResult.Abort();
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// A file is deleted only when EndUpload returns true, and the chain goes on. A cancelled
		/// request ends the chain without restarting the poller; any other error or a false keeps
		/// the file and restarts the poller, so the file is tried again at the next connection.
		/// </summary>
		private void uploader_OnUploadFile( IAsyncResult ar )
		{
			// The full path was passed as the state to BeginUpload, so the callback knows which
			// file to delete.
			string file =(string) ar.AsyncState;
			
			bool b = false;
			try
			{
				b = serv.EndUpload(ar);
			}
			catch(WebException wex)
			{
				if(wex.Status == WebExceptionStatus.RequestCanceled)
				{
					return;

				}
				DebugWriter.WriteLine( wex );
			}
			catch(Exception ex)
			{
				DebugWriter.WriteLine( ex );
			}
			if(b)
			{
				System.IO.File.Delete( file );
				RecursiveUpload();
			}
			else
			{
				updater.Poller.Start();
			}
		}

		private void menuItem10_Click_1(object sender, EventArgs e)
		{
			System.Windows.Forms.MessageBox.Show( "Feeding Yoshi\r\nVersion 1.2\r\nwww.fruitfeed.example" );
		}

		private void menuItem14_Click(object sender, EventArgs e)
		{
			// Master switch: NOTIFY follows it alone, and the other three stay muted unless both
			// their own item and this one are checked.
			menuItem14.Checked = !menuItem14.Checked;
			soundFX.SetMute( SoundFX.FXName.NOTIFY, !menuItem14.Checked );
			soundFX.SetMute( SoundFX.FXName.NEWAP, !(menuSFXFoundNewAP.Checked && menuItem14.Checked) );
			soundFX.SetMute( SoundFX.FXName.GOTYOSHI, !(menuSFXFoundYoshi.Checked && menuItem14.Checked) );
			soundFX.SetMute( SoundFX.FXName.GOTPLANT, !(menuSFXFoundPlant.Checked && menuItem14.Checked) );
		}

		private void popUpMenuItem_Click(object sender, EventArgs e)
		{
			popUpMenuItem.Checked=!popUpMenuItem.Checked;
			// Checked means block, so the registry flag is set to the opposite of the check.
			ConnManBubbles = !popUpMenuItem.Checked;
		}

		private void menuItem5_Popup(object sender, EventArgs e)
		{
			// Re-read from the registry each time Options opens, so changes made outside the app
			// are shown.
			popUpMenuItem.Checked = !this.ConnManBubbles;
		}

		/// <summary>
		/// Bubbles count as on only when Options is exactly 8. The setter writes 8 or 0, replacing
		/// any other value.
		/// </summary>
		private bool ConnManBubbles
		{
			get
			{
				OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.CurrentUser.CreateSubKey( "ControlPanel\\Notifications\\{8ddf46e7-56ed-4750-9e58-afc6ce486d03}" );
				int val = (int)rk.GetValue( "Options", 0 );
				rk.Close();

				return val == 8;
			}
			set
			{
				OpenNETCF.Win32.RegistryKey rk = OpenNETCF.Win32.Registry.CurrentUser.CreateSubKey( "ControlPanel\\Notifications\\{8ddf46e7-56ed-4750-9e58-afc6ce486d03}" );
				if(!value)
				{
					rk.SetValue("Options", 0);
				}
				else
				{
					rk.SetValue("Options", 8);
				}
				rk.Close();
			}
		}

		}
}
