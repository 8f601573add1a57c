/*
 * Shows which MIDI API mode Windows is set to, lets the user pick another mode and store it, and
 * can copy a plain-text report of the MIDI setup. The constructor builds the controls, fills in
 * their text for the current language, then reads the status. RefreshStatus re-reads the stored
 * mode through MidiRegistry, the service and stack state through SystemProbe and the port lists
 * through MidiPorts, then sets the radio buttons to match. The currentMode, pendingRestart and
 * suppressNoteUpdate fields link the refresh, the note line and the apply path. Applying writes
 * the mode directly when the process is elevated, and otherwise runs this executable again
 * elevated with a --set argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace MidiApiModeSwitcher
{
    /// <summary>The main window of the MIDI API mode switcher.</summary>
    internal sealed class MainForm : Form
    {
        private Label lblTitle;
        private Label lblSubtitle;
        private Button btnLang;

        /// <summary>
        /// Each status row pairs a caption label with a value label; RefreshStatus rewrites the
        /// value labels and their colours on every refresh.
        /// </summary>
        private GroupBox grpStatus;
        private Label lblModeCaption;
        private Label lblModeValue;
        private Label lblRegCaption;
        private Label lblRegValue;
        private Label lblSvcCaption;
        private Label lblSvcValue;
        private Label lblStackCaption;
        private Label lblStackValue;

        /// <summary>
        /// The three radio buttons share grpMode as parent, so checking one unchecks the others;
        /// SelectedMode maps them to 0, 1 and 2.
        /// </summary>
        private GroupBox grpMode;
        private RadioButton rbMode0;
        private RadioButton rbMode1;
        private RadioButton rbMode2;
        private Label lblDesc0;
        private Label lblDesc1;
        private Label lblDesc2;
        private Label lblNote;

        private GroupBox grpPorts;
        private ListBox lstPorts;

        private Button btnApply;
        private Button btnDiagnostics;
        private Button btnRefresh;
        private Button btnClose;
        private Label lblFooter;

        private Font noteFont;
        private Font noteBoldFont;

        /// <summary>The mode the system is currently using, or 0 when unset.</summary>
        private int currentMode;
        /// <summary>
        /// Set while RefreshStatus writes the radio buttons, so the CheckedChanged events fired by
        /// each assignment do not redraw the note; RefreshStatus calls UpdateNote once afterwards.
        /// </summary>
        private bool suppressNoteUpdate;
        /// <summary>
        /// Set after a mode is written successfully and never cleared in this class, so for the
        /// rest of this window's life the mode line carries the after-restart suffix and the note
        /// keeps the restart warning.
        /// </summary>
        private bool pendingRestart;

        public MainForm()
        {
            // BuildUi has to run first, because ApplyLanguage and RefreshStatus write into the
            // controls it creates.
            BuildUi();
            ApplyLanguage();
            RefreshStatus();
        }

        // ---------------------------------------------------------------------
        //  Construction
        // ---------------------------------------------------------------------

        private void BuildUi()
        {
            // The layout uses fixed pixels: every control has hard-coded bounds inside a 640 by
            // 712 client area, and AutoScaleMode.Font lets Windows scale them together with the
            // form font.
            Font baseFont = new Font("Segoe UI", 9.0F);
            Font smallFont = new Font("Segoe UI", 8.25F);
            Font emphasis = new Font("Segoe UI", 9.0F, FontStyle.Bold);

            Font = baseFont;
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(640, 712);
            // A fixed border and no maximise box keep the window at that size, so the absolute
            // positions stay valid.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;

            lblTitle = new Label();
            lblTitle.Font = new Font("Segoe UI", 14.0F, FontStyle.Bold);
            lblTitle.Bounds = new Rectangle(18, 14, 460, 28);
            Controls.Add(lblTitle);

            lblSubtitle = new Label();
            lblSubtitle.Font = smallFont;
            lblSubtitle.ForeColor = Color.FromArgb(96, 96, 96);
            lblSubtitle.Bounds = new Rectangle(20, 42, 460, 18);
            Controls.Add(lblSubtitle);

            btnLang = new Button();
            btnLang.Bounds = new Rectangle(538, 16, 84, 26);
            // This text is replaced by ApplyLanguage, which labels the button with the language a
            // click switches to.
            btnLang.Text = "中文";
            btnLang.Click += OnToggleLanguage;
            Controls.Add(btnLang);

            // --- status group -------------------------------------------------
            grpStatus = new GroupBox();
            grpStatus.Bounds = new Rectangle(18, 72, 604, 118);
            Controls.Add(grpStatus);

            // Status rows sit 22 pixels apart, at y = 24, 46, 68 and 90 inside the group; only the
            // mode value uses the bold font.
            lblModeCaption = MakeCaption(grpStatus, 24);
            lblModeValue = MakeValue(grpStatus, 24, emphasis);

            lblRegCaption = MakeCaption(grpStatus, 46);
            lblRegValue = MakeValue(grpStatus, 46, baseFont);

            lblSvcCaption = MakeCaption(grpStatus, 68);
            lblSvcValue = MakeValue(grpStatus, 68, baseFont);

            lblStackCaption = MakeCaption(grpStatus, 90);
            lblStackValue = MakeValue(grpStatus, 90, baseFont);

            // --- mode group ---------------------------------------------------
            grpMode = new GroupBox();
            grpMode.Bounds = new Rectangle(18, 200, 604, 236);
            Controls.Add(grpMode);

            // Each radio button has a grey description label indented under it; Mode 1's
            // description is 48 pixels tall and the others 34, and the y positions leave room for
            // that.
            rbMode0 = new RadioButton();
            rbMode0.Bounds = new Rectangle(14, 22, 570, 22);
            rbMode0.Font = emphasis;
            // All three buttons share one handler, which only updates the note.
            rbMode0.CheckedChanged += OnModeSelectionChanged;
            grpMode.Controls.Add(rbMode0);

            lblDesc0 = new Label();
            lblDesc0.Bounds = new Rectangle(34, 44, 550, 34);
            lblDesc0.Font = smallFont;
            lblDesc0.ForeColor = Color.FromArgb(90, 90, 90);
            grpMode.Controls.Add(lblDesc0);

            rbMode1 = new RadioButton();
            rbMode1.Bounds = new Rectangle(14, 84, 570, 22);
            rbMode1.Font = emphasis;
            rbMode1.CheckedChanged += OnModeSelectionChanged;
            grpMode.Controls.Add(rbMode1);

            lblDesc1 = new Label();
            lblDesc1.Bounds = new Rectangle(34, 106, 550, 48);
            lblDesc1.Font = smallFont;
            lblDesc1.ForeColor = Color.FromArgb(90, 90, 90);
            grpMode.Controls.Add(lblDesc1);

            rbMode2 = new RadioButton();
            rbMode2.Bounds = new Rectangle(14, 160, 570, 22);
            rbMode2.Font = emphasis;
            rbMode2.CheckedChanged += OnModeSelectionChanged;
            grpMode.Controls.Add(rbMode2);

            lblDesc2 = new Label();
            lblDesc2.Bounds = new Rectangle(34, 182, 550, 34);
            lblDesc2.Font = smallFont;
            lblDesc2.ForeColor = Color.FromArgb(90, 90, 90);
            grpMode.Controls.Add(lblDesc2);

            // --- note line ----------------------------------------------------
            noteFont = smallFont;
            noteBoldFont = new Font(smallFont, FontStyle.Bold);

            // The note sits between the mode group and the ports group; UpdateNote sets its text,
            // font and colours.
            lblNote = new Label();
            lblNote.Bounds = new Rectangle(18, 444, 604, 46);
            lblNote.Font = noteFont;
            lblNote.TextAlign = ContentAlignment.MiddleLeft;
            lblNote.Padding = new Padding(8, 0, 8, 0);
            Controls.Add(lblNote);

            // --- ports group --------------------------------------------------
            grpPorts = new GroupBox();
            grpPorts.Bounds = new Rectangle(18, 496, 604, 122);
            Controls.Add(grpPorts);

            lstPorts = new ListBox();
            lstPorts.Bounds = new Rectangle(14, 22, 576, 88);
            // A monospaced font keeps the IN and OUT prefixes added by LoadPorts lined up.
            lstPorts.Font = new Font("Consolas", 8.5F);
            lstPorts.BorderStyle = BorderStyle.FixedSingle;
            // With IntegralHeight off, the list keeps exactly the given height instead of
            // shrinking to whole rows.
            lstPorts.IntegralHeight = false;
            grpPorts.Controls.Add(lstPorts);

            // --- button row ---------------------------------------------------
            btnApply = new Button();
            btnApply.Bounds = new Rectangle(18, 628, 168, 32);
            btnApply.Font = emphasis;
            btnApply.Click += OnApply;
            Controls.Add(btnApply);

            btnDiagnostics = new Button();
            btnDiagnostics.Bounds = new Rectangle(194, 628, 168, 32);
            btnDiagnostics.Click += OnCopyDiagnostics;
            Controls.Add(btnDiagnostics);

            btnRefresh = new Button();
            btnRefresh.Bounds = new Rectangle(370, 628, 108, 32);
            btnRefresh.Click += OnRefresh;
            Controls.Add(btnRefresh);

            btnClose = new Button();
            btnClose.Bounds = new Rectangle(514, 628, 108, 32);
            btnClose.Click += OnClose;
            Controls.Add(btnClose);

            lblFooter = new Label();
            lblFooter.Bounds = new Rectangle(18, 668, 604, 36);
            lblFooter.Font = new Font("Segoe UI", 7.5F);
            lblFooter.ForeColor = Color.FromArgb(128, 128, 128);
            Controls.Add(lblFooter);
        }

        /// <summary>
        /// Places a grey caption at x = 14, 150 pixels wide, on the given parent; MakeValue puts
        /// the matching value at x = 168 on the same y, so the two read as one row.
        /// </summary>
        private Label MakeCaption(Control parent, int y)
        {
            Label lbl = new Label();
            lbl.Bounds = new Rectangle(14, y, 150, 18);
            lbl.ForeColor = Color.FromArgb(90, 90, 90);
            parent.Controls.Add(lbl);
            return lbl;
        }

        private Label MakeValue(Control parent, int y, Font font)
        {
            Label lbl = new Label();
            lbl.Bounds = new Rectangle(168, y, 420, 18);
            lbl.Font = font;
            parent.Controls.Add(lbl);
            return lbl;
        }

        // ---------------------------------------------------------------------
        //  Language
        // ---------------------------------------------------------------------

        private void ApplyLanguage()
        {
            // Every string goes through Str.T with its English and Chinese texts; the window title
            // and heading use the same pair.
            Text = Str.T("MIDI API Mode Switcher", "MIDI API 模式切換工具");

            lblTitle.Text = Str.T("MIDI API Mode Switcher", "MIDI API 模式切換工具");
            lblSubtitle.Text = Str.T("Choose which MIDI stack Windows uses. A restart is required after any change.",
                                     "選擇 Windows 要使用的 MIDI 堆疊。任何變更都需要重新啟動才會生效。");
            // The button shows the language a click switches to, not the one in use.
            btnLang.Text = Str.T("中文", "English");

            grpStatus.Text = Str.T("Current Status", "目前狀態");
            lblModeCaption.Text = Str.T("Active mode", "目前模式");
            lblRegCaption.Text = Str.T("Registry value", "登錄檔值");
            lblSvcCaption.Text = Str.T("MIDI service", "MIDI 服務");
            lblStackCaption.Text = Str.T("MIDI Services", "MIDI Services");

            grpMode.Text = Str.T("Select API Mode", "選擇 API 模式");

            rbMode0.Text = Str.T("Mode 0  —  Full Windows MIDI Services  (Recommended)",
                                 "Mode 0  —  完整 Windows MIDI Services（建議）");
            lblDesc0.Text = Str.T("Multi-client port sharing, MIDI loopback ports, Network MIDI 2.0, and native MIDI 2.0 device support. This is the Windows default.",
                                  "支援多重用戶端共用埠、MIDI loopback 虛擬埠、Network MIDI 2.0，以及 MIDI 2.0 裝置原生模式。這是 Windows 的預設值。");

            rbMode1.Text = Str.T("Mode 1  —  Legacy MIDI  (Compatibility)",
                                 "Mode 1  —  Legacy 舊版 MIDI（相容模式）");
            lblDesc1.Text = Str.T("Reverts to the pre-MIDI-Services stack. Use only for devices with known driver problems: inMusic hardware (AKAI, Rane) and older Hercules DJ controllers. Loses multi-client access, loopback ports, and MIDI 2.0 native mode.",
                                  "切回舊版 MIDI 堆疊。僅在裝置有已知驅動程式問題時使用：inMusic 硬體（AKAI、Rane）與舊款 Hercules DJ 控制器。會失去多重用戶端、loopback 埠與 MIDI 2.0 原生模式。");

            rbMode2.Text = Str.T("Mode 2  —  Hybrid  (Not Recommended)",
                                 "Mode 2  —  Hybrid 混合模式（不建議）");
            lblDesc2.Text = Str.T("Old and new drivers cannot see each other's devices, so which ports appear depends on the application. For diagnostics only.",
                                  "新舊驅動彼此看不到對方的裝置，哪些埠會出現取決於應用程式。僅供診斷用途。");

            grpPorts.Text = Str.T("Detected MIDI Ports", "偵測到的 MIDI 埠");

            btnApply.Text = Str.T("Apply Change", "套用變更");
            btnDiagnostics.Text = Str.T("Copy Diagnostics", "複製診斷資訊");
            btnRefresh.Text = Str.T("Refresh", "重新整理");
            btnClose.Text = Str.T("Close", "關閉");

            lblFooter.Text = Str.T("Selecting Mode 0 removes the UseLegacyMidi override so the machine returns to its factory state. Changing the mode requires administrator rights and a restart.",
                                   "選擇 Mode 0 會移除 UseLegacyMidi 覆寫值，讓電腦回到原廠狀態。變更模式需要管理員權限並重新啟動。");

            // Both calls run again so that text built at refresh time, such as the mode and
            // service lines and the empty-port placeholder, is rebuilt in the new language.
            UpdateNote();
            RefreshStatus();
        }

        // ---------------------------------------------------------------------
        //  Status
        // ---------------------------------------------------------------------

        private void RefreshStatus()
        {
            // A missing value counts as Mode 0. A stored value outside 0 to 2, say 5, also becomes
            // currentMode 0, while the registry line below still shows the raw 5.
            int? stored = MidiRegistry.ReadMode();
            currentMode = stored.HasValue ? stored.Value : 0;
            if (currentMode < 0 || currentMode > 2)
            {
                currentMode = 0;
            }

            // Once a change is saved, the mode line describes the stored mode with an
            // after-restart suffix in amber instead of the per-mode colour.
            if (pendingRestart)
            {
                lblModeValue.Text = DescribeMode(currentMode) + Str.T("  (after restart)", "（重新啟動後生效）");
                lblModeValue.ForeColor = Color.FromArgb(170, 90, 0);
            }
            else
            {
                lblModeValue.Text = DescribeMode(currentMode);
                // Colours: green for Mode 0, amber for Mode 1, red for Mode 2.
                switch (currentMode)
                {
                    case 0: lblModeValue.ForeColor = Color.FromArgb(20, 110, 50); break;
                    case 1: lblModeValue.ForeColor = Color.FromArgb(170, 90, 0); break;
                    default: lblModeValue.ForeColor = Color.FromArgb(170, 40, 40); break;
                }
            }

            lblRegValue.Text = stored.HasValue
                ? "UseLegacyMidi = " + stored.Value.ToString(CultureInfo.InvariantCulture)
                : Str.T("not set (defaults to Mode 0)", "未設定（等同 Mode 0）");

            // Ports are listed again on every refresh.
            LoadPorts();

            // A null status is shown as the service not being installed.
            string serviceStatus = SystemProbe.MidiServiceStatus();
            if (serviceStatus == null)
            {
                lblSvcValue.Text = Str.T("midisrv not installed", "midisrv 未安裝");
                lblSvcValue.ForeColor = SystemColors.ControlText;
            }
            else
            {
                // The word Running is compared without regard to case.
                bool running = string.Equals(serviceStatus, "Running", StringComparison.OrdinalIgnoreCase);
                // In Mode 0 the line is green whether midisrv is running or not, since it may
                // start on demand. In Mode 1 or 2, a running midisrv is flagged amber as a sign
                // the mode is not in effect, and a stopped one is shown green.
                if (currentMode == 0)
                {
                    lblSvcValue.Text = "midisrv: " + serviceStatus + Str.T(running ? " — new stack active" : " (starts on demand)",
                                                                          running ? " — 新堆疊運作中" : "（按需啟動）");
                    lblSvcValue.ForeColor = Color.FromArgb(20, 110, 50);
                }
                else
                {
                    if (running)
                    {
                        lblSvcValue.Text = "midisrv: " + serviceStatus + Str.T(" — unexpected, mode not in effect", " — 異常，模式未生效");
                        lblSvcValue.ForeColor = Color.FromArgb(170, 90, 0);
                    }
                    else
                    {
                        lblSvcValue.Text = "midisrv: " + serviceStatus + Str.T(" — legacy mode confirmed", " — 已確認為舊版模式");
                        lblSvcValue.ForeColor = Color.FromArgb(20, 110, 50);
                    }
                }
            }

            // The stack line has three states: not installed (red), new stack in use (green), or
            // installed but idle (grey).
            if (!SystemProbe.MidiServicesInstalled())
            {
                lblStackValue.Text = Str.T("not installed on this system", "本機未安裝");
                lblStackValue.ForeColor = Color.FromArgb(170, 40, 40);
            }
            else if (SystemProbe.NewStackActive())
            {
                lblStackValue.Text = Str.T("installed and in use (wdmaud2.drv)", "已安裝，使用中（wdmaud2.drv）");
                lblStackValue.ForeColor = Color.FromArgb(20, 110, 50);
            }
            else
            {
                lblStackValue.Text = Str.T("installed, standing by (legacy driver in use)", "已安裝，待命中（目前使用舊版驅動）");
                lblStackValue.ForeColor = Color.FromArgb(90, 90, 90);
            }

            // Assigning true to one radio button also clears the others in the group, and each
            // change fires CheckedChanged, which this flag holds off.
            suppressNoteUpdate = true;
            rbMode0.Checked = (currentMode == 0);
            rbMode1.Checked = (currentMode == 1);
            rbMode2.Checked = (currentMode == 2);
            suppressNoteUpdate = false;

            // One note update reflects the final selection.
            UpdateNote();
        }

        private void LoadPorts()
        {
            // BeginUpdate and EndUpdate batch the changes so the list redraws once.
            lstPorts.BeginUpdate();
            lstPorts.Items.Clear();

            List<string> inputs = MidiPorts.Inputs();
            List<string> outputs = MidiPorts.Outputs();
            // Inputs are listed before outputs; the prefixes are both five characters ("IN" plus
            // three spaces, "OUT" plus two), so names start in the same column.
            for (int i = 0; i < inputs.Count; i++)
            {
                lstPorts.Items.Add("IN   " + inputs[i]);
            }
            for (int i = 0; i < outputs.Count; i++)
            {
                lstPorts.Items.Add("OUT  " + outputs[i]);
            }

            // If both lists are empty, a single localized placeholder is shown instead.
            if (lstPorts.Items.Count == 0)
            {
                lstPorts.Items.Add(Str.T("(no MIDI ports detected)", "（未偵測到 MIDI 埠）"));
            }

            lstPorts.EndUpdate();
        }

        /// <summary>
        /// Any value other than 1 or 2, including 0, is described as Mode 0.
        /// </summary>
        private string DescribeMode(int mode)
        {
            switch (mode)
            {
                case 1:
                    return Str.T("Mode 1 — Legacy MIDI", "Mode 1 — Legacy 舊版 MIDI");
                case 2:
                    return Str.T("Mode 2 — Hybrid", "Mode 2 — Hybrid 混合模式");
                default:
                    return Str.T("Mode 0 — Full Windows MIDI Services", "Mode 0 — 完整 Windows MIDI Services");
            }
        }

        /// <summary>
        /// Mode 1 is checked first, then Mode 2; if neither is checked the result is 0, so Mode 0
        /// is also the fallback when no button is checked.
        /// </summary>
        private int SelectedMode()
        {
            if (rbMode1.Checked)
            {
                return 1;
            }
            if (rbMode2.Checked)
            {
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Describes the selected choice, not the stored mode, so the note previews what Apply
        /// would do.
        /// </summary>
        private void UpdateNote()
        {
            // A pending restart overrides the selection, so the bold restart warning stays until
            // the window closes.
            if (pendingRestart)
            {
                lblNote.Font = noteBoldFont;
                lblNote.Text = Str.T("The change has been saved but is NOT active yet. Restart your computer, then open this tool again to confirm.",
                                     "變更已儲存，但尚未生效。請重新啟動電腦，然後再次開啟本工具確認。");
                lblNote.BackColor = Color.FromArgb(253, 243, 224);
                lblNote.ForeColor = Color.FromArgb(140, 80, 0);
                return;
            }

            lblNote.Font = noteFont;

            // Mode 0 gets a green note, Mode 1 amber, and anything else (Mode 2) red.
            int selected = SelectedMode();
            switch (selected)
            {
                case 0:
                    lblNote.Text = Str.T("This is the recommended configuration for most systems.",
                                         "這是大多數電腦建議的設定。");
                    lblNote.BackColor = Color.FromArgb(232, 245, 236);
                    lblNote.ForeColor = Color.FromArgb(20, 90, 45);
                    break;
                case 1:
                    lblNote.Text = Str.T("After restarting in Legacy mode, do NOT open MIDI Console or MIDI Settings — they force-start the MIDI service and undo the change.",
                                         "以 Legacy 模式重新啟動後，請勿開啟 MIDI Console 或 MIDI Settings — 它們會強制啟動 MIDI 服務並使設定失效。");
                    lblNote.BackColor = Color.FromArgb(253, 243, 224);
                    lblNote.ForeColor = Color.FromArgb(140, 80, 0);
                    break;
                default:
                    lblNote.Text = Str.T("Hybrid mode is for diagnostics only. Port visibility becomes inconsistent between applications; do not leave a machine in this mode.",
                                         "Hybrid 模式僅供診斷使用。不同應用程式看到的埠會不一致，請勿讓電腦長期停留在此模式。");
                    lblNote.BackColor = Color.FromArgb(253, 235, 235);
                    lblNote.ForeColor = Color.FromArgb(150, 35, 35);
                    break;
            }
        }

        // ---------------------------------------------------------------------
        //  Events
        // ---------------------------------------------------------------------

        private void OnModeSelectionChanged(object sender, EventArgs e)
        {
            // Skipped while RefreshStatus is setting the buttons, because it calls UpdateNote
            // itself.
            if (suppressNoteUpdate)
            {
                return;
            }
            UpdateNote();
        }

        private void OnToggleLanguage(object sender, EventArgs e)
        {
            // ApplyLanguage refreshes the status, which sets the buttons back to the stored mode,
            // so a choice not yet applied is put back afterwards.
            int selected = SelectedMode();
            // Flips between the two Lang values.
            Str.Current = (Str.Current == Lang.En) ? Lang.ZhHant : Lang.En;
            ApplyLanguage();
            // These assignments fire CheckedChanged with the flag off, so the note follows the
            // restored choice. Example: stored mode 0, user picked 1, then toggles; ApplyLanguage
            // resets the buttons to 0, and these lines put 1 back.
            rbMode0.Checked = (selected == 0);
            rbMode1.Checked = (selected == 1);
            rbMode2.Checked = (selected == 2);
        }

        private void OnRefresh(object sender, EventArgs e)
        {
            RefreshStatus();
        }

        private void OnClose(object sender, EventArgs e)
        {
            Close();
        }

        private void OnApply(object sender, EventArgs e)
        {
            // The choice is compared with currentMode from the last refresh, so when a stored
            // value outside 0 to 2 has been counted as 0, choosing Mode 0 reports that nothing
            // needs to change.
            int requested = SelectedMode();

            if (requested == currentMode)
            {
                MessageBox.Show(this,
                                Str.T("The system is already using " + DescribeMode(requested) + ". Nothing to change.",
                                      "系統目前已經是 " + DescribeMode(requested) + "，不需要變更。"),
                                Str.T("No Change Needed", "無需變更"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string confirmation = Str.T(
                "Change the MIDI API mode to:\n\n    " + DescribeMode(requested) +
                "\n\nThis edits the Windows registry and takes effect only after a restart." +
                "\n\nContinue?",
                "將 MIDI API 模式變更為：\n\n    " + DescribeMode(requested) +
                "\n\n此操作會修改 Windows 登錄檔，並且需要重新啟動才會生效。" +
                "\n\n確定要繼續嗎？");

            // Button2, which is No, is the default, so pressing Enter cancels.
            if (MessageBox.Show(this, confirmation, Str.T("Confirm Change", "確認變更"),
                                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            string failure;
            // A false result with a null message means the UAC prompt was dismissed, so nothing is
            // shown.
            if (!TryApply(requested, out failure))
            {
                if (failure != null)
                {
                    MessageBox.Show(this, failure, Str.T("Change Failed", "變更失敗"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            // The flag must be set before RefreshStatus, so the re-read mode gets the
            // after-restart suffix and the note shows the restart warning.
            pendingRestart = true;
            RefreshStatus();

            MessageBox.Show(this,
                            Str.T("The MIDI API mode has been set to:\n\n    " + DescribeMode(requested) +
                                  "\n\nThis change is NOT active yet." +
                                  "\n\nPlease restart your computer for it to take effect. This tool will not restart it for you, so save your work and restart Windows when you are ready." +
                                  "\n\nAfter restarting, open this tool again and check the \"MIDI service\" line to confirm.",
                                  "MIDI API 模式已設定為：\n\n    " + DescribeMode(requested) +
                                  "\n\n此變更尚未生效。" +
                                  "\n\n請重新啟動電腦後才會生效。本工具不會替您重新啟動，請先儲存您的工作，再自行重新啟動 Windows。" +
                                  "\n\n重新啟動後請再次開啟本工具，查看「MIDI 服務」那一行以確認是否生效。"),
                            Str.T("Restart Required", "請重新啟動電腦"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Applies the mode directly when already elevated, otherwise relaunches
        /// this same executable with <c>runas</c> so UAC consent is obtained once.
        /// </summary>
        private bool TryApply(int mode, out string failureMessage)
        {
            // Stays null unless a failure needs reporting; OnApply treats a null message on a
            // false result as a silent cancel.
            failureMessage = null;

            // An elevated process writes the registry itself; any exception becomes a message that
            // includes the exception text.
            if (SystemProbe.IsElevated())
            {
                try
                {
                    MidiRegistry.WriteMode(mode);
                    return true;
                }
                catch (Exception ex)
                {
                    failureMessage = Str.T("Could not write to the registry:\n\n", "無法寫入登錄檔：\n\n") + ex.Message;
                    return false;
                }
            }

            // Otherwise the same executable is started again with "--set" and the mode number, for
            // example "--set 1"; the invariant culture keeps the digits in a fixed form.
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Application.ExecutablePath;
            psi.Arguments = "--set " + mode.ToString(CultureInfo.InvariantCulture);
            // UseShellExecute must be true for the runas verb, which asks Windows to elevate the
            // new process through the UAC prompt.
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            try
            {
                using (Process elevated = Process.Start(psi))
                {
                    // Process.Start can return null when no new process is started; that case is
                    // reported as a failure.
                    if (elevated == null)
                    {
                        failureMessage = Str.T("Could not start the elevated helper.", "無法啟動提升權限的協助程序。");
                        return false;
                    }
                    // This blocks the UI thread until the elevated process exits, so the window
                    // does not respond in the meantime.
                    elevated.WaitForExit();

                    // Exit code 0 means success; any other code is reported with its number.
                    if (elevated.ExitCode == 0)
                    {
                        return true;
                    }

                    failureMessage = Str.T(
                        "The change could not be written to the registry (exit code " + elevated.ExitCode + ").",
                        "變更無法寫入登錄檔（結束代碼 " + elevated.ExitCode + "）。");
                    return false;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 is ERROR_CANCELLED: the user dismissed the UAC prompt.
                // That is not a failure worth reporting.
                if (ex.NativeErrorCode != 1223)
                {
                    failureMessage = Str.T("Could not request administrator rights:\n\n", "無法取得管理員權限：\n\n") + ex.Message;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any other start failure is reported with the exception text alone.
                failureMessage = ex.Message;
                return false;
            }
        }

        private void OnCopyDiagnostics(object sender, EventArgs e)
        {
            // The report is built before the clipboard is touched, so it can still be shown if
            // copying fails.
            string report = BuildDiagnostics();

            try
            {
                Clipboard.SetText(report);
                MessageBox.Show(this,
                                Str.T("A diagnostic report has been copied to the clipboard. Paste it into your support ticket.",
                                      "診斷報告已複製到剪貼簿，請貼到您的支援單中。"),
                                Str.T("Copied", "已複製"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
                // If the clipboard cannot be set, the whole report is shown in a message box so it
                // can still be read.
                MessageBox.Show(this, report, Str.T("Diagnostic Report", "診斷報告"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private string BuildDiagnostics()
        {
            // The report is always in English, whatever the UI language, with labels padded to 15
            // characters so the colons line up.
            StringBuilder sb = new StringBuilder();
            int? stored = MidiRegistry.ReadMode();

            sb.AppendLine("=== MIDI API Mode Diagnostics ===");
            sb.AppendLine("Machine        : " + Environment.MachineName);
            sb.AppendLine("OS             : " + SystemProbe.OsDescription());
            sb.AppendLine("Registry path  : " + MidiRegistry.DisplayPath);
            sb.AppendLine("UseLegacyMidi  : " + (stored.HasValue ? stored.Value.ToString(CultureInfo.InvariantCulture) : "(not set)"));
            // Effective mode uses currentMode from the last refresh, already limited to 0 to 2,
            // while the other lines are read fresh here.
            sb.AppendLine("Effective mode : " + DescribeModeInvariant(currentMode));
            string serviceStatus = SystemProbe.MidiServiceStatus();
            sb.AppendLine("midisrv        : " + (serviceStatus == null ? "(not installed)" : serviceStatus));
            // Both the midi and midi1 entries are read, and a null value is printed as (none).
            string drv1 = MidiRegistry.ReadDriverEntry("midi1");
            string drv0 = MidiRegistry.ReadDriverEntry("midi");
            sb.AppendLine("Drivers32 midi : " + (drv0 == null ? "(none)" : drv0));
            sb.AppendLine("Drivers32 midi1: " + (drv1 == null ? "(none)" : drv1));
            sb.AppendLine("MIDI Services  : " + (SystemProbe.MidiServicesInstalled()
                ? (SystemProbe.NewStackActive() ? "installed, in use" : "installed, standing by (legacy driver in use)")
                : "not installed"));
            sb.AppendLine("Elevated       : " + (SystemProbe.IsElevated() ? "yes" : "no"));

            sb.AppendLine();
            List<string> inputs = MidiPorts.Inputs();
            // Each section header gives the count, then lists the ports with zero-based indexes,
            // for example "  [0] " followed by the name.
            sb.AppendLine("MIDI inputs (" + inputs.Count + "):");
            if (inputs.Count == 0)
            {
                sb.AppendLine("  (none)");
            }

            for (int i = 0; i < inputs.Count; i++)
            {
                sb.AppendLine("  [" + i + "] " + inputs[i]);
            }

            sb.AppendLine();
            List<string> outputs = MidiPorts.Outputs();
            sb.AppendLine("MIDI outputs (" + outputs.Count + "):");
            if (outputs.Count == 0)
            {
                sb.AppendLine("  (none)");
            }

            for (int i = 0; i < outputs.Count; i++)
            {
                sb.AppendLine("  [" + i + "] " + outputs[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fixed English labels for the report; as with DescribeMode, anything but 1 or 2 reads as
        /// Mode 0.
        /// </summary>
        private static string DescribeModeInvariant(int mode)
        {
            switch (mode)
            {
                case 1:
                    return "1 (Legacy MIDI)";
                case 2:
                    return "2 (Hybrid)";
                default:
                    return "0 (Full Windows MIDI Services)";
            }
        }
    }
}
