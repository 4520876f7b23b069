using Jalmebex.Commands;
using Jalmebex.Commands.Specification1;
using Jalmebex.Commands.Specification2;

namespace Jalmebex.Tonometer
{
	/// <summary>
	/// Gives the command handler that speaks a protocol specification.
	/// </summary>
	public class TonometerControllerFactory
	{
		public ICommandHandler GetCommandHandler(Specification specification)
		{
			return specification == Specification.S1 ? (ICommandHandler)new CommandHandlerSpec1() : new CommandHandlerSpec2();
		}
	}
}
