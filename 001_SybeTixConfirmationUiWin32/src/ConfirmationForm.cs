/*
 * Shows a WinForms prompt that describes one pending action and reports the user's choice,
 * "allow_once" or "deny", through a callback at most once. The constructor picks one of two field
 * layouts from the presentation's tool and builds a two-column table of name/value labels through
 * AddField, which also records each pair for inspection. Both buttons, the Enter and Escape keys
 * and every window close go through RequestDecision, which latches after its first call and
 * disables both buttons. A user close is turned into a deny and cancelled, and only
 * DismissWithoutDecision sets the flag that lets a close complete. RunSelfTest drives four forms
 * through these paths and returns a distinct nonzero code for the first failing check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SybeTix.ConfirmationUi.Win32
{
    internal sealed class ConfirmationForm : Form
    {
        /// <summary>
        /// Receives "allow_once" or "deny"; RequestDecision guards it so it runs at most once per
        /// form and never after DismissWithoutDecision.
        /// </summary>
        private readonly Action<string> _onDecision;
        private readonly DecisionButton _allowButton;
        private readonly DecisionButton _denyButton;
        /// <summary>
        /// Filled in AddField order, parallel to _renderedValues, so index i of both lists
        /// describes the same table row; headings are not recorded.
        /// </summary>
        private readonly List<string> _renderedNames = new List<string>();
        private readonly List<string> _renderedValues = new List<string>();
        /// <summary>
        /// Latched by the first RequestDecision; later clicks, Enter/Escape presses or closes then
        /// deliver nothing.
        /// </summary>
        private bool _decisionRequested;
        /// <summary>
        /// Set only by DismissWithoutDecision; it makes OnFormClosing let the close through and
        /// blocks any further decision.
        /// </summary>
        private bool _silentClosing;
        /// <summary>
        /// True only while OnFormClosing is inside its RequestDecision call, so a
        /// DismissWithoutDecision reached from the callback defers Close instead of closing
        /// re-entrantly.
        /// </summary>
        private bool _handlingUserClose;

        internal ConfirmationForm(PendingAction action, Action<string> onDecision)
        {
            _onDecision = onDecision;
            Presentation presentation = action.Presentation;
            // Only this exact tool string selects the process layout; every other tool, including
            // unknown ones, falls into the file-change layout.
            bool processPresetAction = presentation.Tool == "start_process_preset";

            Text = "SybeTix confirmation required";
            AccessibleName = "SybeTix confirmation required";
            AccessibleDescription = processPresetAction
                ? "Review a pending local process preset. Deny is the default action."
                : "Review a pending local file change. Deny is the default action.";
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.WindowText;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(680, 520);
            MinimumSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            MinimizeBox = false;

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.AccessibleName = "Confirmation choices";
            actions.AutoSize = true;
            actions.BackColor = SystemColors.Control;
            actions.Dock = DockStyle.Bottom;
            // Right-to-left flow puts the first added control, Deny, at the far right with Allow
            // once to its left.
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.Padding = new Padding(12);
            actions.WrapContents = false;

            _denyButton = new DecisionButton();
            _denyButton.AccessibleName = processPresetAction ? "Deny process start" : "Deny change";
            _denyButton.AutoSize = true;
            // With DialogResult.None, a click does not set the form's DialogResult, so a modal
            // ShowDialog is not closed by the button itself; closing stays under RequestDecision
            // and DismissWithoutDecision.
            _denyButton.DialogResult = DialogResult.None;
            // Deny comes first in tab order, matching its role as the default and the focused
            // control.
            _denyButton.TabIndex = 0;
            _denyButton.Text = "Deny";
            _denyButton.UseVisualStyleBackColor = true;
            _denyButton.Click += delegate { RequestDecision("deny"); };

            _allowButton = new DecisionButton();
            _allowButton.AccessibleName = processPresetAction ? "Allow this process once" : "Allow this change once";
            _allowButton.AutoSize = true;
            _allowButton.DialogResult = DialogResult.None;
            _allowButton.TabIndex = 1;
            _allowButton.Text = "Allow once";
            _allowButton.UseVisualStyleBackColor = true;
            _allowButton.Click += delegate { RequestDecision("allow_once"); };

            actions.Controls.Add(_denyButton);
            actions.Controls.Add(_allowButton);

            TableLayoutPanel details = new TableLayoutPanel();
            details.AccessibleName = processPresetAction ? "Pending process details" : "Pending change details";
            details.AutoScroll = true;
            details.AutoSize = true;
            details.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            details.BackColor = SystemColors.Window;
            details.ColumnCount = 2;
            details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The name column sizes to its widest label and the value column takes all remaining
            // width.
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            details.Dock = DockStyle.Fill;
            details.Padding = new Padding(16);

            // The process layout always renders 31 fields, and two of them are fixed text rather
            // than presentation values.
            if (processPresetAction)
            {
                AddHeading(details, "A profile-owned process preset is waiting for your decision.");
                AddField(details, "Tool", presentation.Tool);
                AddField(details, "Effect", presentation.Effect);
                AddField(details, "Preset title", presentation.PresetTitle);
                AddField(details, "Preset ID", presentation.PresetId);
                AddField(details, "Executable basename", presentation.ExecutableName);
                AddField(details, "Executable SHA-256", presentation.ExecutableSha256);
                AddField(details, "Root", presentation.RootId);
                AddField(details, "Working directory", presentation.RelativePath);
                AddField(details, "Argument count", presentation.ArgvCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Arguments SHA-256", presentation.ArgvSha256);
                AddField(details, "Environment policy", presentation.Environment);
                // Fixed text: the displayed names do not come from the presentation.
                AddField(details, "Environment names", "SystemRoot, WINDIR");
                AddField(details, "Executes workspace code", presentation.ExecutesWorkspaceCode ? "Yes" : "No");
                AddField(details, "Workspace code warning", presentation.ExecutesWorkspaceCode ? "This preset executes workspace code." : "This preset does not declare workspace-code execution.");
                AddField(details, "Network policy", presentation.Network);
                // Fixed text shown for every process preset, whatever the network policy value
                // says.
                AddField(details, "Network warning", "Network access is not blocked.");
                AddField(details, "Expected state", presentation.ExpectedState);
                AddField(details, "Reversible", presentation.Reversible ? "Yes" : "No");
                AddField(details, "Operation", presentation.OperationId);
                AddField(details, "Request", presentation.RequestId);
                AddField(details, "Task", presentation.TaskId);
                AddField(details, "Connection", presentation.ConnectionId);
                AddField(details, "Profile", presentation.ProfileId);
                AddField(details, "Profile revision", presentation.ProfileRevision.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Grace period (ms)", presentation.GraceMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Wall timeout (ms)", presentation.WallTimeoutMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Stdout limit (bytes)", presentation.MaxStdoutBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Stderr limit (bytes)", presentation.MaxStderrBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Total output limit (bytes)", presentation.MaxTotalOutputBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Maximum processes", presentation.MaxProcesses.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Job memory limit (bytes)", presentation.JobMemoryBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
            // The file-change layout always renders these ten fields and then adds tool-specific
            // ones: apply_patch reaches 16, create_text_file 12, replace_text_file 14,
            // rollback_change 11, and any other tool stays at 10.
            AddHeading(details, "A local file change is waiting for your decision.");
            AddField(details, "Tool", presentation.Tool);
            AddField(details, "Effect", presentation.Effect);
            AddField(details, "Root", presentation.RootId);
            AddField(details, "Relative path", presentation.RelativePath);
            AddField(details, "Expected state", presentation.ExpectedState);
            AddField(details, "Reversible", presentation.Reversible ? "Yes" : "No");
            AddField(details, "Operation", presentation.OperationId);
            AddField(details, "Connection", presentation.ConnectionId);
            AddField(details, "Profile", presentation.ProfileId);
            // Numbers are formatted with the invariant culture so the text does not change with
            // the user's locale settings.
            AddField(details, "Profile revision", presentation.ProfileRevision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Tools that write content show its size and hash.
            if (presentation.Tool == "apply_patch" ||
                presentation.Tool == "create_text_file" ||
                presentation.Tool == "replace_text_file")
            {
                AddField(details, "Bytes", presentation.Bytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Content SHA-256", presentation.ContentSha256);
            }

            // Only tools that overwrite existing content show the hash the old content must match.
            if (presentation.Tool == "apply_patch" ||
                presentation.Tool == "replace_text_file")
            {
                AddField(details, "Expected old SHA-256", presentation.ExpectedOldSha256);
            }

            if (presentation.Tool == "apply_patch" ||
                presentation.Tool == "replace_text_file" ||
                presentation.Tool == "rollback_change")
            {
                AddField(details, "Change ID", presentation.ChangeId);
            }

            if (presentation.Tool == "apply_patch")
            {
                AddField(details, "Hunk count", presentation.HunkCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                AddField(details, "Patch SHA-256", presentation.PatchSha256);
            }
            }

            // Fill is added before the bottom-docked panel; WinForms docks later-added controls
            // first, so the button strip takes its strip before the table fills what remains.
            Controls.Add(details);
            Controls.Add(actions);

            // Enter, Escape and initial focus all point at Deny, so a reflexive key press denies
            // instead of allowing.
            AcceptButton = _denyButton;
            CancelButton = _denyButton;
            ActiveControl = _denyButton;
            // BeginInvoke posts the focus change until after Shown has finished, re-asserting Deny
            // focus unless a decision or dismissal happened first.
            Shown += delegate
            {
                BeginInvoke(new Action(delegate
                {
                    if (!_decisionRequested && !_silentClosing)
                    {
                        _denyButton.Select();
                    }
                }));
            };
        }

        /// <summary>
        /// True only while Enter, Escape and the active control all map to Deny and the form, its
        /// description and both buttons carry non-empty accessible text; the self-test checks it
        /// straight after construction.
        /// </summary>
        internal bool HasSafeAccessibleDefaults
        {
            get
            {
                return object.ReferenceEquals(AcceptButton, _denyButton) &&
                       object.ReferenceEquals(CancelButton, _denyButton) &&
                       object.ReferenceEquals(ActiveControl, _denyButton) &&
                       !string.IsNullOrEmpty(AccessibleName) &&
                       !string.IsNullOrEmpty(AccessibleDescription) &&
                       !string.IsNullOrEmpty(_allowButton.AccessibleName) &&
                       !string.IsNullOrEmpty(_denyButton.AccessibleName);
            }
        }

        /// <summary>
        /// Read-only views over the recorded rows let callers inspect what was displayed without
        /// changing the lists.
        /// </summary>
        internal IList<string> RenderedValues
        {
            get { return _renderedValues.AsReadOnly(); }
        }

        internal IList<string> RenderedNames
        {
            get { return _renderedNames.AsReadOnly(); }
        }

        /// <summary>
        /// Closes without reporting a decision; repeat calls return at once because _silentClosing
        /// is already set.
        /// </summary>
        internal void DismissWithoutDecision()
        {
            if (_silentClosing)
            {
                return;
            }

            _silentClosing = true;
            // Buttons are disabled and the window is hidden before closing, so nothing can be
            // clicked while the close is pending.
            _allowButton.Enabled = false;
            _denyButton.Enabled = false;
            Hide();
            // Inside OnFormClosing, Close is posted to the message queue instead of being called
            // from within the close already in progress; without a window handle there is no queue
            // to post to, so it closes directly.
            if (_handlingUserClose && IsHandleCreated)
            {
                BeginInvoke(new Action(Close));
            }
            else
            {
                Close();
            }
        }

        internal void TestAllowOnce()
        {
            _allowButton.InvokeForSelfTest();
        }

        internal void TestDeny()
        {
            _denyButton.InvokeForSelfTest();
        }

        /// <summary>
        /// Simulates a user close by calling OnFormClosing directly and reports whether the close
        /// was cancelled; it is true unless DismissWithoutDecision already ran.
        /// </summary>
        internal bool TestWindowClose()
        {
            FormClosingEventArgs eventArgs = new FormClosingEventArgs(CloseReason.UserClosing, false);
            OnFormClosing(eventArgs);
            return eventArgs.Cancel;
        }

        /// <summary>
        /// Any close reason, not only a user close, is cancelled and hidden unless _silentClosing
        /// is set. If a decision was already made, the window stays hidden and open and no second
        /// callback fires.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_silentClosing)
            {
                // The flag brackets only the synchronous callback, so DismissWithoutDecision can
                // tell it was called from inside this handler.
                _handlingUserClose = true;
                e.Cancel = true;
                Hide();
                RequestDecision("deny");
                _handlingUserClose = false;
            }

            // The base call still raises FormClosing for subscribers, who see e.Cancel already set
            // to true.
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The heading spans both columns and takes the next free row, using RowCount as the row
        /// index before incrementing it.
        /// </summary>
        private void AddHeading(TableLayoutPanel panel, string value)
        {
            Label label = new Label();
            label.AccessibleName = "Confirmation prompt";
            label.AutoSize = true;
            label.Margin = new Padding(3, 3, 3, 14);
            label.Text = value;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(label, 0, panel.RowCount);
            panel.SetColumnSpan(label, 2);
            panel.RowCount += 1;
        }

        /// <summary>
        /// Each call appends one auto-sized row at index RowCount, then increments it, so fields
        /// appear in call order. For example, the tenth call fills row 10, just below the heading
        /// in row 0.
        /// </summary>
        private void AddField(TableLayoutPanel panel, string name, string value)
        {
            Label nameLabel = new Label();
            nameLabel.AccessibleName = name;
            nameLabel.AutoSize = true;
            nameLabel.Margin = new Padding(3, 3, 12, 8);
            nameLabel.Text = name + ":";

            Label valueLabel = new Label();
            valueLabel.AccessibleName = name + " value";
            valueLabel.AutoSize = true;
            valueLabel.Margin = new Padding(3, 3, 3, 8);
            valueLabel.Text = value;
            // Values are shown literally, so an ampersand in a path or title is not consumed as an
            // access-key marker.
            valueLabel.UseMnemonic = false;

            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(nameLabel, 0, panel.RowCount);
            panel.Controls.Add(valueLabel, 1, panel.RowCount);
            panel.RowCount += 1;
            // Rows are recorded after being placed, so the lists match the on-screen order the
            // self-test compares against.
            _renderedNames.Add(name);
            _renderedValues.Add(value);
        }

        /// <summary>
        /// The flag is set and the buttons disabled before the callback runs, so a re-entrant click
        /// or close during the callback returns here without a second decision.
        /// </summary>
        private void RequestDecision(string decision)
        {
            if (_decisionRequested || _silentClosing)
            {
                return;
            }

            _decisionRequested = true;
            _allowButton.Enabled = false;
            _denyButton.Enabled = false;
            _onDecision(decision);
        }

        /// <summary>
        /// Returns 0 when every check passes, 11 for wrong file-change fields, 12 when allow fires
        /// other than once, 13 when deny fires other than once, 14 when a window close is not
        /// cancelled or does not deny once, and 15 for wrong process fields.
        /// </summary>
        internal static int RunSelfTest()
        {
            // An apply_patch presentation exercises all 16 file-change fields and includes a
            // non-ASCII relative path that must come through unchanged.
            Presentation presentation = new Presentation(
                7,
                "11234567-89ab-4def-8abc-0123456789ab",
                "connection-1",
                new string('b', 64),
                "apply_structured_text_patch_if_sha256_matches",
                new string('c', 64),
                "sha256_match",
                2,
                "01234567-89ab-4def-8abc-0123456789ab",
                new string('d', 64),
                "profile_0123456789abcdef0123456789abcdef",
                1L,
                "โฟลเดอร์\\résumé.txt",
                true,
                "workspace",
                "apply_patch");
            PendingAction action = new PendingAction(Int64.MaxValue, "01234567-89ab-4def-8abc-0123456789ab", presentation, new string('a', 64));

            int count = 0;
            string selected = null;
            using (ConfirmationForm form = new ConfirmationForm(action, delegate(string decision) { count += 1; selected = decision; }))
            {
                string[] expectedNames = new string[]
                {
                    "Tool",
                    "Effect",
                    "Root",
                    "Relative path",
                    "Expected state",
                    "Reversible",
                    "Operation",
                    "Connection",
                    "Profile",
                    "Profile revision",
                    "Bytes",
                    "Content SHA-256",
                    "Expected old SHA-256",
                    "Change ID",
                    "Hunk count",
                    "Patch SHA-256",
                };
                // Besides checking the counts and required values, the check fails if strings that
                // were never passed in, such as a patch body, file contents or an absolute path,
                // appear among the rendered values.
                if (!form.HasSafeAccessibleDefaults ||
                    form.RenderedNames.Count != expectedNames.Length ||
                    form.RenderedValues.Count != 16 ||
                    !form.RenderedValues.Contains("apply_patch") ||
                    !form.RenderedValues.Contains("apply_structured_text_patch_if_sha256_matches") ||
                    !form.RenderedValues.Contains("workspace") ||
                    !form.RenderedValues.Contains("โฟลเดอร์\\résumé.txt") ||
                    !form.RenderedValues.Contains("sha256_match") ||
                    !form.RenderedValues.Contains("Yes") ||
                    !form.RenderedValues.Contains("01234567-89ab-4def-8abc-0123456789ab") ||
                    !form.RenderedValues.Contains("connection-1") ||
                    !form.RenderedValues.Contains("profile_0123456789abcdef0123456789abcdef") ||
                    !form.RenderedValues.Contains("1") ||
                    !form.RenderedValues.Contains("7") ||
                    !form.RenderedValues.Contains(new string('b', 64)) ||
                    !form.RenderedValues.Contains(new string('c', 64)) ||
                    !form.RenderedValues.Contains("11234567-89ab-4def-8abc-0123456789ab") ||
                    !form.RenderedValues.Contains("2") ||
                    !form.RenderedValues.Contains(new string('d', 64)) ||
                    form.RenderedValues.Contains("@@ secret patch body") ||
                    form.RenderedValues.Contains("secret file contents") ||
                    form.RenderedValues.Contains("C:\\private\\secret.txt"))
                {
                    return 11;
                }

                // Compares names by position, so a reordered or renamed field fails even when the
                // count matches.
                for (int index = 0; index < expectedNames.Length; index++)
                {
                    if (form.RenderedNames[index] != expectedNames[index]) { return 11; }
                }

                // The second click must be ignored: count stays 1 because RequestDecision latched
                // on the first.
                form.TestAllowOnce();
                form.TestAllowOnce();
                if (count != 1 || selected != "allow_once") { return 12; }
            }

            // A start_process_preset presentation exercises the 31-field process layout.
            Presentation processPresetPresentation = new Presentation(
                2,
                new string('e', 64),
                "connection-2",
                "start_profile_owned_process_preset",
                "systemroot_windir_only",
                "node.exe",
                new string('f', 64),
                true,
                "profile_preset_binding",
                5000,
                268435456L,
                4,
                65536,
                131072,
                196608,
                "not_enforced",
                "21234567-89ab-4def-8abc-0123456789ab",
                "lint_workspace",
                "Lint workspace",
                "profile_0123456789abcdef0123456789abcdef",
                1L,
                ".",
                "31234567-89ab-4def-8abc-0123456789ab",
                "workspace",
                "41234567-89ab-4def-8abc-0123456789ab",
                "start_process_preset",
                60000);
            PendingAction processPresetAction = new PendingAction(
                Int64.MaxValue,
                "21234567-89ab-4def-8abc-0123456789ab",
                processPresetPresentation,
                new string('9', 64));
            // The callback does nothing because this case checks only the rendered fields.
            using (ConfirmationForm form = new ConfirmationForm(processPresetAction, delegate(string decision) { }))
            {
                string[] expectedNames = new string[]
                {
                    "Tool",
                    "Effect",
                    "Preset title",
                    "Preset ID",
                    "Executable basename",
                    "Executable SHA-256",
                    "Root",
                    "Working directory",
                    "Argument count",
                    "Arguments SHA-256",
                    "Environment policy",
                    "Environment names",
                    "Executes workspace code",
                    "Workspace code warning",
                    "Network policy",
                    "Network warning",
                    "Expected state",
                    "Reversible",
                    "Operation",
                    "Request",
                    "Task",
                    "Connection",
                    "Profile",
                    "Profile revision",
                    "Grace period (ms)",
                    "Wall timeout (ms)",
                    "Stdout limit (bytes)",
                    "Stderr limit (bytes)",
                    "Total output limit (bytes)",
                    "Maximum processes",
                    "Job memory limit (bytes)",
                };
                // The checks include the two fixed texts and the workspace-code warning chosen by
                // the Yes branch, and require that an absolute executable path, argument text,
                // environment values and process output strings are absent.
                if (!form.HasSafeAccessibleDefaults ||
                    form.RenderedNames.Count != expectedNames.Length ||
                    form.RenderedValues.Count != 31 ||
                    !form.RenderedValues.Contains("start_process_preset") ||
                    !form.RenderedValues.Contains("start_profile_owned_process_preset") ||
                    !form.RenderedValues.Contains("Lint workspace") ||
                    !form.RenderedValues.Contains("lint_workspace") ||
                    !form.RenderedValues.Contains("node.exe") ||
                    !form.RenderedValues.Contains(new string('f', 64)) ||
                    !form.RenderedValues.Contains("workspace") ||
                    !form.RenderedValues.Contains(".") ||
                    !form.RenderedValues.Contains("2") ||
                    !form.RenderedValues.Contains(new string('e', 64)) ||
                    !form.RenderedValues.Contains("systemroot_windir_only") ||
                    !form.RenderedValues.Contains("SystemRoot, WINDIR") ||
                    !form.RenderedValues.Contains("This preset executes workspace code.") ||
                    !form.RenderedValues.Contains("not_enforced") ||
                    !form.RenderedValues.Contains("Network access is not blocked.") ||
                    !form.RenderedValues.Contains("profile_preset_binding") ||
                    !form.RenderedValues.Contains("21234567-89ab-4def-8abc-0123456789ab") ||
                    !form.RenderedValues.Contains("31234567-89ab-4def-8abc-0123456789ab") ||
                    !form.RenderedValues.Contains("41234567-89ab-4def-8abc-0123456789ab") ||
                    !form.RenderedValues.Contains("connection-2") ||
                    !form.RenderedValues.Contains("5000") ||
                    !form.RenderedValues.Contains("60000") ||
                    !form.RenderedValues.Contains("131072") ||
                    !form.RenderedValues.Contains("65536") ||
                    !form.RenderedValues.Contains("196608") ||
                    !form.RenderedValues.Contains("4") ||
                    !form.RenderedValues.Contains("268435456") ||
                    form.RenderedValues.Contains("C:\\private\\node.exe") ||
                    form.RenderedValues.Contains("--token secret") ||
                    form.RenderedValues.Contains("TOKEN=secret") ||
                    form.RenderedValues.Contains("secret output"))
                {
                    return 15;
                }

                for (int index = 0; index < expectedNames.Length; index++)
                {
                    if (form.RenderedNames[index] != expectedNames[index]) { return 15; }
                }
            }

            count = 0;
            selected = null;
            // A new form is used because the previous one already latched its decision.
            using (ConfirmationForm form = new ConfirmationForm(action, delegate(string decision) { count += 1; selected = decision; }))
            {
                form.TestDeny();
                form.TestDeny();
                if (count != 1 || selected != "deny") { return 13; }
            }

            count = 0;
            selected = null;
            using (ConfirmationForm form = new ConfirmationForm(action, delegate(string decision) { count += 1; selected = decision; }))
            {
                // The close must be reported as cancelled and must deliver exactly one deny, as
                // OnFormClosing turns it into RequestDecision("deny").
                if (!form.TestWindowClose() || count != 1 || selected != "deny")
                {
                    return 14;
                }
            }

            return 0;
        }
    }
}
