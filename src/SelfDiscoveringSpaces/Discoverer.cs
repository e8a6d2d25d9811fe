using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Net;

namespace SelfDiscoveringSpaces
{
	/// <summary>
	/// Discovers peers on the network.
	/// </summary>
	public class Discoverer
	{
		/// <summary>
		/// Binds the port at construction, so a second instance in the process throws
		/// SocketException.
		/// </summary>
		UdpClient			udpListener		= new UdpClient(Constants.BROADCAST_PORT);
		private bool		listening = false;
		IPHostEntry			ownAddresses	= Dns.Resolve(Dns.GetHostName());		// Own address
		private ThreadStart listenThreadStart;
		private Thread		listenThread;
		private TimerCallback checkLostPeersTimerCallback;
		private Timer		checkPeersTimer;
		private ArrayList	seenPeers = new ArrayList();
		/// <summary>
		/// When true, every message raises PeerDiscovered and seenPeers is left untouched, so
		/// PeerLost and TextRecordChanged never fire.
		/// </summary>
		public bool			RepeatDiscoveries = false;
		/// <summary>
		/// When true, own messages are recognised by device id instead of by source address.
		/// </summary>
		public bool			YOSHI = false;

		/// <summary>
		/// Occurs when a peer is discovered.
		/// </summary>
		public event PeerDiscoveredHandler PeerDiscovered;
		/// <summary>
		/// Occurs when a peer is lost.
		/// </summary>
		public event PeerLostHandler PeerLost;
		/// <summary>
		/// Occurs when another peer changes their textrecord.
		/// </summary>
		public event TextRecordChangedHandler TextRecordChanged;


		/// <summary>
		/// Creates a new Discoverer
		/// </summary>
		public Discoverer()
		{
			listenThreadStart = new ThreadStart(Listen);
			checkLostPeersTimerCallback = new TimerCallback(CheckForLostHosts);
			checkPeersTimer = new Timer(checkLostPeersTimerCallback, null, -1, 0);
		}

		/// <summary>
		/// This clears the memory of all peers.
		/// This is useful if a Peer's textrecord has changed and need to be rediscovered.
		/// </summary>
		public void ForgetAllPeers()
		{
			lock(seenPeers)
			{
				seenPeers.Clear();
			}
		}

		/// <summary>
		/// Starts discovering peers in the background.
		/// </summary>
		public void Start()
		{
			lock(this)
			{
				if(listening)
					return;
		
				listening = true;
				listenThread = new Thread(listenThreadStart);
				listenThread.Start();
				checkPeersTimer.Change(0, Constants.PEER_TIMEOUT);
			}
		}

		/// <summary>
		/// Stops discovering.
		/// </summary>
		public void Stop()
		{
			// Receive blocks, so a loopback END packet wakes the listener. The packet fails to
			// parse, and the loop then sees that listening is false and exits.
			checkPeersTimer.Change(-1, 0);
			lock(this)
			{
				listening = false;
				UdpClient c = new UdpClient();
				c.Send(Constants.END_PACKET, Constants.END_PACKET.Length, "127.0.0.1", Constants.BROADCAST_PORT);
				c.Close();
			}
		}

		/// <summary>
		/// Loop that listens for broadcasts.
		/// </summary>
		private void Listen()
		{
			while(listening)
			{
				IPEndPoint ipep			= new IPEndPoint(0, 0); // Receive from any AND port
				Byte[]	   buffer		= udpListener.Receive(ref ipep);
				BroadcastMessage bm;  
				
				try
				{
					bm = BroadcastMessage.FromBytes(buffer);
				}
				catch
				{
					continue;
				}

				// if stopping
				if(!listening)
					return;

				// Check it is NOT an own message
				bool own = false;
				
				if(YOSHI)
				{
					own = bm.ID == OpenNETCF.Win32.Core.GetDeviceID();
				}
				else
				{
					// Resolved again for each message, so a changed local address is still
					// recognised.
					ownAddresses = Dns.Resolve(Dns.GetHostName());
					foreach(IPAddress addr in ownAddresses.AddressList)
					{				
						if (addr.ToString() == ipep.Address.ToString())
						{
							own = true;
							break;
						}
					}
				}

				if(!own && ipep.Address.ToString() != "0.0.0.0" )
				{
					Peer p = new Peer(bm, ipep.Address);
					if(RepeatDiscoveries)
					{
						if(PeerDiscovered != null)
							PeerDiscovered(this, p);
					}
					else
						CheckPeerExistance(p);
				}
			}
		}


		/// <summary>
		/// Matches on id and service only, so the same service arriving from another address counts
		/// as already seen. The stored peer is replaced only when its text record differs and a
		/// handler is attached.
		/// </summary>
		private void CheckPeerExistance(Peer peer)
		{
			lock(seenPeers)
			{
				TimedPeer np = new TimedPeer(peer);
				int ind = seenPeers.IndexOf(np);
				if(ind < 0)
				{
					// peer is new
					seenPeers.Add(np);
					if(PeerDiscovered != null)
						PeerDiscovered(this, np.Peer);
					return;
				}
				// peer has reappeared
				((TimedPeer)seenPeers[ind]).Seen();

				// check for textrecord updates
				if(TextRecordChanged != null && 
					((TimedPeer)seenPeers[ind]).Peer.TextRecord.ToString() != peer.TextRecord.ToString())
				{
					((TimedPeer)seenPeers[ind]).Peer = peer;
					TextRecordChanged(this, peer);
				}
			}
		}


		/// <summary>
		/// lastSeen already holds now + PEER_TIMEOUT and the cutoff is now - PEER_TIMEOUT, so a
		/// peer is dropped at least 10000 ms after its last message. With the 5000 ms timer, that
		/// happens within 10 to 15 s.
		/// </summary>
		private void CheckForLostHosts(Object source)
		{
			try
			{
				DateTime checkTime;
				checkTime = DateTime.Now.AddMilliseconds(-Constants.PEER_TIMEOUT);
				TimedPeer tp;
				
				lock(seenPeers)
				{
					for(int i=0; i<seenPeers.Count;i++)
					{
						tp = (TimedPeer) seenPeers[i];
						// peer has been timed out
						if(checkTime > tp.LastSeen)
						{
							seenPeers.RemoveAt(i);
							if(PeerLost != null)
								PeerLost(this, tp.Peer);
							// Step back so the element that moved into slot i is not skipped.
							i--;
						}
					}
				}
			} 
			catch{}
		}
	}
}
