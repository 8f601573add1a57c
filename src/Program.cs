/*
 * Switches a DWORD setting under the HKLM Drivers32 key that selects a MIDI API mode, and reports
 * on the system around it. With exactly the arguments "--set N" it writes the setting and returns
 * an exit code without creating any window; otherwise it runs the main form. MidiRegistry holds
 * every access to that setting, always through the 64-bit registry view. SystemProbe and MidiPorts
 * only read status: admin rights, the midisrv service, the midi1 driver entry, the OS build and
 * the port names. Str picks English or Chinese text from one shared static language setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MidiApiModeSwitcher
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Only exactly two arguments whose first is "--set" (any letter case) take the
            // command-line path; "--set" alone or with extra arguments opens the window instead.
            if (args.Length == 2 && string.Equals(args[0], "--set", StringComparison.OrdinalIgnoreCase))
            {
                int mode;
                // Parsing with the invariant culture keeps a plain "1" independent of the user's
                // locale. Non-numeric text returns 2, the same code as an out-of-range number, so
                // 2 means a bad argument.
                if (!int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out mode))
                {
                    return 2;
                }
                // Only 0, 1 and 2 are accepted; "3" or "-1" exit with 2 before the registry is
                // touched.
                if (mode < 0 || mode > 2)
                {
                    return 2;
                }
                // Any failure in WriteMode, such as a missing Drivers32 key or no write access,
                // becomes exit code 1 instead of an unhandled exception; 0 means the write or
                // delete finished.
                try
                {
                    MidiRegistry.WriteMode(mode);
                    return 0;
                }
                catch
                {
                    return 1;
                }
            }

            // These calls must come before the first form is created;
            // SetCompatibleTextRenderingDefault throws if a window already exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            // Run blocks until the main form closes, so the window path always ends with exit code
            // 0.
            return 0;
        }
    }

    // Bilingual strings.
    internal static class Str
    {
        /// <summary>
        /// Shared by every caller. Changing it affects later T calls only, not strings that were
        /// already returned.
        /// </summary>
        public static Lang Current;

        public static string T(string en, string zh)
        {
            // Any language other than En selects the Chinese text; Current starts as En, its
            // default value.
            return Current != Lang.En ? zh : en;
        }
    }

    // Registry access for the legacy MIDI API toggle.
    internal static class MidiRegistry
    {
        /// <summary>
        /// SubKeyPath is relative to HKLM, and DisplayPath is the same location with the hive name
        /// added, so both must change together.
        /// </summary>
        public const string SubKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Drivers32";
        public const string ValueName = "UseLegacyMidi";
        public const string DisplayPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Drivers32";

        private static RegistryKey OpenBase()
        {
            // The Registry64 view reaches the native hive even from a 32-bit process on 64-bit
            // Windows, so reads and writes are not redirected to WOW6432Node.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        /// <summary>
        /// Returns null for a missing key, an absent value or any read or conversion error, so null
        /// alone cannot separate "not set" from "unreadable".
        /// </summary>
        public static int? ReadMode()
        {
            try
            {
                using (RegistryKey baseKey = OpenBase())
                using (RegistryKey key = baseKey.OpenSubKey(SubKeyPath, false))
                {
                    if (key == null) return null;
                    object value = key.GetValue(ValueName, null);
                    if (value == null) return null;
                    // A DWORD converts directly and a numeric REG_SZ such as "1" gives 1;
                    // non-numeric text throws and ends in the catch as null.
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when the value is present with any type or content; errors count as absent.
        /// </summary>
        public static bool ValueExists()
        {
            try
            {
                using (RegistryKey baseKey = OpenBase())
                using (RegistryKey key = baseKey.OpenSubKey(SubKeyPath, false))
                {
                    return key != null && key.GetValue(ValueName, null) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the key writable and has no catch, so access or missing-key errors reach the
        /// caller, which Main turns into exit code 1.
        /// </summary>
        public static void WriteMode(int mode)
        {
            using (RegistryKey baseKey = OpenBase())
            using (RegistryKey key = baseKey.OpenSubKey(SubKeyPath, true))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Drivers32 registry key not found.");
                }
                // Mode 0 is stored as the value's absence rather than a 0 DWORD, so after writing
                // 0, ReadMode returns null, not 0.
                if (mode == 0)
                {
                    if (key.GetValue(ValueName, null) != null)
                    {
                        // Passing false means a value removed between the check and the delete
                        // does not throw.
                        key.DeleteValue(ValueName, false);
                    }
                }
                else
                {
                    // Modes 1 and 2 are written as a DWORD, replacing any existing value of any
                    // type.
                    key.SetValue(ValueName, mode, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Reads any named Drivers32 entry as text, giving null when the key, the value or the read
        /// is missing or fails.
        /// </summary>
        public static string ReadDriverEntry(string name)
        {
            try
            {
                using (RegistryKey baseKey = OpenBase())
                using (RegistryKey key = baseKey.OpenSubKey(SubKeyPath, false))
                {
                    if (key == null) return null;
                    object value = key.GetValue(name, null);
                    return value == null ? null : value.ToString();
                }
            }
            catch
            {
                return null;
            }
        }
    }

    // Live facts about the host system, read on demand (not cached): privileges,
    // the MIDI service, which MIDI driver stack is actually serving ports.
    internal static class SystemProbe
    {
        /// <summary>
        /// Checks membership in the Administrators role for the current token; under UAC an
        /// unelevated admin process reports false. Any error also gives false.
        /// </summary>
        public static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the status name, such as "Running" or "Stopped", or null when the midisrv
        /// service does not exist or cannot be queried.
        /// </summary>
        public static string MidiServiceStatus()
        {
            try
            {
                using (ServiceController sc = new ServiceController("midisrv"))
                {
                    return sc.Status.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// "Installed" here just means the status query succeeded, so a query failing for another
        /// reason also reads as not installed.
        /// </summary>
        public static bool MidiServicesInstalled()
        {
            return MidiServiceStatus() != null;
        }

        /// <summary>
        /// Decided purely by text: the midi1 entry must contain "wdmaud2" anywhere, in any case; a
        /// missing entry gives false.
        /// </summary>
        public static bool NewStackActive()
        {
            string midi1 = MidiRegistry.ReadDriverEntry("midi1");
            return midi1 != null && midi1.IndexOf("wdmaud2", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds "ProductName DisplayVersion (build N.UBR)" from the CurrentVersion key, falling
        /// back to Environment.OSVersion for missing parts. Example: "Windows 10 Pro", no
        /// DisplayVersion, build "22631", UBR 100 gives "Windows 11 Pro (build 22631.100)".
        /// </summary>
        public static string OsDescription()
        {
            string productName = null;
            string displayVersion = null;
            string build = null;
            int buildNumber = 0;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (key != null)
                    {
                        object pn = key.GetValue("ProductName", null);
                        object bn = key.GetValue("CurrentBuildNumber", null);
                        object ubr = key.GetValue("UBR", null);
                        object dv = key.GetValue("DisplayVersion", null);
                        if (pn != null) productName = pn.ToString();
                        if (dv != null) displayVersion = dv.ToString();
                        if (bn != null)
                        {
                            // A non-numeric build string leaves buildNumber at 0, so the Windows
                            // 11 check uses the Environment build, while the shown build text
                            // keeps the registry string.
                            int.TryParse(bn.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out buildNumber);
                            build = bn.ToString() + (ubr != null ? "." + ubr.ToString() : "");
                        }
                    }
                }
            }
            catch
            {
            }
            if (buildNumber == 0) buildNumber = Environment.OSVersion.Version.Build;
            if (build == null) build = buildNumber.ToString(CultureInfo.InvariantCulture);
            if (productName == null)
            {
                productName = Environment.OSVersion.VersionString;
            }
            else if (buildNumber >= 22000 && productName.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // ProductName still says "Windows 10" on Windows 11; build 22000+ distinguishes it.
                productName = productName.Replace("Windows 10", "Windows 11");
            }
            string osName = productName;
            if (displayVersion != null) osName += " " + displayVersion;
            return osName + " (build " + build + ")";
        }
    }

    // Physical MIDI port names, via winmm's own capability query.
    internal static class MidiPorts
    {
        /// <summary>
        /// Field order and sizes must match the native MIDIOUTCAPS layout, because the size passed
        /// to the API comes from Marshal.SizeOf of this struct. With CharSet.Auto, both the struct
        /// and the imported functions use the UTF-16 forms.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MidiOutCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            /// <summary>
            /// ByValTStr with size 32 is an inline fixed buffer, so a port name is at most 31
            /// characters plus its terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public ushort wTechnology;
            public ushort wVoices;
            public ushort wNotes;
            public ushort wChannelMask;
            public uint dwSupport;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MidiInCaps
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwSupport;
        }

        /// <summary>
        /// Device IDs run from 0 to count-1 and are passed to the caps queries as UIntPtr.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern uint midiOutGetNumDevs();

        [DllImport("winmm.dll")]
        private static extern uint midiInGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern uint midiOutGetDevCaps(UIntPtr deviceId, ref MidiOutCaps caps, uint capsSize);

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern uint midiInGetDevCaps(UIntPtr deviceId, ref MidiInCaps caps, uint capsSize);

        /// <summary>
        /// Lists output port names in device-ID order; a device whose caps query returns nonzero is
        /// skipped, so list positions can differ from device IDs. An exception, such as winmm
        /// failing to load, returns the names gathered so far.
        /// </summary>
        public static List<string> Outputs()
        {
            List<string> result = new List<string>();
            try
            {
                uint count = midiOutGetNumDevs();
                for (uint i = 0; i < count; i++)
                {
                    MidiOutCaps caps = new MidiOutCaps();
                    if (midiOutGetDevCaps(new UIntPtr(i), ref caps, (uint)Marshal.SizeOf(typeof(MidiOutCaps))) == 0)
                    {
                        result.Add(caps.szPname);
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Same scheme for input ports, with the same skipping of failed devices and partial result
        /// on an exception.
        /// </summary>
        public static List<string> Inputs()
        {
            List<string> result = new List<string>();
            try
            {
                uint count = midiInGetNumDevs();
                for (uint i = 0; i < count; i++)
                {
                    MidiInCaps caps = new MidiInCaps();
                    if (midiInGetDevCaps(new UIntPtr(i), ref caps, (uint)Marshal.SizeOf(typeof(MidiInCaps))) == 0)
                    {
                        result.Add(caps.szPname);
                    }
                }
            }
            catch
            {
            }
            return result;
        }
    }
}
