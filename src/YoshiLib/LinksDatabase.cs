using System;
using System.Collections;
using System.IO;
using BplusDotNet;
using System.Globalization;

namespace YoshiLib
{
	/// <summary>
	/// Keys are the source MAC followed by the destination MAC, 24 characters in all (keysize).
	/// Each MAC must be exactly 12 characters, because reads split the key at 12.
	/// </summary>
	public class LinksDatabase
	{
		private static int nodesize = 6;  //How many keys to wire in each node
		private static int keysize = 24;  //What size the keys are themselves
		private static int buffersize = 20; //How many nodes to buffer in memory

		//Strings that will be reset when the OS is defined... allows for
		// differentiation between systems.
		public static string dbFolder = "\\";
		static string linkstreefilename = "BPDNlinkstree.dat";  
		static string linksblockfilename = "BPDNlinksblock.dat";
		
		//The main POINTER to the b+ tree.  Just leave this at null always, selecting from
		//that table should automatically recreate the connection if it's necessary.
		static BplusDotNet.BplusTreeBytes linksbpt = null;

		//Whether or not the db is currently open.
		static private bool linksConnOpen = false;

		public static void CreateDbFile() 
		{
			int lcid = CultureInfo.InvariantCulture.LCID;

			string pathToTreeFile = Path.Combine(dbFolder, linkstreefilename);
			string pathToBlkFile = Path.Combine(dbFolder, linksblockfilename);

			// Creates empty files, then shuts them down. Later calls reopen them through
			// GetConnection, and linksConnOpen stays false.
			linksbpt = BplusTreeBytes.Initialize(pathToTreeFile, pathToBlkFile, 
				keysize, lcid, nodesize, buffersize);

			linksbpt.Shutdown();
		}

		public static void GetConnection() 
		{
			//Check to see if already connected... if so, just exit.
			if (linksConnOpen)
				return;

			string pathToTreeFile = Path.Combine(dbFolder, linkstreefilename);
			string pathToBlkFile = Path.Combine(dbFolder, linksblockfilename);

			//If not connected, reconnect.
			linksbpt = BplusTreeBytes.ReOpen(pathToTreeFile, pathToBlkFile);
			// Set only after ReOpen succeeds, so a failed open leaves the store marked closed.
			linksConnOpen = true;
		}

		public static void Close() 
		{
			//Again, don't close if not expressly open
			if (!linksConnOpen)
				return;
			linksbpt.Shutdown();
			linksConnOpen = false;
		}

		public static bool AddOrUpdate(AccessPointLink ap)
		{
			GetConnection();
			
			try 
			{
				// The indexer overwrites an existing key, so the same pair of MACs updates the
				// entry in place.
				linksbpt[ap.macFrom + ap.macTo] = ap.ToByteArray();
				// Commit before Close, or the write is not kept.
				linksbpt.Commit();
			} 
			catch (Exception e) 
			{
				throw e;
			}

			Close();
			return true;
		}

		public static Hashtable GetAllAccessPointLinks() 
		{
			GetConnection();
			Hashtable res = new Hashtable();
			
			string k = linksbpt.FirstKey();
			if (k == null)
			{
				Close();
				return res;
			}
			AccessPointLink b = AccessPointLink.FromByteArray(k.Substring(0, 12), 
				k.Substring(12, 12), linksbpt[k]);
			res[k] = b;
			
			while ((k = linksbpt.NextKey(k)) != null)
				res[k] = AccessPointLink.FromByteArray(k.Substring(0, 12), 
					k.Substring(12, 12), linksbpt[k]);
			
			Close();
			return res;
		}

		public static void ClearAllEntries() 
		{
			int lcid = CultureInfo.InvariantCulture.LCID;
			string pathToTreeFile = Path.Combine(dbFolder, linkstreefilename);
			string pathToBlkFile = Path.Combine(dbFolder, linksblockfilename);

			if (!File.Exists(pathToTreeFile))
				return;

			// Shut the tree first so the files are released before they are deleted.
			Close();
			File.Delete(pathToTreeFile);
			File.Delete(pathToBlkFile);

			CreateDbFile();
		}

		public static APObject[] GetAccessPoints(Hashtable data)
		{
			GetConnection();

			ArrayList list = new ArrayList();
			foreach (Ndisuio.AccessPoint v in data.Values) 
			{
				if (linksbpt.ContainsKey(v.MAC.ToString())) 
					list.Add(APObject.FromByteArray(v.MAC.ToString(), linksbpt[v.MAC.ToString()]));
			}

			Close();
			return (APObject[])list.ToArray(typeof(APObject));
		}

		public static AccessPointLink GetAccessPointLink(string fromMac, string toMac) 
		{
			GetConnection();

			if (!linksbpt.ContainsKey(fromMac + toMac))
			{
				Close();
				return null;
			}

			byte[] res = linksbpt[fromMac + toMac];
			Close();
			return AccessPointLink.FromByteArray(fromMac, toMac, res);
		}

		public static bool DatabaseExists() 
		{
			string pathToTreeFile = Path.Combine(dbFolder, linkstreefilename);
			string pathToBlkFile = Path.Combine(dbFolder, linksblockfilename);
			// Both files are required; one of them alone does not count as a database.
			return File.Exists(pathToTreeFile) && File.Exists(pathToBlkFile);
		}
	}
}
