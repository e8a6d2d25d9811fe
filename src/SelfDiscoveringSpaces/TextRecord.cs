using System;
using System.Collections;
using System.IO;
using System.Text;

namespace SelfDiscoveringSpaces
{
	/// <summary>
	/// Wraps a Hastable for serialising.
	/// </summary>
	public class TextRecord
	{
		/// <summary>
		/// Representation of the key-value pairs.
		/// </summary>
		public Hashtable Entries = new Hashtable();

		/// <summary>
		/// Creates a new TextrRecord.
		/// </summary>
		public TextRecord()
		{
		}

		/// <summary>
		/// Formats the TextRecord as a key-value string
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// One "key: value" line per entry, in Hashtable enumeration order. Discoverer compares
			// these strings to detect changes.
			string ret = string.Empty;
			foreach(string key in Entries.Keys)
				ret = ret + key + ": " + Entries[key] + "\n";
			return ret;
		}

		/// <summary>
		/// Gets a byte array.
		/// </summary>
		/// <returns></returns>
		public byte[] ToBytes()
		{
			return Encoding.GetEncoding("iso-8859-1").GetBytes(ToBinaryString());

		}


		/// <summary>
		/// Gets a TextRecord from a byte array.
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static TextRecord FromBytes(byte[] bytes)
		{
			return FromBinaryString ( Encoding.GetEncoding("iso-8859-1").GetString(bytes, 0, bytes.Length) );
		}

		/// <summary>
		/// Creates a TextRecord from a string.
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static TextRecord FromBinaryString(string str)
		{
			MemoryStream ms = new MemoryStream();
			StreamWriter sw = new StreamWriter(ms, Encoding.GetEncoding("iso-8859-1"));
			sw.Write(str);
			sw.Flush();
			ms.Seek(0,0);
			BinaryReader reader = new BinaryReader(ms);
			TextRecord ret = new TextRecord();
			// PeekChar returns -1 at the end of the stream. Each entry is "key=value", split at the
			// first '=' only, so a value may contain '='. An entry without '=' throws, and a
			// repeated key keeps its last value.
			while(reader.PeekChar() >= 0)
			{
				string[] parts = reader.ReadString().Split("=".ToCharArray(), 2);
				ret.Entries[ parts[0] ] = parts[1];
			}
			reader.Close();
			sw.Close();
			return ret;

		}

		/// <summary>
		/// Gets the representation of the TextRecord as a string.
		/// </summary>
		/// <returns></returns>
		public string ToBinaryString()
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(ms);
			foreach(object key in Entries.Keys)
			{
				// Keys and values must be strings, or the casts throw. An empty record yields an
				// empty string.
				writer.Write(((string)key) + "=" + ((string)Entries[key]) );
			}
			writer.Flush();
			ms.Seek(0,0);
			StreamReader reader = new StreamReader(ms, Encoding.GetEncoding("iso-8859-1"));
			string str = reader.ReadToEnd();
			reader.Close();
			writer.Close();
			return str;
		}
	}
}
