/*
 * Shows nearby access points and peers on a 6 by 6 grid of square cells, putting each item in a
 * randomly chosen free cell when it is first added. Two structures work together: locations maps a
 * cell index to an item id (an AP's Mac or a peer's ID), and items maps that id to a
 * YoshiRadarPanelItem. AddItem and removeByID change both together, so every filled cell has a
 * matching table entry. OnPaint draws the background and each item's picture and labels into an
 * off-screen bitmap, then copies that bitmap to the screen in one step. A tap is turned back into
 * a cell index and raises APClicked or PeerClicked for the item in that cell.
 */
using System;
using System.Threading;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.IO;
using SelfDiscoveringSpaces;
using System.Reflection;
using YoshiLib.Animation;

namespace YoshiLib.YoshiGameControls
{
    /// <summary>
    /// Panel which displayes discovered nearby objects (both yoshi & peers)
    /// </summary>
    public class YoshiRadarPanel : Panel
    {
        /// <summary>
        /// The folder of the running assembly's first module. The radar images are loaded from
        /// files in this folder by fixed names.
        /// </summary>
        private static string EXECUTING_DIR = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

        //max number of items we can store...
        private static int MAX_ITEMS = 36;
        //...so we need a 6 x 6 grid
        private static int GRIDSIZE = 6;

        // components
        private APClicked apClickedHandler;
        private PeerClicked peerClickedHandler;

        public event APClicked APClicked
        {
            // Synchronized makes add and remove lock on the panel instance.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                apClickedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                apClickedHandler -= value;
            }
        }

        public event PeerClicked PeerClicked
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                peerClickedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                peerClickedHandler -= value;
            }
        }

        //mapping from integer location to Id
        string[] locations = new string[MAX_ITEMS];

        /// <summary>
        /// Keyed by the same ids stored in locations, and created as a Hashtable in the
        /// constructor.
        /// </summary>
        private IDictionary items;

        //ui stuff
        Font font = new Font("Arial", 8, FontStyle.Regular);
        Font boldfont = new Font("Arial", 8, FontStyle.Bold);
        SolidBrush textBrush = new SolidBrush(Color.Black);

        /// <summary>
        /// Off-screen bitmap, recreated whenever the panel size changes.
        /// </summary>
        private Bitmap buffer;
        /// <summary>
        /// When true, OnPaint also draws the cell lines.
        /// </summary>
        private bool DRAWGRID = false;

        private Random rand;
        private System.Threading.ManualResetEvent waiter;

        private ImageAttributes imageAttr = new ImageAttributes();

        /// <summary>
        /// The colour treated as transparent in all radar images through imageAttr.
        /// </summary>
        public static Color TRANSPARENCY = Color.FromArgb(231, 18, 224);

        Image background;
        Image plantation;
        Image yoshi;
        Image player;
        Image nonPlantedPlantation, hole;

        //recording status: listening
        private bool listening = false;
        //settings
        private System.Windows.Forms.Timer timer;
        private int refreshRate = 1000;
        /// <summary>
        /// When false, AP names and SSIDs are not drawn; peer IDs are drawn either way.
        /// </summary>
        public bool ShowLabels = true;

        /// <summary>
        /// Cell side length in pixels; it stays 0 until the first paint computes it.
        /// </summary>
        private int spacer = 0;
        private YoshiNamer yoshiNamer = new YoshiNamer();

        /// <summary>
        /// Constructor
        /// </summary>
        public YoshiRadarPanel()
        {
            // Random is used only to pick free cells, and is seeded from the tick count.
            rand = new Random(Environment.TickCount);

            //give us the option to check-in by tapping a yoshi/plantation
            this.MouseUp += new MouseEventHandler(YoshiRadarPanel_MouseUp);

            //set up hashtable
            items = new Hashtable();

            //load images
            background = new Bitmap(EXECUTING_DIR + "\\YoshiRadarBack.png");
            // Each bitmap is loaded once here. A missing file makes the Bitmap constructor throw,
            // so constructing the panel fails.
            plantation = new Bitmap(EXECUTING_DIR + "\\Plantation.png");
            nonPlantedPlantation = new Bitmap(EXECUTING_DIR + "\\landscapeNoBG.png");
            yoshi = new Bitmap(EXECUTING_DIR + "\\Yoshi.png");
            player = new Bitmap(EXECUTING_DIR + "\\Player.png");
            hole = new Bitmap(EXECUTING_DIR + "\\hole.PNG");

            //set color key for bitmap transparency
            imageAttr.SetColorKey(TRANSPARENCY, TRANSPARENCY);
        }
        
        /// <summary>
        /// paints the radar
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            //initialize buffer, and again when the panel has been resized
            if (buffer == null || buffer.Size != Size)
            {
                if (buffer != null)
                    buffer.Dispose();
                buffer = new Bitmap(Width, Height);

                //calculate spacer value
                int side;
                // Cells are square and sized from the shorter side. A 240 by 300 panel gives side
                // 240 and spacer 40, so the grid covers 240 by 240 and the rest of the panel shows
                // only background.
                if (Width > Height)
                    side = Height;
                else
                    side = Width;
                spacer = side / GRIDSIZE;
            }

            // All drawing goes into the buffer; the screen is touched only by the single DrawImage
            // at the end.
            Graphics newG = Graphics.FromImage(buffer);
            newG.DrawImage(background, 0, 0);

            Pen pen = new Pen(Color.Black);

            if (DRAWGRID)
            {
                // Lines start at 0 and stop before spacer*GRIDSIZE. With spacer 40 they fall at 0,
                // 40 and so on up to 200, so no line is drawn at the far right and bottom edge of
                // 240.
                for (int x = 0; x < spacer*GRIDSIZE; x += spacer)
                {
                    newG.DrawLine(pen, x, 0, x, spacer*GRIDSIZE);
                }

                for (int y = 0; y < spacer*GRIDSIZE; y += spacer)
                {
                    newG.DrawLine(pen, 0, y, spacer*GRIDSIZE, y);
                }
            }

            // Holds the table's SyncRoot for the whole scan of locations and items.
            lock (items.SyncRoot)
            {
                //iterate through whole map to find items
                for (int i = 0; i < MAX_ITEMS; i++)
                {
                    if (locations[i] != null)
                    {
                        // Cells are numbered row by row. Index 14 gives gridY 14/6 = 2 and gridX
                        // 14%6 = 2, so the cell's top-left corner is (2*spacer, 2*spacer).
                        string id = locations[i];
                        
                        //convert to grid coordinates
                        int gridY = i / GRIDSIZE;
                        int gridX = i % GRIDSIZE;

                        // Relies on every id in locations having an entry in items, which AddItem
                        // and removeByID keep in step.
                        YoshiRadarPanelItem ri = (YoshiRadarPanelItem)items[id];

                        //is this a peer?
                        if (ri.IsPeer())
                        {
                            newG.DrawImage(player, 
                                new Rectangle(gridX * spacer, gridY * spacer, spacer, spacer),
                                0, 0, player.Width, player.Height, GraphicsUnit.Pixel, imageAttr);

                            // textBrush is shared, so its colour is set before every string is
                            // drawn.
                            textBrush.Color = Color.Red;
                            newG.DrawString(ri.PeerObject.ID, font,
                                textBrush, gridX * spacer, gridY * spacer + 10);
                        }
                        else
                        {
                            Image fruitImage;

                            switch (ri.APObject.APType)
                            {
                                // A plantation with no crops uses the unplanted picture and gets
                                // no fruit overlay; otherwise the plantation picture gets its
                                // fruit drawn on top.
                                case APType.Plantation:

                                    //choose plantation picture based on whether or not the plantation is planted
                                    if (ri.APObject.Crops == 0)
                                    {
                                        newG.DrawImage(nonPlantedPlantation,
                                            new Rectangle(gridX * spacer, gridY * spacer, spacer, spacer), 0, 0, nonPlantedPlantation.Width,
                                            nonPlantedPlantation.Height, GraphicsUnit.Pixel, imageAttr);
                                    }
                                    else
                                    {
                                        newG.DrawImage(plantation,
                                            new Rectangle(gridX * spacer, gridY * spacer, spacer, spacer), 0, 0, plantation.Width,
                                            plantation.Height, GraphicsUnit.Pixel, imageAttr);

                                        // The fruit goes in the cell's lower-right quarter. With
                                        // spacer 40 at cell (1, 2), the item fills (40, 80, 40,
                                        // 40) and the fruit fills (60, 100, 20, 20). The fruit is
                                        // skipped when the lookup returns null.
                                        fruitImage = Images.GetImage(ri.APObject.Fruit);
                                        if (fruitImage != null)
                                        {
                                            newG.DrawImage(fruitImage,
                                                new Rectangle(gridX * spacer + spacer / 2, gridY * spacer + spacer / 2, spacer / 2, spacer / 2), 0, 0, fruitImage.Width,
                                                fruitImage.Height, GraphicsUnit.Pixel, imageAttr);
                                        }
                                    }
                                    break;
                                
                                case APType.Yoshi:
                                    newG.DrawImage(yoshi,
                                        new Rectangle(gridX * spacer, gridY * spacer, spacer, spacer), 0, 0, yoshi.Width,
                                        yoshi.Height, GraphicsUnit.Pixel, imageAttr);

                                    // Uses the same lower-right fruit overlay as a planted
                                    // plantation.
                                    fruitImage = Images.GetImage(ri.APObject.Fruit);
                                    if (fruitImage != null)
                                    {
                                        newG.DrawImage(fruitImage,
                                            new Rectangle(gridX * spacer + spacer / 2, gridY * spacer + spacer / 2, spacer / 2, spacer / 2), 0, 0, fruitImage.Width,
                                            fruitImage.Height, GraphicsUnit.Pixel, imageAttr);
                                    }
                                    break;
                                
                                // A hole gets only its picture. Any other APType draws nothing
                                // here and gets only the labels below.
                                case APType.Hole:
                                    newG.DrawImage(hole,
                                        new Rectangle(gridX * spacer, gridY * spacer, spacer, spacer), 0, 0, hole.Width,
                                        hole.Height, GraphicsUnit.Pixel, imageAttr);
                                    break;
                            }

                            //draw ids if setting enabled
                            if (ShowLabels)
                            {
                                textBrush.Color = Color.Black;
                                // The name is drawn in bold at the cell's top-left, and the SSID
                                // in red 10 pixels lower.
                                newG.DrawString(YoshiNamer.getName(ri.APObject.Mac,
                                    ri.APObject.APType), boldfont,
                                    textBrush, gridX * spacer,
                                    gridY * spacer);

                                textBrush.Color = Color.Red;
                                newG.DrawString(ri.APObject.SSID, font,
                                    textBrush, gridX * spacer,
                                    gridY * spacer + 10);

                            }
                        }
                    }
                }
            }

            // Copies the finished frame to the screen in one call.
            e.Graphics.DrawImage(buffer, 0, 0);
            pen.Dispose();
            newG.Dispose();
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // ignore this so we can just paint in the buffer then
            // paint the buffer in OnPaint. This eliminates flicker.
        }

        /// <summary>
        /// Adds an AP keyed by its Mac. A Mac that is already present, or a full grid, leaves the
        /// panel unchanged.
        /// </summary>
        public void AddItem(APObject apObject)
        {
            //don't add duplicate objects
            if (!items.Contains(apObject.Mac))
            {
                //try to find a place for the object
                if (findLocation(apObject.Mac))
                {
                    // The item is stored only after findLocation has reserved a cell for the same
                    // id.
                    items[apObject.Mac] = new YoshiRadarPanelItem(apObject);

                    //redraw
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// find a location for a given object
        /// </summary>
        private bool findLocation(string id)
        {
            //check if its even remotely possible (prevents an endless search)
            if (items.Count == MAX_ITEMS)
                return false;

            // Draws random cell indexes until it finds an empty one. The full-grid check above
            // ensures an empty cell exists, as long as locations and items hold the same ids. As
            // the grid fills, more draws are needed: with 35 of 36 cells taken, each draw succeeds
            // with a chance of 1 in 36.
            bool found = false;
            while (!found)
            {
                int index = rand.Next(MAX_ITEMS);
                //check if spot is empty
                if (locations[index] == null)
                {
                    found = true;
                    //add object to spot
                    locations[index] = id;
                }
            }
            return true;
        }

        /// <summary>
        /// Works like the AP overload but is keyed by the peer's ID, so an AP Mac and a peer ID
        /// with the same text count as the same item.
        /// </summary>
        public void AddItem(Peer peerObject)
        {
            //don't add duplicate objects
            if (!items.Contains(peerObject.ID))
            {
                //try to find a place for the object
                if (findLocation(peerObject.ID))
                {
                    items[peerObject.ID] = new YoshiRadarPanelItem(peerObject);

                    //redraw
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Removing an AP that is not on the grid changes nothing but still repaints.
        /// </summary>
        public void RemoveItem(APObject apObject)
        {
            removeByID(apObject.Mac);
            Invalidate();

        }

        /// <summary>
        /// remove an object by it's ID
        /// </summary>
        private void removeByID(string id)
        {
            // Scans all 36 cells, clears every cell that holds the id and removes the table entry
            // as well. An id that is not on the grid leaves both untouched.
            for (int i = 0; i < locations.Length; i++)
            {
                if (locations[i] != null)
                {
                    if (locations[i] == id)
                    {
                        locations[i] = null;

                        //remove item from hashtable
                        items.Remove(id);
                    }
                }
            }
        }

        public void RemoveItem(Peer peerObject)
        {
            removeByID(peerObject.ID);
            Invalidate();
        }

        private void YoshiRadarPanel_MouseUp(object sender, MouseEventArgs e)
        {
            // Taps right of the square grid are ignored, as they would wrap into the next row.
            if (e.X < 0 || e.X >= spacer * GRIDSIZE || e.Y < 0 || e.Y > this.Height)
                return;

            // Before the first paint spacer is 0, and the check above then rejects every tap, so
            // these divisions never divide by zero. With spacer 40, a tap at (85, 130) gives x 2,
            // y 3 and index 3*6+2 = 20.
            int x = e.X / spacer;
            int y = e.Y / spacer;
            int index = (y * GRIDSIZE) + x;

            // On a panel taller than it is wide, a tap below the grid can give a row of 6 or more.
            // Such indexes reach 36 or beyond and are dropped here.
            if (index < locations.Length)
            {
                if (locations[index] != null)
                {
                    YoshiRadarPanelItem item = (YoshiRadarPanelItem)items[locations[index]];
                    if (!item.IsPeer())
                    {
                        //its an AP
                        if (apClickedHandler != null)
                        {
                            // AP subscribers receive the panel as sender plus the APObject; peer
                            // subscribers get only the Peer.
                            apClickedHandler(this, item.APObject);
                        }
                    }
                    else
                    {
                        //its a peer
                        if (peerClickedHandler != null)
                        {
                            peerClickedHandler(item.PeerObject);
                        }

                    }

                }
            }
        }
    }

    /// <summary>
    /// Simple class for holding items displayed by the Radar Panel
    /// </summary>
    public class YoshiRadarPanelItem
    {
        /// <summary>
        /// Holds either an AP or a peer. Whichever constructor is used sets one object field and
        /// the peer flag, leaving the other object field null.
        /// </summary>
        private APObject apObject;
        private Peer peerObject;
        /// <summary>
        /// Starts at 1 and is only read and written through DrawLocation.
        /// </summary>
        private int drawlocation = 1;
        private bool peer = false;

        public YoshiRadarPanelItem(APObject apObject)
        {
            this.apObject = apObject;
            peer = false;
        }

        public YoshiRadarPanelItem(Peer peerObject)
        {
            this.peerObject = peerObject;
            peer = true;
        }

        public bool IsPeer()
        {
            return peer;
        }

        public int DrawLocation
        {
            get
            {
                return drawlocation;
            }
            set
            {
                drawlocation = value;
            }
        }

        public Peer PeerObject
        {
            get
            {
                return peerObject;
            }
        }
        public APObject APObject
        {
            get
            {
                return apObject;
            }
        }

        /// <summary>
        /// Any object that is not exactly a YoshiRadarPanelItem is unequal. Items holding APs are
        /// equal when their Macs match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (typeof(YoshiRadarPanelItem) != obj.GetType())
                return false;

            return apObject.Mac == ((YoshiRadarPanelItem)obj).apObject.Mac;
        }

    }
}
