/*
 * Finds a USB tonometer, connects it and prints what it reports. A ConnectionProvider watching USB
 * raises status events, and the first in-sight event is kept and wakes the main thread. Its
 * description id is used to request the connection. A TonometerController over that connection is
 * initialized for the first specification, then asked for device info and readings before the
 * disconnect is requested.
 */
using System;
using System.Threading;
using Jalmebex.Commands;
using Jalmebex.Connections;
using Jalmebex.Connections.Connection;
using Jalmebex.Connections.ConnectionManager;
using Jalmebex.Tonometer;

namespace Jalmebex.Example
{
    /// <summary>
    /// Connects the first USB tonometer that comes in sight and prints its info and readings.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            ConnectionStatusEventArgs seen = null;
            var found = new ManualResetEventSlim();
            using (var provider = new ConnectionProvider(new[] { ConnectionType.USB }))
            {
                provider.ConnectionStatusChanged += (s, e) =>
                {
                    // CompareExchange keeps only the first in-sight event, so a later device
                    // cannot replace seen after the wait has returned.
                    if (e.Property == "in-sight" && e.Value && Interlocked.CompareExchange(ref seen, e, null) == null)
                        found.Set();
                };
                provider.Start();
                Console.WriteLine("Waiting for a USB tonometer...");
                // Exit code 1 when nothing comes in sight within 30 seconds.
                if (!found.Wait(TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("No tonometer came in sight.");
                    return 1;
                }
                Console.WriteLine("In sight: " + seen.Description.Id);
                if (provider.Request(ConnectionRequestCode.CONNECT, seen.Description.Id) != ConnectionError.NO_ERROR)
                {
                    Console.WriteLine("Cannot connect.");
                    return 1;
                }
                var controller = new TonometerController(seen.Connection, seen.Description.Type);
                if (!controller.TryInitialize(new TonometerControllerFactory(), Specification.S1))
                {
                    Console.WriteLine("The tonometer does not answer.");
                    return 1;
                }
                var info = controller.GetDeviceInfo();
                if (info.Success)
                    foreach (var item in info.Data)
                        Console.WriteLine("{0}: {1}", item.Key, item.Value);
                // Readings are fetched even when the device info failed.
                var readings = controller.GetMeasurementsUntil(DateTimeOffset.MinValue, -1);
                if (readings.Success)
                    foreach (var m in readings.Data)
                        Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1,-5} IOP {2} StdL {3}", m.MeasurementTime, m.Eye, m.Pressure, m.Level);
                provider.Request(ConnectionRequestCode.DISCONNECT, seen.Description.Id);
                // 0 only when both the info and the readings succeeded.
                return info.Success && readings.Success ? 0 : 1;
            }
        }
    }
}
