using System;
using System.Runtime.InteropServices;
using Ndisuio;
using System.Collections;
using System.Threading;
using OpenNETCF.Win32;


namespace YoshiLib
{
	public class APScanner
	{
		public static int THRESH_HOLD_SIGNAL = -75;
		private string ignoreSSID="";


		/// <summary>
		/// get the radio status
		/// </summary>
		[DllImport("iPAQUtil.dll", EntryPoint="iPAQGetWLANRadioStatus")] 
		public static extern bool iPAQGetWLANRadioStatus(ref int val);

		/// <summary>
		/// set the radio state
		/// </summary>
		[DllImport("iPAQUtil.dll", EntryPoint="iPAQSetWLANRadio")] 
		public static extern bool iPAQSetWLANRadio(ref int val); 

		private bool running=false;
		private int SCAN_TIME=150;//150

		private int AP_IN_VIEW_TIMEOUT=5;


 
		public event APSpottedHandler APSpotted;
		public event APGoneHandler ApGone;
		public event NewStrongestAPHandler StrongestApChanged;

		private Thread runningThread;
		private AutoResetEvent waiter;
		private ManualResetEvent scanwaiter;

		// keep track of the state of the current connection
		// so that we can restore it when were done
		private string currentSSID=string.Empty;
		private bool currentConnectionADHOC=false;
		private NDIS_802_11_NETWORK_INFRASTRUCTURE currentMode;



		//keep track of the APs that are currently in view
		Hashtable apsCurrentlyInView;


		private bool scanning=false;
		private bool findStrongestAp=false;

		private object threadLocker = new object();


		/// <summary>
		/// ctor
		/// </summary>
		public APScanner()
		{
			Ndisuio.NdisuioManager.Init();

			string[] devs = getWifiAdapters();
            // With several adapters the user picks one in a blocking dialog.
            if (devs.Length <= 0)
            {
                wififound = false;
            }
            else if (devs.Length == 1)
            {
                Ndisuio.NdisuioManager.CurrentDevice = devs[0];
                wififound = true;
            }
            else
            {
                WifiPickForm wpf = new WifiPickForm(devs);
                wpf.ShowDialog();
                wififound = true;
                Ndisuio.NdisuioManager.CurrentDevice = wpf.chosenAdapter;
            }

			if (wififound)
				Ndisuio.NdisuioManager.CurrentDevice = Ndisuio.NdisuioManager.CurrentDevice + '\0';

			waiter = new AutoResetEvent(false);
			scanwaiter = new ManualResetEvent(false);
			apsCurrentlyInView = new Hashtable();
			runningThread = new Thread(new ThreadStart(Run));
		}



		public string[] getWifiAdapters()
		{
			string[] devs = Ndisuio.NdisuioManager.AdaptorNames;
			ArrayList newdevs = new ArrayList();
			foreach (string dev in devs)
			{
				Ndisuio.NdisuioManager.CurrentDevice = dev;
				bool success = false;
				// Each adapter gets up to 50 GetAPList attempts; one that fails all of them is
				// left out. CurrentDevice is left set to the last adapter tried.
				for (int i = 0; i < 50; i++)
				{
					try
					{
						Ndisuio.NdisuioManager.GetAPList();
						newdevs.Add(dev);
						success = true;
					}
					catch (Exception)
					{
					}
					if (success)
						break;
				}
			}
			return (string[])newdevs.ToArray(typeof(string));
		}



		/// <summary>
		/// start the scanner
		/// </summary>
		public void Start()
		{
			if (running)
				return;

			running=true;
			runningThread = new Thread(new ThreadStart(Run));
			runningThread.Start();
		}



		/// <summary>
		/// stop the scanner
		/// </summary>
		public void Stop()
		{
			if (!running)
				return;

			StopScanning();

			// Cleared before the lock too: Run takes threadLocker again as soon as it lets it go.
			running=false;
			lock(threadLocker)
			{
				running=false;
			}
		}



		public bool FindStrongestAP
		{
			set
			{
				findStrongestAp=value;
			}
			get
			{
				return findStrongestAp;
			}
		}



		/// <summary>
		/// tell the scanner to start looking for AP's
		/// </summary>
		public void StartScanning()
		{
			scanwaiter.Reset();
			scanning=true;
		}



		private void setYoshiDetails()
		{
			currentConnectionADHOC=true;
			currentMode=NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11IBSS;
			currentSSID="YoshiPeerMode";
		}



		private void checkConnection()
		{
			try
			{
				// Writes only when SSID or mode differs; any failure is ignored.
				if(Ndisuio.NdisuioManager.SSID != currentSSID || Ndisuio.NdisuioManager.NetworkMode != currentMode)
				{
					Ndisuio.NdisuioManager.SSID = currentSSID;
					Ndisuio.NdisuioManager.NetworkMode = currentMode;
				}
			}
			catch (Exception)
			{
			}
		}

		
		/// <summary>
		/// used my managed code to 
		/// block until the AP Scanning has stopped
		/// </summary>
		public void StopScanning()
		{
			if (!scanning)
				return;

			// Clearing the flag lets Run finish its pass and set scanwaiter; WaitOne blocks until
			// then, and only afterwards is ApGone raised for every AP still listed.
			scanning = false;
			
			lock(this)
			{
				scanwaiter.WaitOne();
			}
			RemoveAllAPs();
		}



		private bool staticip=false;

		private void setDhcpMode()
		{
			if(!staticip)
				return;
			
			RegistryKey key = Registry.LocalMachine.CreateSubKey("Comm\\"+Ndisuio.NdisuioManager.CurrentDevice.TrimEnd('\0')+"\\Parms\\TCPIP");
			key.SetValue("EnableDHCP",1);
			key.Close();
			powerCycleWiFiNoWait();
			staticip=false;
		}


		private void setStaticIP()
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey("Comm\\"+Ndisuio.NdisuioManager.CurrentDevice.TrimEnd('\0')+"\\Parms\\TCPIP");
			key.SetValue("EnableDHCP",0);


			////////////////////////////////
			string deviceId = Core.GetDeviceID();

			//big endian
			int[] addr = new int[4];

			addr[0] = 192;
			// deviceId must be at least 15 characters or Substring throws. Each octet is a
			// 5-character slice hashed modulo 253 and made positive, e.g. hash 1000 or -1000 gives 241.
			addr[1]=Math.Abs(deviceId.Substring(0,5).GetHashCode()%253);
			addr[2]=Math.Abs(deviceId.Substring(5,5).GetHashCode()%253);
			addr[3]=Math.Abs(deviceId.Substring(10,5).GetHashCode()%253);

			string text="";
			string ipaddr="";

            foreach (int b in addr) 
            {
				text+=string.Format("{0:x2}",b)+" ";
				ipaddr+=b+".";
            }
		
			text=text.Substring(0,text.Length-1);
			text=text.ToUpper();

			ipaddr=ipaddr.Substring(0,ipaddr.Length-1);

			// When the address is unchanged it returns without power-cycling, though EnableDHCP is
			// already 0.
			if(key.GetValue("IpAddress","").ToString() == ipaddr)
			{
				key.Close();
				return;
			}

			key.SetValue("IpAddress",ipaddr);
			key.SetValue("Subnetmask","255.0.0.0");
			
			key.Close();
			powerCycleWiFiNoWait();
		}



        private bool wififound;

		/// <summary>
		/// main thread method.
		/// </summary>
		private void Run()
		{
			while (running)
			{
				lock(threadLocker)
				{
					//stop scanning and handle the events
					if (!running)
						break;

					// Waits about 3 seconds in 100 ms steps, checking running after each step.
					for (int i = 0; i < 3000; i += 100)
					{
						Thread.Sleep(100);
						
						//stop scanning and handle the events
						if (!running)
							break;
					}

					//check for a running flag here too
					if (!running)
						break;


					if (scanning)
					{
						//do  work
						try
						{
							Ndisuio.NdisuioManager.StartAPScan();
							Ndisuio.AccessPoint[] aps=Ndisuio.NdisuioManager.GetAPList();

							for (int i = 0; i < aps.Length; i++)
							{
								// Networks named ignoreSSID and ad hoc (IBSS) networks are never
								// tracked.
								if (aps[i].SSID != ignoreSSID && aps[i].InfrastructureMode != NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11IBSS)
									APFound(aps[i]);
							}

							if (FindStrongestAP)
								StrongestAP();

							Thread.Sleep(1000);
						}
						catch (Exception)
						{
							// After a failure it sleeps only while still scanning, so a stop
							// request is not delayed further.
							if (scanning)
								Thread.Sleep(1000);
								
						}
						// This runs even after a failed scan, so APs still time out while scans
						// keep failing.
						APLost();
					}

					if (!scanning)
					{
						// This releases StopScanning; StartScanning resets it before the next
						// wait.
						scanwaiter.Set();
						DebugWriter.WriteLine("stop scanning");
						Thread.Sleep(1000);
					}
				}
			}
			// Set on exit as well so a StopScanning caller is not left blocked after the loop
			// ends.
			scanwaiter.Set();
		}

		public static void powerCycleWiFiNoWait()
		{
			// When the OS minor version is 20 the values are swapped: 1 then 0 instead of 0 then
			// 1.
			bool wm5 = Environment.OSVersion.Version.Minor == 20;
			int First = wm5 ? 1 : 0;
			int Second = wm5 ? 0 : 1;
			
			iPAQSetWLANRadio(ref First);
			Thread.Sleep(1000);
			iPAQSetWLANRadio(ref Second);
		}

		public static void powerCycleWiFi()
		{
			powerCycleWiFiNoWait();
			// Returns about 4 seconds after the call begins.
			Thread.Sleep(3000);
		}

		private void ConnectToNetworkQuick()
		{
			// Each setting is retried up to 10 times, then given up silently.
			for (int i = 0; i < 10; i++)
			{
				try
				{
					Ndisuio.NdisuioManager.NetworkMode = currentConnectionADHOC ? 
						NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11IBSS : 
						NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure;
				}
				catch (Exception)
				{
					DebugWriter.WriteLine("problem setting the network mode in teh scanner");
					continue;
				}
				break;
			}
			for (int l = 0; l < 10; l++)
			{
				try
				{
					Ndisuio.NdisuioManager.SSID = currentSSID;
				}
				catch (Exception)
				{
					DebugWriter.WriteLine("problem setting the ssid in teh scanner");
					continue;
				}
				break;
			}
		}



		/// <summary>
		/// add the ap to the apsCurrentlyInView list
		/// or update the timestamp
		/// 
		/// if its a new ap, send the apspotted message
		/// </summary>
		/// <param name="ap"></param>
		private void APFound(AccessPoint ap)
		{
			// Entries are keyed by MAC string. A repeat sighting only refreshes the timestamp, and
			// APSpotted fires before the entry is added.
			if (apsCurrentlyInView.Contains(ap.MAC.ToString()))
			{
				((TimeStampedAP)apsCurrentlyInView[ap.MAC.ToString()]).TimeStamp=DateTime.Now;
				return;
			}

			if (APSpotted != null)
				APSpotted(this,ap);

			apsCurrentlyInView[ap.MAC.ToString()]=new TimeStampedAP(ap);
		}



		/// <summary>
		/// find the ap with the highest signal strength
		/// 
		/// if theres a valid one, then send the strongestapchanged event
		/// </summary>
		private void StrongestAP()
		{
			AccessPoint top = null;
			foreach (TimeStampedAP ap in apsCurrentlyInView.Values)
			{
				// The first AP seeds top and ties keep the earlier one. The event fires on every
				// call with a non-null top, whether or not it changed.
				if (top == null)
					top = ap.AP;

				if (ap.AP.SignalStrength > top.SignalStrength)
					top = ap.AP;
			}

			if (StrongestApChanged != null && top != null)
				StrongestApChanged(this,top);
		}


		public void RemoveAllAPs()
		{
			if(ApGone != null)
				foreach (TimeStampedAP ap in apsCurrentlyInView.Values)
				{
					ApGone(this,ap.AP);
				}
			apsCurrentlyInView.Clear();
		}


		/// <summary>
		/// remove APs from the apsCurrentlyInView list if they have not been seen within the timeout
		/// </summary>
		private void APLost()
		{
			
			// Keys are collected first because removing from the Hashtable while enumerating Keys
			// throws.
			ArrayList removal_list = new ArrayList();
			foreach (string ap in apsCurrentlyInView.Keys)
			{
				DateTime threshold = ((TimeStampedAP)apsCurrentlyInView[ap]).TimeStamp;
				threshold=threshold.AddSeconds(AP_IN_VIEW_TIMEOUT);
				// An AP is dropped once it has gone more than AP_IN_VIEW_TIMEOUT (5) seconds
				// unseen; last seen at t, it is removed on the first pass after t+5 s.
				if(threshold.CompareTo(DateTime.Now) < 0)
					removal_list.Add(ap);
			}

			foreach(string ap in removal_list)
			{
				if (ApGone != null)
					ApGone(this,((TimeStampedAP)apsCurrentlyInView[ap]).AP);
				apsCurrentlyInView.Remove(ap);

			}
		}
	}
}
