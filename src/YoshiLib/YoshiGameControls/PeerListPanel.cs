using System;
using System.Drawing;
using System.Windows.Forms;
using SelfDiscoveringSpaces;

namespace YoshiLib.YoshiGameControls
{
	/// <summary>
	/// The players in range with their baskets (a PeerList), and the Swap and Close buttons.
	/// </summary>
	public class PeerListPanel : Panel
	{
		public event PeerListSwapButtonHandler SwapButtonClick;
		public event ClosePanelClick CloseClick;

		private PeerList peerList;
		private Button swapButton;
		private Button closeButton;

		public PeerListPanel(Controller controller, int width, int height)
		{
			this.BackColor = Color.White;

			peerList = new PeerList();

			swapButton = new Button();
			swapButton.Text = "Swap";
			swapButton.Click += new EventHandler(swapButton_Click);
			closeButton = new Button();
			closeButton.Text = "Close";
			closeButton.Click += new EventHandler(closeButton_Click);

			this.Controls.Add(swapButton);
			this.Controls.Add(closeButton);
			this.Controls.Add(peerList);
			// Set once the list exists, since OnResize lays it out.
			this.Size = new Size(width, height);

			controller.PeerFound += new PeerFound(controller_PeerFound);
			controller.PeerGone += new PeerGone(controller_PeerGone);
			controller.PeerUpdate += new PeerUpdate(controller_PeerUpdate);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// Buttons on top; the list stops 30 px above the bottom, where the own basket strip lies
			// to choose what to give.
			swapButton.Bounds = new Rectangle(4, 2, 72, 22);
			closeButton.Bounds = new Rectangle(this.Width - 76, 2, 72, 22);
			peerList.Bounds = new Rectangle(0, 26, this.Width, Math.Max(this.Height - 26 - 30, 0));
		}

		/// <summary>
		/// Throws NullReferenceException with no peer selected, which Form1 reports.
		/// </summary>
		public int NumItemsHeldBySelectedPeer()
		{
			return peerList.NumItems();
		}

		#region Controller events
		/// <summary>
		/// Raised on the discovery threads. Once the form has its window the list changes on the
		/// screen's thread through BeginInvoke; never Invoke, since Exit holds the screen's thread
		/// while discovery stops. Before that nothing is drawn, so the list changes at once.
		/// </summary>
		private void controller_PeerFound(object sender, Peer peer)
		{
			if (FormReady)
				this.BeginInvoke(new PeerFound(ShowPeerFound), new object[] { sender, peer });
			else
				ShowPeerFound(sender, peer);
		}

		private void controller_PeerGone(object sender, Peer peer)
		{
			if (FormReady)
				this.BeginInvoke(new PeerGone(ShowPeerGone), new object[] { sender, peer });
			else
				ShowPeerGone(sender, peer);
		}

		private void controller_PeerUpdate(object sender, Peer peer)
		{
			if (FormReady)
				this.BeginInvoke(new PeerUpdate(ShowPeerUpdate), new object[] { sender, peer });
			else
				ShowPeerUpdate(sender, peer);
		}

		/// <summary>
		/// This panel is hidden most of the time and has no window of its own then; BeginInvoke
		/// goes through the form's.
		/// </summary>
		private bool FormReady
		{
			get { return this.TopLevelControl != null && this.TopLevelControl.IsHandleCreated; }
		}

		private void ShowPeerFound(object sender, Peer peer)
		{
			peerList.PeerSpotted(peer);
		}

		private void ShowPeerGone(object sender, Peer peer)
		{
			peerList.PeerLost(peer);
		}

		private void ShowPeerUpdate(object sender, Peer peer)
		{
			peerList.PeerUpdated(peer);
		}
		#endregion

		#region Event Handling
		/// <summary>
		/// With no peer selected, the peer is null and nothing is wanted; Form1 then tells the
		/// user to select one.
		/// </summary>
		private void swapButton_Click(object sender, EventArgs e)
		{
			Peer peer = peerList.GetSelectedPeer();
			FruitType[] wanted = new FruitType[0];
			if (peer != null)
				wanted = peerList.GetSelectedFruit();
			if (SwapButtonClick != null)
				SwapButtonClick(peer, wanted);
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			if (CloseClick != null)
				CloseClick(this);
		}
		#endregion
	}
}
