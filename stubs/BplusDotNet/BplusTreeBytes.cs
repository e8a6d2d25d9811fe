// Stands in for BplusDotNet.BplusTreeBytes (the BplusDotNet B+ tree store): a sorted map from
// string keys to byte arrays kept in two files. Here the whole map lives in memory; Commit writes
// it out, the keys with their value offsets to the tree file and the values to the block file, and
// ReOpen or Recover reads back what was last committed, so uncommitted changes are lost. Keys are
// in ordinal order; a key longer than the key length the tree was created with is refused.
using System;
using System.Collections.Generic;
using System.IO;

namespace BplusDotNet
{
	public class BplusTreeBytes
	{
		private const string MAGIC = "BplusTreeBytes stand-in 1";

		private string treeFileName;
		private string blockFileName;
		private int keyLength;
		private SortedDictionary<string, byte[]> entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);

		private BplusTreeBytes(string treeFileName, string blockFileName)
		{
			this.treeFileName = treeFileName;
			this.blockFileName = blockFileName;
		}

		/// <summary>
		/// Creates an empty tree in the two files, replacing any there. cultureId, nodeSize and
		/// bufferSize shape the real tree's pages and do nothing here.
		/// </summary>
		public static BplusTreeBytes Initialize(string treeFileName, string blockFileName, int keyLength, int cultureId, int nodeSize, int bufferSize)
		{
			BplusTreeBytes tree = new BplusTreeBytes(treeFileName, blockFileName);
			tree.keyLength = keyLength;
			tree.Commit();
			return tree;
		}

		/// <summary>
		/// Opens a tree made by Initialize, as last committed.
		/// </summary>
		public static BplusTreeBytes ReOpen(string treeFileName, string blockFileName)
		{
			BplusTreeBytes tree = new BplusTreeBytes(treeFileName, blockFileName);
			tree.Load();
			return tree;
		}

		public byte[] this[string key]
		{
			get
			{
				byte[] value;
				if(!entries.TryGetValue(key, out value))
					throw new KeyNotFoundException("key not found: " + key);
				return value;
			}
			set
			{
				if(key.Length > keyLength)
					throw new ArgumentException("key longer than " + keyLength + ": " + key);
				entries[key] = value;
			}
		}

		public bool ContainsKey(string key)
		{
			return entries.ContainsKey(key);
		}

		public void RemoveKey(string key)
		{
			if(!entries.Remove(key))
				throw new KeyNotFoundException("key not found: " + key);
		}

		/// <summary>
		/// The smallest key, or null when the tree is empty.
		/// </summary>
		public string FirstKey()
		{
			foreach(string key in entries.Keys)
				return key;
			return null;
		}

		/// <summary>
		/// The smallest key after afterThisKey, or null when there is none.
		/// </summary>
		public string NextKey(string afterThisKey)
		{
			foreach(string key in entries.Keys)
			{
				if(string.CompareOrdinal(key, afterThisKey) > 0)
					return key;
			}
			return null;
		}

		/// <summary>
		/// Makes every change since the last commit permanent in the two files.
		/// </summary>
		public void Commit()
		{
			using(BinaryWriter tree = new BinaryWriter(File.Create(treeFileName)))
			using(BinaryWriter block = new BinaryWriter(File.Create(blockFileName)))
			{
				tree.Write(MAGIC);
				tree.Write(keyLength);
				tree.Write(entries.Count);
				foreach(KeyValuePair<string, byte[]> entry in entries)
				{
					tree.Write(entry.Key);
					tree.Write(block.BaseStream.Position);
					tree.Write(entry.Value.Length);
					block.Write(entry.Value);
				}
			}
		}

		/// <summary>
		/// Goes back to the last committed state. correctErrors has nothing to mend here.
		/// </summary>
		public void Recover(bool correctErrors)
		{
			Load();
		}

		/// <summary>
		/// Closes the tree; changes not committed are dropped.
		/// </summary>
		public void Shutdown()
		{
			entries.Clear();
		}

		private void Load()
		{
			entries.Clear();
			byte[] blocks = File.ReadAllBytes(blockFileName);
			using(BinaryReader tree = new BinaryReader(File.OpenRead(treeFileName)))
			{
				if(tree.ReadString() != MAGIC)
					throw new InvalidDataException(treeFileName + " is not a tree file");
				keyLength = tree.ReadInt32();
				int count = tree.ReadInt32();
				for(int i = 0; i < count; i++)
				{
					string key = tree.ReadString();
					long offset = tree.ReadInt64();
					byte[] value = new byte[tree.ReadInt32()];
					Array.Copy(blocks, offset, value, 0, value.Length);
					entries[key] = value;
				}
			}
		}
	}
}
