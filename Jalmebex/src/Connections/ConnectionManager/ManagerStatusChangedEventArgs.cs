/*
 * Carries a connection manager's new status, raised only after its Status property is set.
 */
using System;

namespace Jalmebex.Connections.ConnectionManager
{
    public class ManagerStatusChangedEventArgs : EventArgs
    {
        public ManagerStatusChangedEventArgs(ManagerStatus status)
        {
            Status = status;
        }

        public ManagerStatus Status { get; private set; }
    }
}
