using System;
using System.Collections.Generic;
using Jalmebex.Connections.Connection;

namespace Jalmebex.Connections.ConnectionManager
{
    /// <summary>
    /// One property of a connection changed: "paired", "in-sight", "connected" or "resetted".
    /// State holds the connection's "connected" and "paired" flags after the change.
    /// </summary>
    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusEventArgs(string property, bool value, IReadOnlyDictionary<string, bool> state,
            ConnectionDescription description, IConnectionIO connection)
        {
            Property = property;
            Value = value;
            State = state;
            Description = description;
            Connection = connection;
        }

        public string Property { get; private set; }
        public bool Value { get; private set; }
        public IReadOnlyDictionary<string, bool> State { get; private set; }
        public ConnectionDescription Description { get; private set; }
        public IConnectionIO Connection { get; private set; }
    }
}
