using System;
using System.Windows.Forms;
using Xunit;

namespace Jalmebex.Driver.Tests
{
    public class ProgramTests
    {
        /// <summary>Clicks a button of the shown prompt; its loop ends and Main reports the choice.</summary>
        [Theory]
        [InlineData("cancelButton", 1)]
        [InlineData("confirmButton", 2)]
        public void ButtonEndsTheLoopWithItsExitCode(string button, int exitCode)
        {
            EventHandler click = null;
            click = (sender, e) =>
            {
                Application.Idle -= click;
                ((Button)Application.OpenForms[0].Controls[button]).PerformClick();
            };
            Application.Idle += click;
            Assert.Equal(exitCode, Program.Main(new[] { "Jalmebex" }));
        }
    }
}
