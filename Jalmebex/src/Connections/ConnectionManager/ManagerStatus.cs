/*
 * States a connection manager reports through its Status property.
 */
namespace Jalmebex.Connections.ConnectionManager
{
	public enum ManagerStatus : int
	{
		WAITING = 0,
		STARTED,
		STOPPED,
		ABORTED
	}
}
