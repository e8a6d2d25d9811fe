using System;
using OpenNETCF;

namespace YoshiLib
{
	public class Hasher
	{
		private static Random random = new Random();

		/// <summary>
		/// Returns a FruitType identical to the one specified with 60% chance.  Returns a 
		/// random FruitType with 40% chance.
		/// </summary>
		/// <returns>One of the enumerated members of the FruitType enum.</returns>
		public static FruitType GetRandomFood(FruitType fav)
		{
			// Next(10) returns 0 to 9, and six of those values (0 to 5) return the favourite,
			// which gives 60%.
			if (random.Next(10) <= 5)
				return fav;

			string name = "";
			FruitType result;
			// Redraw until the fruit's name does not end in "seed", so seeds are never offered.
			do {
				Array values = EnumEx.GetValues(typeof(FruitType));
				int idx = random.Next(values.Length);
				result = (FruitType)values.GetValue(idx);
				name = result.ToString();
			} while (name.EndsWith("seed"));
			return result;
		}

		/// <summary>
		/// Uses the MACAddress's HashCode as a basis to determine a favourite food.  The 
		/// food's identifier should always be consistent.
		/// </summary>
		public static FruitType GetFavourite(string mac)
		{
			// Only fruits whose names do not end in "seed" can be a favourite. At least one must
			// exist, or the modulo below divides by zero.
			Array values = EnumEx.GetValues(typeof(FruitType));
			System.Collections.ArrayList fruits = new System.Collections.ArrayList();
			foreach(Enum value in values) 
			{
				FruitType ft = (FruitType)value;
				if (!ft.ToString().EndsWith("seed"))
					fruits.Add(ft);
			}

			int hash = mac.GetHashCode();
			// The remainder can be negative, and Abs brings it into 0 to Count-1. For example, a
			// hash of -7 with 5 fruits gives -2, so index 2.
			hash = Math.Abs(hash % fruits.Count);
			return (FruitType)fruits[hash];
		}
	}
}
