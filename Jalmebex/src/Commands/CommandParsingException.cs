/*
 * Exception carrying only a message, for commands that cannot be parsed.
 */
using System;

namespace Jalmebex.Commands
{
    public class CommandParsingException : Exception
    {
        public CommandParsingException(string message) : base(message)
        {
        }
    }
}
