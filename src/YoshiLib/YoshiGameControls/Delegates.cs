/*
 * Declares the handler types through which the game screens report taps and picks to the code that
 * holds them.
 */
using System;
using SelfDiscoveringSpaces;

namespace YoshiLib.YoshiGameControls
{
	public delegate void BasketChanged();
	public delegate void HoleConnect();
	public delegate void YoshiFeedButtonClicked();
	public delegate void YoshiConnectButtonClicked();
	public delegate void APClicked(object sender, APObject ap);
	public delegate void PeerClicked(Peer peer);
	public delegate void PeerButtonClicked(object sender);
	public delegate void ToMap(object sender);
	/// <summary>
	/// PeerListPanel's Swap passes a null peer and an empty array when none is selected.
	/// </summary>
	public delegate void PeerListSwapButtonHandler(Peer selectedPeer, FruitType[] fruitWanted);
	public delegate void ClosePanelClick(object sender);
	/// <summary>
	/// The sender is the Yoshi itself.
	/// </summary>
	public delegate void YoshiSeedPickedEventHandler(APObject sender, FruitType seed);
	public delegate void YoshiFedEventHandler(object sender, APObject yi);
	public delegate void FruitPickedEventHandler(object sender, APObject pi);
	public delegate void PlantationSeededEventHandler(object sender, APObject pi);
}
