/*
 * Maps an access-point id to a display name taken from two embedded text resources, one name per
 * line. init must run before getName is used for Yoshi or Plantation ids, because both arrays are
 * null until then. Within a run, the same id always gets the same name, because the index comes
 * from the id's string hash.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using OpenNETCF.Windows.Forms;
using System.Reflection;

namespace YoshiLib.YoshiGameControls
{
	public class YoshiNamer
	{
		private static string[] yoshiNames;
		private static string[] plantationNames;

		private static string executingPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

		public YoshiNamer()
		{
		}

		public static void init() {
			ArrayList yNames = new ArrayList();
            string str;
			StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("FeedingYoshi.yoshinames.txt"));
			while ((str = sr.ReadLine()) != null) {
				yNames.Add(str);
			}
			yoshiNames = (string[])yNames.ToArray(typeof(string));
			sr.Close();

			yNames = new ArrayList();
			sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("FeedingYoshi.plantationnames.txt"));
			while ((str = sr.ReadLine()) != null) {
				yNames.Add(str);
			}
			plantationNames = (string[])yNames.ToArray(typeof(string));
			sr.Close();
		}


		/// <summary>
		/// Hole ids get an empty string; any type without its own case gets the id back unchanged.
		/// </summary>
		public static string getName(string id, APType aptype) {
			switch (aptype) {
				case APType.Yoshi:
					return getYoshiName(id);
				case APType.Plantation:
					return getPlantationName(id);
				case APType.Hole:
					return "";
				default:
					return id;
			}
		}

		private static string getYoshiName(string id) {
			// A hash equal to int.MinValue makes Math.Abs throw OverflowException.
			int idNum = id.GetHashCode();
			idNum = Math.Abs(idNum);
			// This works out to plain modulo. For example, a hash of -1234 with 500 names gives
			// 1234, then 1234 % 500 = 234. An empty resource leaves a length of 0, and the modulo
			// then throws DivideByZeroException.
			idNum = (idNum>=yoshiNames.Length)?idNum%yoshiNames.Length:idNum;
			return yoshiNames[idNum];
		}

		private static string getPlantationName(string id) {
			int idNum = id.GetHashCode();
			idNum = Math.Abs(idNum);
			idNum = (idNum>=plantationNames.Length)?idNum%plantationNames.Length:idNum;
			return plantationNames[idNum];
		}
	}
}
