/*
 * Links TonometerController in memory to a Spec1Simulator or a Spec2Simulator: each send is handed
 * to Device, whose return value is the whole reply. Specification-2 answers come as a sequence of
 * frames and are concatenated into one array.
 */
using System;
using System.Linq;
using Jalmebex.Connections.Connection;
using Stubs.Tonometer;

namespace Jalmebex.Tests.Tonometer
{
    /// <summary>
    /// An in-memory link to a simulated tonometer; Device can be swapped to silence or break it.
    /// </summary>
    internal sealed class SimulatedConnection : IConnectionIO
    {
        /// <summary>
        /// Tests replace this to make the device return nothing or throw.
        /// </summary>
        public Func<byte[], byte[]> Device;

        public SimulatedConnection(Spec1Simulator device)
        {
            Device = device.Answer;
        }

        public SimulatedConnection(Spec2Simulator device)
        {
            Device = request => device.Answer(request).SelectMany(frame => frame).ToArray();
        }

        public Action<int> DataWriteCallback { get; set; }
        public Action<int> DataReadCallback { get; set; }
        public uint BufferSize { get { return 64; } }

        public byte[] SendDataAndWaitResponse(byte[] buffer)
        {
            // Write progress is reported with the full request length before the device answers.
            DataWriteCallback?.Invoke(buffer.Length);
            return Device(buffer);
        }

        /// <summary>
        /// The inspector is ignored, and the full reply comes back in one piece.
        /// </summary>
        public byte[] SendDataAndWaitMultipleResponses(byte[] buffer, IDataLengthInspector readInspector = null)
        {
            return SendDataAndWaitResponse(buffer);
        }
    }
}
