/*
 * Declares the byte transport commands go through: BufferSize bounds one frame, and sends may take
 * an inspector mapping read bytes to a length.
 */
using System;

namespace Jalmebex.Connections.Connection
{
	#region Interfaces

	public interface IDataLengthInspector
	{
		int GetReadLength(byte[] readData);
	}

	public interface IConnectionIO
	{
		Action<int> DataWriteCallback { get; set; }
		Action<int> DataReadCallback { get; set; }
		
		uint BufferSize { get; }

		byte[] SendDataAndWaitResponse(byte[] buffer);
		byte[] SendDataAndWaitMultipleResponses(byte[] buffer, IDataLengthInspector readInspector = null);
	}

	#endregion
}
