namespace Jalmebex.Tonometer
{
	/// <summary>
	/// The answer of one tonometer command: its data and how the command went.
	/// </summary>
	public class TonometerResponse<T>
	{
		public TonometerResponse(T data, CommandExecutionStatus status)
		{
			Data = data;
			Status = status;
		}

		public T Data { get; private set; }

		public CommandExecutionStatus Status { get; private set; }

		public bool Success
		{
			get { return Status == CommandExecutionStatus.SUCCESS; }
		}

		/// <summary>
		/// The device was not initialized or did not answer at all.
		/// </summary>
		public bool Deactivated
		{
			get { return Status == CommandExecutionStatus.DEACTIVATED; }
		}
	}
}
