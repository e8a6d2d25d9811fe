namespace AsynchronousSockets
{
	/// <summary>
	/// Answers the messages an AsyncListener receives.
	/// </summary>
	public interface IAsyncHandler
	{
		/// <summary>
		/// Returns the answer sent back for a request.
		/// </summary>
		string RequestHandler(string request);
	}
}
