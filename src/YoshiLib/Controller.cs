/*
 * Ties together Wi-Fi access point scanning, a local AP database, syncing with a remote service
 * through PhpFaker, peer discovery and fruit swaps, and re-raises what it learns as events. The
 * constructor prepares each part in turn and loads every stored AP into allAps, keyed by MAC
 * string. Start must be called before scanning or announcing begins. Scanner callbacks keep allAps
 * and currentAps in step, while doUpdates pushes locally changed APs and pulls newer ones back.
 * The announced text record carries the basket, the player name and a scanstop IP that makes the
 * named peer pause scanning for up to 30 seconds.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using OpenNETCF;
using OpenNETCF.Win32;
using Ndisuio;
using SelfDiscoveringSpaces;

namespace YoshiLib {
    public class Controller
    {
        /// <summary>
        /// Number of basket slots written to the announced text record; slots without a fruit are
        /// padded with "null".
        /// </summary>
        private const int MAX_BASKET_SIZE = 5;

        private APScanner scanner;

        //indexed by mac addy
        public Hashtable allAps;
        /// <summary>
        /// APs seen by the scanner and not yet reported gone, keyed by the same MAC strings as
        /// allAps and holding the same objects.
        /// </summary>
        public Hashtable currentAps = new Hashtable();

        private Thread updateThread = null;
        private ThreadStart updateThreadStart;

        private int asyncPort = 11000;
        /// <summary>
        /// Port placed in every YoshiPeer announcement made by this class.
        /// </summary>
        private int discoveryPort = 11001;

        /// <summary>
        /// Checked between steps of doUpdates; Stop sets it so the dirty-AP loop breaks and the
        /// download is skipped, and doUpdates resets it to false when it begins.
        /// </summary>
        public bool CancelUpdate = false;

        /// <summary>
        /// Folder of the running assembly; the database folder and favs.dat are placed here.
        /// </summary>
        string executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

        //events
        public event APSpotted APSpotted;
        public event NewAPDiscovered NewAPDiscovered;
        public event APLost APLost;
        public event StrongestApChangedHandler StrongestApChanged;

        public event PeerFound PeerFound;
        public event PeerGone PeerGone;
        public event PeerUpdate PeerUpdate;

        /// <summary>
        /// Current announcement, kept so recalculateBroadcast can withdraw it before adding its
        /// replacement.
        /// </summary>
        private BroadcastMessage bm;

        SelfDiscoveringSpaces.TextRecord textRecord;   // Peer's Text Record

        private Discoverer discoverer;  // For locating Peers.
        private Announcer anouncer;     // For announcing ourself as a Peer.

        YoshiGameControls.FruitBasketControl basketCtrl;

        public event SenderSwapHandler SenderSwapHandler;
        public event RecieverSwapHandler RecieverSwapHandler;
        public event SwapRefused SwapRefused;
        public event SwapTimedOut SwapTimedOut;

        private SwapString swapstring;
        
        /// <summary>
        /// IP address of the peer asked to pause scanning, sent as the scanstop entry; it starts as
        /// the text "null", which matches no address, and becomes a real null after
        /// ClearStopScanRequest.
        /// </summary>
        private string scanRequest = "null";

        private bool staticip = true;

        /// <summary>
        /// Order matters: initDb sets the database folder that loadAps reads from, and
        /// initPeerDiscovery creates the announcer that recalculateBroadcast later uses.
        /// </summary>
        public Controller()
        {
            initSwapString();
            
            PhpFaker.Init();

            initDb();

            initScanner();
            initUpdateThread();
            initPeerDiscovery();

            loadAps();
        }

        /// <summary>
        /// Creates the swap channel and routes its replies and time-outs to the handlers below,
        /// which turn them into this class's swap events.
        /// </summary>
        public void initSwapString()
        {
            swapstring = new SwapString();
            swapstring.SwapHandler += new SwapHandler(swapstring_SwapHandler);
            swapstring.DidNotRespondHandler += new DidNotRespondHandler(swapstring_DidNotRespondHandler);
        }

        /// <summary>
        /// Stores the basket whose contents are broadcast and re-announces at once; until this is
        /// called recalculateBroadcast returns without doing anything.
        /// </summary>
        public void SetBasket(YoshiGameControls.FruitBasketControl bas)
        {
            basketCtrl = bas;
            recalculateBroadcast();
        }

        /// <summary>
        /// True while a waitAndRestartScanner thread is waiting; it keeps a second one from
        /// starting, and clearing it ends the wait without restarting the scanner.
        /// </summary>
        private bool textRecThreadRunning = false;

        private void loadAps()
        {
            try
            {
                allAps = YoshiDatabase.GetAll();
            }
            catch (Exception)
            {
                // If the database cannot be read the user is told to delete it and the application
                // exits.
                MessageBox.Show("Your database is corrupt or an incompatible version, please delete it");
                Application.Exit();
            }
        }

        /// <summary>
        /// Puts target, a peer's IP address as text, into the scanstop entry; the peer owning that
        /// address pauses its scanner when it sees the changed record.
        /// </summary>
        public void RequestStopScanning(string target)
        {
            scanRequest = target;
            recalculateBroadcast();
        }

        public void ClearStopScanRequest()
        {
            scanRequest = null;
            recalculateBroadcast();
        }

        /// <summary>
        /// Rebuilds the announcement from the basket, the registry name and scanRequest; the old
        /// message is deleted first so this device is not announced twice.
        /// </summary>
        public void recalculateBroadcast()
        {
            if(basketCtrl==null)
                return;
            anouncer.DeleteAnnouncement(bm);

            TextRecord tr = getBasketTextRecord();

            // CreateSubKey opens the key or creates it; the player name defaults to YoshiPlayer
            // when unset.
            RegistryKey rkk = Registry.LocalMachine.CreateSubKey("Software\\FeedingYoshi");
            string name = (string)rkk.GetValue("name", "YoshiPlayer");
            rkk.Close();

            tr.Entries.Add("user", name);
            bm = new BroadcastMessage(Core.GetDeviceID(), "YoshiPeer", discoveryPort, tr);
            anouncer.AddAnnouncement(bm);
        }

        /// <summary>
        /// Example: a basket of two items gives entries "0" and "1" with the fruit names and "2" to
        /// "4" set to "null"; a basket longer than MAX_BASKET_SIZE gets a key for every item and no
        /// padding.
        /// </summary>
        private TextRecord getBasketTextRecord()
        {
            TextRecord tr = new TextRecord();
            ArrayList list = basketCtrl.fooditems;
            for (int i = 0; i < list.Count; i++)
            {
                string value = ((list.Count >= i))?((FruitType)list[i]).ToString() : "nothing";
                tr.Entries["" + i] = value;
            }
            for (int i = list.Count; i < MAX_BASKET_SIZE; i++)
            {
                tr.Entries["" + i] = "null";
            }
            tr.Entries["scanstop"] = scanRequest;
            return tr;
        }

        #region Setup
        private void initPeerDiscovery()
        {
            // Create a Broadcast Message (Announcement) for Announcing this device as a Peer
            // in the "YoshiPeer" service network on the discovery port, with an empty TextRecord.
            bm = new BroadcastMessage(Core.GetDeviceID(), "YoshiPeer", discoveryPort, new TextRecord());

            // Create the Anouncer and Discoverer objects
            anouncer = new Announcer();
            discoverer = new Discoverer();
            discoverer.YOSHI = true;
            
            // Don't report repeated discoveries from the same Peer. We will only receive a notification
            // for the first time a Peer is discovered.
            discoverer.RepeatDiscoveries = false;

            // Add our announcement to the Announcer.
            anouncer.AddAnnouncement(bm);

            // Add the event handlers for Peer Discovery and Lost Peers.
            discoverer.PeerDiscovered += new PeerDiscoveredHandler(discoverer_PeerDiscovered);
            discoverer.PeerLost += new PeerLostHandler(discoverer_PeerLost);
            // Peers are reported only once on discovery, so later basket and scanstop changes
            // arrive only through this handler.
            discoverer.TextRecordChanged +=new TextRecordChangedHandler(discoverer_TextRecordChanged);
        }

        private void startPeerDiscover()
        {
            anouncer.Start();
            discoverer.Start();
        }

        private void stopPeerDiscover()
        {
            anouncer.Stop();
            discoverer.Stop();
        }

        private void initUpdateThread()
        {
            updateThreadStart = doUpdates;
        }


        /// <summary>
        /// Records one pick on the stored AP and commits it so updateDirty can report it later; the
        /// MAC must already be in allAps, otherwise the lookup is null and the increment throws.
        /// </summary>
        public void PickedFruit(string mac)
        {
            APObject apo = (APObject)allAps[mac];
            apo.Picked++;
            apo.Commit();
        }


        private void initScanner()
        {
            scanner = new APScanner();

            scanner.ApGone += scanner_ApGone;
            scanner.APSpotted += scanner_APSpotted;
            scanner.StrongestApChanged += scanner_StrongestApChanged;
        }

        /// <summary>
        /// CancelUpdate stops a running sync, and clearing textRecThreadRunning makes a waiting
        /// restart thread exit within a second without turning the scanner back on.
        /// </summary>
        public void Stop()
        {
            CancelUpdate = true;

            swapstring.Close();
            scanner.Stop();
            stopPeerDiscover();
            textRecThreadRunning = false;
        }

        /// <summary>
        /// The scanner is started before scanning is requested, then announcing and discovery
        /// begin.
        /// </summary>
        public void Start()
        {
            scanner.Start();
            scanner.StartScanning();
            startPeerDiscover();
        }


        private void initDb()
        {
            // dbFolder keeps a trailing separator, so database file names are appended directly.
            YoshiDatabase.dbFolder = executingPath + Path.DirectorySeparatorChar;
            // On a fresh database the old favs.dat, the score and the basket contents are cleared,
            // and Version is reset to 0 so the next download fetches every AP from the service.
            if (!YoshiDatabase.DatabaseExists())
            {
                System.IO.File.Delete(executingPath + "\\favs.dat");

                YoshiDatabase.CreateDbFile();


                this.Version = 0;
                RegistryKey sk = Registry.LocalMachine.CreateSubKey("Software\\FeedingYoshi");
                sk.SetValue("Score", 0 + "");
                sk.SetValue("contents", "");
                sk.Close();
            }
        }
        #endregion

        /// <summary>
        /// Only resumes scanning; nothing else is changed.
        /// </summary>
        public void Disconnect()
        {
            scanner.StartScanning();
        }
        
        /// <summary>
        /// Returns false and marks the AP as a plantation, unless it is already a plantation or
        /// Yoshi, when it has no privacy set or the service is unreachable. Otherwise the service
        /// record is used; if it is missing or not a Yoshi it is fetched again and turned into one,
        /// with a favourite fruit hashed from the MAC and every Wants slot filled from that
        /// favourite, then stored. The result is copied onto apo and committed.
        /// </summary>
        public bool ConnectToInfrastructure(APObject apo)
        {
            if (apo.Privacy == 0 || !PhpFaker.CheckConnection())
            {
                if(apo.APType!=APType.Plantation && apo.APType!=APType.Yoshi)
                {
                    apo.APType = APType.Plantation;
                    apo.Commit();
                }
                return false;
            }
            APObject info = PhpFaker.GetAccessPointInfo(apo.Mac);
            if (info == null || info.APType != APType.Yoshi)
            {
                info = PhpFaker.GetAccessPointInfo(apo.Mac);
                // A second failed lookup gives up and leaves apo untouched.
                if (info == null)
                {
                    DebugWriter.WriteLine("Fatal error couldnt get yoshi info");
                    return false;
                }
                info.APType = APType.Yoshi;
                info.Fruit = Hasher.GetFavourite(info.Mac);
                for (int i = 0; i < info.Wants.Length; i++)
                {
                    info.Wants[i] = Hasher.GetRandomFood(info.Fruit);
                }
                YoshiDatabase.AddOrUpdate(info, true);
            }
            info.CopyTo(apo);
            apo.Commit();
            return true;
        }

        /// <summary>
        /// Two-way sync: push dirty APs first, then pull newer ones unless Stop was called in
        /// between; an exception is only logged, and updateThread is cleared at the end either way.
        /// </summary>
        private void doUpdates()
        {
            CancelUpdate = false;
            try
            {
                updateDirty();
                if (!CancelUpdate)
                    downloadAps();
            }
            catch (Exception e)
            {
                DebugWriter.WriteLine(e);
            }

            updateThread = null;
        }

        /// <summary>
        /// Pushes each dirty AP to the service by type; only Hole and Plantation are handled, so
        /// dirty MACs of other types stay in the dirty list.
        /// </summary>
        private void updateDirty()
        {
            ArrayList dirties = YoshiDatabase.GetDirtyMacs();
            if (dirties == null) return;

            foreach (string mac in dirties)
            {
                if (CancelUpdate) break;

                APObject apo = YoshiDatabase.GetAPObject(mac);
                DebugWriter.WriteLine(("sending: " + apo.Mac));
                switch (apo.APType)
                {
                    // A hole is registered on the service only when the service does not know the
                    // MAC yet.
                    case APType.Hole:
                        APObject db_ap = PhpFaker.GetAccessPointInfo(apo.Mac);
                        if (db_ap == null)
                        {
                            PhpFaker.AddAccessPoint(apo.Mac, apo.SSID);
                        }
                        YoshiDatabase.RemoveDirtyMac(apo.Mac);
                        break;
                    case APType.Plantation:
                        APObject db_ap2 = PhpFaker.GetAccessPointInfo(apo.Mac);
                        

                        // Picks are reported only when the service already holds this AP as a
                        // plantation; the service copy's crops are lowered so the reseed check
                        // below sees the new count.
                        if (db_ap2 != null && db_ap2.APType == APType.Plantation)
                        {
                            
                           if (apo.Picked > 0)
                            {
                                PhpFaker.PickedFruit(apo.Mac, apo.Picked);
                                db_ap2.Crops -= apo.Picked;
                                apo.Picked = 0;
                            }
                        }
                        
                        // An AP the service lacks, or holds as another type, is registered as a
                        // plantation.
                        if (db_ap2 == null || db_ap2.APType != APType.Plantation)
                        {
                            PhpFaker.AddPlantation(apo.Mac, apo.SSID);
                        }
                        // Example: service crops 5 with 5 picks reported gives 0 - 0 <= 0, so the
                        // plantation is seeded and Reseed cleared; crops 8 with 3 picks leaves 5,
                        // so Reseed stays set for a later sync.
                        if (apo.Reseed)
                        {
                            if (db_ap2 == null || (db_ap2.Crops - apo.Picked) <= 0)
                            {
                                PhpFaker.SeedPlantation(apo.Mac, apo.Fruit.ToString(), apo.Crops);
                                apo.Reseed = false;
                            }
                        }

                        // The local copy, with Picked zeroed and Reseed possibly cleared, is saved
                        // and swapped into memory before the dirty mark is removed.
                        YoshiDatabase.AddOrUpdate(apo, false);
                        updateInMemoryLists(apo);
                        YoshiDatabase.RemoveDirtyMac(apo.Mac);
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces the stored object; currentAps is only updated, never extended, so an AP out of
        /// range is not made visible.
        /// </summary>
        private void updateInMemoryLists(APObject apo)
        {
            allAps[apo.Mac] = apo;
            if (currentAps.ContainsKey(apo.Mac))
                currentAps[apo.Mac] = apo;
        }

        /// <summary>
        /// Fetches every AP newer than the stored Version; for an AP already known, its local
        /// position and Pinned flag are copied over the downloaded values.
        /// </summary>
        private void downloadAps()
        {
            APObject[] aps = PhpFaker.GetAllAfterVersion(Version);

            APObject old;
            foreach (APObject apo in aps)
            {
                old = (APObject)allAps[apo.Mac];

                if (old != null)
                {
                    apo.gp.x = old.gp.X;
                    apo.gp.y = old.gp.Y;
                    apo.Pinned = old.Pinned;
                }

                YoshiDatabase.AddOrUpdate(apo, false);
                updateInMemoryLists(apo);
                // Version is saved after each AP, so if the loop throws, the next sync resumes
                // after the last AP stored; it ends at the version of the last AP returned.
                Version = apo.Version;
            }
        }

        /// <summary>
        /// Last downloaded version, kept as a decimal string under Software\FeedingYoshi; it reads
        /// as 0 when missing, and a non-numeric value makes Int64.Parse throw.
        /// </summary>
        long Version
        {
            get
            {
                RegistryKey sk = Registry.LocalMachine.CreateSubKey("Software\\FeedingYoshi");
                string value = (string)sk.GetValue("Version", "0");
                sk.Close();
                return Int64.Parse(value);
            }
            set
            {
                RegistryKey sk = Registry.LocalMachine.CreateSubKey("Software\\FeedingYoshi");
                sk.SetValue("Version", value + "");
                sk.Close();
            }
        }

        /// <summary>
        /// If the MAC was never in currentAps the lookup gives null and APLost is raised with null.
        /// </summary>
        private void scanner_ApGone(object sender, AccessPoint ap)
        {
            APObject apo = ((APObject)currentAps[ap.MAC.ToString()]);
            currentAps.Remove(ap.MAC.ToString());

            if (APLost != null)
                APLost(this, apo);
        }

        /// <summary>
        /// Unknown MACs become new holes stamped with the current position and privacy and raise
        /// NewAPDiscovered with true; known ones get a position only if a coordinate is 0 and raise
        /// it with false. Either way the AP is then marked as in range and APSpotted follows.
        /// </summary>
        private void scanner_APSpotted(object sender, AccessPoint ap)
        {
            APObject apo = (APObject)allAps[ap.MAC.ToString()];

            if (apo == null)
            {
                apo = new APObject(ap.MAC.ToString(), ap.SSID, APType.Hole);
                double[] coords = CurrentPosition();
                apo.gp.X = coords[0];
                apo.gp.Y = coords[1];
                apo.Privacy = ap.Privacy;
                apo.Commit();
                allAps[ap.MAC.ToString()] = apo;
                if (NewAPDiscovered != null)
                    NewAPDiscovered(this, apo, true);
            }
            else
            {
                if (apo.gp.X == 0 || apo.gp.Y == 0)
                {
                    double[] coords = CurrentPosition();
                    apo.gp.X = coords[0];
                    apo.gp.Y = coords[1];
                }
                apo.Commit();
                if (NewAPDiscovered != null)
                    NewAPDiscovered(this, apo, false);
            }

            currentAps[ap.MAC.ToString()] = apo;
            if (APSpotted != null)
                APSpotted(this, apo);
        }

        void scanner_StrongestApChanged(object sender, AccessPoint ap)
        {
            // May be null if the scanner reports an AP that has not been spotted yet.
            APObject apo = (APObject)allAps[ap.MAC.ToString()];
            if (StrongestApChanged != null)
            {
                StrongestApChanged(this, apo);
            }
        }

        public double[] CurrentPosition()
        {
            double lat = 0.0, lng = 0.0;


            double[] r = new double[2];
            r[0] = lat;
            r[1] = lng;
            return r;
        }

        private void discoverer_PeerDiscovered(object source, Peer peer)
        {
            // We found a Peer broadcasting on our service network ("YoshiPeer").

            if (PeerFound != null)
                PeerFound(this, peer);
        }

        void discoverer_PeerLost(object source, Peer peer)
        {
            // One of our Peers has stopped broadcasting on our service network ("YoshiPeer").

            if (PeerGone != null)
                PeerGone(this, peer);
        }

        /// <summary>
        /// PeerUpdate is raised for every change; then, if the peer's scanstop entry equals one of
        /// this host's addresses, scanning stops and one restart thread is started, the flag
        /// keeping repeated requests from adding more.
        /// </summary>
        void discoverer_TextRecordChanged(object source, Peer peer)
        {
           if (PeerUpdate != null)
                PeerUpdate(this, peer);

           string ip = (string)peer.TextRecord.Entries["scanstop"];
           // A cleared request arrives as null; the initial "null" text matches no address and
           // falls through the loop.
           if (ip == null) return;
            IPHostEntry myhost = Dns.Resolve(Dns.GetHostName());
            foreach (IPAddress address in myhost.AddressList)
            {
                if (address.ToString() == ip) 
                {

                    scanner.StopScanning();
                    if (!textRecThreadRunning)
                    {

                        Thread t = new Thread(waitAndRestartScanner);
                        textRecThreadRunning = true;
                        t.Start();
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Waits up to 30 one-second steps, checking the flag each time, so Stop ends the wait
        /// within a second; only a full wait with the flag still set resumes scanning.
        /// </summary>
        private void waitAndRestartScanner()
        {
            int waitTimer = 30;
            for(int count = 0; textRecThreadRunning && count < waitTimer; count++)
            {
                Thread.Sleep(1000);
            }
            if (!textRecThreadRunning) return;
            textRecThreadRunning = false;
            scanner.StartScanning();
        }
        #region scanner
        public bool FindStrongestAP
        {
            get
            {
                return scanner.FindStrongestAP;
            }
            set
            {
                scanner.FindStrongestAP = value;
            }
        }
        #endregion


        /// <summary>
        /// Asks the receiver, through the scanstop entry, to pause its scanner, pauses this one,
        /// sends the request, then clears the request and resumes scanning.
        /// </summary>
        public void Swap(Peer reciever, FruitType[] give, FruitType[] want)
        {
            RequestStopScanning(reciever.IPAddress.ToString());
            scanner.StopScanning();

            string sgive = "", swant = "";

            int i;
            // Fruit names are joined with ';' and the trailing one trimmed, so two fruits become
            // "name1;name2" and an empty array gives an empty string.
            for (i = 0; i < give.Length; i++)
            {
                sgive += EnumEx.GetName(typeof(FruitType), give[i]) + ";";
            }
            for (i = 0; i < want.Length; i++)
            {
                swant += EnumEx.GetName(typeof(FruitType), want[i]) + ";";
            }
            sgive = sgive.TrimEnd(';');
            swant = swant.TrimEnd(';');

            // This device is described by its current announcement and the first address its host
            // name resolves to.
            Peer mypeer = new Peer(bm,Dns.GetHostByName(Dns.GetHostName()).AddressList[0]);
            YoshiLogger.WriteLine("<swapReq>" + YoshiLogger.LogSwapMessage(new SwapMessage(mypeer, reciever, swant, sgive, "false")) + "</swapReq>");
            swapstring.SwapRequest(mypeer, reciever, sgive, swant);

            ClearStopScanRequest();
            scanner.StartScanning();
        }

        /// <summary>
        /// Accepted replies ("yes" in any case) raise SenderSwapHandler or RecieverSwapHandler
        /// depending on which side this device was; refusals reach only the sender, and messages
        /// naming neither side are ignored.
        /// </summary>
        private void swapstring_SwapHandler(object sender, SwapMessage sm)
        {
            if (sm.Accept.ToLower() == "yes")
            {
                if (sm.SenderPeer.ID.Equals(Core.GetDeviceID()))
                {
                    YoshiLogger.WriteLine("<swapRes>" + YoshiLogger.LogSwapMessage(sm) + "</swapRes>");
                    if (SenderSwapHandler != null)
                        SenderSwapHandler(this, sm);

                }
                else if (sm.RecieveingPeer.ID.Equals(Core.GetDeviceID()))
                {
                    YoshiLogger.WriteLine("<swapRes>" + YoshiLogger.LogSwapMessage(sm) + "</swapRes>");
                    if (RecieverSwapHandler != null)
                        RecieverSwapHandler(this, sm);
                }
            }
            else
            {
                if (sm.SenderPeer.ID.Equals(Core.GetDeviceID()))
                {
                    if (SwapRefused != null)
                        SwapRefused(this, sm);
                }
            }
        }
        

        /// <summary>
        /// Logs the unanswered peer before raising SwapTimedOut.
        /// </summary>
        private void swapstring_DidNotRespondHandler(object sender, Peer peer)
        {
            YoshiLogger.WriteLine("<swapResTimedOut>" + YoshiLogger.LogPeerObject(peer) + "</swapResTimedOut>");
            if (SwapTimedOut != null)
                SwapTimedOut(this, peer);
        }
}
}
