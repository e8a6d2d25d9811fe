using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using YoshiLib.Animation;

namespace YoshiLib.YoshiGameControls
{
	/// <summary>
	/// The plantation screen: its name, fruit and crops, a picking panel while it has crops, and
	/// the Plant seed and Close buttons.
	/// </summary>
	public class PlantationControl : Panel
	{
		public event FruitPickedEventHandler FruitPicked;
		public event PlantationSeededEventHandler SeedPlantation;
		public event ClosePanelClick CloseClick;

		private APObject plantation;

		private Label nameLabel;
		private Label cropsLabel;
		/// <summary>
		/// Tapping it, or its label, picks one fruit. It is the sender of FruitPicked, since Form1
		/// hides the sender below 4 crops.
		/// </summary>
		private Panel pickingPanel;
		private Label pickingLabel;
		private Button plantButton;
		private Button closeButton;

		private ImageAttributes imageAttr = new ImageAttributes();

		public PlantationControl()
		{
			this.BackColor = Color.White;
			imageAttr.SetColorKey(AnimationControl.TRANSPARENCY, AnimationControl.TRANSPARENCY);

			nameLabel = new Label();
			nameLabel.Font = new Font("Arial", 10, FontStyle.Bold);
			cropsLabel = new Label();

			pickingPanel = new Panel();
			pickingPanel.BackColor = Color.LightGreen;
			pickingPanel.BackgroundImage = Images.GetImage("tree");
			pickingPanel.Click += new EventHandler(pickingPanel_Click);
			pickingLabel = new Label();
			pickingLabel.TextAlign = ContentAlignment.MiddleCenter;
			pickingLabel.BackColor = Color.Transparent;
			pickingLabel.Dock = DockStyle.Fill;
			pickingLabel.Click += new EventHandler(pickingPanel_Click);
			pickingPanel.Controls.Add(pickingLabel);
			pickingPanel.Visible = false;

			plantButton = new Button();
			plantButton.Text = "Plant seed";
			plantButton.Click += new EventHandler(plantButton_Click);
			closeButton = new Button();
			closeButton.Text = "Close";
			closeButton.Click += new EventHandler(closeButton_Click);

			this.Controls.Add(nameLabel);
			this.Controls.Add(cropsLabel);
			this.Controls.Add(plantButton);
			this.Controls.Add(closeButton);
			this.Controls.Add(pickingPanel);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// Everything sits in the top 140 px, clear of the basket strip along the bottom.
			nameLabel.Bounds = new Rectangle(4, 4, this.Width - 8, 20);
			cropsLabel.Bounds = new Rectangle(4, 26, this.Width - 8, 20);
			plantButton.Bounds = new Rectangle(4, 50, 100, 24);
			closeButton.Bounds = new Rectangle(this.Width - 76, 50, 72, 24);
			pickingPanel.Bounds = new Rectangle(4, 80, this.Width - 8, 60);
		}

		#region Members Form1 calls
		/// <summary>
		/// Shows the plantation, with the picking panel while it has crops.
		/// </summary>
		public void SetPlantation(APObject ap)
		{
			plantation = ap;
			nameLabel.Text = YoshiNamer.getName(ap.Mac, APType.Plantation);
			ShowCrops();
			pickingLabel.Text = "Tap here to pick " + ap.Fruit;
			pickingPanel.Visible = ap.Crops > 0;
		}

		/// <summary>
		/// Shows the newly seeded plantation grown, with the picking panel back.
		/// </summary>
		public void GrowPlantation()
		{
			cropsLabel.Text = "The " + plantation.Fruit + " tree has grown: " + plantation.Crops + " crops";
			pickingPanel.Visible = true;
		}
		#endregion

		private void ShowCrops()
		{
			if (plantation.Crops > 0)
				cropsLabel.Text = plantation.Fruit + ": " + plantation.Crops + " crops";
			else
				cropsLabel.Text = "Nothing grows here. Plant a seed.";
			this.Invalidate();
		}

		#region Drawing Methods
		protected override void OnPaint(PaintEventArgs e)
		{
			// The field, and while it has crops the fruit, under the picking panel.
			Image img = Images.GetImage("plantationbg");
			e.Graphics.DrawImage(img, new Rectangle(0, 0, Width, Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imageAttr);
			if (plantation != null && plantation.Crops > 0)
			{
				img = Images.GetImage(plantation.Fruit);
				e.Graphics.DrawImage(img, new Rectangle((Width - 60) / 2, 150, 60, 60), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imageAttr);
			}
			base.OnPaint (e);
		}
		#endregion

		#region Event Handling
		/// <summary>
		/// Form1 takes the fruit and counts the crops down; the count shown follows.
		/// </summary>
		private void pickingPanel_Click(object sender, EventArgs e)
		{
			if (FruitPicked != null)
				FruitPicked(pickingPanel, plantation);
			ShowCrops();
		}

		private void plantButton_Click(object sender, EventArgs e)
		{
			if (SeedPlantation != null)
				SeedPlantation(this, plantation);
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			if (CloseClick != null)
				CloseClick(this);
		}
		#endregion
	}
}
