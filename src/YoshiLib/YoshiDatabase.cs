using System;
using System.IO;
using System.Globalization;
using System.Collections;
using BplusDotNet;
using OpenNETCF.IO;
using YoshiLib.YoshiGameControls;

namespace YoshiLib {
	/// <summary>
	/// This class provides an interface to the bplustree database functionality
	/// </summary>
	public class YoshiDatabase {

		/// <summary>
		/// The tree files are created with these values. ReOpen takes only the file names, so
		/// changing them affects only newly created files.
		/// </summary>
		private static int nodesize = 6;
		private static int keysize = 12;
		private static int buffersize = 77;
		/// <summary>
		/// Both tree file pairs live in this folder, so set it before the first create or open.
		/// </summary>
		public static string dbFolder = "\\";
		
		private static string yoshitreefilename = "BPDNyoshitree.dat";
		private static string yoshiblockfilename = "BPDNyoshiblock.dat";
		private static string dirtytreefilename = "BPDNydirtytree.dat";
		private static string dirtyblockfilename = "BPDNdirtyblock.dat";
		/// <summary>
		/// yoshibpt maps a MAC string to an APObject's bytes. dirtybpt holds the MACs the user
		/// changed that are not yet synced, each with the value {1}.
		/// </summary>
		private static BplusTreeBytes yoshibpt = null;
		private static BplusTreeBytes dirtybpt = null;

		private static bool yoshiConnOpen = false;

		private static object locker = new object();
		

		/// <summary>
		/// This method simply initializes the bplustree database file setup
		/// </summary>
		public static void CreateDbFile() {
			// Builds both empty trees and shuts them down at once. They are opened later through
			// GetConnection.
			int lcid = CultureInfo.InvariantCulture.LCID; //locale
			string filename = Path.Combine(dbFolder, yoshitreefilename);
			string blockfilename = Path.Combine(dbFolder, yoshiblockfilename);
			yoshibpt = BplusTreeBytes.Initialize(filename, blockfilename, keysize, lcid, nodesize, buffersize);
			yoshibpt.Shutdown();

			filename = Path.Combine(dbFolder, dirtytreefilename);
			blockfilename = Path.Combine(dbFolder, dirtyblockfilename);
			dirtybpt = BplusTreeBytes.Initialize(filename, blockfilename, keysize, lcid, nodesize, buffersize);
			dirtybpt.Shutdown();

		}
		
		/// <summary>
		/// This method makes a connection and leaves it open
		/// </summary>
		public static void GetConnection() {
			// Repeated calls while open do nothing, so callers may call this without checking
			// first.
			if (yoshiConnOpen) return;
			string filename = Path.Combine(dbFolder, yoshitreefilename);
			string blockfilename = Path.Combine(dbFolder, yoshiblockfilename);
			yoshibpt = BplusTreeBytes.ReOpen(filename, blockfilename);
			
			filename = Path.Combine(dbFolder, dirtytreefilename);
			blockfilename = Path.Combine(dbFolder, dirtyblockfilename);
			dirtybpt = BplusTreeBytes.ReOpen(filename, blockfilename);

			yoshiConnOpen = true;
		}

		/// <summary>
		/// This method will close the connection to the database
		/// </summary>
		public static void Close() {
			if (!yoshiConnOpen) return;
			yoshibpt.Shutdown();
			dirtybpt.Shutdown();
			yoshiConnOpen = false;
		}
		
		/// <summary>
		/// This method will add an Access Point to the database, if an access 
		/// point with that mac already exists it will simply update the 
		/// accesspoint information with the received information
		/// </summary>
		/// <param name="ap">An access point object to add or update</param>
		/// <param name="makeDirty">true if this is something the user did</param>
		/// <returns>true, unless it theres an error</returns>
		public static bool AddOrUpdate(APObject ap, bool makeDirty) {
			// Opens on entry and closes before returning. This is the only method here that takes
			// locker.
			lock (locker) {
				GetConnection();
				try {
					// The record is committed before the dirty mark, so a failure between the two
					// leaves the change saved but not queued for sync.
					yoshibpt[ap.Mac] = ap.ToByteArray();
					yoshibpt.Commit();
			
					if (makeDirty) {
						dirtybpt[ap.Mac] = new byte[]{1};
						dirtybpt.Commit();
					}
				} catch (Exception e){
					throw e;
				}
				Close();
				return true;
			}
		}

		/// <summary>
		/// This method will get a list of all the dirty mac addresses into an 
		/// ArrayList
		/// </summary>
		/// <returns>An Arraylist of the dirty mac addresses that are in the 
		/// database</returns>
		public static ArrayList GetDirtyMacs() {
			GetConnection();
			int counter = 0;
			ArrayList macList = new ArrayList();
			// With no dirty keys this returns null, not an empty list, so callers must test for
			// null. Keys come back in the tree's key order.
			string key = dirtybpt.FirstKey();
			if (key == null) {
				Close();
				return null;
			}
			counter++;
			try {
				macList.Add(key);
				while ((key = dirtybpt.NextKey(key)) != null) {
					counter++;
					macList.Add(key);
				}
			} catch (Exception e) {
				throw e;
			}
			Close();
			return macList;
		}


		/// <summary>
		/// This method will retrieve all the accesspoints in the database and 
		/// return them in the form of a Hashtable
		/// </summary>
		/// <returns>A hashtable of all the accesspoints with their macs as the 
		/// key and APObjects as the values</returns>
		public static Hashtable GetAll() {
			GetConnection();
			Hashtable aps = new Hashtable();
			// Runs the tree's recovery, with corrections enabled, before scanning.
			yoshibpt.Recover(true);
			string key = yoshibpt.FirstKey();
			// An empty store gives an empty table, unlike GetDirtyMacs, which gives null.
			if (key == null) {
				Close();
				return aps;
			}
			APObject ap = APObject.FromByteArray(key, yoshibpt[key]);
			aps[key] = ap;

			while ((key = yoshibpt.NextKey(key)) != null) {
				aps[key] = APObject.FromByteArray(key, yoshibpt[key]);
			}
			Close();
			return aps;
		}

		/// <summary>
		/// This method removes a list of macs from the dirty list e.g. its 
		/// simply telling us that we dont need to sync them anymore because 
		/// theyve been synced
		/// </summary>
		/// <param name="macs">A list of macs to remove from the dirty table</param>
		/// <returns>returns the number of macs removed</returns>
		public static int RemoveDirty(ArrayList macs) {
			GetConnection();
			int numMacsRemoved = 0;
			foreach (string mac in macs) {
				try {
					// Each key is committed on its own, so earlier removals stay if a later one
					// fails. A key that fails is logged and not counted.
					dirtybpt.RemoveKey(mac);
					dirtybpt.Commit();
					numMacsRemoved++;
				} catch (Exception e) {
					DebugWriter.WriteLine("error removing key " + mac + "\n" + e.Message);
				}
			}
			Close();
			return numMacsRemoved;
		}

		/// <summary>
		/// This method removes just 1 mac from the dirty list
		/// </summary>
		/// <param name="mac">The mac address of what should be removed</param>
		public static void RemoveDirtyMac(string mac) {
			GetConnection();

			try {
				dirtybpt.RemoveKey(mac);
				dirtybpt.Commit();
			} catch (Exception e) {
				DebugWriter.WriteLine("error removing key " + mac + "\n" + e.Message);
			}

			Close();
		}

		/// <summary>
		/// This method clears all entries in the database
		/// </summary>
		public static void ClearAllEntries() {
			int lcid = CultureInfo.InvariantCulture.LCID; //locale
			string filename = Path.Combine(dbFolder, yoshitreefilename);
			string blockfilename = Path.Combine(dbFolder, yoshiblockfilename);
			if (!File.Exists(filename)) {
				return;
			}
			// yoshibpt must already hold a tree from an earlier call in this process. Only the
			// main tree files are deleted here, and CreateDbFile then initializes both trees
			// again.
			yoshibpt.Shutdown();
			File.Delete(filename);
			File.Delete(blockfilename);
			CreateDbFile();
		}

		/// <summary>
		/// This method gets all the aps in the database that are also in the 
		/// access point hashtable
		/// </summary>
		/// <param name="data">The hashtable of "all access points"</param>
		/// <returns>Array of APObjects</returns>
		public static APObject[] GetAccessPoints(Hashtable data) {
			GetConnection();
			ArrayList aps = new ArrayList();
			foreach (Ndisuio.AccessPoint ap in data.Values) {
				// Stored keys must use the same string form as MAC.ToString(). Scanned access
				// points with no stored record are left out.
				if (yoshibpt.ContainsKey(ap.MAC.ToString())) {
					aps.Add(APObject.FromByteArray(ap.MAC.ToString(), yoshibpt[ap.MAC.ToString()]));
				}
			}
			Close();
			return (APObject[])aps.ToArray(typeof(APObject));
		}

		/// <summary>
		/// This method gets a specific AP from the database
		/// </summary>
		/// <param name="mac">The mac of the ap you want</param>
		/// <returns></returns>
		public static APObject GetAPObject(string mac) {
			GetConnection();
			// An unknown mac gives null.
			if (!yoshibpt.ContainsKey(mac)) {
				Close();
				return null;
			}

			byte[] apbytes = yoshibpt[mac];
			Close();
			return APObject.FromByteArray(mac, apbytes);
		}

		/// <summary>
		/// This method checks to see if the databases exist!
		/// </summary>
		/// <returns>true if the database exists</returns>
		public static bool DatabaseExists() {
			// Only the main tree's files are checked, not the dirty tree's.
			return File.Exists(Path.Combine(dbFolder, yoshitreefilename)) &&
				File.Exists(Path.Combine(dbFolder, yoshiblockfilename));
		}
	}
}
