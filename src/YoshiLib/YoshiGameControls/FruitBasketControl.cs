using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using YoshiLib.Animation;
using System.Threading;
using System.Collections;
using SelfDiscoveringSpaces;

namespace YoshiLib.YoshiGameControls
{
	/// <summary>
	/// This represents a generic fruit basket, with 5 slots to place fruits in.
	/// </summary>
	public class FruitBasketControl : Control
	{
		//<MODEL>
		public ArrayList    fooditems;
		//</MODEL>

		private int          MAX_NUM        = 5;
		
		//<BUFFERS> Buffers to draw to
		private Bitmap       buffer;
		/// <summary>
		/// Holds one slot, a fifth of the control wide. Each fruit is drawn here first and then
		/// copied into its slot of buffer.
		/// </summary>
		private Bitmap		 itemBuffer;
		//</BUFFERS>

		//<UIDATA>
		private ImageAttributes    imageAttr;

		//Brushes
		private Font			   font;
		private SolidBrush         fontBrush;
		private SolidBrush         backGDBrush;
		private SolidBrush		   highlightBrush		= new SolidBrush(Color.Blue);

		//Pens 
		private Pen                lowlightPen;
		//</UIDATA>

		//<NONUIDATA>
		private ArrayList		selectedIndexs		    = new ArrayList();
		/// <summary>
		/// When set, selected slots show only the highlight colour, with no fruit image on them.
		/// </summary>
		private bool			dontDrawSelected		= false;
		private bool			selectable				= true;
		//</NONUIDATA>

		//<DELEGATE>
		public event BasketChanged BasketChanged;
		//</DELEGATE>

		private bool				dragging		= false;
		//************************
		// Constructors
		//************************
		public FruitBasketControl(int width, int height)
		{
			font                       = new Font("Arial", 8, FontStyle.Regular);
			backGDBrush                = new SolidBrush(Color.White);
			fontBrush                  = new SolidBrush(Color.Black);
			lowlightPen                = new Pen(Color.Yellow);
			imageAttr                  = new ImageAttributes();
			// Pixels in the animation transparency colour are skipped when drawing. Paint later
			// resets this key for each image.
			imageAttr.SetColorKey(AnimationControl.TRANSPARENCY, AnimationControl.TRANSPARENCY);
			//N.B. It's ok to use Bitmap directly as we're not interested in
			// the specific PIXEL values here.
			fooditems						= new ArrayList();
			Size	                        = new Size(width, height);
			buffer							= new Bitmap(width, height);     
			// With MAX_NUM at 5, a 200 by 40 control gives a 40 by 40 slot buffer.
			itemBuffer						= new Bitmap(width/MAX_NUM, height);
			
		}
		public override String ToString()
		{
			String result		= String.Empty;
			foreach (FruitType f in this.fooditems)
			{
				result			+= OpenNETCF.EnumEx.GetName(typeof(FruitType),f)+";";
			}
			// Every name is followed by ';', and the trailing ';' is trimmed so the string ends on a
			// name; an empty basket gives an empty string.
			return result.TrimEnd(';');
		}
		public Color HighlightColour
		{
			get {return highlightBrush.Color;}
			set {highlightBrush.Color = value;}
		}

		public bool DontDrawSelected
		{
			set {dontDrawSelected = value;}
			get {return dontDrawSelected;}
		}
		public override Color BackColor
		{
			set 
			{
				// This brush fills unselected slots, so it is kept in step with the control
				// colour.
				backGDBrush.Color = value;
				base.BackColor  = value;
			}
			get {return base.BackColor;}
		}
		public FruitBasketControl(ArrayList basket, int width, int height)
		{
			font                       = new Font("Arial", 8, FontStyle.Regular);
			backGDBrush                = new SolidBrush(Color.White);
			fontBrush                  = new SolidBrush(Color.Black);
			lowlightPen                = new Pen(Color.Yellow);
			imageAttr                  = new ImageAttributes();
			imageAttr.SetColorKey(AnimationControl.TRANSPARENCY, AnimationControl.TRANSPARENCY);

			// The list passed in is used as is, not copied, so the caller sees every change made
			// here.
			fooditems                 = basket;
			Size	                        = new Size(width, height);
			buffer							= new Bitmap(width, height);     
			itemBuffer						= new Bitmap(width/MAX_NUM, height);			
		}

		public bool Selectable
		{
			get {return selectable;}
			set {selectable = value;}
		}

		public int Count
		{
			get {return fooditems.Count;}
		}

		#region Selection management
		public void RowClicked(MouseEventArgs e)
		{
			int index = -1;
			if (e.X>=buffer.Width)
			{
				// The index is counted from the right edge of buffer. A click left of it leaves
				// -1, which is never stored.
				index = (e.X-buffer.Width)/(buffer.Width/MAX_NUM);
			}
			if(selectedIndexs.Contains(index))
			{
				selectedIndexs.Remove(index);
			}
			else 
			{
				if (index>-1)
				{
					selectedIndexs.Add(index);
				}
			}
		}
		public void UnSelect()
		{
			selectedIndexs.Clear();
		}
		public FruitType[] SelectedFruit
		{
			get
			{
				ArrayList selectedFruits = new ArrayList();
				for (int i= 0;i<this.selectedIndexs.Count;i++)
				{
					// Fruits come back in the order they were selected, not in basket order.
					selectedFruits.Add(this.fooditems[(int)selectedIndexs[i]]);
				}
				return (FruitType[])selectedFruits.ToArray(typeof(FruitType));
			}
		}

		public string SelectedFruitAsString
		{
			get
			{
				String result = "";
				for (int i=0;i<selectedIndexs.Count;i++)
				{
					if (i==0)
						result+=((FruitType)fooditems[(int)selectedIndexs[i]]).ToString();
					else 
						result+=";"+((FruitType)fooditems[(int)selectedIndexs[i]]).ToString();
				}
				return result;
			}
		}

		/// <summary>
		/// Adds a fruit to the basket, BasketChanged event will be fired
		/// </summary>
		public bool AddFruit(FruitType item)
		{
			// The basket holds at most MAX_NUM fruits. A full basket refuses the fruit and nothing
			// changes.
			if (fooditems.Count>=MAX_NUM)
				return false;
		
			fooditems.Add(item);

			Invalidate();

			if (BasketChanged != null)
				BasketChanged();

			return true;
		}


		/// <summary>
		/// Add a group of fruits to the basket
		/// </summary>
		public void AddItems(FruitType[] items)
		{
			// Fruits beyond the free slots are dropped without notice. BasketChanged fires once
			// per added fruit and once more at the end.
			if (items==null)
				return;

			for (int i=0;i<items.Length;i++)
				AddFruit(items[i]);
			
			if (BasketChanged != null)
				BasketChanged();
		}

		public void RemoveSelected()
		{
			// Unselected fruits keep their order: fruits A B C D with 1 and 3 selected leave A C.
			ArrayList selectedFruits = new ArrayList();
			//Add all non selected to new 
			for (int i=0;i<fooditems.Count;i++)
			{
				if(!selectedIndexs.Contains(i))
				{
					selectedFruits.Add(fooditems[i]);
				}
			}

			//Now re-add these
			fooditems.Clear();
			for (int i=0;i<selectedFruits.Count;i++)
			{
				fooditems.Add(selectedFruits[i]);
			}

			// Cleared after the rebuild because the old indices no longer point at the same
			// fruits.
			selectedIndexs.Clear();
			
			this.Invalidate();
			if (BasketChanged != null)
				BasketChanged();
		}

		/// <summary>
		/// Removes a group of fruits from the basket, BasketChanged event will be fired
		/// </summary>
		public bool RemoveItems(FruitType[] items)
		{
			// No list means nothing to remove, which counts as success.
			if (items==null)
				return true;

			for(int i=0; i<items.Length; i++)				
				if (!RemoveFruit(items[i]))				
				{
					// On the first fruit not found, the ones removed so far are added back at the
					// end and false is returned. The basket keeps its content, but its order may
					// change.
					for (int j= 0; j<i; j++)
						AddFruit(items[j]);

					return false;
				}
			selectedIndexs.Clear();
			this.Invalidate();

			if (BasketChanged != null)
				BasketChanged();

			return true;
		}

		public bool SeedSelected()
		{
			for (int i=0;i<selectedIndexs.Count;i++)
			{
				FruitType thisFT = ((FruitType)fooditems[(int)selectedIndexs[i]]);
				// Seed kinds are told apart only by an enum name ending in "seed".
				if (thisFT.ToString().EndsWith("seed"))
					return true;
			}
			return false;
		}
		#endregion
		#region Helper Functions
		/// <summary>
		/// Removes a fruit from the basket
		/// </summary>
		private bool RemoveFruit(FruitType fruit)
		{
			int index=0;
			for (index=0;index<fooditems.Count;index++)
			{
				if ((FruitType)fooditems[index] == fruit)
				{
					// Only the first matching fruit is removed, so duplicates need one call each.
					// There is no repaint here; callers invalidate.
					fooditems.RemoveAt(index);
					if (BasketChanged != null)
						BasketChanged();
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Empties the basket of all its items.
		/// </summary>
		public void Clear()
		{
			fooditems.Clear();
			// The selected indices pointed into the old fruits, so they go with them.
			selectedIndexs.Clear();
			Invalidate();
			if (BasketChanged != null)
				BasketChanged();
		}

		#endregion

		#region Drawing Methods
		private Color BackgroundImageColor(Image image)
		{
			using (Bitmap myBitmap = new Bitmap(image))
			{
				// The top-left pixel is taken as the image's background colour for the colour key.
				return myBitmap.GetPixel(0,0);
			}
		}
		/// <summary>
		/// Paints the control.  Contains all the painting logic
		/// </summary>
		private void Paint(Graphics graphics)
		{
			//Lock model here since it's being accessed by another thread
			lock (fooditems.SyncRoot)
			{
				Graphics bufferGraphics = Graphics.FromImage(buffer);

				//Lock Model so no items get lost while we're painting
				lock (fooditems.SyncRoot)
				{
                    // While the mouse is down, the buffer from the last paint is shown unchanged.
                    // OnMouseUp clears the flag before the next redraw.
                    if (!dragging)
                    {
                        bufferGraphics.Clear(this.BackColor);
                    
                        //Paint the items that we have.
                        Rectangle itemBounds = new Rectangle(0, 0, itemBuffer.Width, itemBuffer.Height);

                        // Slot i sits at Width/MAX_NUM*i, so a 200-wide control puts slot 3 at
                        // x=120. Only the first fooditems.Count slots are drawn; the rest keep the
                        // cleared back colour.
                        for (int i = 0; i < fooditems.Count; i++)
                        {
                            //Set up background
                            Graphics itemBufferGraphics = Graphics.FromImage(itemBuffer);

                            //draw image
                            if (!selectedIndexs.Contains(i))
                            {
                                itemBufferGraphics.FillRectangle(backGDBrush, itemBounds);
                            }
                            else
                            {
                                itemBufferGraphics.FillRectangle(highlightBrush, itemBounds);
                            }
                            if (!dontDrawSelected || !selectedIndexs.Contains(i))
                            {
                                Image img;
                                // A seed draws an acorn over the whole slot, then the base fruit
                                // on top, found by dropping "_seed".
                                if (((FruitType)fooditems[i]).ToString().EndsWith("seed"))
                                {
                                    img = Images.GetImage("acorn");
                                    imageAttr.SetColorKey(this.BackgroundImageColor(img), this.BackgroundImageColor(img));
                                    itemBufferGraphics.DrawImage(img, itemBounds, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imageAttr);

                                    String fruit = ((FruitType)fooditems[i]).ToString();
                                    fruit = fruit.Replace("_seed", ""); //id
                                    // The fruit is placed a quarter of the slot in from the top
                                    // left, at three quarters size: a 40 by 40 slot places it at
                                    // 10,10 sized 30 by 30.
                                    img = Images.GetImage(fruit);
                                    if (img == null)
                                        itemBufferGraphics.DrawString(((FruitType)fooditems[i]).ToString(), font, fontBrush, 0, 0);
                                    else
                                    {
                                        imageAttr.SetColorKey(this.BackgroundImageColor(img), this.BackgroundImageColor(img));
                                        itemBufferGraphics.DrawImage(img, new Rectangle(itemBuffer.Width / 4, itemBuffer.Height / 4, itemBuffer.Width * 3 / 4, itemBuffer.Height * 3 / 4), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imageAttr);
                                    }
                                }
                                else
                                {
                                    FruitType fruit = (FruitType)fooditems[i];
                                    img = Images.GetImage(fruit);
                                    if (img == null)
                                        itemBufferGraphics.DrawString(((FruitType)(fooditems[i])).ToString(), font, fontBrush, 0, 0);
                                    else
                                    {
                                        imageAttr.SetColorKey(this.BackgroundImageColor(img), this.BackgroundImageColor(img));
                                        itemBufferGraphics.DrawImage(img, itemBounds, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imageAttr);
                                    }
                                }
                            }

                            //Now place this on the bigger buffer.
                            bufferGraphics.DrawImage(itemBuffer,
                                new Rectangle(Width / MAX_NUM * i, 0, Width / MAX_NUM, Height),
                                itemBounds, GraphicsUnit.Pixel);
                            itemBufferGraphics.Dispose();
                        }
                        Rectangle	r = base.ClientRectangle;
                        // Taking one pixel off each dimension keeps the right and bottom border
                        // lines inside the control.
                        r.Width--;
                        r.Height--;						
                        using (Pen borderPen = new Pen(Color.Black))
                            bufferGraphics.DrawRectangle(borderPen, r);
                    }
					// OK, now just draw to the other one
					graphics.DrawImage(buffer, 0, 0, new Rectangle(0, 0,
						buffer.Width, buffer.Height), GraphicsUnit.Pixel);
					bufferGraphics.Dispose();
				}
			}
		}
		#endregion

		#region  Event Handling Methods
		/// <summary>
		/// The buffer covers the whole control, so the default background erase is skipped.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			//Ignore, don't need it.
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			//If you need to override paint then there is a bug somewhere that
			// hasn't been noticed so debug :-)
			Paint(e.Graphics);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			//We don't support dragging so submit it to the base class to handle and get out.
			base.OnMouseMove (e);
		}
		protected override void OnMouseDown(MouseEventArgs e)
		{
			dragging = true;
			base.OnMouseDown (e);
		}
		
		protected override void OnMouseUp(MouseEventArgs e)
		{
			// Cleared before ItemClicked so that its Refresh draws the new selection instead of
			// the old buffer.
			dragging = false;
			ItemClicked(e);
			base.OnMouseUp (e);
		}
		public void Select(FruitType ft)
		{
			// Marks the first copy of ft not yet selected, so each call selects one more
			// duplicate.
			for (int i=0; i<MAX_NUM && i<fooditems.Count; i++)
			{
				if ((FruitType)fooditems[i] == ft)
				{
					if (!selectedIndexs.Contains(i))
					{
						selectedIndexs.Add(i);
						return;
					}

				}
			}
		}
		private void ItemClicked(MouseEventArgs e)
		{
			if (!selectable)
				return;
            int index = -1;
            				
			// Slot from x: a 200-wide control has 40-pixel slots, so x=130 gives 3.
			index = e.X/(buffer.Width/MAX_NUM);
			
			// Clicks on empty slots past the last fruit are ignored.
			if (index >= fooditems.Count)
				return; 
			
			if(selectedIndexs.Contains(index))
			{
                selectedIndexs.Remove(index);
			}
			else if (index>-1)
			{
                selectedIndexs.Add(index);
			}

			// Refresh paints at once rather than waiting for a queued paint.
			this.Refresh();


		}
		#endregion
	}
}
