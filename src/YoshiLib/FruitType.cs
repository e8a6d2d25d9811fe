using System;

namespace YoshiLib
{
	/// <summary>
	/// The fruits, then for each fruit X its seed X_seed. Names ending in "seed" are seeds. Values
	/// fit a byte: the basket is stored one byte per fruit.
	/// </summary>
	public enum FruitType
	{
		Apple,
		Banana,
		Cherry,
		Grape,
		Orange,
		Pear,
		Apple_seed,
		Banana_seed,
		Cherry_seed,
		Grape_seed,
		Orange_seed,
		Pear_seed
	}

	public enum APType { Hole, Plantation, Yoshi }

	public enum ServerResponse { Exists, NoExists, Succeed, DbFail, Fail, Other }

	/// <summary>
	/// Marks an object kept in the AP database.
	/// </summary>
	public interface IDatabaseObject
	{
	}

	public delegate void APSpotted(object sender, APObject ap);
	public delegate void APLost(object sender, APObject ap);
	public delegate void StrongestApChangedHandler(object sender, APObject ap);
	public delegate void NewAPDiscovered(object sender, APObject ap, bool addToMap);

	public delegate void PeerFound(object sender, SelfDiscoveringSpaces.Peer peer);
	public delegate void PeerGone(object sender, SelfDiscoveringSpaces.Peer peer);
	public delegate void PeerUpdate(object sender, SelfDiscoveringSpaces.Peer peer);
	public delegate void SwapTimedOut(object sender, SelfDiscoveringSpaces.Peer peer);
	public delegate void DidNotRespondHandler(object sender, SelfDiscoveringSpaces.Peer peer);

	public delegate void SenderSwapHandler(object sender, SwapMessage sm);
	public delegate void RecieverSwapHandler(object sender, SwapMessage sm);
	public delegate void SwapRefused(object sender, SwapMessage sm);
	public delegate void SwapHandler(object sender, SwapMessage sm);

	public delegate void APSpottedHandler(object sender, Ndisuio.AccessPoint ap);
	public delegate void APGoneHandler(object sender, Ndisuio.AccessPoint ap);
	public delegate void NewStrongestAPHandler(object sender, Ndisuio.AccessPoint ap);
}
