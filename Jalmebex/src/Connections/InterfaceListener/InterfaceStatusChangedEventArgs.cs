using System;

namespace Jalmebex.Connections.InterfaceListener
{
    /// <summary>
    /// The listened interface changed; the listener that raises it tells its new state.
    /// </summary>
    public class InterfaceStatusChangedEventArgs : EventArgs
    {
    }
}
