/*
 * Handler call results: an error code, where NO_ERROR means success, plus data in the generic
 * form.
 */
namespace Jalmebex.Commands
{
    /// <summary>
    /// The outcome of one handler call.
    /// </summary>
    public class CommandExecutionResult
    {
        public CommandExecutionResult(CommandErrorCode error)
        {
            Error = error;
        }

        public CommandErrorCode Error { get; private set; }

        public bool Success
        {
            get { return Error == CommandErrorCode.NO_ERROR; }
        }
    }

    /// <summary>
    /// Data is stored whatever the error, so callers check Success before reading it.
    /// </summary>
    public class CommandExecutionResult<T> : CommandExecutionResult
    {
        public CommandExecutionResult(T data, CommandErrorCode error) : base(error)
        {
            Data = data;
        }

        public T Data { get; private set; }
    }
}
