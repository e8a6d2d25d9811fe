// Stands in for ZipMobile.FTPFactory (the FTP client of the ZipMobile library), as
// Uploader.UploadLogsFTP calls it: a plain FTP client over sockets, one control connection
// opened by login and passive-mode data connections. retValue holds the reply code of the
// last command; chdir only records it (550: no such folder), the other commands throw an
// IOException with the server's reply when it is not the one they expect.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ZipMobile
{
	public class FTPFactory
	{
		private string remoteHost = "localhost";
		private int remotePort = 21;
		private string remoteUser = "anonymous";
		private string remotePass = "";
		private string remotePath = null;

		private TcpClient client;
		private NetworkStream stream;
		private StreamReader reader;
		private string reply;

		/// <summary>
		/// The reply code of the last command.
		/// </summary>
		public int retValue;

		public FTPFactory()
		{
		}

		/// <summary>
		/// The server's name or address, optionally followed by ":port" (21 otherwise).
		/// </summary>
		public void setRemoteHost(string host)
		{
			int colon = host.LastIndexOf(':');
			if(colon >= 0)
			{
				remotePort = int.Parse(host.Substring(colon + 1));
				host = host.Substring(0, colon);
			}
			remoteHost = host;
		}

		public void setRemoteUser(string user)
		{
			remoteUser = user;
		}

		public void setRemotePass(string pass)
		{
			remotePass = pass;
		}

		/// <summary>
		/// The folder login changes to.
		/// </summary>
		public void setRemotePath(string path)
		{
			remotePath = path;
		}

		/// <summary>
		/// Connects, logs in, switches to binary transfers and changes to the remote path.
		/// </summary>
		public void login()
		{
			client = new TcpClient(remoteHost, remotePort);
			stream = client.GetStream();
			reader = new StreamReader(stream, Encoding.ASCII);
			readReply();
			if(retValue != 220)
				fail();
			sendCommand("USER " + remoteUser);
			if(retValue == 331)
				sendCommand("PASS " + remotePass);
			if(retValue != 230 && retValue != 202)
				fail();
			sendCommand("TYPE I");
			if(retValue != 200)
				fail();
			if(remotePath != null)
				chdir(remotePath);
		}

		/// <summary>
		/// Changes folder; retValue tells whether it worked (250) or the folder is missing (550).
		/// </summary>
		public void chdir(string dirName)
		{
			sendCommand("CWD " + dirName);
		}

		public void mkdir(string dirName)
		{
			sendCommand("MKD " + dirName);
			if(retValue != 257)
				fail();
		}

		/// <summary>
		/// Stores the local file in the current folder under its own file name.
		/// </summary>
		public void upload(string fileName)
		{
			using(TcpClient data = openDataConnection())
			{
				sendCommand("STOR " + Path.GetFileName(fileName));
				if(retValue != 125 && retValue != 150)
					fail();
				using(FileStream input = File.OpenRead(fileName))
				{
					input.CopyTo(data.GetStream());
				}
			}
			readReply();
			if(retValue != 226 && retValue != 250)
				fail();
		}

		/// <summary>
		/// The size in bytes of a file in the current folder.
		/// </summary>
		public long getFileSize(string fileName)
		{
			sendCommand("SIZE " + fileName);
			if(retValue != 213)
				fail();
			return long.Parse(reply.Substring(4).Trim());
		}

		private TcpClient openDataConnection()
		{
			sendCommand("PASV");
			if(retValue != 227)
				fail();
			// 227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)
			int start = reply.IndexOf('(') + 1;
			string[] parts = reply.Substring(start, reply.IndexOf(')') - start).Split(',');
			string host = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
			int port = int.Parse(parts[4]) * 256 + int.Parse(parts[5]);
			return new TcpClient(host, port);
		}

		private void sendCommand(string command)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n");
			stream.Write(bytes, 0, bytes.Length);
			readReply();
		}

		/// <summary>
		/// Reads one reply, skipping the lines of a multi-line one up to its last.
		/// </summary>
		private void readReply()
		{
			string line = reader.ReadLine();
			if(line == null)
				throw new IOException("connection closed by " + remoteHost);
			while(line.Length < 4 || line[3] != ' ' || !Char.IsDigit(line[0]))
			{
				line = reader.ReadLine();
				if(line == null)
					throw new IOException("connection closed by " + remoteHost);
			}
			reply = line;
			retValue = int.Parse(line.Substring(0, 3));
		}

		private void fail()
		{
			throw new IOException(reply);
		}
	}
}
