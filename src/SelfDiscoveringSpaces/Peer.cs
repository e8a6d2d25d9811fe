using System.Net;

namespace SelfDiscoveringSpaces
{
	/// <summary>
	/// A Peer represents a remote application that has been discovered on a 
	/// network.
	/// </summary>
	public class Peer
	{
		/// <summary>
		/// The text record is kept as given, and may be null when built with the first constructor.
		/// </summary>
		private string id;
		private string service;
		private int port;
		private TextRecord textRecord;
		private IPAddress ipAddress;

		/// <summary>
		/// Gets the peer's service name.
		/// </summary>
		public string Service
		{
			get { return service; }
		}

		/// <summary>
		/// Gets the peer's UUID.
		/// </summary>
		public string ID
		{
			get { return id; }
		}

		/// <summary>
		/// Gets the peer's application port.
		/// </summary>
		public int Port
		{
			get { return port; }
		}

		/// <summary>
		/// Gets the peer's textrecord.
		/// </summary>
		public TextRecord TextRecord
		{
			get { return textRecord; }
		}


		/// <summary>
		/// Gets the peer's IPAddress
		/// </summary>
		public IPAddress IPAddress
		{
			get { return ipAddress; }
		}

		/// <summary>
		/// Creates a new Peer.
		/// </summary>
		/// <param name="id">UUID</param>
		/// <param name="service">Service name</param>
		/// <param name="port">Application port</param>
		/// <param name="textRecord">Text record</param>
		/// <param name="ipAddress">IP Address</param>
		public Peer(string id, string service, int port, TextRecord textRecord, IPAddress ipAddress)
		{
			this.id = id;
			this.service = service;
			this.port = port;
			this.textRecord = textRecord;
			this.ipAddress = ipAddress;
		}

		/// <summary>
		/// Creates a Peer from a BroadcastMessage
		/// </summary>
		/// <param name="message">A BroadcastMessage to base the Peer upon</param>
		/// <param name="ipAddress">The IP Address of the BroadCastMessage</param>
		public Peer(BroadcastMessage message, IPAddress ipAddress) :
			this(message.ID, message.Service, message.Port, message.TextRecord, ipAddress) { }

		/// <summary>
		/// Returns whether the peer's id and service are equal to this.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			// Address, port and text record are ignored, which lets a repeated announcement match
			// the stored peer. Null or another type gives false.
			try
			{
				Peer p = (Peer) obj;
				return id == p.id && service == p.service;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Gets hash code for Peer.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Throws if the address, id or service is null.
			return ipAddress.GetHashCode() + id.GetHashCode() + service.GetHashCode();
		}
	}
}
