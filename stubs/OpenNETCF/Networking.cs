// Stands in for OpenNETCF.Net.Networking, AdapterCollection and Adapter (OpenNETCF Smart Device
// Framework): the device's network adapters. Here the device has one adapter, the Linux interface
// named by WLAN_INTERFACE, with its first IPv4 address; none when WLAN_INTERFACE is unset (or
// names no interface), so nothing is broadcast.
using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace OpenNETCF.Net
{
	public sealed class Networking
	{
		private Networking()
		{
		}

		public static AdapterCollection GetAdapters()
		{
			AdapterCollection adapters = new AdapterCollection();
			string name = Environment.GetEnvironmentVariable("WLAN_INTERFACE");
			if(name == null || name == "")
				return adapters;
			foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if(ni.Name != name)
					continue;
				foreach(UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
				{
					if(ua.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						adapters.Add(new Adapter(ua.Address.ToString(), ua.IPv4Mask.ToString()));
						break;
					}
				}
			}
			return adapters;
		}
	}

	public class AdapterCollection : CollectionBase
	{
		internal void Add(Adapter adapter)
		{
			List.Add(adapter);
		}

		public Adapter this[int index]
		{
			get { return (Adapter)List[index]; }
		}
	}

	public class Adapter
	{
		private string currentIpAddress;
		private string currentSubnetMask;

		internal Adapter(string currentIpAddress, string currentSubnetMask)
		{
			this.currentIpAddress = currentIpAddress;
			this.currentSubnetMask = currentSubnetMask;
		}

		/// <summary>
		/// Dotted IPv4 address.
		/// </summary>
		public string CurrentIpAddress
		{
			get { return currentIpAddress; }
		}

		/// <summary>
		/// Dotted IPv4 subnet mask.
		/// </summary>
		public string CurrentSubnetMask
		{
			get { return currentSubnetMask; }
		}
	}
}
