/*
 * Declares three handler types, each passing a Peer with its source.
 */
using System;

namespace SelfDiscoveringSpaces
{
	public delegate void PeerDiscoveredHandler(object source, Peer peer);
	public delegate void PeerLostHandler(object source, Peer peer);
	public delegate void TextRecordChangedHandler(object source, Peer peer);
}
