using System.IO;
using System.Text;


namespace SelfDiscoveringSpaces
{
	/// <summary>
	/// A message that is broadcasted between peers. It contains the UUID, service name, 
	/// port and a text record.
	/// </summary>
	public class BroadcastMessage
	{
		/// <summary>
		/// The wire form is four length-prefixed strings in a fixed order: id, service, port as
		/// decimal text, then the text record's own binary string.
		/// </summary>
		private string id;
		private string service;
		private int port;
		private TextRecord textRecord;
		
		/// <summary>
		/// Gets the service name.
		/// </summary>
		public string Service
		{
			get { return service; }
		}

		/// <summary>
		/// Gets the UUID
		/// </summary>
		public string ID
		{
			get { return id; }
		}

		/// <summary>
		/// Gets the application port.
		/// </summary>
		public int Port
		{
			get { return port; }
		}

		/// <summary>
		/// Gets the TextRecord.
		/// </summary>
		public TextRecord TextRecord
		{
			get { return textRecord; }
		}

		/// <summary>
		/// Creates a new BroadcastMessage
		/// </summary>
		/// <param name="id">UUID of the broadcaster</param>
		/// <param name="service">Service name</param>
		/// <param name="port">Peer port</param>
		/// <param name="textRecord">TExtRecord to broadcast</param>
		public BroadcastMessage(string id, string service, int port, TextRecord textRecord)
		{
			this.id = id;
			this.port = port;
			// A null record becomes an empty one, so serialising never meets null.
			if(textRecord == null)
				this.textRecord = new TextRecord();
			else
				this.textRecord = textRecord;
			this.service = service;
		}

		/// <summary>
		/// Returns whether this broadcast message's id, service and port are equal
		/// to another's.
		/// </summary>
		/// <param name="obj">The BroadcastMessage to compare with this instance.</param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			// Compares id, service and port only, so a message with a changed text record still
			// matches. Announcer's Contains and DeleteAnnouncement rely on this. Null or another
			// type gives false.
			try
			{
				BroadcastMessage b = (BroadcastMessage) obj;
				return b.id == this.id && b.port == this.port && b.service == this.service;
			}
			catch
			{
				return false;
			}
		}


		/// <summary>
		/// Gets the BroadcastMessage formatted as a string.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return id + " - " + service + ":" + port + "\n" + TextRecord;
		}

		/// <summary>
		/// Get the BroadcastMessage in a byte array format.
		/// </summary>
		/// <returns></returns>
		public byte[] ToBytes()
		{
			// One byte a character, so length prefixes and non-ASCII text survive the round trip.
			return Encoding.GetEncoding("iso-8859-1").GetBytes(ToBinaryString());
		}

		/// <summary>
		/// Get a BroadcastMessage from a byte array
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static BroadcastMessage FromBytes(byte[] bytes)
		{
			return FromBinaryString(Encoding.GetEncoding("iso-8859-1").GetString(bytes, 0, bytes.Length));
		}

		/// <summary>
		/// Returns the BroadcastMessage as a string.
		/// </summary>
		/// <returns></returns>
		public string ToBinaryString()
		{
			// BinaryWriter adds each length prefix, and the bytes are then read as Latin-1 text,
			// one character a byte, to carry them as a string.
			MemoryStream ms = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(ms);
			writer.Write(id);
			writer.Write(service);
			writer.Write(port.ToString());
			writer.Write(textRecord.ToBinaryString());
			writer.Flush();
			ms.Seek(0,0);
			StreamReader reader = new StreamReader(ms, Encoding.GetEncoding("iso-8859-1"));
			string str = reader.ReadToEnd();
			reader.Close();
			writer.Close();
			return str;
		}

		/// <summary>
		/// Populates a BroadcastMessage from a string
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static BroadcastMessage FromBinaryString(string str)
		{
			// Must read the fields in the order ToBinaryString writes them. Short input throws
			// EndOfStreamException, and a non-numeric port throws FormatException.
			MemoryStream ms = new MemoryStream();
			StreamWriter sw = new StreamWriter(ms, Encoding.GetEncoding("iso-8859-1"));
			sw.Write(str);
			sw.Flush();
			ms.Seek(0,0);
			BinaryReader reader = new BinaryReader(ms);
			string id = reader.ReadString();
			string service = reader.ReadString();
			int port = int.Parse(reader.ReadString());
			TextRecord tr = TextRecord.FromBinaryString(reader.ReadString());
			reader.Close();
			return new BroadcastMessage(id, service, port, tr);
		}
	}
}
