using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using YoshiLib.Animation;

namespace YoshiLib.YoshiGameControls
{
	/// <summary>
	/// The Yoshi screen: the Yoshi given by SetYoshi, its wants in Basket, and the Feed, Take seed
	/// and Close buttons.
	/// </summary>
	public class YoshiControl : Panel
	{
		public event YoshiFedEventHandler YoshiFed;
		public event YoshiSeedPickedEventHandler SeedPicked;
		public event ClosePanelClick CloseClick;

		private APObject yoshi;
		/// <summary>
		/// The Yoshi's wants, shown as a basket that the user cannot select in.
		/// </summary>
		private FruitBasketControl wants;

		private Label nameLabel;
		private Label stateLabel;
		private Button feedButton;
		private Button seedButton;
		private Button closeButton;

		/// <summary>
		/// False while Form1 connects: the Yoshi is not drawn.
		/// </summary>
		private bool yoshiShown = false;
		private ImageAttributes imageAttr = new ImageAttributes();

		public YoshiControl()
		{
			this.BackColor = Color.White;
			imageAttr.SetColorKey(AnimationControl.TRANSPARENCY, AnimationControl.TRANSPARENCY);

			nameLabel = new Label();
			nameLabel.Font = new Font("Arial", 10, FontStyle.Bold);
			stateLabel = new Label();

			wants = new FruitBasketControl(150, 30);
			wants.Selectable = false;

			feedButton = new Button();
			feedButton.Text = "Feed";
			feedButton.Click += new EventHandler(feedButton_Click);
			seedButton = new Button();
			seedButton.Text = "Take seed";
			seedButton.Click += new EventHandler(seedButton_Click);
			closeButton = new Button();
			closeButton.Text = "Close";
			closeButton.Click += new EventHandler(closeButton_Click);

			this.Controls.Add(nameLabel);
			this.Controls.Add(stateLabel);
			this.Controls.Add(wants);
			this.Controls.Add(feedButton);
			this.Controls.Add(seedButton);
			this.Controls.Add(closeButton);

			Hide();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// Everything sits in the top 110 px, clear of the basket strip along the bottom.
			nameLabel.Bounds = new Rectangle(4, 4, this.Width - 8, 20);
			stateLabel.Bounds = new Rectangle(4, 26, this.Width - 8, 20);
			wants.Location = new Point((this.Width - wants.Width) / 2, 48);
			int w = (this.Width - 16) / 3;
			feedButton.Bounds = new Rectangle(4, 84, w, 24);
			seedButton.Bounds = new Rectangle(8 + w, 84, w, 24);
			closeButton.Bounds = new Rectangle(12 + 2 * w, 84, w, 24);
		}

		#region Members Form1 calls
		/// <summary>
		/// Only stores the Yoshi; Thought shows it.
		/// </summary>
		public APObject SetYoshi
		{
			set { yoshi = value; }
		}

		public FruitBasketControl Basket
		{
			get { return wants; }
		}

		/// <summary>
		/// Shows the Yoshi, its favourite fruit and its wants.
		/// </summary>
		public void Thought()
		{
			string name = YoshiNamer.getName(yoshi.Mac, APType.Yoshi);
			nameLabel.Text = name + " loves " + yoshi.Fruit;
			// The wants also in words, e.g. "Pip wants: Apple, Apple, Pear, Apple, Grape".
			string words = "";
			foreach (FruitType f in yoshi.Wants)
				words += f + ", ";
			stateLabel.Text = name + " wants: " + words.TrimEnd(',', ' ');
			wants.Clear();
			wants.AddItems(yoshi.Wants);
			wants.Visible = true;
			ShowYoshi(true, true);
		}

		/// <summary>
		/// Hides the Yoshi, not this control, while Form1 connects to it.
		/// </summary>
		public new void Hide()
		{
			nameLabel.Text = "";
			stateLabel.Text = "Looking for the Yoshi...";
			wants.Visible = false;
			ShowYoshi(false, false);
		}

		/// <summary>
		/// The connection was refused: the Yoshi is shown asleep and cannot be fed.
		/// </summary>
		public void Sleeping()
		{
			nameLabel.Text = "Zzz...";
			stateLabel.Text = "This Yoshi is asleep. Come back later.";
			wants.Visible = false;
			ShowYoshi(true, false);
		}

		/// <summary>
		/// Shows the Yoshi eating; Form1 then flashes the fed fruit and calls Thought.
		/// </summary>
		public void Feed()
		{
			stateLabel.Text = YoshiNamer.getName(yoshi.Mac, APType.Yoshi) + " is eating...";
		}
		#endregion

		/// <summary>
		/// Only an awake Yoshi can be fed or give a seed.
		/// </summary>
		private void ShowYoshi(bool shown, bool awake)
		{
			yoshiShown = shown;
			feedButton.Enabled = awake;
			seedButton.Enabled = awake;
			this.Invalidate();
		}

		#region Drawing Methods
		protected override void OnPaint(PaintEventArgs e)
		{
			Image img = Images.GetImage("background");
			e.Graphics.DrawImage(img, new Rectangle(0, 0, Width, Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imageAttr);
			if (yoshiShown)
			{
				// The Yoshi stands under the buttons, 80 px square.
				img = Images.GetImage("Yoshi");
				e.Graphics.DrawImage(img, new Rectangle((Width - 80) / 2, 116, 80, 80), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imageAttr);
			}
			base.OnPaint (e);
		}
		#endregion

		#region Event Handling
		private void feedButton_Click(object sender, EventArgs e)
		{
			if (YoshiFed != null)
				YoshiFed(this, yoshi);
		}

		/// <summary>
		/// The seed offered is the one of the Yoshi's favourite fruit: Apple gives Apple_seed.
		/// </summary>
		private void seedButton_Click(object sender, EventArgs e)
		{
			FruitType seed = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), yoshi.Fruit + "_seed");
			if (SeedPicked != null)
				SeedPicked(yoshi, seed);
		}

		private void closeButton_Click(object sender, EventArgs e)
		{
			if (CloseClick != null)
				CloseClick(this);
		}
		#endregion
	}
}
