using System;
using System.IO;

namespace YoshiLib
{
    //<summary>Represents a relationship between two Access Points</summary>
    public class AccessPointLink
    {
        // We store the first AP's MAC address alphabetically before the second to prevent duplicate entries in the table.
        public string macFrom;
        public string macTo;
        public double distance;
        // The more updates a link has, the more useful it is. This primarily happens if 
        // we scan twice on an AP.
        public int numUpdates;

        // Generate the key for this link
        public static string GenerateKey(string macFrom, string macTo)
        {
            string mac1;
            string mac2;
            // Both argument orders give the same key. For example, ("B","A") and ("A","B") both
            // give "AB", which matches macFrom + macTo of a stored link.
            if (macFrom.CompareTo(macTo) < 0)
            {
                mac1 = macFrom;
                mac2 = macTo;
            }
            else
            {
                mac2 = macFrom;
                mac1 = macTo;
            }

            // The key is a plain concatenation with no separator, so it stays unique only while
            // the MAC strings have a fixed, equal length.
            return mac1 + mac2;
        }

        public AccessPointLink(string macFrom, string macTo, double distance, int numUpdates)
        {
            // Swap the Mac's if necessary
            string mac1;
            string mac2;
            // This must use the same comparison as GenerateKey, so that macFrom + macTo equals the
            // link's key.
            if (macFrom.CompareTo(macTo) < 0)
            {
                mac1 = macFrom;
                mac2 = macTo;
            }
            else
            {
                mac2 = macFrom;
                mac1 = macTo;
            }

            this.macFrom = mac1;
            this.macTo = mac2;
            this.distance = distance;
            this.numUpdates = numUpdates;
        }

        // Update the link into the LinkDB
        public void Commit()
        {
            LinksDatabase.AddOrUpdate(this);
        }

        // Convert to Byte Array
        public byte[] ToByteArray()
        {
            // The layout is an 8-byte double distance followed by a 4-byte int numUpdates, 12
            // bytes in total. The MACs are not stored here and must be passed to FromByteArray.
            MemoryStream s = new MemoryStream();
            BinaryWriter w = new BinaryWriter(s);
            w.Write(distance);
            w.Write(numUpdates);
            w.Close();
            return s.ToArray();
        }

        // Create AccessPointLink From Byte Array
        public static AccessPointLink FromByteArray(string macFrom, string macTo, byte[] data)
        {
            MemoryStream s = new MemoryStream(data);
            BinaryReader r = new BinaryReader(s);
            // Fields are read back in the order ToByteArray writes them. Data shorter than 12
            // bytes throws EndOfStreamException.
            AccessPointLink link = new AccessPointLink(macFrom, macTo, r.ReadDouble(), r.ReadInt32());
            r.Close();
            return link;
        }
    }
}
