/*
 * Checks SystemProbe against edited registry values: the OS text built from CurrentVersion, and
 * the new-stack check on the midi1 entry.
 */
using Xunit;

namespace MidiApiModeSwitcher.Tests
{
    public class SystemProbeTests : HostTest
    {
        [Fact]
        public void OsDescriptionCallsOnlyBuild22000AndLaterWindows11()
        {
            SetValue(CurrentVersionPath, "CurrentBuildNumber", "19045");
            SetValue(CurrentVersionPath, "DisplayVersion", "22H2");
            SetValue(CurrentVersionPath, "UBR", null);

            // Build 19045 keeps the Windows 10 name, and with UBR removed no dot suffix follows
            // the build.
            Assert.Equal("Windows 10 Pro 22H2 (build 19045)", SystemProbe.OsDescription());
        }

        [Fact]
        public void NewStackActiveOnlyWhenMidi1NamesWdmaud2()
        {
            Assert.True(SystemProbe.NewStackActive());

            SetValue(MidiRegistry.SubKeyPath, "midi1", "wdmaud.drv");
            Assert.False(SystemProbe.NewStackActive());

            SetValue(MidiRegistry.SubKeyPath, "midi1", null);
            Assert.False(SystemProbe.NewStackActive());
        }
    }
}
