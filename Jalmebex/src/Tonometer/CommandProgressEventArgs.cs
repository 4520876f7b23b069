using System;

namespace Jalmebex.Tonometer
{
	public class CommandProgressEventArgs : EventArgs
	{
		public CommandProgressEventArgs(double progress)
		{
			Progress = progress;
		}

		/// <summary>
		/// The part done, from 0 to 1.
		/// </summary>
		public double Progress { get; private set; }
	}
}
