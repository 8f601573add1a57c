/*
 * Runs the program's entry point with --set and checks both the exit code and the stored
 * UseLegacyMidi value: 0 on success, 2 for "3" or a non-number, and 1 when the write fails.
 */
using Xunit;

namespace MidiApiModeSwitcher.Tests
{
    public class CommandLineTests : HostTest
    {
        [Fact]
        public void SetWritesTheModeAndModeZeroRemovesIt()
        {
            Assert.Equal(0, RunMain("--set", "2"));
            Assert.Equal(2, MidiRegistry.ReadMode());

            // Mode 0 deletes the value instead of storing 0.
            Assert.Equal(0, RunMain("--set", "0"));
            Assert.False(MidiRegistry.ValueExists());
        }

        [Theory]
        [InlineData("3")]
        [InlineData("x")]
        public void SetRejectsABadModeWithoutTouchingTheRegistry(string mode)
        {
            SetValue(MidiRegistry.SubKeyPath, MidiRegistry.ValueName, 1);

            Assert.Equal(2, RunMain("--set", mode));
            Assert.Equal(1, MidiRegistry.ReadMode());
        }

        [Fact]
        public void SetExitsOneWhenTheDrivers32KeyIsMissing()
        {
            RemoveDrivers32Key();

            Assert.Equal(1, RunMain("--set", "1"));
        }
    }
}
