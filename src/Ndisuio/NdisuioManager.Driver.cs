using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Ndisuio
{
	public delegate void ScanCompleteEventHandler(AccessPoint[] aps);

	/// <summary>
	/// Driver requests. CTL_CODE(FILE_DEVICE_NETWORK, function, METHOD_BUFFERED,
	/// FILE_READ_ACCESS | FILE_WRITE_ACCESS).
	/// </summary>
	public enum IOCTL : uint
	{
		IOCTL_NDISUIO_OPEN_DEVICE		= 0x0012C800,
		IOCTL_NDISUIO_QUERY_OID_VALUE	= 0x0012C804,
		IOCTL_NDISUIO_QUERY_BINDING		= 0x0012C80C,
		IOCTL_NDISUIO_SET_OID_VALUE		= 0x0012C814,
		IOCTL_NDISUIO_SET_ETHER_TYPE	= 0x0012C818
	}

	public enum OID : uint
	{
		OID_GEN_MEDIA_CONNECT_STATUS	= 0x00010114,
		OID_802_3_CURRENT_ADDRESS		= 0x01010102,
		OID_802_11_SSID					= 0x0D010102,
		OID_802_11_INFRASTRUCTURE_MODE	= 0x0D010108,
		OID_802_11_AUTHENTICATION_MODE	= 0x0D010118,
		OID_802_11_BSSID_LIST_SCAN		= 0x0D01011A,
		OID_802_11_BSSID_LIST			= 0x0D010217
	}

	public enum NDIS_802_11_NETWORK_INFRASTRUCTURE
	{
		Ndis802_11IBSS = 0,
		Ndis802_11Infrastructure = 1,
		Ndis802_11AutoUnknown = 2
	}

	public enum NDIS_802_11_AUTHENTICATION_MODE
	{
		Ndis802_11AuthModeOpen = 0,
		Ndis802_11AuthModeShared = 1,
		Ndis802_11AuthModeAutoSwitch = 2,
		Ndis802_11AuthModeWPA = 3,
		Ndis802_11AuthModeWPAPSK = 4,
		Ndis802_11AuthModeWPANone = 5,
		Ndis802_11AuthModeWPA2 = 6,
		Ndis802_11AuthModeWPA2PSK = 7
	}

	/// <summary>
	/// The value queried starts at Data and may run on past it. The pointer is 4 bytes on the
	/// device and 8 on a 64-bit runtime, so the offset of Data is taken from the struct.
	/// </summary>
	public unsafe struct NDISUIO_QUERY_OID
	{
		public OID Oid;
		public char* ptcDeviceName;
		public uint Data;
	}

	/// <summary>
	/// The value set starts at Data and may run on past it.
	/// </summary>
	public unsafe struct NDISUIO_SET_OID
	{
		public OID Oid;
		public char* ptcDeviceName;
		public uint Data;
	}

	/// <summary>
	/// Offsets count from the start of this structure; lengths are in bytes of UTF-16.
	/// </summary>
	public struct NDISUIO_QUERY_BINDING
	{
		public uint BindingIndex;
		public uint DeviceNameOffset;
		public uint DeviceNameLength;
		public uint DeviceDescrOffset;
		public uint DeviceDescrLength;
	}

	public class MacAddress
	{
		private byte[] address;

		public MacAddress(byte[] address)
		{
			this.address = address;
		}

		/// <summary>
		/// Twelve lowercase hex digits with no separators, e.g. 000c6e9e9099.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(12);
			for(int i = 0; i < 6; i++)
				sb.Append(address[i].ToString("x2"));
			return sb.ToString();
		}
	}

	/// <summary>
	/// One entry of the driver's BSSID list.
	/// </summary>
	public class AccessPoint
	{
		private MacAddress mac;
		private string ssid;
		private int signalStrength;
		private int privacy;
		private NDIS_802_11_NETWORK_INFRASTRUCTURE infrastructureMode;

		/// <summary>
		/// Reads the NDIS_WLAN_BSSID_EX that starts at offset in list.
		/// </summary>
		internal AccessPoint(byte[] list, int offset)
		{
			byte[] address = new byte[6];
			Array.Copy(list, offset + 4, address, 0, 6);
			mac = new MacAddress(address);
			ssid = Encoding.UTF8.GetString(list, offset + 16, (int)BitConverter.ToUInt32(list, offset + 12));
			privacy = (int)BitConverter.ToUInt32(list, offset + 48);
			signalStrength = BitConverter.ToInt32(list, offset + 52);
			infrastructureMode = (NDIS_802_11_NETWORK_INFRASTRUCTURE)BitConverter.ToUInt32(list, offset + 92);
		}

		public MacAddress MAC
		{
			get {return mac;}
		}

		public string SSID
		{
			get {return ssid;}
		}

		/// <summary>
		/// In dBm, e.g. -55.
		/// </summary>
		public int SignalStrength
		{
			get {return signalStrength;}
		}

		/// <summary>
		/// 0 for an open network, non-zero for an encrypted one.
		/// </summary>
		public int Privacy
		{
			get {return privacy;}
		}

		public NDIS_802_11_NETWORK_INFRASTRUCTURE InfrastructureMode
		{
			get {return infrastructureMode;}
		}
	}

	public partial class NdisuioManager
	{
		/// <summary>
		/// Asks for binding 0, 1, ... until the driver answers ERROR_NO_MORE_ITEMS. Any other
		/// failure throws IOException.
		/// </summary>
		public static string[] AdaptorNames
		{
			get
			{
				ArrayList names = new ArrayList();
				unsafe
				{
					lock(WiFiLock)
					{
						fixed(byte *b = Buffer)
						{
							NDISUIO_QUERY_BINDING *pQueryBinding = (NDISUIO_QUERY_BINDING*)b;
							for(uint i = 0; ; i++)
							{
								pQueryBinding->BindingIndex = i;

								int bytes;
								if(!DeviceIoControl(DriverHandle, 
									IOCTL.IOCTL_NDISUIO_QUERY_BINDING, 
									new IntPtr(b), 
									sizeof(NDISUIO_QUERY_BINDING), 
									new IntPtr(b), 
									Buffer.Length, 
									out bytes, 
									IntPtr.Zero))
								{
									if(Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
										break;
									throw new IOException("NdisuioManager(AdaptorNames): " + GetLastErrorMessage());
								}

								// The length counts the terminating zero char, which is left off.
								string name = new string((char*)(b + pQueryBinding->DeviceNameOffset), 0, 
									(int)pQueryBinding->DeviceNameLength / sizeof(char));
								names.Add(name.TrimEnd('\0'));
							}
						}
					}
				}
				return (string[])names.ToArray(typeof(string));
			}
		}

		/// <summary>
		/// Reads the results of the last scan (see StartAPScan). A failed query throws IOException.
		/// </summary>
		public static AccessPoint[] GetAPList()
		{
			// NDIS_802_11_BSSID_LIST_EX: the number of entries, then the entries, each one Length
			// bytes long.
			byte[] list = QueryOid(OID.OID_802_11_BSSID_LIST);
			AccessPoint[] aps = new AccessPoint[BitConverter.ToUInt32(list, 0)];
			int offset = 4;
			for(int i = 0; i < aps.Length; i++)
			{
				aps[i] = new AccessPoint(list, offset);
				offset += (int)BitConverter.ToUInt32(list, offset);
			}
			return aps;
		}

		/// <summary>
		/// The network the adapter is joined to. Setting a name longer than 32 bytes is refused by
		/// the driver with an IOException.
		/// </summary>
		public static string SSID
		{
			get
			{
				// NDIS_802_11_SSID: SsidLength, then 32 bytes of name.
				byte[] ssid = QueryOid(OID.OID_802_11_SSID);
				return Encoding.UTF8.GetString(ssid, 4, (int)BitConverter.ToUInt32(ssid, 0));
			}
			set
			{
				byte[] name = Encoding.UTF8.GetBytes(value);
				unsafe
				{
					lock(WiFiLock)
					{
						fixed(byte *b = Buffer)
						{
							NDISUIO_SET_OID *pSetOid = (NDISUIO_SET_OID*)b;
							pSetOid->Oid = OID.OID_802_11_SSID;

							byte *data = (byte*)&pSetOid->Data;
							*(uint*)data = (uint)name.Length;
							Marshal.Copy(name, 0, new IntPtr(data + 4), name.Length);

							char[] dev = CurrentDevice.ToCharArray();
							fixed(char *devPtr = dev)
							{
								pSetOid->ptcDeviceName = devPtr;

								int bytes;
								if(!DeviceIoControl(DriverHandle, 
									IOCTL.IOCTL_NDISUIO_SET_OID_VALUE, 
									new IntPtr(b), 
									(int)(data - b) + 36, 
									new IntPtr(b), 
									0, 
									out bytes, 
									IntPtr.Zero))
								{
									throw new IOException("WiFiMan: " + GetLastErrorMessage());
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The adapter's own address.
		/// </summary>
		public static MacAddress PhysicalAddress()
		{
			byte[] address = new byte[6];
			Array.Copy(QueryOid(OID.OID_802_3_CURRENT_ADDRESS), address, 6);
			return new MacAddress(address);
		}

		/// <summary>
		/// Queries oid on the current device and returns a copy of the value the driver wrote at
		/// Data. A failed query throws IOException carrying the system message.
		/// </summary>
		unsafe private static byte[] QueryOid(OID oid)
		{
			lock(WiFiLock)
			{
				fixed(byte *b = Buffer)
				{
					NDISUIO_QUERY_OID *pQueryOid = (NDISUIO_QUERY_OID*)b;
					pQueryOid->Oid = oid;

					int bytes;
					if(!DoQuery(pQueryOid, b, out bytes))
						throw new IOException("NdisuioManager: " + GetLastErrorMessage());

					// The byte count returned includes the header before Data.
					byte *data = (byte*)&pQueryOid->Data;
					byte[] value = new byte[bytes - (int)(data - b)];
					Marshal.Copy(new IntPtr(data), value, 0, value.Length);
					return value;
				}
			}
		}
	}
}
