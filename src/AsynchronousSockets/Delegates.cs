/*
 * Declares the handler type of AsyncClient.ResponseEvent, which carries each answer.
 */
namespace AsynchronousSockets
{
	public delegate void ResponseEventhandler(object sender, AsyncMessage message);
}
