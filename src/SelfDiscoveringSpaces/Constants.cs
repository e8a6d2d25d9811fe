/*
 * Shared ports, the timing values and the end marker. PEER_TIMEOUT is ten broadcast intervals: 500
 * × 10 = 5000 ms.
 */
using System.Text;

namespace SelfDiscoveringSpaces
{
	/// <summary>
	/// Some constants
	/// </summary>
	public class Constants
	{
		public static readonly int CONNECTION_PORT = 55556;
		public static readonly int BROADCAST_PORT = 55554;
		public static readonly int BROADCAST_RATE = 500;
		public static readonly byte[] END_PACKET = Encoding.ASCII.GetBytes("END");
		public static readonly int PEER_TIMEOUT = Constants.BROADCAST_RATE * 10;
	}
}
