/*
 * Requests that IConnectionManager.Request takes, with NONE as zero.
 */
namespace Jalmebex.Connections.Connection
{
	public enum ConnectionRequestCode : int
	{
		NONE = 0,
		DISCONNECT,
		UNPAIR_BLE,
		PAIR_BLE,
		CONNECT
	}
}
