using System;

namespace SelfDiscoveringSpaces
{

	/// <summary>
	/// A Peer together with the time until which it counts as seen.
	/// </summary>
	public class TimedPeer
	{
		private Peer peer;
		private DateTime lastSeen;

		/// <summary>
		/// Gets or sets the Peer
		/// </summary>
		public Peer Peer
		{
			get {return this.peer;}
			set {peer = value;}
		}

		/// <summary>
		/// Gets the last time the peer has been seen.
		/// </summary>
		public DateTime LastSeen
		{
			get { return lastSeen; }
		}

		/// <summary>
		/// Instantiates a TimedPeer from a Peer.
		/// </summary>
		/// <param name="peer"></param>
		public TimedPeer(Peer peer)
		{
			this.peer = peer;
			// Stores the expiry, not the receipt time, so a message at t gives t + 5000 ms.
			this.lastSeen = DateTime.Now.AddMilliseconds(Constants.PEER_TIMEOUT);
		}

		/// <summary>
		/// Refreshes the LastSeen DateTime.
		/// </summary>
		public void Seen()
		{
			// Called on every repeat announcement to push the expiry forward.
			this.lastSeen = DateTime.Now.AddMilliseconds(Constants.PEER_TIMEOUT);
		}

		/// <summary>
		/// Returns whether this class' peer is equal to the Peer specified in this object.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			try
			{
				TimedPeer tp = (TimedPeer) obj;
				// Delegates to Peer.Equals, which compares id and service only. Anything that is
				// not a TimedPeer gives false.
				return this.peer.Equals(tp.peer);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Gets the hashcode for this TimedPeer.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			return this.peer.GetHashCode();
		}
	}
}
