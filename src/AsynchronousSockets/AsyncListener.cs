using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AsynchronousSockets
{
	/// <summary>
	/// Accepts connections on a port in the background and answers each message with what the
	/// handler returns. A message is a length-prefixed string (BinaryWriter.Write), one request
	/// and one answer per connection.
	/// </summary>
	public class AsyncListener
	{
		private IAsyncHandler handler;
		private TcpListener listener;
		private Thread listenThread;
		private bool listening = false;

		public AsyncListener(IAsyncHandler handler, int port)
		{
			this.handler = handler;
			listener = new TcpListener(IPAddress.Any, port);
			// Lets the port be bound again at once after Close, while old connections linger.
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		}

		/// <summary>
		/// Binds the port (throws SocketException when it is taken) and starts accepting.
		/// </summary>
		public void StartListening()
		{
			listener.Start();
			listening = true;
			listenThread = new Thread(new ThreadStart(Listen));
			listenThread.IsBackground = true;
			listenThread.Start();
		}

		/// <summary>
		/// Frees the port and waits for the listening thread to end. Answers being worked on
		/// still go out on their own threads.
		/// </summary>
		public void Close()
		{
			listening = false;
			listener.Stop();
			if(listenThread != null)
				listenThread.Join();
		}

		private void Listen()
		{
			while(listening)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch(Exception)
				{
					// Stop ends a blocked accept this way.
					return;
				}
				// Each connection gets its own thread: the handler may wait for the user.
				Thread answerThread = new Thread(delegate() { Answer(client); });
				answerThread.IsBackground = true;
				answerThread.Start();
			}
		}

		private void Answer(TcpClient client)
		{
			try
			{
				NetworkStream stream = client.GetStream();
				string request = new BinaryReader(stream).ReadString();
				BinaryWriter writer = new BinaryWriter(stream);
				writer.Write(handler.RequestHandler(request));
				writer.Flush();
			}
			catch(Exception)
			{
				// The client has gone (it stops waiting after its ResponseTime) or sent no message.
			}
			finally
			{
				client.Close();
			}
		}
	}
}
