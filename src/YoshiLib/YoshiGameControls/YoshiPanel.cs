/*
 * Draws a feeding screen at fixed pixel positions: a stretched background, a top row of up to five
 * wanted-food images, a bottom row of five basket slots and a feed button. Callers fill the two
 * rows through SetOwnBasket and SetYoshiWants with image keys, where the key "null" marks an empty
 * slot. Taps on a basket slot toggle its selection, which GetSelectedFood reads back later, and a
 * tap on the feed button raises YoshiFeedButtonClicked. YoshiLikedFood and YoshiDislikedFood write
 * a message straight onto the panel, outside the normal paint cycle.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using YoshiLib.Animation;

namespace YoshiLib.YoshiGameControls
{
    /// <summary>
    /// Panel which displays Yoshi and the food containers
    /// </summary>
    public class YoshiPanel : Panel
    {
        //Yoshi Feeding Fields
        const int BASKET_SIZE = 5;
        /// <summary>
        /// Basket slots sit side by side from x = 20 in 40-pixel steps, so slot i covers x 20+40i
        /// to 60+40i and y 230 to 270; slot 4 ends at x 220.
        /// </summary>
        const int BASKET_Y = 230;
        const int BASKET_X = 20;
        const int BASKET_BUTTON_WIDTH = 40;
        const int BASKET_BUTTON_HEIGHT = 40;
        const int YOSHI_Y = 10;
        const int YOSHI_X = 20;
        const int YOSHI_BUTTON_WIDTH = 40;
        const int YOSHI_BUTTON_HEIGHT = 40;
        /// <summary>
        /// The feed button covers x 95 to 145 and y 200 to 220, with both edges inclusive in the
        /// hit test.
        /// </summary>
        const int FEED_X = 95;
        const int FEED_Y = 200;
        const int FEED_WIDTH = 50;
        const int FEED_HEIGHT = 20;

        /// <summary>
        /// Holds the subscribers added through the event below. It is null while nobody subscribes,
        /// which OnMouseUp checks before calling it.
        /// </summary>
        private YoshiFeedButtonClicked feedButtonClickedHandler;

        public event YoshiFeedButtonClicked YoshiFeedButtonClicked
        {
            // Synchronized makes add and remove lock on the panel instance, so subscriptions made
            // at the same time do not overwrite each other's combined delegate.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                feedButtonClickedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                feedButtonClickedHandler -= value;
            }
        }

        private Font textFont = new Font("Arial", 20, FontStyle.Bold);
        private Brush textBrush = new SolidBrush(Color.BlanchedAlmond);

        /// <summary>
        /// These three arrays are parallel by slot index: ownBasket holds each basket slot's image
        /// key, ownBasketSelect whether that slot is toggled on, and yoshiWants the key for the
        /// wants row.
        /// </summary>
        private bool[] ownBasketSelect = new bool[BASKET_SIZE];
        private string[] ownBasket = new string[BASKET_SIZE];
        private string[] yoshiWants = new string[BASKET_SIZE];

        private ImageAttributes defaultImageAttributes = new ImageAttributes();

        int mouseX = 0, mouseY = 0;

        public YoshiPanel()
        {
            for (int i = 0; i < BASKET_SIZE; i++)
            {
                ownBasketSelect[i] = false;
                // The string "null" is the empty-slot marker. OnMouseUp refuses to select such a
                // slot, and drawing still passes it to Images.GetImage as a key.
                ownBasket[i] = "null";
                yoshiWants[i] = "null";
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
        }

        /// <summary>
        /// OnPaint covers the whole panel with the background image, so letting the base class
        /// clear it first would only add flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // do nothing - handle this in paint
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            //check if we clicked "feed"
            if (e.X >= FEED_X && e.X <= FEED_X + FEED_WIDTH &&
                e.Y >= FEED_Y && e.Y <= FEED_Y + FEED_HEIGHT)
            {
                if (feedButtonClickedHandler != null)
                {
                    feedButtonClickedHandler();
                }

                // Draws the confirmation text directly with a temporary Graphics, outside OnPaint,
                // so the text is not part of the painted state.
                using (Graphics g = CreateGraphics())
                using (Font font = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold))
                using (SolidBrush brush = new SolidBrush(Color.Blue))
                    g.DrawString("YOSHI FED!!", font, brush, 10, 10);
            }

            //check food bucket clicks
            int basketButtonXValue = BASKET_X;
            // Walks the slots left to right with the same x steps as drawBasket. Both edges are
            // inclusive, so a tap at x = 60 falls in slot 0 and slot 1; the break keeps it in slot
            // 0.
            for (int i = 0; i < BASKET_SIZE; i++)
            {
                if (e.X >= basketButtonXValue && e.X <= basketButtonXValue + BASKET_BUTTON_WIDTH &&
                    e.Y >= BASKET_Y && e.Y <= BASKET_Y + BASKET_BUTTON_HEIGHT)
                {
                    //check if there is something there
                    if (ownBasket[i] != "null")
                    {
                        // Each tap on a filled slot flips its flag, so a second tap deselects it.
                        ownBasketSelect[i] = !ownBasketSelect[i];
                    }

                    break;
                }
                
                basketButtonXValue += BASKET_BUTTON_WIDTH;
            }

            base.OnMouseUp(e);
            // Repaints after every release so that selection changes show up.
            Invalidate();
        }

        private void drawBasket(Graphics g)
        {
            int xValue = BASKET_X;
            
            for (int i = 0; i < BASKET_SIZE; i++)
            {
                string imageString = ownBasket[i];
                if (ownBasketSelect[i])
                {
                    // A selected slot uses its key with "sel" appended, so key k draws image ksel.
                    imageString += "sel";
                }

                Image img = Images.GetImage(imageString);
                g.DrawImage(img,
                    new Rectangle(xValue, BASKET_Y, BASKET_BUTTON_WIDTH, BASKET_BUTTON_HEIGHT),
                    0, 0, img.Width, img.Height, GraphicsUnit.Pixel, defaultImageAttributes);

                xValue += BASKET_BUTTON_WIDTH;                
            }
        }

        private void drawYoshiWant(Graphics g)
        {

            int xValue = BASKET_X;

            for (int i = 0; i < BASKET_SIZE; i++)
            {
                string imageString = yoshiWants[i];

                Image img = Images.GetImage(imageString);
                g.DrawImage(img,
                    new Rectangle(xValue, YOSHI_Y, YOSHI_BUTTON_WIDTH, YOSHI_BUTTON_HEIGHT),
                    0, 0, img.Width, img.Height, GraphicsUnit.Pixel, defaultImageAttributes);

                // Steps by the basket width rather than the yoshi button width. Both are 40, so
                // the wants row lines up above the basket row.
                xValue += BASKET_BUTTON_WIDTH;
            }
        }

        public void YoshiLikedFood(int points)
        {

            using (Graphics g = CreateGraphics())
                g.DrawString(points + "YOSHI LIKED THAT!!!", textFont, textBrush, 50, 50);
        }

        public void YoshiDislikedFood(int points)
        {
            using (Graphics g = CreateGraphics())
                g.DrawString(points + " SPACKER!!!", textFont, textBrush, 50, 50);
        }

        public string[] GetSelectedFood()
        {
            // Collects the keys of the selected slots in slot order; for example, slots 1 and 3
            // selected gives two keys. With nothing selected it returns an empty array.
            System.Collections.ArrayList arr = new System.Collections.ArrayList();

            for (int i = 0; i < BASKET_SIZE; i++)
            {
                if (ownBasketSelect[i])
                {
                    arr.Add(ownBasket[i]);
                }
            }

            return (string[])arr.ToArray(typeof(string));
        }

        /// <summary>
        /// food must hold at most BASKET_SIZE keys, and the remaining slots are reset to "null".
        /// Selection flags are left as they were, and nothing is redrawn until the next Invalidate.
        /// </summary>
        public void SetOwnBasket(string[] food)
        {
            for (int i = 0; i < food.Length; i++)
            {
                ownBasket[i] = food[i];
            }
            for (int i = food.Length; i < BASKET_SIZE; i++)
            {
                ownBasket[i] = "null";
            }
        }

        /// <summary>
        /// Uses the same filling rule as SetOwnBasket, for the wants row.
        /// </summary>
        public void SetYoshiWants(string[] food)
        {
            for (int i = 0; i < food.Length; i++)
            {
                yoshiWants[i] = food[i];
            }
            for (int i = food.Length; i < BASKET_SIZE; i++)
            {
                yoshiWants[i] = "null";
            }
        }

        private void drawBackground(Graphics g)
        {
            Image img = Images.GetImage("background");
            g.DrawImage(img,
                new Rectangle(0, 0, Width, Height),
                0, 0, img.Width, img.Height, GraphicsUnit.Pixel, defaultImageAttributes);
        }

        private void drawFeedButton(Graphics g)
        {
            Image img = Images.GetImage("feed");
            g.DrawImage(img,
                new Rectangle(FEED_X, FEED_Y, FEED_WIDTH, FEED_HEIGHT),
                0, 0, img.Width, img.Height, GraphicsUnit.Pixel, defaultImageAttributes);
        }

        /// <summary>
        /// Drawing order matters: the background goes first, then both item rows and the feed
        /// button on top of it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.Gray);

            //draw background
            drawBackground(g);

            //draw parts
            drawBasket(g);
            drawYoshiWant(g);

            //draw buttons
            drawFeedButton(g);

            base.OnPaint(e);
        }               
    }
}
