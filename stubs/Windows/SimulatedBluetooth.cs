// Stand-in control point (not UWP): the simulated Bluetooth LE peripherals and adapter the UWP stand-in answers from.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;

namespace Stubs.Bluetooth
{
    /// <summary>
    /// Tests and runs register peripherals here: each answers a GATT write with the frames it
    /// notifies back, and pairs only with its PIN.
    /// </summary>
    public static class SimulatedBluetooth
    {
        internal static readonly List<Peripheral> Peripherals = new List<Peripheral>();
        internal static event Action<Peripheral> PeripheralAdded;

        /// <summary>The adapter's address; no adapter when null.</summary>
        public static ulong? AdapterAddress { get; set; } = 0x0017E9A1B2C3;

        public static void AddPeripheral(string name, string id, string pin, Func<byte[], List<byte[]>> answer)
        {
            var peripheral = new Peripheral { Name = name, Id = id, Pin = pin, Answer = answer };
            lock (Peripherals)
                Peripherals.Add(peripheral);
            PeripheralAdded?.Invoke(peripheral);
        }

        /// <summary>Switches the adapter's radio on or off, as the user does in the settings.</summary>
        public static void SwitchRadio(bool on)
        {
            Radio.Bluetooth.Change(on ? RadioState.On : RadioState.Off);
        }

        internal static Peripheral Find(string id)
        {
            lock (Peripherals)
                return Radio.Bluetooth.State == RadioState.On ? Peripherals.FirstOrDefault(p => p.Id == id) : null;
        }
    }

    internal class Peripheral
    {
        internal string Name, Id, Pin;
        internal Func<byte[], List<byte[]>> Answer;
        internal volatile bool Paired;
        /// <summary>The characteristics whose notifications a client switched on.</summary>
        internal readonly List<GattCharacteristic> Subscribers = new List<GattCharacteristic>();
    }
}
