using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;

namespace YoshiLib
{
    /// <summary>
    /// Mimics Php for testing
    /// </summary>
    public class PhpFaker
    {
        #region Member variables
        /// <summary>
        /// SSID - proxy mapping
        /// </summary>
        private static Hashtable proxies = new Hashtable();

        /// <summary>
        /// The server to connect to
        /// </summary>
        private static String SERVER = "";

        /// <summary>
        /// The proxy to use
        /// </summary>
        private static WebProxy proxy = null;

        /// <summary>
        /// The timeout for requesting
        /// </summary>
        private static int REQUEST_TIMEOUT = 40000;
        #endregion

        #region Methods


        /// <summary>
        /// Intializes the Php class
        /// </summary>
        public static void Init()
        {
        }
        /// <summary>
        /// Loads settings from config.txt
        /// </summary>
        public static void loadSettingsFromFile()
        {
            // This reads config.txt in the same format as Php, so one file serves both classes.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            if (!File.Exists(path + @"\config.txt"))
            {
                MessageBox.Show("Configuration not found", "Connecting won't work", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }
            StreamReader file = new StreamReader(path + @"\config.txt");
            try
            {
                SERVER = file.ReadLine();
                string line = null;
                while ((line = file.ReadLine()) != null)
                {
                    if (line.Length > 0)
                    {
                        string[] split = line.Split('\t');
                        if (split.Length == 3)
                        {
                            proxies[split[0]] = new WebProxy(split[1], int.Parse(split[2]));
                        }
                    }
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Sets the php proxy
        /// </summary>
        /// <param name="ssid">SSID to get proxy for</param>
        public static void SetProxy(string ssid)
        {
        }

        /// <summary>
        /// Helper function to do a blocking request
        /// </summary>
        /// <param name="request">The request</param>
        /// <returns>The request response</returns>
        private static string doRequest(string request)
        {
            try
            {
                // No server is ever contacted; this always returns null.
                return null;
            }
            catch (Exception e)
            {
                // problem, so return null
                DebugWriter.WriteLine(e);
                return null;
            }
        }

        /// <summary>
        /// Returns the server response based on a string
        /// </summary>
        /// <param name="resp">the server response</param>
        /// <returns>the server response as its enum type</returns>
        private static ServerResponse getResponseType(string resp)
        {
            try
            {
                int no = int.Parse(resp);
                switch (no)
                {
                    case 0:
                        return ServerResponse.Exists;
                    case 1:
                        return ServerResponse.NoExists;
                    case 2:
                        return ServerResponse.Succeed;
                    case 3:
                        return ServerResponse.DbFail;
                    case 4:
                        return ServerResponse.Fail;
                    default:
                        return ServerResponse.Other;
                }
            }
            catch
            {
                return ServerResponse.Other;
            }
        }

        /// <summary>
        /// Convert a mac string to a byte array
        /// </summary>
        /// <param name="mac">Mac address (format 000c6e9e9099)</param>
        /// <returns>Byte array version</returns>
        public static byte[] MacToBytes(string mac)
        {
            // This is the same conversion as Php.MacToBytes: 12 hex digits with no separators, two
            // per byte.
            byte[] retMac = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                retMac[i] = Convert.ToByte(mac.Substring(i * 2, 2), 16);
            }
            return retMac;
        }

        /// <summary>
        /// Convert a byte array representing a mac to a string
        /// </summary>
        /// <param name="mac">Byte array to convert</param>
        /// <returns>Mac address (format 000c6e9e9099)</returns>
        public static string BytesToMac(byte[] mac)
        {
            string retMac = string.Empty;
            for (int i = 0; i < 6; i++)
            {
                retMac += Convert.ToString(mac[i], 16).PadLeft(2, '0');
            }
            return retMac;
        }

        #region wrappers for api functions
        /// <summary>
        /// Checks if this ap is logged in
        /// </summary>
        /// <param name="mac">Ap we want to know about</param>
        /// <returns>If we succeeded</returns>
        public static bool Login(string mac)
        {
            // Login and the other write calls report success without doing anything, so callers
            // always take their success path.
            return true;
        }

        /// <summary>
        /// Gets the ap object from a mac
        /// </summary>
        /// <param name="mac">Mac address</param>
        /// <returns>The ap or null</returns>
        public static APObject GetAccessPointInfo(string macIn)
        {
            // This reads from the local YoshiDatabase instead of the server. Whatever it returns
            // for an unknown mac is passed straight through.
            APObject ApObj = YoshiDatabase.GetAPObject(macIn);
            return ApObj;
        }

        /// <summary>
        /// Add an access point
        /// </summary>
        /// <param name="mac">Mac address</param>
        /// <param name="ssid">Ssid</param>
        /// <returns>If we succeeded</returns>
        public static bool AddAccessPoint(string mac, string ssid)
        {
            return true;
        }

        /// <summary>
        /// Add up the number of fruits picked
        /// </summary>
        /// <param name="mac">Macof person who picked fruit</param>
        /// <param name="amount"> Amount of fruit Picked </param>
        /// <returns>If we succeeded</returns>
        public static bool PickedFruit(string mac, int amount)
        {
            return true;
        }
        /// <summary>
        /// Gets all access points macs
        /// </summary>
        /// <returns>Array of macs (or null)</returns>
        public static string[] GetAllMacs()
        {
            // This returns an empty array rather than null, so callers see "no data" instead of a
            // failed request.
            return new string[0];
        }
        /// <summary>
        /// Checks if the server is up
        /// </summary>
        /// <returns></returns>
        public static bool CheckConnection()
        {
            return true;
        }

        /// <summary>
        /// Gets the current version from the server.
        /// </summary>
        /// <returns>The current version, or -1</returns>
        public static long GetVersion()
        {
            // The version is fixed at 1. Together with the empty GetAllAfterVersion result, this
            // means no remote updates ever arrive.
            return 1;
        }

        /// <summary>
        /// Adds a fake yoshi to 
        /// </summary>
        /// <param name="mac">Mac to use</param>
        /// <param name="ssid">SSID to use</param>
        /// <returns>If we succeeded or not</returns>
        public static bool AddYoshi(string mac, string ssid)
        {
            return true;
        }

        /// <summary>
        /// Gets access point info for all updates after a version
        /// </summary>
        /// <param name="version">version to get updates from</param>
        /// <returns>array of aps or null</returns>
        public static APObject[] GetAllAfterVersion(long version)
        {
            // This returns an empty array rather than null, so update loops simply run zero times.
            return new APObject[0];
        }

        /// <summary>
        /// Adds a new plantation on the server
        /// </summary>
        /// <param name="mac">Mac address</param>
        /// <param name="ssid">SSID</param>
        /// <returns>If we succeeded</returns>
        public static bool AddPlantation(string mac, string ssid)
        {
            return true;
        }

        /// <summary>
        /// Updates the plantation
        /// </summary>
        /// <param name="mac">Plantation mac</param>
        /// <param name="fruit">Current fruit</param>
        /// <param name="amount">Current amount</param>
        /// <returns>If we succeeded</returns>
        public static bool SeedPlantation(string mac, string fruit, int amount)
        {
            return true;
        }
        /// <summary>
        /// Updates the crops on a plantation
        /// </summary>
        /// <param name="mac">Mac of plantation to update</param>
        /// <param name="fruit">Fruit to change to </param>
        /// <returns>If we succeeded</returns>
        public static bool UpdatePlantaion(string mac, string fruit, int picked)
        {
            return true;
        }


        /// <summary>
        /// Feeds a yoshi
        /// </summary>
        /// <param name="mac">Feed a yoshi</param>
        /// <param name="fruit">Fruit to feed yoshi</param>
        /// <returns>If we succeeded</returns>
        public static bool FeedYoshi(string mac, string fruit)
        {
            // This is the only wrapper simulated in full. Feeding replaces the matching wants
            // locally and writes the object back to YoshiDatabase.
            APObject apObject = YoshiDatabase.GetAPObject(mac);

            // fruit is a ';' list of fruit names, each parsed as a FruitType below.
            string[] fruitsToFeed = fruit.Split(";".ToCharArray());

            System.Collections.ArrayList fruitsToChange = new System.Collections.ArrayList();

            // Each fed fruit claims at most one want slot: the first matching slot not already
            // claimed. With wants A,A,B and fruit "A;A;C", slots 0 and 1 are claimed, and C
            // matches nothing and is dropped.
            for (int i = 0; i < fruitsToFeed.Length; i++)
            {
                for (int j = 0; j < apObject.Wants.Length; j++)
                {
                    if (!fruitsToChange.Contains(j)
                        && apObject.Wants[j] == (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), fruitsToFeed[i]))
                    {
                        fruitsToChange.Add(j);
                        break;
                    }
                }
            }

            // Replacements happen only after all matching, so a newly drawn want cannot be claimed
            // by a later fruit in the same call.
            for (int i = 0; i < fruitsToChange.Count; i++)
            {
                apObject.Wants[(int)fruitsToChange[i]] = Hasher.GetRandomFood(apObject.Fruit);
            }

            YoshiDatabase.AddOrUpdate(apObject,true);

            // This reports success even when no fruit matched a want.
            return true;
        }
        #endregion

        #region Add AP Link Times Buffered

        /// <summary>
        /// The buffering methods in this class are empty, so these stay empty and the commit sends
        /// nothing.
        /// </summary>
        private static string macs = "";
        private static string numUpdates = "";
        private static string times = "";

        /// <summary>
        /// Normalize our buffer strings to equal lengths
        /// </summary>
        private static void ReinitBuffers()
        {
            macs = "";
            numUpdates = "";
            times = "";
        }

        /// <summary>
        /// Stashes the link pair for posting along with the rest of the server postings
        /// </summary>
        /// <param name="APL">AccessPointLink to Post</param>
        public static void AddAPLinkTimesBuffered(AccessPointLink APL)
        {
        }

        /// <summary>
        /// Posts the buffered APLinks to the server
        /// </summary>
        public static void AddAPLinkTimesBufferedCommit()
        {
        }
        #endregion

        #region Get all AP Links 

        /// <summary>
        /// gets all the link from the server
        /// </summary>
        /// <returns></returns>
        public static AccessPointLink[] GetAllAPLinks()
        {
            // There are no links; the result is an empty array rather than null.
            return new AccessPointLink[0];
        }
        #endregion

        #region Scoring stuff
        /// <summary>
        /// Update score and info for player
        /// </summary>
        /// <param name="hwid">Mac address</param>
        /// <param name="name">Player name</param>
        /// <param name="team">Which team </param>
        /// <param name="score">Score so far</param>
        /// <param name="basketCtl">The basket style</param>
        /// <returns>If we succeeded</returns>
        public static bool UpdatePlayerInfo(string hwid, string name, string team,
            long score, YoshiLib.YoshiGameControls.FruitBasketControl basketCtl)
        {
            return true;
        }
        #endregion

        #endregion
    }
}
