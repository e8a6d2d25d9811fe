using System;
using System.Drawing;
using System.Windows.Forms;

namespace YoshiLib.YoshiGameControls
{
	/// <summary>
	/// The main screen: the access points in range, one row each with its game name, its kind and
	/// its SSID. Tapping a row raises APClicked; the Peers button raises PeerButtonClicked.
	/// </summary>
	public class YoshiListPanel : Panel
	{
		public event APClicked APClicked;
		public event PeerButtonClicked PeerButtonClicked;
		/// <summary>
		/// Declared for the map screen; this build has no map, so nothing raises it.
		/// </summary>
		public event ToMap ToMap;

		private Button peerButton;
		/// <summary>
		/// Rows hold the APObjects themselves and are drawn from them, so a row shows the kind the
		/// access point has now, also after a visit turned it into a Yoshi or a plantation.
		/// </summary>
		private ListBox apList;

		public YoshiListPanel(Controller controller, int width, int height)
		{
			this.BackColor = Color.White;

			// The score label sits over the top middle, so the button takes the top left.
			peerButton = new Button();
			peerButton.Text = "Peers";
			peerButton.Location = new Point(0, 0);
			peerButton.Size = new Size(60, 24);
			peerButton.Click += new EventHandler(peerButton_Click);

			apList = new ListBox();
			apList.DrawMode = DrawMode.OwnerDrawFixed;
			apList.ItemHeight = 20;
			apList.DrawItem += new DrawItemEventHandler(apList_DrawItem);
			apList.SelectedIndexChanged += new EventHandler(apList_SelectedIndexChanged);

			this.Controls.Add(peerButton);
			this.Controls.Add(apList);
			// Set once the list exists, since OnResize lays it out.
			this.Size = new Size(width, height);

			foreach (APObject ap in controller.currentAps.Values)
			{
				apList.Items.Add(ap);
			}

			controller.APSpotted += new APSpotted(controller_APSpotted);
			controller.APLost += new APLost(controller_APLost);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// The list runs from under the top row to 30 px above the bottom, where the basket
			// strip lies.
			apList.Location = new Point(0, 26);
			apList.Size = new Size(this.Width, Math.Max(this.Height - 26 - 30, 0));
		}

		/// <summary>
		/// Name, kind and SSID, e.g. "Bumble - Yoshi - HomeNet". A hole has no name: "Hole - Cafe".
		/// </summary>
		private string RowText(APObject ap)
		{
			string name = YoshiNamer.getName(ap.Mac, ap.APType);
			if (name == "")
				return ap.APType + " - " + ap.SSID;
			return name + " - " + ap.APType + " - " + ap.SSID;
		}

		#region Controller events
		/// <summary>
		/// Raised on the scanner's thread. Once the form has its window the list changes on the
		/// screen's thread through BeginInvoke; never Invoke, since Exit holds the screen's thread
		/// while it waits for the scanner to stop. Before that nothing is drawn, so the row is
		/// added at once.
		/// </summary>
		private void controller_APSpotted(object sender, APObject ap)
		{
			if (this.IsHandleCreated)
				this.BeginInvoke(new APSpotted(AddRow), new object[] { sender, ap });
			else
				AddRow(sender, ap);
		}

		private void controller_APLost(object sender, APObject ap)
		{
			if (this.IsHandleCreated)
				this.BeginInvoke(new APLost(RemoveRow), new object[] { sender, ap });
			else
				RemoveRow(sender, ap);
		}

		private void AddRow(object sender, APObject ap)
		{
			// APObjects are equal by MAC, so an access point seen again keeps its one row.
			if (!apList.Items.Contains(ap))
				apList.Items.Add(ap);
		}

		private void RemoveRow(object sender, APObject ap)
		{
			apList.Items.Remove(ap);
		}
		#endregion

		#region Event Handling
		private void apList_DrawItem(object sender, DrawItemEventArgs e)
		{
			e.DrawBackground();
			if (e.Index > -1 && e.Index < apList.Items.Count)
			{
				e.Graphics.DrawString(RowText((APObject)apList.Items[e.Index]), e.Font, new SolidBrush(e.ForeColor), e.Bounds.X, e.Bounds.Y + 3);
			}
		}

		/// <summary>
		/// A tap selects a row. The selection is cleared again at once, so the same row can be
		/// tapped again after its screen has been closed.
		/// </summary>
		private void apList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (apList.SelectedIndex < 0)
				return;

			APObject ap = (APObject)apList.Items[apList.SelectedIndex];
			apList.SelectedIndex = -1;

			if (APClicked != null)
				APClicked(this, ap);
		}

		private void peerButton_Click(object sender, EventArgs e)
		{
			if (PeerButtonClicked != null)
				PeerButtonClicked(this);
		}
		#endregion
	}
}
