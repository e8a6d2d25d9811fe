/*
 * Broadcasts each registered BroadcastMessage over UDP from a background thread, sending it to the
 * directed broadcast address of every adapter's subnet after each BROADCAST_RATE pause. Start
 * launches the Announce loop once, and Stop clears the flag so the loop ends after its current
 * pass. Callers may change the synchronized announcement list while the loop runs, because each
 * pass walks a copy. Any exception in a pass is swallowed and the loop goes on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace SelfDiscoveringSpaces
{

	/// <summary>
	/// Periodically broadcasts announcements on the subnets of all adapters.
	/// </summary>
	public class Announcer
	{
		UdpClient announceClient = new UdpClient();
		IPEndPoint broadcastEP = new IPEndPoint(IPAddress.Broadcast, Constants.BROADCAST_PORT);
		private bool FullFramework = Environment.OSVersion.Platform != PlatformID.WinCE;
		private ThreadStart announceThreadStart;
		private Thread announceThread;
		private bool announcing = false;
		/// <summary>
		/// Synchronized so that Add, Remove and Contains are safe from other threads while Announce
		/// reads it.
		/// </summary>
		private ArrayList announcements = ArrayList.Synchronized(new ArrayList());

		public bool IsAnnouncing
		{
			get { return announcing; }
		}

		public ArrayList Announcements
		{ 
			get 
			{
				return announcements;
			}
		}

		public Announcer()
		{
			announceThreadStart = new ThreadStart(Announce);
		}
		public void AddAnnouncement(BroadcastMessage bm)
		{
			announcements.Add(bm);
		}

		public void DeleteAnnouncement(BroadcastMessage bm)
		{
			announcements.Remove(bm);
		}

		public bool Contains(BroadcastMessage bm)
		{
			return announcements.Contains(bm);
		}

		public void Start()
		{
			// The lock and flag check let concurrent or repeated Start calls create only one
			// thread.
			lock(this)
			{
				if(announcing)
					return;
		
				announcing = true;
				announceThread = new Thread(announceThreadStart);
				announceThread.Start();
			}
		}

		public void Stop()
		{
			// Cleared before the lock too: Announce takes the lock again as soon as it lets it go.
			announcing = false;
			lock(this)
			{
				announcing = false;
			}
		}


		private IPAddress CurrentSubnet(IPAddress ipaddr, IPAddress mask)
		{
			string[] byteStrings = ipaddr.ToString().Split(".".ToCharArray());
			string[] maskBytes = mask.ToString().Split(".".ToCharArray());
			string[] subnetBytes = new string[byteStrings.Length];

			for(int i=0; i< byteStrings.Length; i++)
			{
				subnetBytes[i] = "" + (int.Parse(byteStrings[i]) & int.Parse(maskBytes[i]));
			}

			string subnetAddress = "";
			for (int i=0; i< byteStrings.Length; i++)
			{
				if(i > 0)
					subnetAddress += ".";
				subnetAddress += subnetBytes[i];
			}
			return IPAddress.Parse(subnetAddress);
		}


		private IPAddress BroadCastToSubnet(IPAddress subnet, IPAddress mask)
		{
			string[] byteStrings = subnet.ToString().Split(".".ToCharArray());
			string[] maskBytes = mask.ToString().Split(".".ToCharArray());
			
			string subnetAddress = "";
			for (int i=0; i< byteStrings.Length; i++)
			{
				if(i > 0)
					subnetAddress += ".";
				subnetAddress += int.Parse(byteStrings[i]) | (255 - int.Parse(maskBytes[i]));
			}
			return IPAddress.Parse(subnetAddress);
		}

		private void Announce()
		{
			while(announcing)
			{
				lock(this)
				{
					// The sleep happens while the lock is held, so Start and Stop may wait up to
					// one full pass.
					Thread.Sleep(Constants.BROADCAST_RATE);
					try
					{	
						OpenNETCF.Net.AdapterCollection adapters = OpenNETCF.Net.Networking.GetAdapters();

						foreach(OpenNETCF.Net.Adapter a in adapters)
						{
							foreach(BroadcastMessage m in announcements.ToArray())
							{
								byte[] mbytes = m.ToBytes();

								// A fresh UdpClient with broadcast enabled is made for each
								// message on each adapter.
								announceClient.Close();
								this.announceClient = new UdpClient();
								announceClient.EnableBroadcast = true;
								
								//if not the listen all adaptor or the loopback adaptor
								if(a.CurrentIpAddress != "0.0.0.0" && a.CurrentIpAddress != "127.0.0.1")
								{
									IPAddress currSubnet = CurrentSubnet(IPAddress.Parse(a.CurrentIpAddress), IPAddress.Parse(a.CurrentSubnetMask));
									IPAddress currSubnetBroadcast = BroadCastToSubnet(currSubnet, IPAddress.Parse(a.CurrentSubnetMask));

									announceClient.Send(mbytes, mbytes.Length, new IPEndPoint(currSubnetBroadcast, Constants.BROADCAST_PORT) );
								}
							}

						}


					} catch(Exception) 
					{
					}
				}
			}
		}
	}


}
