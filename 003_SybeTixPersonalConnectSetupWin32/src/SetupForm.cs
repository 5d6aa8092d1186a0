using System;
using System.Drawing;
using System.Windows.Forms;

namespace SybeTix.PersonalConnectSetup.Win32 {
    /// <summary>
    /// The four values the parent needs to set up Personal Connect; none may be empty.
    /// </summary>
    internal sealed class SetupSelection {
        private SetupSelection(string tunnelId, string profilePath, string runtimeKeyBlobPath, string tunnelClientPath) {
            TunnelId = tunnelId; ProfilePath = profilePath; RuntimeKeyBlobPath = runtimeKeyBlobPath; TunnelClientPath = tunnelClientPath;
        }

        internal string TunnelId { get; private set; }
        internal string ProfilePath { get; private set; }
        internal string RuntimeKeyBlobPath { get; private set; }
        internal string TunnelClientPath { get; private set; }

        /// <summary>
        /// Throws ArgumentException naming the first empty value in its ParamName.
        /// </summary>
        internal static SetupSelection Create(string tunnelId, string profilePath, string runtimeKeyBlobPath, string tunnelClientPath) {
            if (string.IsNullOrEmpty(tunnelId)) throw new ArgumentException("A value is empty.", "tunnelId");
            if (string.IsNullOrEmpty(profilePath)) throw new ArgumentException("A value is empty.", "profilePath");
            if (string.IsNullOrEmpty(runtimeKeyBlobPath)) throw new ArgumentException("A value is empty.", "runtimeKeyBlobPath");
            if (string.IsNullOrEmpty(tunnelClientPath)) throw new ArgumentException("A value is empty.", "tunnelClientPath");
            return new SetupSelection(tunnelId, profilePath, runtimeKeyBlobPath, tunnelClientPath);
        }
    }

    /// <summary>
    /// Collects the selection. Submit hands it on once and disables the inputs until the parent's
    /// rejection enables them again; a close the user starts cancels the setup.
    /// </summary>
    internal sealed class SetupForm : Form {
        // In the order of SetupSelection.Create's parameters, whose names ParamName carries.
        private static readonly string[] FieldNames = { "tunnelId", "profilePath", "runtimeKeyBlobPath", "tunnelClientPath" };
        private static readonly string[] FieldLabels = { "Tunnel ID", "Profile path", "Runtime key blob path", "Tunnel client path" };
        private readonly Action<SetupSelection> _onSubmit;
        private readonly Action _onCancel;
        private readonly bool _suppressDisplay;
        private readonly TextBox[] _inputs = new TextBox[FieldNames.Length];
        private readonly Button _submitButton;
        private readonly Label _status;
        private bool _dismissed;

        internal SetupForm(Action<SetupSelection> onSubmit, Action onCancel, bool suppressDisplay) {
            _onSubmit = onSubmit;
            _onCancel = onCancel;
            _suppressDisplay = suppressDisplay;

            Text = "SybeTix Personal Connect setup";
            AccessibleName = "SybeTix Personal Connect setup";
            AccessibleDescription = "Enter the tunnel ID and the three paths Personal Connect needs, then submit.";
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.WindowText;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(600, 300);
            MinimumSize = new Size(480, 280);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;

            TableLayoutPanel fields = new TableLayoutPanel();
            fields.AccessibleName = "Personal Connect settings";
            fields.ColumnCount = 2;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fields.Dock = DockStyle.Fill;
            fields.Padding = new Padding(16);
            for (int index = 0; index < _inputs.Length; index++) {
                Label label = new Label();
                label.AutoSize = true;
                label.Margin = new Padding(3, 6, 12, 8);
                label.Text = FieldLabels[index] + ":";
                TextBox input = new TextBox();
                input.AccessibleName = FieldLabels[index];
                input.Dock = DockStyle.Fill;
                input.TabIndex = index;
                _inputs[index] = input;
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                fields.Controls.Add(label, 0, index);
                fields.Controls.Add(input, 1, index);
            }
            _status = new Label();
            _status.AccessibleName = "Setup status";
            _status.AutoSize = true;
            _status.Margin = new Padding(3, 8, 3, 3);
            fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            fields.Controls.Add(_status, 0, _inputs.Length);
            fields.SetColumnSpan(_status, 2);
            fields.RowCount = _inputs.Length + 1;

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.AccessibleName = "Setup choices";
            actions.AutoSize = true;
            actions.BackColor = SystemColors.Control;
            actions.Dock = DockStyle.Bottom;
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.Padding = new Padding(12);
            _submitButton = new Button();
            _submitButton.AccessibleName = "Submit Personal Connect setup";
            _submitButton.AutoSize = true;
            _submitButton.TabIndex = _inputs.Length;
            _submitButton.Text = "Submit";
            _submitButton.UseVisualStyleBackColor = true;
            _submitButton.Click += delegate { Submit(); };
            actions.Controls.Add(_submitButton);

            Controls.Add(fields);
            Controls.Add(actions);
            AcceptButton = _submitButton;
        }

        internal int InputFieldCount { get { return _inputs.Length; } }

        internal bool TestInputsEnabled { get { return _submitButton.Enabled && Array.TrueForAll(_inputs, input => input.Enabled); } }

        internal void TestSetValues(SetupSelection selection) {
            _inputs[0].Text = selection.TunnelId;
            _inputs[1].Text = selection.ProfilePath;
            _inputs[2].Text = selection.RuntimeKeyBlobPath;
            _inputs[3].Text = selection.TunnelClientPath;
        }

        internal void TestSubmit() { Submit(); }

        /// <summary>
        /// The parent refused the submitted values: the inputs take new ones.
        /// </summary>
        internal void ShowRejected() {
            SetInputsEnabled(true);
            _status.Text = "The setup was not accepted. Check the values and submit again.";
            if (!_suppressDisplay && Visible) Activate();
        }

        /// <summary>
        /// Closes the form for the parent; no callback runs, and a second call does nothing.
        /// </summary>
        internal void Dismiss() {
            if (_dismissed) return;
            _dismissed = true;
            if (!IsDisposed) Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (!_dismissed && e.CloseReason == CloseReason.UserClosing) {
                _dismissed = true;
                _onCancel();
            }
            base.OnFormClosing(e);
        }

        private void Submit() {
            // Disabled inputs mean a submit is already with the parent.
            if (_dismissed || !_submitButton.Enabled) return;
            SetupSelection selection;
            try {
                selection = SetupSelection.Create(_inputs[0].Text, _inputs[1].Text, _inputs[2].Text, _inputs[3].Text);
            } catch (ArgumentException error) {
                int index = Array.IndexOf(FieldNames, error.ParamName);
                _status.Text = FieldLabels[index] + " is empty.";
                if (Visible) _inputs[index].Focus();
                return;
            }
            SetInputsEnabled(false);
            _status.Text = "Submitted. Waiting for SybeTix to check the values.";
            _onSubmit(selection);
        }

        private void SetInputsEnabled(bool enabled) {
            foreach (TextBox input in _inputs) input.Enabled = enabled;
            _submitButton.Enabled = enabled;
        }
    }
}
