/*
 * Caches the game's images in one static table keyed by id, read from PNG resources embedded in
 * the executing assembly as "FeedingYoshi.YoshiImages.<id>.png". init fills the table up front
 * with every non-seed FruitType name plus the fixed names in loads, and throws on the first
 * missing resource. GetImage reads the table, and loads and caches any id not yet present. init
 * has to run before any GetImage call, since the table stays null until then.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Collections;

using SelfDiscoveringSpaces;


namespace YoshiLib.YoshiGameControls
{
	/// <summary>
	/// Used to provide access to all images by there id
	/// To get an image call GetImage
	/// </summary>
	public class Images
	{
		private static String EXECUTING_DIR = Path.GetDirectoryName( Assembly.GetExecutingAssembly().
			GetModules()[0].FullyQualifiedName );
		private static Hashtable images;

		/// <summary>
		/// These ids are loaded by init besides the fruit images; each must be embedded, or init
		/// throws.
		/// </summary>
		private static readonly string[] loads =	{		"landscape",      
																"plantationbg",
																"plantation"     ,
																"wireless"       ,
																"question"       ,
																"fav"            ,
																"favno"          ,
																"map",
																"tree",
																"wirelessghost",
																"treeanimation",
																"arrow",
																"pushpin",
																"pin",
																"acorn",
																"zoomi_32",
																"zoomo_32",
																"peer_16",
																"swap_16",
																"back_16",
																"null",
																"feed",
																"back_16_Inactive",
																"peerHighlight_16",
																"connect",
																"seed",
																"Swap",
																"Visit",
																"Search",
																"Yoshi",
																"zoomTo",
																"list"

			};

		public static void init()
		{
			images						= new Hashtable();

			//add null to images
			images["null"]				= new Bitmap(1,1);

			
			System.Enum[] fruits = OpenNETCF.EnumEx.GetValues(typeof(FruitType));
			foreach( Enum myCode in fruits) 
			{
				// Seed values get no entry of their own; GetImage(FruitType) maps them to their
				// base fruit's image.
				if (myCode.ToString().IndexOf("seed")>-1)
					continue;
				Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FeedingYoshi.YoshiImages."+ myCode.ToString()+".png");
				if (stream==null) 
					throw new Exception("You are missing "+myCode.ToString()+".png or "+myCode.ToString()+"sel.png");
				Bitmap img = new Bitmap(stream);
				images[myCode.ToString()]		= img;
			}

			//now add any other images
			foreach (string str in loads)
			{
				Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FeedingYoshi.YoshiImages."+ str +".png");
				if (stream==null) 
					throw new Exception("You are missing "+str+".png");
				Bitmap img = new Bitmap(stream);
				images[str]				= img;
			}
		}


		/// <summary>
		/// Returns a image for the passed ID.
		/// </summary>
		/// <param name="str">The ID of the requested image. </param>
		public static Image GetImage(string str)
		{
			Image im = (Image)images[str];
			if (im == null)
			{
				try
				{
					// A missing resource gives a null stream, so the Bitmap constructor fails and
					// the catch turns that into the "missing" exception; nothing is cached for
					// that id.
					Bitmap img = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("FeedingYoshi.YoshiImages."+ str +".png"));
					images[str]	= img;
					return (Image)images[str];
				}
				catch
				{
					throw new Exception("You are missing "+str+".png");
				}
			}
			return im;
		}
		public static Image GetImage(FruitType ft)
		{
			string id = OpenNETCF.EnumEx.GetName(typeof(FruitType),ft);
			// "_seed" is stripped from the enum name, so a value named X_seed is drawn with the
			// image for X.
			return GetImage(id.Replace("_seed",""));
		}
	}
}
