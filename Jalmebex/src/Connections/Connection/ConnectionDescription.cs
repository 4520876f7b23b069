namespace Jalmebex.Connections.Connection
{
    /// <summary>
    /// Names one connection: the id it is requested by, the device name and its type.
    /// </summary>
    public class ConnectionDescription
    {
        public ConnectionDescription(string id, string name, ConnectionType type)
        {
            Id = id;
            Name = name;
            Type = type;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public ConnectionType Type { get; private set; }
    }
}
