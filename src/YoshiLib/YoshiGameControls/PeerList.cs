using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using YoshiLib.Animation;
using System.Collections;
using SelfDiscoveringSpaces;
using OpenNETCF.Windows.Forms;
using System.Reflection;

namespace YoshiLib.YoshiGameControls
{
	/// <summary>
	/// The list in the BROWSE menu. This list contains all of the hosts in range and there baskets contents.
	///	The user can selct any of the baskets in one of the host, to be valid all of the host must have the same basket.
	/// </summary>
	public class PeerList : OpenNETCF.Windows.Forms.ListBoxEx			
	{
		private readonly static string EXECUTING_DIR = Path.GetDirectoryName(
			Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

		private Hashtable			peersInRange;	//List of Peers that are in range.
	
		private ImageAttributes		defImgAt;

		private Font				font						= new Font("Arial", 10, FontStyle.Regular);
		private Brush				brush						= new SolidBrush(Color.Black);
	
		private ArrayList			selectedIndexs				= new ArrayList();
		private int					itemIndex					= -1;

		public PeerList()
		{
			// This resets the shared image cache, so each new list reloads every image.
			Images.init();	//Make sure the Images class is initialised
			this.BackColor				= Color.White;
			peersInRange				= new Hashtable();
			defImgAt					= new ImageAttributes();
			defImgAt.SetColorKey(AnimationControl.TRANSPARENCY, AnimationControl.TRANSPARENCY);
			SelectedIndexChanged		+= new EventHandler(PeerList_SelectedIndexChanged);

			// Each row is 40 pixels high. Basket images are sized from the row width, not from
			// this.
			ItemHeight = 40;
		}


		#region DeviceDiscovered Methods
		
		public void PeerLost(Peer peer)
		{
			// Remove the peer from the list
			peersInRange.Remove(peer.ID);
			RebuildList();
			OnSelectedIndexChanged(new EventArgs());
			this.Invalidate();

		}
		
		public void PeerSpotted(Peer peer)
		{
			// Peers are keyed by ID, so a peer seen again replaces its old entry rather than
			// adding a row.
			peersInRange[peer.ID] = peer;
			RebuildList();
			OnSelectedIndexChanged(new EventArgs());
			this.Invalidate();
		}
		
		public void PeerUpdated(Peer peer)
		{
			// Update this existing peer
			selectedIndexs.Clear();
			peersInRange[peer.ID]	= peer;
			RebuildList();
			OnSelectedIndexChanged(new EventArgs());
			this.Invalidate();
		}
		
		/// <summary>
		/// Rows follow Hashtable order, which need not match the order peers were found.
		/// </summary>
		public void RebuildList()
		{
			// Clear the list
			this.Items.Clear();

			// Now rebuild the items from what we can see on the network
			foreach (Peer p in peersInRange.Values)
			{
				// Rows hold only the ID. Drawing and selection look the peer up again by the row
				// text.
				this.Items.Add(p.ID);
			}
		}
		#endregion
	
		public void ClearSelected()
		{
			selectedIndexs.Clear();
		}
		#region Event Handling
		
		
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp (e);
		}
		
		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			base.OnSelectedIndexChanged (e);   
		}

		/// <summary>
		/// Returns the currently selected Peer object.  
		/// </summary>
		public Peer GetSelectedPeer()
		{
			if (SelectedIndex > -1 && SelectedIndex < this.Items.Count)
			{
				ListItem item	= this.Items[SelectedIndex];
				return (Peer)peersInRange[item.Text];
			}
			return null;
		}

		/// <summary>
		/// Returns the FruitType's the peer has selected.
		/// </summary>
		public FruitType[] GetSelectedFruit()
		{
			// Needs a selected peer; GetSelectedPeer returns null when there is none.
			FruitType[] items = getBasketItemsFromTextrecord(this.GetSelectedPeer().TextRecord);
			int count = 0;
			// Counted first so the array is exactly sized. Indices beyond the peer's current
			// basket are skipped.
			for (int i=0; i<this.selectedIndexs.Count;i++)
			{
				if ((int)this.selectedIndexs[i]<items.Length && (int)this.selectedIndexs[i]>=0)
					count++;
			}

			FruitType[] result = new FruitType[count];
			int resultIndex = 0;
			for (int i=0;i<this.selectedIndexs.Count;i++)
			{
				int index = (int)selectedIndexs[i];
				if (index<items.Length && index>=0)
					result[resultIndex++] = items[index];
			}
			return result;
		}

		/// <summary>
		/// Returns the number of items contained in the selected peers basket.
		/// </summary>
		public int NumItems()
		{
			return getBasketItemsFromTextrecord(this.GetSelectedPeer().TextRecord).Length;
		}
		#endregion

		#region Drawing Methods
		protected override void OnDrawItem(object sender, OpenNETCF.Windows.Forms.DrawItemEventArgs e)
		{
			ListItem item									= this.Items[e.Index];
			Peer peerInRange								= (Peer)peersInRange[item.Text];
			
			drawPeeriItem(e,peerInRange);
			
		}
	
		
		private void drawPeeriItem(OpenNETCF.Windows.Forms.DrawItemEventArgs e, Peer peer)
		{
			//The peerName or UID
			String peerName									= this.Items[e.Index].Text;	

			//Fruit they are holding
			FruitType[] peerBasket							= getBasketItemsFromTextrecord(peer.TextRecord);

			// Only the selected row shows slot highlights; other rows are plain yellow.
			if (this.SelectedIndex == e.Index)
			{
				//the host so draw all in cyan
				using (SolidBrush cyan = new SolidBrush(Color.LightCyan))
					e.Graphics.FillRectangle(cyan, new Rectangle(e.Bounds.X, e.Bounds.Y, Width, ItemHeight));

				for (int i=0;i<5; i++)
				{
					if (selectedIndexs.Contains(i) && i<peerBasket.Length)
					{
						// The name fills the left third and five slots fill the rest. A 240-wide
						// row starts the basket at 80 with 32-pixel slots, so slot 2 sits at
						// x=144.
						using (SolidBrush lightBlue = new SolidBrush(Color.LightBlue))
							e.Graphics.FillRectangle(lightBlue, new Rectangle(e.Bounds.X + e.Bounds.Width/3 + i*(e.Bounds.Width*2/3/5), e.Bounds.Y+1, e.Bounds.Width*2/3/5-1, e.Bounds.Height-2));
						using (Pen blue = new Pen(Color.Blue))
							e.Graphics.DrawRectangle(blue, new Rectangle(e.Bounds.X + e.Bounds.Width/3 + i*(e.Bounds.Width*2/3/5), e.Bounds.Y, e.Bounds.Width*2/3/5-1, e.Bounds.Height-1));
					}
					else
					{
						using (SolidBrush cyan = new SolidBrush(Color.LightCyan))
							e.Graphics.FillRectangle(cyan, new Rectangle(e.Bounds.X + e.Bounds.Width/3 + i*(e.Bounds.Width*2/3/5),e.Bounds.Y+1   , e.Bounds.Width*2/3/5-1, e.Bounds.Height-2));
					}
				}
			}
			else
			{
				using (SolidBrush yellow = new SolidBrush(Color.Yellow))
					e.Graphics.FillRectangle(yellow,e.Bounds.X,e.Bounds.Y,e.Bounds.Width,e.Bounds.Height);
			}

			// Shows the "user" entry when set, otherwise the first 10 characters of the ID.
			if ((String)peer.TextRecord.Entries["user"] != "" && (String)peer.TextRecord.Entries["user"] != null)
				e.Graphics.DrawString((string)peer.TextRecord.Entries["user"], font, this.brush, e.Bounds.X, e.Bounds.Y);
			else
				e.Graphics.DrawString(peer.ID.Substring(0,10), font, this.brush, e.Bounds.X, e.Bounds.Y);

			//Draw the basket
			for (int i= 0; i<peerBasket.Length; i++)
			{
				if (peerBasket[i].ToString().EndsWith("seed"))
				{
					Image img = Images.GetImage("acorn");
					ImageAttributes imageAttr = new ImageAttributes();
					imageAttr.SetColorKey(this.BackgroundImageColor(img), this.BackgroundImageColor(img));
					e.Graphics.DrawImage(	img, 
						new Rectangle(e.Bounds.X + e.Bounds.Width/3 + i*(e.Bounds.Width*2/3/5), e.Bounds.Y+5, e.Bounds.Width*2/3/5, e.Bounds.Width*2/3/5), 
						0, 0, img.Width,img.Height,GraphicsUnit.Pixel,imageAttr);
					imageAttr.Dispose();

					//Draw OVER same place

					Image img2 = Images.GetImage(peerBasket[i]);
					// The fruit goes 10 pixels in and 10 pixels smaller over the acorn, using the
					// fixed transparency key.
					e.Graphics.DrawImage(	img2, 
						new Rectangle(e.Bounds.X + e.Bounds.Width/3 + i*(e.Bounds.Width*2/3/5)+10, e.Bounds.Y+15, e.Bounds.Width*2/3/5-10, e.Bounds.Width*2/3/5-10), 
						0, 0, img2.Width,img2.Height,GraphicsUnit.Pixel,this.defImgAt);
				}
				else
				{
					Image img = Images.GetImage(peerBasket[i]);
					e.Graphics.DrawImage(	img, 
						new Rectangle(e.Bounds.X + e.Bounds.Width/3 + i*(e.Bounds.Width*2/3/5), e.Bounds.Y+5, e.Bounds.Width*2/3/5, e.Bounds.Width*2/3/5), 
						0, 0, img.Width,img.Height,GraphicsUnit.Pixel,this.defImgAt);
	
				}
			}
		}
		private Color BackgroundImageColor(Image image)
		{
			using (Bitmap myBitmap = new Bitmap(image))
				return myBitmap.GetPixel(0,0);
		}
		#endregion

		#region Helper Methods
		private FruitType[] getBasketItemsFromTextrecord(TextRecord tr)
		{
			ArrayList basket = new ArrayList();
			if (tr==null)			//haven't got a textrecord just return
			{
				return new FruitType[0];
			}
			for (int i=0; i<5; i++)
			{
				//should be a Fruit[i] value here for this position
				if ((String)tr.Entries[i.ToString()] != "null" && tr.Entries.ContainsKey(i.ToString()))
				{
					basket.Add(((FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType),(string)tr.Entries[i.ToString()])));

				}
			}

			FruitType[] fruits = new FruitType[basket.Count];
			for (int i=0; i<basket.Count;i++)
			{
				fruits[i] = (FruitType)basket[i];
			}
			return fruits;
		}


		#endregion
	
		protected override void OnMouseDown(MouseEventArgs e)
		{
			
			base.OnMouseDown (e);
			// Slots are picked only while a row is selected, and they refer to that row's basket.
			if (SelectedIndex > -1 && SelectedIndex < this.Items.Count)
			{
				
				itemIndex = -1;
				int startXOfBasket						= Width/3;
				//Make sure they are clicking in the basket part.
				if (e.X<startXOfBasket)					
					return;

				// Slot from x: with Width 240 the basket starts at 80 and slots are 32 wide, so
				// x=150 gives 2.
				itemIndex = (e.X-startXOfBasket)/((Width-startXOfBasket)/5);

				//Item was already checked so uncheck it and get out
				if (selectedIndexs.Contains(itemIndex))
				{
					selectedIndexs.Remove(itemIndex);
					Invalidate();
					return;
				}
				FruitType[] items = getBasketItemsFromTextrecord(this.GetSelectedPeer().TextRecord);
				if (itemIndex>-1 && itemIndex<items.Length)
				{
					//OK so they have selected an item.
					selectedIndexs.Add(itemIndex);
				}
				Invalidate();
			}
		}

		private void PeerList_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

	}
}
