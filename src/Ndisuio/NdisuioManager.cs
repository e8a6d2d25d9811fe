/*
 * Opens the NDISUIO driver through coredll P/Invoke and sends it IOCTLs to query and set OIDs on a
 * named network adapter: connection status, authentication mode, infrastructure mode and starting
 * an access-point scan. The fields here are static: one driver handle, one current adapter name
 * and one 10240-byte Buffer that the OID calls overlay with a request struct. Init opens the
 * handle, CurrentDevice must then be set before any OID call, and Close releases the handle and
 * clears the name. Init and the driver calls hold WiFiLock, and failed sets and queries throw
 * IOException carrying GetLastErrorMessage.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CameraManager;

namespace Ndisuio
{
	/// <summary>
	/// Class for detecting new networks.
	/// </summary>
	public partial class NdisuioManager
	{
		#region Interop Defines/Structures/Methods

		private const UInt32 GENERIC_READ	            = 0x80000000;
		private const UInt32 GENERIC_WRITE	            = 0x40000000;
		private const UInt32 OPEN_EXISTING		        = 3;
		private const UInt32 FILE_ATTRIBUTE_NORMAL	    = 0x00000080;
		private const int INVALID_HANDLE_VALUE          = -1;
		private const int FORMAT_MESSAGE_FROM_SYSTEM    = 0x00001000;
		private const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
		private const int ERROR_NO_MORE_ITEMS           = 259;       //no device ioctl is not supported
		private const int FILE_FLAG_OVERLAPPED          = 0x40000000;

		/// <summary>
		/// Device name that Init passes to CreateFile.
		/// </summary>
		private const string NDIS_FILE_NAME = "UIO1:";

		/// <summary>
		/// The in and out buffers are raw pointers into pinned managed arrays, so every call below
		/// runs inside a fixed block.
		/// </summary>
		[DllImport("coredll.dll", SetLastError=true)]
		private static extern bool DeviceIoControl(
			IntPtr hDevice,
			IOCTL dwIoControlCode,
			IntPtr lpInBuffer,
			int nInBufferSize,
			IntPtr lpOutBuffer,
			int nOutBufferSize,
			out int lpBytesReturned,
			IntPtr lpOverlapped);

		[DllImport("coredll.dll", SetLastError = true)]
		private static extern bool ReadFile(IntPtr hFile, 
			IntPtr lpBuffer,
			int nNumberOfBytesToRead,
			out int lpNumberOfBytesRead,
			IntPtr lpOverlapped);

		[DllImport("coredll.dll", SetLastError= true)]		
		private static extern IntPtr CreateFile(
			String FileName,
			UInt32 DesiredAccess,
			UInt32 ShareMode,
			UInt32 SecurityAttributes,
			UInt32 CreationDisposition,
			UInt32 FlagsAndAttributes,
			int hTemplateFile);

		[DllImport("coredll.dll", SetLastError=true)]
		public static extern bool CloseHandle(IntPtr h);

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int FormatMessage(int dwFlags, string lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr Arguments);
		#endregion

		#region .CTOR

		/// <summary>
		/// Shared request and response block, 10240 bytes. Its first bytes are cast to
		/// NDISUIO_QUERY_OID or NDISUIO_SET_OID, and its full length is passed as the buffer size
		/// in DoQuery and CONNECTED.
		/// </summary>
		static byte[] Buffer = new byte[10240];
		/// <summary>
		/// Adapter name whose characters are pinned and written into each request's ptcDeviceName.
		/// A null value means no adapter is chosen, which StartAPScan and ScanAPList check.
		/// </summary>
		static string current = null;
		/// <summary>
		/// Zero means closed, and it is the only value Init treats as closed.
		/// </summary>
		private static IntPtr	    DriverHandle = new IntPtr(0);
		private static object		WiFiLock = new object();
		private static uint			FILE_SHARE_READ = 0x00000001;
		private static uint			FILE_SHARE_WRITE = 0x00000002;

		public static void Init()
		{
			lock(WiFiLock)
			{
				// A second Init without a Close in between throws, because Close is what zeroes
				// the handle.
				if(DriverHandle != IntPtr.Zero)
					throw new IOException("Driver already open");

				// Share mode 0 asks for exclusive access to the driver.
				DriverHandle = CreateFile(NDIS_FILE_NAME, GENERIC_READ | GENERIC_WRITE, 
					0, 
					0, 
					OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL,
					-1);
			}
		}
		#endregion

		public static IntPtr GetDriverHandle()
		{
			return DriverHandle;
		}

		public static string CurrentDevice
		{
			get {return current;}
			set 
			{
				// Switching from one adapter to another reopens the driver: Close zeroes the
				// handle and clears current, so Init's guard passes, and then the new name is
				// stored. The first assignment, made while current is null, does not reopen.
				if(current != null)
				{
					Close();
					Init();
				}
				current = value;
			}
		}

		/// <summary>
		/// Reads from the driver into Buffer and prints the byte count. A failure is printed, not
		/// thrown.
		/// </summary>
		public static void Read()
		{
			unsafe
			{
				int bytes;
				lock(WiFiLock)
				{
					fixed(byte *p = &Buffer[0])
					{
						// Asks for only 100 bytes, although Buffer holds 10240.
						if(ReadFile(DriverHandle, new IntPtr(p), 100, out bytes, IntPtr.Zero))
							Console.WriteLine("read successful " + bytes);
						else
						{
							Console.WriteLine("read failed " + bytes);
							Console.WriteLine(String.Format("NdisuioManager: {0}", GetLastErrorMessage()));
						}
					}
				}
			}
		}

		/// <summary>
		/// Sends these two bytes, in this order, with IOCTL_NDISUIO_SET_ETHER_TYPE. The output size
		/// is 0, so nothing comes back, and a failure throws IOException.
		/// </summary>
		public static void SetEtherType()
		{
			unsafe
			{
				int bytes;
				lock(WiFiLock)
				{
					byte[] buf = new byte[2] {0x8E, 0x88};
					fixed(byte *p = &buf[0])
					{
						if(!DeviceIoControl(DriverHandle, 
							IOCTL.IOCTL_NDISUIO_SET_ETHER_TYPE, 
							new IntPtr(p), 
							buf.Length, 
							new IntPtr(p), 
							0, 
							out bytes, 
							IntPtr.Zero))
							throw new IOException(String.Format("NdisuioManager: {0}", GetLastErrorMessage()));
						else
							Console.WriteLine("Done");
					}
				}
			}

		}

		/// <summary>
		/// The caller fills Oid first. This method pins the adapter name, stores its address in the
		/// request, and sends the query with buf as both input and output. Both sizes are
		/// Buffer.Length, so buf must point to at least 10240 bytes. It takes no lock itself.
		/// </summary>
		unsafe private static bool DoQuery(NDISUIO_QUERY_OID *pQueryOid, byte *buf, out int bytesReturned)
		{
			fixed(char *dev = CurrentDevice.ToCharArray())
			{
				pQueryOid->ptcDeviceName = dev;
				bool res = DeviceIoControl(DriverHandle, 
					IOCTL.IOCTL_NDISUIO_QUERY_OID_VALUE, 
					new IntPtr(buf), 
					Buffer.Length, 
					new IntPtr(buf), 
					Buffer.Length, 
					out bytesReturned, 
					IntPtr.Zero);
				return res;
			}
		}

		public static bool CONNECTED
		{
			get
			{
				unsafe
				{
					lock(WiFiLock)
					{
						// Buffer stays pinned for the whole IOCTL so the driver can read and write
						// it at a fixed address.
						fixed(byte *b = Buffer)
						{
							NDISUIO_QUERY_OID *pQueryOid = (NDISUIO_QUERY_OID*)b;

							pQueryOid->Oid = OID.OID_GEN_MEDIA_CONNECT_STATUS;

							char[] dev = CurrentDevice.ToCharArray();
							// The name pointer is valid only inside this fixed block, so the IOCTL
							// must run within it.
							fixed(char *devPtr = dev)
							{
								pQueryOid->ptcDeviceName = devPtr;

								int bytes;
								if(DeviceIoControl(DriverHandle, 
									IOCTL.IOCTL_NDISUIO_QUERY_OID_VALUE, 
									new IntPtr(b), 
									Buffer.Length, 
									new IntPtr(b), 
									sizeof(NDISUIO_QUERY_OID) + 1, 
									out bytes, 
									IntPtr.Zero))
								{
									// Returns true only when the driver reports a status value of
									// 0 in Data.
									return pQueryOid->Data == 0;
								}
								else
									throw new IOException("WiFiMan: " + GetLastErrorMessage());
							}
						}
					}
				}
			}
		}

		public static NDIS_802_11_AUTHENTICATION_MODE AuthenticationMode
		{
			set
			{
				unsafe
				{
					lock(WiFiLock)
					{
						fixed(byte *b = Buffer)
						{
							NDISUIO_SET_OID *pSetOid = (NDISUIO_SET_OID*)b;
							pSetOid->Oid = OID.OID_802_11_AUTHENTICATION_MODE;

							// The enum value is stored as its underlying number.
							pSetOid->Data = (uint)value;

							char[] dev = CurrentDevice.ToCharArray();
							fixed(char *devPtr = dev)
							{
								pSetOid->ptcDeviceName = devPtr;

                                int bytes;
                                // The input length is the struct plus four bytes, and the output
                                // length is 0.
                                if (!DeviceIoControl(DriverHandle,
                                    IOCTL.IOCTL_NDISUIO_SET_OID_VALUE,
                                    new IntPtr(b),
                                    sizeof(NDISUIO_SET_OID) + 4,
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
		/// A failure throws IOException carrying the system message.
		/// </summary>
		public static NDIS_802_11_NETWORK_INFRASTRUCTURE NetworkMode
		{
			// Reads the first four bytes of the array that QueryOid returns as a uint, in the
			// machine's byte order.
			get {return (NDIS_802_11_NETWORK_INFRASTRUCTURE)BitConverter.ToUInt32(QueryOid(OID.OID_802_11_INFRASTRUCTURE_MODE), 0);}
			set
			{
				unsafe
				{
					lock(WiFiLock)
					{
						fixed(byte *b = Buffer)
						{
							NDISUIO_SET_OID *pSetOid = (NDISUIO_SET_OID*)b;
							pSetOid->Oid = OID.OID_802_11_INFRASTRUCTURE_MODE;

							pSetOid->Data = (uint)value;

							char[] dev = CurrentDevice.ToCharArray();
							fixed(char *devPtr = dev)
							{
								pSetOid->ptcDeviceName = devPtr;

								int bytes;

								// Here the input length is the struct size alone, unlike in
								// AuthenticationMode.
								if	(
										!DeviceIoControl(DriverHandle, 
										IOCTL.IOCTL_NDISUIO_SET_OID_VALUE, 
										new IntPtr(b),
										sizeof(NDISUIO_SET_OID), 
										new IntPtr(b),
										0, 
										out bytes, 
										IntPtr.Zero)
									)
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
		/// Tells the driver to start a scan by setting OID_802_11_BSSID_LIST_SCAN with no Data
		/// value written. It throws IOException if no adapter is set or the IOCTL fails.
		/// </summary>
		unsafe public static void StartAPScan()
		{
			Console.WriteLine("StartAPScan");
			if(current == null)
				throw new IOException("NdisuioManager:Device not open");
			lock(WiFiLock)
			{
				fixed(byte *b = Buffer)
				{
					NDISUIO_SET_OID *pSetOid = (NDISUIO_SET_OID*)b;
                    pSetOid->Oid = OID.OID_802_11_BSSID_LIST_SCAN;
					

					char[] dev = CurrentDevice.ToCharArray();
					fixed(char *devPtr = dev)
					{
						pSetOid->ptcDeviceName = devPtr;

                        int bytes;

                        if (!DeviceIoControl(DriverHandle,
                            IOCTL.IOCTL_NDISUIO_SET_OID_VALUE,
                            new IntPtr(b),
                            sizeof(NDISUIO_SET_OID),
                            new IntPtr(b),
                            sizeof(NDISUIO_SET_OID),
                            out bytes,
                            IntPtr.Zero))
                        {

                            Debug.WriteLine("bytesReturned=" + bytes);

                            throw new IOException("NdisuioManager(StartAPScan): " + GetLastErrorMessage());
                        }
                        else
                        {
                            Debug.WriteLine("bytesReturned=" + bytes);
                            Debug.WriteLine("scan successful");
                        }
                    }
				}
			}
		}

		/// <summary>
		/// Starts a scan and then reads the list at once through GetAPList, with nothing in
		/// between.
		/// </summary>
		public static AccessPoint[] ScanAPList()
		{
            if (current == null)
                throw new IOException("NdisuioManager:Device not open");
			NdisuioManager.StartAPScan();
			return NdisuioManager.GetAPList();
		}

		/// <summary>
		/// Takes no lock. Because it zeroes the handle and clears current, Init may be called again
		/// afterwards.
		/// </summary>
		public static void Close()
		{
			CloseHandle(DriverHandle);
			DriverHandle = IntPtr.Zero;
			current = null;
		}

		/// <summary>
		/// Marshal.GetLastWin32Error gives the code saved by the most recent SetLastError P/Invoke
		/// on this thread, so call this right after the failed call. FormatMessage's return value
		/// is ignored, so if it fails the message is empty.
		/// </summary>
		public static string GetLastErrorMessage()
		{
			StringBuilder sb = new StringBuilder(1024);
			FormatMessage(    FORMAT_MESSAGE_FROM_SYSTEM 
				| FORMAT_MESSAGE_IGNORE_INSERTS, 
				null, 
				Marshal.GetLastWin32Error(), 
				1024, 
				sb, 
				1024, 
				IntPtr.Zero);
			return sb.ToString();
		}

		/// <summary>
		/// Copies the UTF-16 characters and a terminating zero, so dest must have room for
		/// src.Length + 1 chars. For example, "ab" writes three chars, which is six bytes.
		/// </summary>
		unsafe internal static void StringToPointer(string src, IntPtr dest)
		{
			char* p = (char*)(dest.ToPointer());
			int i;
			for(i = 0; i < src.Length; ++i)
				p[i] = src[i];
			p[i] = '\x0000';
		}
	}
}
