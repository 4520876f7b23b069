/*
 * Runs device commands through the ICommandHandler chosen at initialization on one connection.
 * Every command goes through Run, which holds the lock, refuses work before TryInitialize
 * succeeds, wraps the connection in a Probe, and turns the handler's result into a
 * TonometerResponse. UpdateDeviceSoftware swaps the connection's write callback for one that
 * raises progress, then restores it.
 */
using System;
using System.Collections.Generic;
using Jalmebex.Commands;
using Jalmebex.Connections;
using Jalmebex.Connections.Connection;
using Jalmebex.Domain;

namespace Jalmebex.Tonometer
{
	/// <summary>
	/// Runs the device commands on one connection, one command at a time. A command that gets no
	/// byte back from the device, or whose connection throws, answers DEACTIVATED.
	/// </summary>
	public class TonometerController
	{
		private readonly IConnectionIO _connection;
		/// <summary>
		/// One lock covers initialization, commands and updates; it is reentrant, so
		/// UpdateDeviceSoftware may call Run while holding it.
		/// </summary>
		private readonly object _lock = new object();
		/// <summary>
		/// Null until TryInitialize succeeds, which makes every other command answer DEACTIVATED.
		/// </summary>
		private ICommandHandler _handler;

		public TonometerController(IConnectionIO connection, ConnectionType type)
		{
			_connection = connection;
			ConnectionType = type;
		}

		public event EventHandler<CommandProgressEventArgs> CommandProgressChanged;

		public ConnectionType ConnectionType { get; private set; }

		public string SerialNumber { get; private set; } = "";

		public bool Initialized
		{
			get { return _handler != null; }
		}

		/// <summary>
		/// Takes the handler of the specification and reads the serial number with it.
		/// </summary>
		public bool TryInitialize(TonometerControllerFactory factory, Specification specification)
		{
			lock (_lock)
			{
				// Set before Run so its Initialized check passes, and cleared again if the serial
				// number cannot be read.
				_handler = factory.GetCommandHandler(specification);
				var serial = Run((h, c) => h.GetSerialNumber(c), r => r.Data);
				if (serial.Success)
					SerialNumber = serial.Data ?? "";
				else
					_handler = null;
				return serial.Success;
			}
		}

		public TonometerResponse<Dictionary<string, object>> GetDeviceInfo()
		{
			return Run((h, c) => h.GetDeviceInfo(c), r =>
			{
				var info = ToObjects(r);
				string model;
				// Null data or no "model" key returns the converted dictionary unchanged.
				if (info == null || !r.Data.TryGetValue("model", out model))
					return info;
				// A model text that names a DeviceType member becomes that value; any other text
				// or null becomes Unsupported.
				info["model"] = model != null && Enum.IsDefined(typeof(DeviceType), model)
					? Enum.Parse(typeof(DeviceType), model) : DeviceType.Unsupported;
				return info;
			});
		}

		public TonometerResponse<DateTimeOffset> GetDeviceDateTime()
		{
			return Run((h, c) => h.GetDeviceDateTime(c), r => r.Data);
		}

		public TonometerResponse<object> SetDeviceDateTime(DateTime dateTime, string formatter)
		{
			return Run((h, c) => h.SetDeviceDateTime(c, dateTime, formatter), r => (object)null);
		}

		public TonometerResponse<List<TonometerMeasurement>> GetMeasurementsUntil(DateTimeOffset limit, int maxCnt)
		{
			return Run((h, c) => h.GetMeasurementsUntil(c, limit, maxCnt), r => r.Data);
		}

		public TonometerResponse<object> ClearMeasurements()
		{
			return Run((h, c) => h.ClearMeasurements(c), r => (object)null);
		}

		public TonometerResponse<object> ResetDevice()
		{
			return Run((h, c) => h.ResetDevice(c), r => (object)null);
		}

		/// <summary>
		/// Sends the image and reports the bytes written against its size.
		/// </summary>
		public TonometerResponse<object> UpdateDeviceSoftware(byte[] image)
		{
			lock (_lock)
			{
				// The caller's callback is kept and put back in finally, even when the update
				// throws.
				var callback = _connection.DataWriteCallback;
				long written = 0;
				_connection.DataWriteCallback = n =>
				{
					written += n;
					// Example: 250 of 1000 bytes written gives 0.25; bytes beyond the image length
					// are capped at 1.
					CommandProgressChanged?.Invoke(this, new CommandProgressEventArgs(Math.Min(1.0, (double)written / image.Length)));
				};
				try
				{
					// Run takes the same lock again, which the reentrant lock allows.
					return Run((h, c) => h.UpdateDeviceSoftware(c, image), r => (object)null);
				}
				finally
				{
					_connection.DataWriteCallback = callback;
				}
			}
		}

		public TonometerResponse<Dictionary<string, object>> ReadRentalMode()
		{
			return Run((h, c) => h.ReadRentalMode(c), ToObjects);
		}

		public TonometerResponse<Dictionary<string, object>> ReadHideMode()
		{
			return Run((h, c) => h.ReadHideMode(c), ToObjects);
		}

		public TonometerResponse<object> SetRentalMode(bool trueFalse, DateTime rentalEndTime)
		{
			return Run((h, c) => h.SetRentalMode(c, trueFalse, rentalEndTime), r => (object)null);
		}

		public TonometerResponse<object> SetHideMode(bool trueFalse)
		{
			return Run((h, c) => h.SetHideMode(c, trueFalse), r => (object)null);
		}

		private static Dictionary<string, object> ToObjects(CommandExecutionResult<Dictionary<string, string>> result)
		{
			// Null data gives null, not an empty dictionary.
			if (result.Data == null)
				return null;
			var objects = new Dictionary<string, object>();
			foreach (var item in result.Data)
				objects[item.Key] = item.Value;
			return objects;
		}

		private TonometerResponse<T> Run<R, T>(Func<ICommandHandler, IConnectionIO, R> command, Func<R, T> data) where R : CommandExecutionResult
		{
			lock (_lock)
			{
				if (!Initialized)
					return new TonometerResponse<T>(default(T), CommandExecutionStatus.DEACTIVATED);
				// A new Probe per command, so its counts cover this command only.
				var probe = new Probe(_connection);
				try
				{
					var result = command(_handler, probe);
					// If something was sent but no reply had a byte, the result is ignored; a
					// command that sent nothing is judged by its own result.
					if (probe.Sent > 0 && probe.Answered == 0)
						return new TonometerResponse<T>(default(T), CommandExecutionStatus.DEACTIVATED);
					return new TonometerResponse<T>(data(result), result.Success ? CommandExecutionStatus.SUCCESS : CommandExecutionStatus.FAILED);
				}
				catch (Exception) when (probe.Broken)
				{
					return new TonometerResponse<T>(default(T), CommandExecutionStatus.DEACTIVATED);
				}
			}
		}

		/// <summary>
		/// Passes the handler's traffic to the connection and counts the replies that had bytes.
		/// </summary>
		private sealed class Probe : IConnectionIO
		{
			private readonly IConnectionIO _inner;

			public Probe(IConnectionIO inner)
			{
				_inner = inner;
			}

			public int Sent { get; private set; }
			public int Answered { get; private set; }
			public bool Broken { get; private set; }

			/// <summary>
			/// The callbacks pass through to the real connection, so the progress callback sees
			/// every write.
			/// </summary>
			public Action<int> DataWriteCallback { get { return _inner.DataWriteCallback; } set { _inner.DataWriteCallback = value; } }
			public Action<int> DataReadCallback { get { return _inner.DataReadCallback; } set { _inner.DataReadCallback = value; } }
			public uint BufferSize { get { return _inner.BufferSize; } }

			public byte[] SendDataAndWaitResponse(byte[] buffer)
			{
				return Count(() => _inner.SendDataAndWaitResponse(buffer));
			}

			public byte[] SendDataAndWaitMultipleResponses(byte[] buffer, IDataLengthInspector readInspector = null)
			{
				return Count(() => _inner.SendDataAndWaitMultipleResponses(buffer, readInspector));
			}

			private byte[] Count(Func<byte[]> send)
			{
				Sent++;
				// Stays true if the send throws, which marks the exception as coming from the
				// connection.
				Broken = true;
				var reply = send();
				Broken = false;
				if (reply.Length > 0)
					Answered++;
				return reply;
			}
		}
	}
}
