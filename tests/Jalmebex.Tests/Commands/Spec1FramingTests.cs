using Jalmebex.Commands;
using Jalmebex.Commands.Specification1;
using Xunit;

namespace Jalmebex.Tests.Commands
{
    public class Spec1FramingTests
    {
        [Fact]
        public void HeaderCountsTheWholeFrame()
        {
            var frame = new CommandSpec1((byte)'T') { { ParamS1.DT, "2024-01-02 03:04:05" } }.MakeSendBuffer();
            Assert.Equal((byte)'#', frame[0]);
            Assert.Equal(frame.Length, frame[1]);
        }
    }
}
