/*
 * Opens MainForm on the seeded registry and acts as a user would, checking the status captions,
 * mode radios, note line, port list, message boxes and clipboard. Each test reads the form through
 * the HostTest helpers and clicks through Press, which answers every modal box a click opens and
 * returns their captions in order.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace MidiApiModeSwitcher.Tests
{
    public class MainFormTests : HostTest
    {
        [Fact]
        public void OpeningInTheFactoryStateShowsModeZero()
        {
            using (MainForm form = Open())
            {
                // With no UseLegacyMidi value, the form reports the value as missing and treats it
                // as Mode 0, which also selects the Mode 0 radio and its recommended-configuration
                // note.
                Assert.Equal("Mode 0 — Full Windows MIDI Services", Status(form, "Active mode"));
                Assert.Equal("not set (defaults to Mode 0)", Status(form, "Registry value"));
                Assert.Equal("midisrv not installed", Status(form, "MIDI service"));
                Assert.Equal("not installed on this system", Status(form, "MIDI Services"));
                Assert.True(Find<RadioButton>(form, "Mode 0").Checked);
                Assert.Equal("This is the recommended configuration for most systems.", Note(form).Text);
                // Without ports the list holds one placeholder line rather than being empty.
                Assert.Equal(new List<string> { "(no MIDI ports detected)" }, PortLines(form));
            }
        }

        [Fact]
        public void OpeningFollowsTheStoredModeAndShowsAnUnknownOneAsModeZero()
        {
            SetValue(MidiRegistry.SubKeyPath, MidiRegistry.ValueName, 2);
            using (MainForm form = Open())
            {
                Assert.Equal("Mode 2 — Hybrid", Status(form, "Active mode"));
                Assert.Equal("UseLegacyMidi = 2", Status(form, "Registry value"));
                Assert.True(Find<RadioButton>(form, "Mode 2").Checked);
                Assert.False(Find<RadioButton>(form, "Mode 0").Checked);
            }

            // 5 matches no mode: the registry line still shows the raw number, while the active
            // mode and the selected radio fall back to Mode 0.
            SetValue(MidiRegistry.SubKeyPath, MidiRegistry.ValueName, 5);
            using (MainForm form = Open())
            {
                Assert.Equal("Mode 0 — Full Windows MIDI Services", Status(form, "Active mode"));
                Assert.Equal("UseLegacyMidi = 5", Status(form, "Registry value"));
                Assert.True(Find<RadioButton>(form, "Mode 0").Checked);
            }
        }

        [Fact]
        public void NoteFollowsTheSelectedMode()
        {
            using (MainForm form = Open())
            {
                // Checking a radio updates the note and its background at once, before anything is
                // applied.
                Find<RadioButton>(form, "Mode 1").Checked = true;
                Assert.StartsWith("After restarting in Legacy mode, do NOT open MIDI Console", Note(form).Text);
                Assert.Equal(Color.FromArgb(253, 243, 224), Note(form).BackColor);

                Find<RadioButton>(form, "Mode 2").Checked = true;
                Assert.StartsWith("Hybrid mode is for diagnostics only.", Note(form).Text);
                Assert.Equal(Color.FromArgb(253, 235, 235), Note(form).BackColor);
            }
        }

        [Fact]
        public void RefreshReadsTheRegistryAndPortsAgain()
        {
            using (MainForm form = Open())
            {
                SetValue(MidiRegistry.SubKeyPath, MidiRegistry.ValueName, 1);
                SetPorts("Keys A;Pads B", "Synth C");
                // The form opened before these edits, so the new mode and ports appear only
                // because Refresh reads them again.
                Press(form, "Refresh");

                Assert.Equal("Mode 1 — Legacy MIDI", Status(form, "Active mode"));
                Assert.Equal("UseLegacyMidi = 1", Status(form, "Registry value"));
                Assert.True(Find<RadioButton>(form, "Mode 1").Checked);
                // Inputs come before outputs, in the order of the ';' list, each after a
                // five-character IN or OUT prefix.
                Assert.Equal(new List<string> { "IN   Keys A", "IN   Pads B", "OUT  Synth C" }, PortLines(form));
            }
        }

        [Fact]
        public void ApplyWritesTheModeAndShowsItPendingRestart()
        {
            using (MainForm form = Open())
            {
                Find<RadioButton>(form, "Mode 1").Checked = true;
                // Yes answers Confirm Change; the Restart Required box that follows gets OK
                // because the answers have run out.
                List<string> boxes = Press(form, "Apply Change", DialogResult.Yes);

                Assert.Equal(new List<string> { "Confirm Change", "Restart Required" }, boxes);
                Assert.Equal(1, MidiRegistry.ReadMode());
                // The active mode already names the saved mode but marks it as waiting for a
                // restart.
                Assert.Equal("Mode 1 — Legacy MIDI  (after restart)", Status(form, "Active mode"));
                Assert.StartsWith("The change has been saved but is NOT active yet.", Note(form).Text);
            }
        }

        [Fact]
        public void ApplyWritesNothingForTheStoredModeOrWhenNotConfirmed()
        {
            using (MainForm form = Open())
            {
                // Mode 0 is both selected and in effect, so Apply only reports that nothing
                // changes and asks nothing.
                Assert.Equal(new List<string> { "No Change Needed" }, Press(form, "Apply Change"));

                Find<RadioButton>(form, "Mode 2").Checked = true;
                // No at the confirmation ends the click, leaving the value absent and the status
                // unchanged.
                Assert.Equal(new List<string> { "Confirm Change" }, Press(form, "Apply Change", DialogResult.No));
                Assert.False(MidiRegistry.ValueExists());
                Assert.Equal("Mode 0 — Full Windows MIDI Services", Status(form, "Active mode"));
            }
        }

        [Fact]
        public void ApplyShowsAFailedWrite()
        {
            // Removing the Drivers32 key makes the write fail; the form shows Change Failed after
            // the confirmation and keeps the old mode.
            RemoveDrivers32Key();
            using (MainForm form = Open())
            {
                Find<RadioButton>(form, "Mode 1").Checked = true;
                List<string> boxes = Press(form, "Apply Change", DialogResult.Yes);

                Assert.Equal(new List<string> { "Confirm Change", "Change Failed" }, boxes);
                Assert.Equal("Mode 0 — Full Windows MIDI Services", Status(form, "Active mode"));
            }
        }

        [Fact]
        public void LanguageButtonSwitchesEveryTextBothWays()
        {
            using (MainForm form = Open())
            {
                // A choice not yet applied survives the switch.
                Find<RadioButton>(form, "Mode 1").Checked = true;
                // The language button is labelled with the other language, so it reads 中文 in
                // English and English in Chinese; switching changes every text shown but keeps the
                // checked radio.
                Press(form, "中文");
                Assert.Equal("MIDI API 模式切換工具", form.Text);
                Assert.Equal("Mode 0 — 完整 Windows MIDI Services", Status(form, "目前模式"));
                Assert.Equal("未設定（等同 Mode 0）", Status(form, "登錄檔值"));
                Assert.Equal("midisrv 未安裝", Status(form, "MIDI 服務"));
                Assert.True(Find<RadioButton>(form, "Mode 1").Checked);
                Assert.StartsWith("以 Legacy 模式重新啟動後", Note(form).Text);
                Assert.Equal(new List<string> { "（未偵測到 MIDI 埠）" }, PortLines(form));
                Assert.NotNull(Find<Button>(form, "套用變更"));

                Press(form, "English");
                Assert.Equal("MIDI API Mode Switcher", form.Text);
                Assert.Equal("Mode 0 — Full Windows MIDI Services", Status(form, "Active mode"));
                Assert.NotNull(Find<Button>(form, "中文"));
            }
        }

        [Fact]
        public void CopyDiagnosticsPutsTheReportOnTheClipboard()
        {
            SetValue(MidiRegistry.SubKeyPath, MidiRegistry.ValueName, 1);
            SetPorts("Keys A;Pads B", "Synth C");
            using (MainForm form = Open())
            {
                // Copy Diagnostics confirms with a single Copied box.
                Assert.Equal(new List<string> { "Copied" }, Press(form, "Copy Diagnostics"));
                string report = Clipboard.GetText();
                // Each report line pads its label to 15 characters before ": " and ends with a
                // bare newline; OS, build and UBR come from the seeded CurrentVersion values.
                Assert.Contains("OS             : Windows 11 Pro 23H2 (build 22631.4317)\n", report);
                Assert.Contains("UseLegacyMidi  : 1\n", report);
                Assert.Contains("Effective mode : 1 (Legacy MIDI)\n", report);
                Assert.Contains("Drivers32 midi : wdmaud.drv\nDrivers32 midi1: wdmaud2.drv\n", report);
                // Port sections give the count in parentheses and list each port with its
                // zero-based index.
                Assert.Contains("MIDI inputs (2):\n  [0] Keys A\n  [1] Pads B\n", report);
                Assert.Contains("MIDI outputs (1):\n  [0] Synth C\n", report);

                // Ports cleared after opening still reach the report, so each copy reads the ports
                // again; an empty section shows (none), and a blank line separates inputs from
                // outputs.
                SetPorts(null, null);
                Press(form, "Copy Diagnostics");
                Assert.Contains("MIDI inputs (0):\n  (none)\n\nMIDI outputs (0):\n  (none)\n", Clipboard.GetText());
            }
        }

        [Fact]
        public void CloseClosesTheWindow()
        {
            using (MainForm form = Open())
            {
                // Close hides the window; disposing is left to the using block.
                Press(form, "Close");
                Assert.False(form.Visible);
            }
        }
    }
}
