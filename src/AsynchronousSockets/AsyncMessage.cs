namespace AsynchronousSockets
{
	/// <summary>
	/// The answer an AsyncClient received, or "ResponseTimedOut" or "CanNotConnect".
	/// </summary>
	public class AsyncMessage
	{
		private string message;

		public AsyncMessage(string message)
		{
			this.message = message;
		}

		/// <summary>
		/// Gets the text of the message.
		/// </summary>
		public string Message
		{
			get { return message; }
		}
	}
}
