using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace AsynchronousSockets
{
	/// <summary>
	/// Sends one message to an AsyncListener and reports the answer through ResponseEvent.
	/// </summary>
	public class AsyncClient
	{
		private IPAddress address;
		private int port;
		private int responseTime = 10000;

		/// <summary>
		/// Raised once per SendMessage, on the calling thread, with the answer, "ResponseTimedOut"
		/// or "CanNotConnect".
		/// </summary>
		public event ResponseEventhandler ResponseEvent;

		public AsyncClient(IPAddress address, int port)
		{
			this.address = address;
			this.port = port;
		}

		/// <summary>
		/// Milliseconds to wait for the connection and again for the answer.
		/// </summary>
		public int ResponseTime
		{
			get { return responseTime; }
			set { responseTime = value; }
		}

		/// <summary>
		/// Sends the message and returns after ResponseEvent has been raised.
		/// </summary>
		public void SendMessage(string message)
		{
			string response;
			TcpClient client = new TcpClient();
			try
			{
				IAsyncResult connecting = client.BeginConnect(address, port, null, null);
				if(!connecting.AsyncWaitHandle.WaitOne(responseTime))
					throw new SocketException((int)SocketError.TimedOut);
				client.EndConnect(connecting);
			}
			catch(Exception)
			{
				client.Close();
				Respond("CanNotConnect");
				return;
			}

			try
			{
				NetworkStream stream = client.GetStream();
				stream.ReadTimeout = responseTime;
				BinaryWriter writer = new BinaryWriter(stream);
				writer.Write(message);
				writer.Flush();
				response = new BinaryReader(stream).ReadString();
			}
			catch(Exception)
			{
				// No answer within ResponseTime, or the connection closed without one.
				response = "ResponseTimedOut";
			}
			finally
			{
				client.Close();
			}
			Respond(response);
		}

		private void Respond(string response)
		{
			if(ResponseEvent != null)
				ResponseEvent(this, new AsyncMessage(response));
		}
	}
}
