using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MidiApiModeSwitcher.Tests
{
    /// <summary>
    /// Each test starts on a fresh copy of the registry stand-in (the factory state), with no MIDI
    /// ports named and the texts in English. Mono reads MONO_REGISTRY_PATH at the first registry
    /// access, which comes after the static constructor.
    /// </summary>
    public abstract class HostTest
    {
        private static readonly string Seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry");
        private static readonly string Store = Path.Combine(Path.GetTempPath(), "midi-mode-tests-" + Guid.NewGuid().ToString("N"));
        internal const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        static HostTest()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
        }

        protected HostTest()
        {
            if (Directory.Exists(Store))
            {
                Directory.Delete(Store, true);
            }
            foreach (string dir in Directory.GetDirectories(Seed, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Store + dir.Substring(Seed.Length));
            }
            foreach (string file in Directory.GetFiles(Seed, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, Store + file.Substring(Seed.Length));
            }
            SetPorts(null, null);
            Str.Current = Lang.En;
        }

        internal static void RemoveDrivers32Key()
        {
            Directory.Delete(Path.Combine(Store, "LocalMachine/software/microsoft/windows nt/currentversion/drivers32"), true);
        }

        /// <summary>Stores a value as a registry editor would; null removes it.</summary>
        internal static void SetValue(string subKeyPath, string name, object value)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath, true))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        /// <summary>The ports that the winmm stand-in reports, separated by ';'.</summary>
        internal static void SetPorts(string inputs, string outputs)
        {
            Environment.SetEnvironmentVariable("MIDI_IN_PORTS", inputs);
            Environment.SetEnvironmentVariable("MIDI_OUT_PORTS", outputs);
        }

        internal static int RunMain(params string[] args)
        {
            return (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        internal static MainForm Open()
        {
            MainForm form = new MainForm();
            form.Show();
            return form;
        }

        /// <summary>The first control, depth first, whose text starts with the given text.</summary>
        internal static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T found = child as T;
                if (found != null && found.Text.StartsWith(text, StringComparison.Ordinal))
                {
                    return found;
                }
                found = Find<T>(child, text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The value shown beside a caption of the status group.</summary>
        internal static string Status(MainForm form, string caption)
        {
            Label captionLabel = Find<Label>(form, caption);
            foreach (Control value in captionLabel.Parent.Controls)
            {
                if (value.Top == captionLabel.Top && value.Left > captionLabel.Left)
                {
                    return value.Text;
                }
            }
            return null;
        }

        /// <summary>The note line, the first label below the mode group.</summary>
        internal static Label Note(MainForm form)
        {
            Control modes = Find<RadioButton>(form, "Mode 0").Parent;
            Label note = null;
            foreach (Control control in form.Controls)
            {
                if (control is Label && control.Top >= modes.Bottom && (note == null || control.Top < note.Top))
                {
                    note = (Label)control;
                }
            }
            return note;
        }

        internal static List<string> PortLines(MainForm form)
        {
            List<string> lines = new List<string>();
            foreach (object item in Find<ListBox>(form, "").Items)
            {
                lines.Add((string)item);
            }
            return lines;
        }

        /// <summary>
        /// Clicks the button and answers each message box that it opens with the next answer (OK
        /// once they run out), so no modal box waits for a person. Returns the boxes' captions.
        /// </summary>
        internal static List<string> Press(MainForm form, string buttonText, params DialogResult[] answers)
        {
            List<string> captions = new List<string>();
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                Form[] open = new Form[Application.OpenForms.Count];
                ((ICollection)Application.OpenForms).CopyTo(open, 0);
                foreach (Form box in open)
                {
                    if (box != form && box.DialogResult == DialogResult.None)
                    {
                        captions.Add(box.Text);
                        box.DialogResult = captions.Count <= answers.Length ? answers[captions.Count - 1] : DialogResult.OK;
                    }
                }
            };
            timer.Start();
            Find<Button>(form, buttonText).PerformClick();
            timer.Dispose();
            return captions;
        }
    }
}
