/*
 * Connection kinds as distinct bit values, so USB and BLE can be combined.
 */
using Windows.Foundation;

namespace Jalmebex.Connections
{
	public enum ConnectionType : int
	{
		NONE = 0,
		USB = 1,
		BLE = 1 << 1,
	};
}
