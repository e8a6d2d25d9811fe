/*
 * Shows a code built from a score and the network adapter's physical address, drawn in white on a
 * chocolate background, with a close button that hides the panel. ShowCode makes the panel
 * visible, computes the code and invalidates, so the next paint shows it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using YoshiLib.UI;

namespace YoshiLib.YoshiGameControls
{
	public class CodePanel:Panel
	{
		ImageButton closeButton;
		string code ="";
		Bitmap buffer = null;


		public CodePanel()
		{
			this.closeButton = new ImageButton();
			// The button spans the middle three fifths of the panel, 20 pixels tall and 1 pixel
			// above the bottom edge. A 200-wide panel gives a 120-wide button at x 40, and
			// OnResize repeats this layout.
			this.closeButton.Size = new Size(this.Width*3/5, 20);
			this.closeButton.Location = new Point(this.Width/5, this.Height - 21);
			this.closeButton.Click += new EventHandler(this.closeButton_Click);
			this.Controls.Add(this.closeButton);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			this.closeButton.Size = new Size(this.Width*3/5, 20);
			this.closeButton.Location = new Point(this.Width/5, this.Height - 21);
		}



		public void ShowCode(long score)
		{

			this.Visible = true;
			string macAddress = Ndisuio.NdisuioManager.PhysicalAddress().ToString();
			// The long score is cast to int, which keeps only its low 32 bits in the default
			// unchecked context.
			string code = Encryption.GetEncodedString((int)score, macAddress);
			this.code = code;
			this.Invalidate();
		}

		

		protected override void OnPaint(PaintEventArgs e)
		{
			// The buffer is sized at the first paint and made again after the panel is resized.
			if(buffer == null || buffer.Size != this.Size)
			{
				if(buffer != null)
					buffer.Dispose();
				this.buffer = new Bitmap(this.Width, this.Height);
			}
			using(Graphics g = Graphics.FromImage(this.buffer))
			using(Font font = new Font("Arial", 12, FontStyle.Regular))
			using(SolidBrush brush = new SolidBrush(Color.White))
			{
				g.Clear(Color.Chocolate);
				g.DrawString(this.code, font, brush, 10f, 10f);
			}
			e.Graphics.DrawImage(buffer, 0, 0);
			base.OnPaint (e);
		}


		protected override void OnPaintBackground(PaintEventArgs e)
		{

		}


		private void closeButton_Click(object sender, EventArgs e)
		{
			this.Visible = false;

		}



	}
}
