// Stands in for OpenNETCF.Win32.Registry and OpenNETCF.Win32.RegistryKey (OpenNETCF Smart Device
// Framework): the device registry, handed on to Microsoft.Win32 (Mono's registry here). Key paths
// are trimmed of leading and trailing backslashes, since the game writes one key as
// "\\Software\\FeedingYoshi", "Software\\FeedingYoshi" and "SOFTWARE\\FeedingYoshi\\".
// Close writes the key out but leaves Mono's key open: Mono shares one handle among every open
// key of a path, and closing one of them makes the others read nothing and throw on writes, where
// on the device each stays usable until closed itself (the game often leaves keys open).
using System;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// The root keys the game opens.
	/// </summary>
	public sealed class Registry
	{
		private Registry()
		{
		}

		public static readonly RegistryKey LocalMachine = new RegistryKey(Microsoft.Win32.Registry.LocalMachine);
		public static readonly RegistryKey ClassesRoot = new RegistryKey(Microsoft.Win32.Registry.ClassesRoot);
		public static readonly RegistryKey CurrentUser = new RegistryKey(Microsoft.Win32.Registry.CurrentUser);
	}

	/// <summary>
	/// A registry key, wrapping a Microsoft.Win32 key.
	/// </summary>
	public sealed class RegistryKey
	{
		private Microsoft.Win32.RegistryKey key;

		internal RegistryKey(Microsoft.Win32.RegistryKey key)
		{
			this.key = key;
		}

		/// <summary>
		/// Opens the sub key, creating it when missing.
		/// </summary>
		public RegistryKey CreateSubKey(string subkey)
		{
			return new RegistryKey(key.CreateSubKey(subkey.Trim('\\')));
		}

		public object GetValue(string name, object defaultValue)
		{
			return key.GetValue(name, defaultValue);
		}

		public void SetValue(string name, object value)
		{
			key.SetValue(name, value);
		}

		/// <summary>
		/// Writes the key's values out; other open keys of the same path stay usable.
		/// </summary>
		public void Close()
		{
			key.Flush();
		}
	}
}
