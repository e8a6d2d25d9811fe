/*
 * Draws an owner-painted button whose look depends on two pressed states: bPushed while the mouse
 * is held down on it, and the Pushed property set by code. Each paint fills an offscreen bitmap
 * with BackColor, or with light blue when either state is on. It then draws the image with its
 * top-left pixel colour keyed out, outlines the button in black, and copies the bitmap to the
 * screen in one step. A pressed button shifts the image one pixel right and down.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace YoshiLib.UI
{
	public class ImageButton:Control
	{
		private Image image;
		public bool Stretch
		{
			get
			{
				return stretch;
			}
			set
			{
				this.stretch = value;
			}
		}
		private bool stretch = true;
		public Image Image
		{
			get
			{
				return this.image;
			}
			set
			{
				this.image = value;
			}
		}
		private bool bPushed;
		private System.Drawing.Bitmap m_bmpOffscreen = null;
		private bool pushed = false;
		public bool Pushed
		{
			get
			{
				return pushed;
			}
			set
			{
				pushed = value;
				this.Invalidate();
			}
		}

		public ImageButton()
		{
			bPushed = false;
			this.Size = new System.Drawing.Size(21, 21);
		}


		protected override void OnPaint(PaintEventArgs e)
		{
			//Double Buffered Drawing
			if (m_bmpOffscreen == null || m_bmpOffscreen.Size != this.ClientSize)
				m_bmpOffscreen = new System.Drawing.Bitmap(this.ClientSize.Width, this.ClientSize.Height);
			// The offscreen bitmap is made again when the client size has changed since the last paint.
			Graphics offscreen = Graphics.FromImage(m_bmpOffscreen);
			offscreen.Clear(this.BackColor);

			Rectangle rectangle;
			Brush brush;
			
			if(!bPushed && pushed == false)
				brush= new SolidBrush(this.BackColor);
			else
				brush= new SolidBrush(Color.LightBlue);
			offscreen.FillRectangle(brush, this.ClientRectangle);
			brush.Dispose();
			
			//Draw the Image

			if(image!=null)
			{
				if(stretch)
				{

					int x= 0;
					int y = 0;	
					if(!bPushed && pushed == false)
						rectangle = new Rectangle(
							x, 
							y,
							this.Width, 
							this.Height);
					else
						rectangle = new Rectangle(
							x+1, 
							y+1,
							this.Width, 
							this.Height);

					ImageAttributes ia = new ImageAttributes();
					ia.SetColorKey(this.BackgroundImageColor(image), this.BackgroundImageColor(image));


					offscreen.DrawImage
						(image,
						rectangle,
						0,0,image.Width, image.Height,
						GraphicsUnit.Pixel, ia);
					ia.Dispose();

				}
				else
				{
					// Centres the image at its own size: a 15-pixel image in a 21-pixel button
					// starts at 3. An image larger than the button gets a negative offset and is
					// clipped.
					int x= (this.Width - image.Width)/2;
					int y = (this.Height - image.Height)/2;	
					if(!bPushed && pushed == false)
						rectangle = new Rectangle(x, y, image.Width, image.Height);
					else
						rectangle = new Rectangle(x+1, y+1, image.Width, image.Height);
				
					ImageAttributes ia = new ImageAttributes();
					ia.SetColorKey(this.BackgroundImageColor(image), this.BackgroundImageColor(image));


					offscreen.DrawImage
						(image,
						rectangle,
						0,0,image.Width, image.Height,
						GraphicsUnit.Pixel, ia);
					ia.Dispose();
				}
			}
			//Outline the border
			Rectangle clientRect = this.ClientRectangle;
			// DrawRectangle covers width plus one pixels, so shrinking the rectangle by one keeps
			// the right and bottom edges inside the bitmap.
			clientRect.Width -= 1;
			clientRect.Height -= 1;
			Pen pen = new Pen(Color.Black);
			offscreen.DrawRectangle(pen, clientRect);
			pen.Dispose();
			offscreen.Dispose();
			//Bit Blt
			e.Graphics.DrawImage(m_bmpOffscreen, 0, 0);

			base.OnPaint (e);
		}

		/// <summary>
		/// Left empty because the offscreen bitmap covers the whole client area.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{

		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			bPushed = true;
			this.Invalidate();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			bPushed = false;
			this.Invalidate();
		}

		/// <summary>
		/// Copies the image into a Bitmap to read pixel (0,0), whose colour then becomes
		/// transparent when the image is drawn.
		/// </summary>
		private Color BackgroundImageColor(Image image)
		{
			Bitmap b = new Bitmap(image);
			Color color = b.GetPixel(0,0);
			b.Dispose();
			return color;
		}
	}
}
