using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using YoshiLib.YoshiGameControls;


namespace YoshiLib
{
    /// <summary>
    /// Acts as an abstraction layer to the php server
    /// </summary>
    public class Php
    {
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
            // config.txt is looked up in the folder of the executing assembly's first module, not
            // the working directory, and the path is joined with a backslash.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            // Without the file, SERVER stays empty and every request URL is just the endpoint
            // name. WebRequest.Create rejects such a relative string, so doRequest returns null
            // and every wrapper reports failure.
            if (!File.Exists(path + @"\config.txt")) {
                MessageBox.Show("Configuration not found", "Connecting won't work", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }
            StreamReader file = new StreamReader(path + @"\config.txt");
            try
            {
                // The first line is the server base address. Endpoint names such as "Login.php"
                // are appended to it directly, so it must end with the path separator. An empty
                // file gives null here, which concatenates like an empty string.
                SERVER = file.ReadLine();
                string line = null;
                while ((line = file.ReadLine()) != null)
                {
                    // Each later line is "SSID<tab>proxy host<tab>port". Blank lines and lines
                    // without exactly three fields are skipped silently, and a repeated SSID keeps
                    // its last line. A non-numeric port makes int.Parse throw out of this method
                    // after the finally has closed the file.
                    if (line.Length > 0)
                    {
                        string[] split = line.Split('\t');
                        if (split.Length == 3) {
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
        public static void SetProxy(string ssid) {
            // An SSID with no entry gives null. That clears the proxy, so doRequest leaves the
            // request's own proxy setting untouched.
            proxy = (WebProxy)proxies[ssid];
        }

        /// <summary>
        /// Helper function to do a blocking request
        /// </summary>
        /// <param name="request">The request</param>
        /// <returns>The request response</returns>
        private static string doRequest(string request) {
            WebResponse resp = null;
            try
            {
                WebRequest req = WebRequest.Create(request);
                // The timeout is 40000 ms, so any wrapper can block its caller for up to 40
                // seconds.
                req.Timeout = REQUEST_TIMEOUT;

                // add the proxy if we have one
                if (proxy != null)
                {
                    req.Proxy = proxy;
                }

                // Any exception from here on ends in the catch below, including timeouts and error
                // HTTP statuses raised as WebException. A null result therefore always means the
                // request itself failed, never that the server answered with an error code.
                resp = req.GetResponse();
                StreamReader rdr = new StreamReader(resp.GetResponseStream());
                DebugWriter.WriteLine("got response");
                string ret = rdr.ReadToEnd();
                rdr.Close();
                resp.Close();
                return ret;
            }
            catch (Exception e) {
                // problem, so return null
                DebugWriter.WriteLine(e);
                if (resp != null)
                {
                    resp.Close();
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the server response based on a string
        /// </summary>
        /// <param name="resp">the server response</param>
        /// <returns>the server response as its enum type</returns>
        private static ServerResponse getResponseType(string resp) {
            // The whole body must parse as an integer; surrounding white space is allowed. A null,
            // empty or non-numeric body, or any number outside 0 to 4, maps to Other. Endpoints
            // that return data rely on this: for them Other means a payload and a recognised code
            // means an error.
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
            // The string must hold at least 12 hex digits with no separators, and each two digits
            // make one byte. For example, "000c6e9e9099" gives 0x00, 0x0C, 0x6E, 0x9E, 0x90, 0x99.
            // Shorter input makes Substring throw, and anything after the twelfth character is
            // ignored.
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
                // Convert.ToString with base 16 gives lowercase digits without padding, so 0x0C
                // becomes "c" and PadLeft restores it to "0c". Only the first six bytes are read,
                // and a shorter array throws.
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
        public static bool Login(string mac) {
            string resp = doRequest(SERVER + "Login.php?mac=" + mac);
            if (resp == null) {
                return false;
            }
            return getResponseType(resp) == ServerResponse.Succeed;
        }

        /// <summary>
        /// Gets the ap object from a mac
        /// </summary>
        /// <param name="mac">Mac address</param>
        /// <returns>The ap or null</returns>
        public static APObject GetAccessPointInfo(string macIn) {
            string resp = doRequest(SERVER + "GetAccessPointInfo.php?mac=" + macIn);
            if (resp == null)
            {
                return null;
            }
            // Status codes are single digits, so a body of one character or less is treated as an
            // error. Otherwise the body is "mac,ssid,type,wants,fruit,crops", with the wants
            // separated by ';'. Fewer than six fields, or a non-numeric type or crops, throws out
            // of this method.
            if (resp.Length <= 1)
            {
                //probably we got a one char response which is an error code
                return null;
            }
            string[] parts = resp.Split(',');
            string mac = parts[0];
            string ssid = parts[1];
            APType type = (APType)int.Parse(parts[2]);
            string wantStr = parts[3];
            string fruit = parts[4];
            int crops = int.Parse(parts[5]);

            APObject ApObj = new APObject(mac, ssid, type);
            ApObj.APType = type;
            string[] wants = wantStr.Split(';');
            // Wants must have at least as many slots as the ';' list has entries. The server's
            // list decides how many slots are overwritten.
            for (int i = 0; i < wants.Length; i++)
            {
                ApObj.Wants[i] = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), wants[i]);
            }

            ApObj.Fruit = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), fruit);

            ApObj.Crops = crops;

            return ApObj;
        }

        /// <summary>
        /// Add an access point
        /// </summary>
        /// <param name="mac">Mac address</param>
        /// <param name="ssid">Ssid</param>
        /// <returns>If we succeeded</returns>
        public static bool AddAccessPoint(string mac, string ssid) {
            string resp = doRequest(SERVER + "AddAccessPoint.php?mac=" + mac + "&ssid=" + Uri.EscapeDataString(ssid));
            if (resp == null)
            {
                return false;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            return ServerResponseCode == ServerResponse.Succeed;
        }
        /// <summary>
        /// Add up the number of fruits picked
        /// </summary>
        /// <param name="mac">Macof person who picked fruit</param>
        /// <param name="amount"> Amount of fruit Picked </param>
        /// <returns>If we succeeded</returns>
        public static bool PickedFruit(string mac, int amount)
        {
            string resp = doRequest(SERVER + "PickedFruit.php?mac=" + mac + "&amount=" + amount);
            if (resp == null)
            {
                return false;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            return ServerResponseCode == ServerResponse.Succeed;
        }

        /// <summary>
        /// Gets all access points macs
        /// </summary>
        /// <returns>Array of macs (or null)</returns>
        public static string[] GetAllMacs() {
            string resp = doRequest(SERVER + "GetAllMacs.php");
            if (resp == null)
            {
                return null;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            // Here Other is the expected case. A body that parses as a status code means no list
            // was sent.
            if (ServerResponseCode != ServerResponse.Other)
            {
                return null;
            }
            // An empty body still comes back as one empty string, because Split never returns zero
            // elements.
            return resp.Split(',');
        }

        /// <summary>
        /// Checks if the server is up
        /// </summary>
        /// <returns></returns>
        public static bool CheckConnection() {
            string resp = doRequest(SERVER + "CheckConnection.php");
            if (resp == null)
            {
                return false;
            }
            // Only the first character is checked, so "2" followed by further text still counts as
            // up. getResponseType would reject that trailing text.
            return resp.StartsWith("2"); // ServerResponse.Succeed
        }

        /// <summary>
        /// Gets the current version from the server.
        /// </summary>
        /// <returns>The current version, or -1</returns>
        public static long GetVersion()
        {
            string resp = doRequest(SERVER + "GetVersion.php");
            if (resp == null)
            {
                return -1;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            // The body has at least two comma-separated fields, and the version is the second:
            // "v,17" gives 17. It is parsed as an int, so the version must fit in an int even
            // though the method returns long.
            if (ServerResponseCode != ServerResponse.Other)
            {
                return -1;
            }
            return int.Parse(resp.Split(',')[1]);
        }

        /// <summary>
        /// Adds a fake yoshi to database.
        /// </summary>
        /// <param name="mac">Mac to use</param>
        /// <param name="ssid">SSID to use</param>
        /// <returns>If we succeeded or not</returns>
        public static bool AddYoshi(string mac, string ssid)
        {
            string resp = doRequest(SERVER + "AddYoshi.php?mac=" + mac + "&ssid=" + Uri.EscapeDataString(ssid));
            if (resp == null)
            {
                return false;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            return ServerResponseCode == ServerResponse.Succeed;
        }

        /// <summary>
        /// Gets access point info for all updates after a version
        /// </summary>
        /// <param name="version">version to get updates from</param>
        /// <returns>array of aps or null</returns>
        public static APObject[] GetAllAfterVersion(long version)
        {
            string resp = doRequest(SERVER + "GetAllAfterVersion.php?version=" + version);
            if (resp == null)
            {
                return null;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            if (ServerResponseCode != ServerResponse.Other)
            {
                return null;
            }

            // There is one record per line, and the element after the final newline is dropped, so
            // the body must end with '\n'. For example, "r1\nr2\n" splits into three parts and
            // yields two objects. The field order differs from GetAccessPointInfo: mac, ssid,
            // version, type, wants, fruit, crops.
            string[] parts = resp.Split('\n');
            int total = parts.Length - 1;
            APObject[] ret = new APObject[total];

            for (int i = 0; i < total; i++)
            {
                string[] split = parts[i].Split(',');
                // create object components from encoded data
                APObject ApObj = new APObject(split[0], split[1], (APType)int.Parse(split[3]));
                ApObj.Version = int.Parse(split[2]);
                string[] wants = split[4].Split(';');
                for (int j = 0; j < wants.Length; j++)
                {
                    ApObj.Wants[j] = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), wants[j]);
                }
                ApObj.Fruit = (FruitType)OpenNETCF.EnumEx.Parse(typeof(FruitType), split[5]);
                ApObj.Crops = int.Parse(split[6]);
                ret[i] = ApObj;
                DebugWriter.WriteLine("download :" + ApObj.Mac);
            }
            return ret;
        }

        /// <summary>
        /// Adds a new plantation on the server
        /// </summary>
        /// <param name="mac">Mac address</param>
        /// <param name="ssid">SSID</param>
        /// <returns>If we succeeded</returns>
        public static bool AddPlantation(string mac, string ssid) {
            string resp = doRequest(SERVER + "AddPlantation.php?mac=" + mac + "&ssid=" + Uri.EscapeDataString(ssid));
            if (resp == null) {
                return false;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            return ServerResponseCode == ServerResponse.Succeed;
        }

        /// <summary>
        /// Updates the plantation
        /// </summary>
        /// <param name="mac">Plantation mac</param>
        /// <param name="fruit">Current fruit</param>
        /// <param name="amount">Current amount</param>
        /// <returns>If we succeeded</returns>
        public static bool SeedPlantation(string mac, string fruit, int amount) {
            string resp = doRequest(SERVER + "SeededPlantation.php?mac=" + mac + "&fruit=" + fruit + "&amount=" + amount);
            if (resp == null)
            {
                return false;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            return ServerResponseCode == ServerResponse.Succeed;
        }
        /// <summary>
        /// Updates the crops on a plantation
        /// </summary>
        /// <param name="mac">Mac of plantation to update</param>
        /// <param name="fruit">Fruit to change to </param>
        /// <returns>If we succeeded</returns>
        public static bool UpdatePlantaion(string mac, string fruit, int picked)
        {
            string resp = doRequest(SERVER + "UpdatePlantation.php?mac=" + mac + "&food=" + fruit + "&picked=" + picked);
            if (resp == null)
            {
                return false;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            return ServerResponseCode == ServerResponse.Succeed;
        }


        /// <summary>
        /// Feeds a yoshi
        /// </summary>
        /// <param name="mac">Feed a yoshi</param>
        /// <param name="fruit">Fruit to feed yoshi</param>
        /// <returns>If we succeeded</returns>
        public static bool FeedYoshi(string mac, string fruit)
        {
            string resp = doRequest(SERVER + "FeedYoshi.php?mac=" + mac + "&fruit=" + fruit);
            if (resp == null)
            {
                return false;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            return ServerResponseCode == ServerResponse.Succeed;
        }
        #endregion

        #region Add AP Link Times Buffered

        /// <summary>
        /// These are three parallel comma lists. macs holds two entries per link (from and to),
        /// while times and numUpdates hold one each: two links give macs "a,b,c,d" and times
        /// "t1,t2".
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
            // An empty macs string marks an empty buffer. The comma goes in front of every entry
            // except the first.
            if (macs != "")
            {
                macs += ',';
                times += ',';
                numUpdates += ',';
            }

            macs += APL.macFrom + "," + APL.macTo;
            // The link's distance is what the server receives as its time value.
            times += APL.distance;
            numUpdates += APL.numUpdates;
            // Add these into the buffer...
        }

        /// <summary>
        /// Posts the buffered APLinks to the server
        /// </summary>
        public static void AddAPLinkTimesBufferedCommit()
        {
            // When nothing is buffered, no request is made.
            if (macs == "")
            {
                return;
            }
            string req = SERVER + "AddMultipleAccessPointLinkTimes.php?mac=" + macs + "&times=" + times + "&num_updates=" + numUpdates;
            string resp = doRequest(req);
            // A null response also fails this test, because getResponseType maps null to Other.
            // The buffers are cleared only after success, so a later commit resends these links
            // together with any added since.
            if (ServerResponse.Succeed != getResponseType(resp))
            {
                throw new Exception("Server error adding link:" + req+"->"+resp);
            }
            ReinitBuffers();
        }
        #endregion

        #region Get all AP Links 

        /// <summary>
        /// gets all the link from the server
        /// </summary>
        /// <returns></returns>
        public static AccessPointLink[] GetAllAPLinks() {
            
            string resp = doRequest(SERVER + "GetAllAccessPointLinkInfo.php");
            if (resp == null)
            {
                return null;
            }
            string[] parts = resp.Split(';');
            if (parts.Length < 2 || parts[0] != "BEGIN" || parts[parts.Length - 1] != "END") {
                // problem, so return null because its not worth checking each sub part.
                return null;
            }
            AccessPointLink[] retLinks = new AccessPointLink[parts.Length - 2];
            for (int i = 1; i < parts.Length-1; i++) {
                string[] linkData = parts[i].Split(',');
                // The body carries no update count, so each link is built with 1 as its last
                // argument.
                AccessPointLink APL = new AccessPointLink(linkData[0], linkData[1], Convert.ToDouble(linkData[2]),1);
                retLinks[i-1] = APL;
            }
            return retLinks;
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
            long score, FruitBasketControl basketCtl)
        {
            // Name and team are escaped because they are free text. hwid and score go in as they
            // are, and the basket is sent as its ToString text.
            string resp = doRequest(SERVER + "SetPlayerInfo.php?hwid=" + hwid +
                "&name=" + Uri.EscapeDataString(name) +
                "&team=" + Uri.EscapeDataString(team) +
                "&score=" + score.ToString() +
                "&basket=" + basketCtl.ToString());
            if (resp == null)
            {
                return false;
            }
            ServerResponse ServerResponseCode = getResponseType(resp);
            return ServerResponseCode == ServerResponse.Succeed;
        }
        #endregion
    }
}
