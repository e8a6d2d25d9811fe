using System;
using System.IO;
using OpenNETCF;

namespace YoshiLib
{
    /// <summary>
    /// This class holds all of the (meta)data about any Yoshi or Plantation detected in communication range
    /// </summary>
    public class APObject : YoshiLib.IDatabaseObject
    {
        //the maximum number of characters we can type into the
        //"plantation name" field on Cy-T Name change
        public const int FRUIT_NAME_MAX_LENGTH = 70;

        private const int SEED_NUMBER = 50;
        public const int WANTS_SIZE = 5;
        private const char SEPERATOR = '|';

        //member variables that don't belong in the database
        private FruitType fruit;
        public long Version;
        public int NodeID;
        public bool Pinned;
        public bool Connected;

        //its private so we don't have to deal with the whole "public-intra-package-protected" stuff
        private string mac, ssid;
        private APType type;
        /// <summary>
        /// Always WANTS_SIZE entries on creation and after FromByteArray.
        /// </summary>
        private FruitType[] wants = new FruitType[WANTS_SIZE];
        private int crops, picked;
        public bool Reseed = false;
        public GeoPoint gp = new GeoPoint(0.0, 0.0);
        /// <summary>
        /// Starts at int.MinValue until a value is assigned.
        /// </summary>
        private int signalStrength = int.MinValue;
        /// <summary>
        /// Set at construction. The Wants, Picked, Crops, APType and Fruit setters refresh it,
        /// while Mac, SSID, SignalStrength and Privacy do not.
        /// </summary>
        private long lastUpdate = DateTime.Now.Ticks;
        private int privacy = 0;


        #region Accessors

        /// <summary>
        /// What do I like to eat?
        /// </summary>
        public FruitType[] Wants
        {
            get
            {
                return wants;
            }
            // Stores the caller's array as given. It must hold exactly WANTS_SIZE entries for
            // ToByteArray and FromByteArray to agree on the byte count.
            set
            {
                lastUpdate = DateTime.Now.Ticks;
                wants = value;
            }
        }

        /// <summary>
        /// What is this yoshi's privacy level?
        /// </summary>
        public int Privacy
        {
            get
            {
                return privacy;
            }
            set
            {
                privacy = value;
            }
        }

        /// <summary>
        /// Gets the last time this AP/Plantation was updated
        /// </summary>
        public DateTime LastUpdate
        {
            get
            {
                return new DateTime(lastUpdate);
            }
        }

        /// <summary>
        /// Gets and sets the signal strength
        /// </summary>
        public int SignalStrength
        {
            get
            {
                return signalStrength;
            }
            set
            {
                signalStrength = value;
            }
        }

        /// <summary>
        /// How many times I have been fed?
        /// </summary>
        public int Picked
        {
            get
            {
                return picked;
            }
            set
            {
                lastUpdate = DateTime.Now.Ticks;
                picked = value;
            }
        }

        /// <summary>
        /// How many seeds do I have
        /// </summary>
        public int Crops
        {
            get
            {
                return crops;
            }
            set
            {
                lastUpdate = DateTime.Now.Ticks;
                crops = value;
            }
        }

        /// <summary>
        /// The MAC address of this AP
        /// </summary>
        public string Mac
        {
            get
            {
                return mac;
            }
            set
            {
                mac = value;
            }
        }

        /// <summary>
        /// The SSID Of this AP
        /// </summary>
        public string SSID
        {
            get
            {
                return ssid;
            }
            set
            {
                ssid = value;
            }
        }

        /// <summary>
        /// Tells type of AP... hole, Plantation, Yoshi
        /// </summary>
        public APType APType
        {
            get
            {
                return type;
            }
            // Only a Yoshi-to-Plantation change resets crops; every other transition keeps them.
            set
            {
                lastUpdate = DateTime.Now.Ticks;

                //a yoshi becoming a plantation starts without crops
                if (type == APType.Yoshi && value == APType.Plantation)
                {
                    crops = 0;
                }
                type = value;
            }
        }
        
        /// <summary>
        /// What kind of fruit I have
        /// </summary>
        public FruitType Fruit
        {
            get
            {
                return fruit;
            }
            set
            {
                lastUpdate = DateTime.Now.Ticks;
                fruit = value;
            }
        }

        #endregion
        #region Minor methods

        public APObject(String mac, String ssid, APType type)
        {
            this.mac = mac;
            this.ssid = ssid;
            this.type = type;
        }

        /// <summary>
        /// Returns byte array for the data.
        /// </summary>
        public byte[] ToByteArray()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            bw.Write(ssid);
            bw.Write((int)type);
            // FruitType values must fit in 0..255 to survive this byte cast.
            bw.Write((byte)fruit);
            foreach (FruitType w in wants)
                bw.Write((byte)w);
            bw.Write(crops);
            bw.Write(picked);
            bw.Write(this.Reseed);
            bw.Write(gp.X);
            bw.Write(gp.Y);
            bw.Write(this.Pinned ? (byte)1 : (byte)0);
            bw.Write(this.lastUpdate);
            bw.Write(this.privacy);
            bw.Close();

            // MemoryStream.ToArray still returns the data after the writer has closed the stream.
            return ms.ToArray();
        }

        /// <summary>
        /// Commits this object to the database
        /// </summary>
        public void Commit()
        {
            YoshiDatabase.AddOrUpdate(this, true);
        }

        /// <summary>
        /// Copies this into another APObject
        /// </summary>
        public void CopyTo(APObject apo)
        {
            apo.mac = this.mac;
            apo.ssid = this.ssid;
            apo.type = this.type;
            apo.crops = this.crops;
            apo.fruit = this.fruit;
            apo.picked = this.picked;
            apo.Version = this.Version;
            apo.Reseed = this.Reseed;
            apo.lastUpdate = this.lastUpdate;
            apo.privacy = this.privacy;

            Array.Copy(this.wants, 0, apo.wants, 0, WANTS_SIZE);
        }

        /// <summary>
        /// uses APObject.Mac to check for equality
        /// </summary>
        public override bool Equals(object obj)
        {
            // A non-APObject makes the cast throw, which returns false. A null argument fails on
            // a.Mac and also returns false.
            try
            {
                APObject a = (APObject)obj;
                return (a.Mac == this.Mac);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Use Mac to generate hashcode.
        /// </summary>
        public override int GetHashCode()
        {
            // Mac must be non-null before this object is hashed or used as a key.
            return this.Mac.GetHashCode();
        }

        /// <summary>
        /// Creates FruitType array from a semicolon delimeted string
        /// </summary>
        public static FruitType[] TempCreateFruitEnumArray(string wants)
        {
            string[] wantsArray = wants.Split(';');
            FruitType[] fta = new FruitType[wantsArray.Length];
            for (int i = 0; i < wantsArray.Length; i++)
            {
                fta[i] = (FruitType)EnumEx.Parse(typeof(FruitType), wantsArray[i]);
            }
            return fta;
        }

        /// <summary>
        /// Creates a semicolon delimited string of the wants array for transmission to server
        /// </summary>
        public String GetWantsServerString()
        {
            String wantsString = "";
            foreach (FruitType ft in this.wants)
                wantsString += ft.ToString() + ";";
            return wantsString.TrimEnd( new char[] { ';' } ) ;
        }

        /// <summary>
        /// Allows construction of APObject from bytearray... probably for very fast network transmission.
        /// </summary>
        public static APObject FromByteArray(string mac, byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            BinaryReader br = new BinaryReader(ms);

            // The MAC is supplied by the caller because ToByteArray never writes it. Read order
            // must match the write order field for field.
            APObject ret = new APObject(mac, br.ReadString(), (YoshiLib.APType)br.ReadInt32());
            ret.fruit = (YoshiLib.FruitType)br.ReadByte();
            for (int i = 0; i < WANTS_SIZE; ++i)
                ret.wants[i] = (YoshiLib.FruitType)br.ReadByte();
            ret.crops = br.ReadInt32();
            ret.picked = br.ReadInt32();
            ret.Reseed = br.ReadBoolean();
            ret.gp.x = br.ReadDouble();
            ret.gp.y = br.ReadDouble();
            ret.Pinned = br.ReadByte() == 1;
            ret.lastUpdate = br.ReadInt64();
            ret.privacy = br.ReadInt32();
            br.Close();

            return ret;
        }

        #endregion
    }

    /// <summary>
    /// A simple class for tracking objects that have not responded to recent pings
    /// </summary>
    public class TimeStampedAP
    {
        private DateTime timestamp;

        public Ndisuio.AccessPoint AP;

        public TimeStampedAP(Ndisuio.AccessPoint AP)
        {
            this.AP = AP;
            timestamp = DateTime.Now;
        }

        public DateTime TimeStamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                timestamp = value;
            }
        }
    }
}
