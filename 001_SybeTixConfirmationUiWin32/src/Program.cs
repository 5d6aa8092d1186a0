/*
 * Runs a line-based confirmation protocol over standard input and output for a Windows tray
 * process. A background thread reads LF-terminated lines from stdin, parses each into a
 * WireCommand and posts it to the UI thread through a hidden control, so the state in
 * ProtocolContext is touched only on that thread. After an Init that claims a per-profile named
 * mutex, Publish queues actions whose ConfirmationForm windows are shown one at a time. User
 * choices and the tray Exit item are written back as single-line JSON messages, and Retract moves
 * actions into a bounded retired history. Any protocol breach or exception ends in Fail with exit
 * code 1; only Shutdown exits with 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SybeTix.ConfirmationUi.Win32 {
    /// <summary>
    /// Command kinds carried by a WireCommand. ProcessCommand accepts Init only as the first
    /// command, and accepts only Retract or Shutdown once an exit has been requested from the tray.
    /// </summary>
    internal enum CommandKind {
        Init,
        Publish,
        Retract,
        Shutdown
    }

    internal sealed class ProtocolContext : ApplicationContext {
        /// <summary>
        /// Longest accepted input line in bytes, counting its LF terminator; ReadInput fails the
        /// protocol on anything longer.
        /// </summary>
        private const int MaximumLineBytes = 16 * 1024;

        private readonly Control _dispatcher;
        /// <summary>
        /// Pending actions keyed by proposal digest, kept in step with _actionsByOperation so both
        /// keys resolve to the same object until Retract removes the pair.
        /// </summary>
        private readonly Dictionary<string, PendingAction> _actionsByDigest = new Dictionary<string, PendingAction>(
            StringComparer.Ordinal
        );
        private readonly Dictionary<string, PendingAction> _actionsByOperation = new Dictionary<string, PendingAction>(
            StringComparer.Ordinal
        );
        /// <summary>
        /// Display order of published actions. ShowNextAction takes from the front and
        /// FenceUserInterface removes entries, so it can hold fewer items than the pending maps.
        /// </summary>
        private readonly LinkedList<PendingAction> _actionQueue = new LinkedList<PendingAction>();
        /// <summary>
        /// Operation ids whose form is closed and can no longer yield a decision. An id is added
        /// after a decision, an expiry, a rejected decision or a tray exit, and stays until
        /// Retract, Shutdown or Fail.
        /// </summary>
        private readonly HashSet<string> _fencedUiOperations = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One form per pending operation that still has UI; CloseActionForm removes the entry
        /// before dismissing the form.
        /// </summary>
        private readonly Dictionary<string, ConfirmationForm> _formsByOperation = new Dictionary<string, ConfirmationForm>(
            StringComparer.Ordinal
        );
        /// <summary>
        /// Retired actions keyed by digest and by operation. They let a repeated Retract be
        /// answered, and they stop a retired id from being published again while it stays in the
        /// bounded history.
        /// </summary>
        private readonly Dictionary<string, PendingAction> _retiredByDigest = new Dictionary<string, PendingAction>(
            StringComparer.Ordinal
        );
        private readonly Dictionary<string, PendingAction> _retiredByOperation = new Dictionary<string, PendingAction>(
            StringComparer.Ordinal
        );
        /// <summary>
        /// Retirement order, used to evict the oldest entries from both retired maps once more than
        /// 1024 are held.
        /// </summary>
        private readonly Queue<PendingAction> _retiredOrder = new Queue<PendingAction>();
        private readonly TextWriter _output;
        private readonly bool _suppressWindowDisplay;
        /// <summary>
        /// Set by Shutdown. Together with _failed it turns every later command, decision and timer
        /// tick into a no-op.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Set only by Shutdown after its final message, so a later Fail cannot overwrite exit code
        /// 0.
        /// </summary>
        private bool _exitCommitted;
        /// <summary>
        /// Set by the tray Exit item. From then on only Retract and Shutdown are accepted, and no
        /// form is shown or decided.
        /// </summary>
        private bool _exitRequested;
        private bool _failed;
        private bool _initialized;
        private PendingAction _currentAction;
        private ConfirmationForm _currentForm;
        private System.Windows.Forms.Timer _expiryTimer;
        private ToolStripMenuItem _exitItem;
        private ContextMenuStrip _trayMenu;
        private NotifyIcon _trayIcon;
        /// <summary>
        /// Named mutex claimed at Init so that at most one instance per profile id runs in the
        /// session; _profileMutexOwned records whether Dispose must release it.
        /// </summary>
        private Mutex _profileMutex;
        private bool _profileMutexOwned;
        private string _profileId;
        private long _profileRevision;

        internal ProtocolContext() : this(CreateStandardOutput(), true, false) {
        }

        private ProtocolContext(TextWriter output, bool startReader, bool suppressWindowDisplay) {
            _dispatcher = new Control();
            // Reading Handle creates the hidden window on the constructing thread, which
            // BeginInvoke needs before the reader thread can post commands to it.
            IntPtr ignored = _dispatcher.Handle;
            _output = output;
            // Every protocol message ends with a single LF, whatever the platform line ending.
            _output.NewLine = "\n";
            _suppressWindowDisplay = suppressWindowDisplay;
            // Stays 1 unless Shutdown completes, so ending the message loop any other way reports
            // failure.
            ExitCode = 1;
            // The self-test passes false and feeds commands straight into ProcessCommand instead
            // of reading standard input.
            if (startReader) {
                Thread reader = new Thread(ReadInput);
                // A background thread, so a reader blocked on stdin does not keep the process
                // alive after the message loop ends.
                reader.IsBackground = true;
                reader.Name = "SybeTix confirmation protocol reader";
                reader.Start();
            }
        }

        internal int ExitCode { get; private set; }

        /// <summary>
        /// Tears down the UI and all action state, then ends the message loop with exit code 1. It
        /// runs on the UI thread, reached through PostFailure, Application.ThreadException or a
        /// caught exception. It does nothing once it has already run or after Shutdown has
        /// committed.
        /// </summary>
        internal void Fail() {
            if (_failed || _exitCommitted) {
                return;
            }
            _failed = true;
            ClearUserInterface();
            _actionsByDigest.Clear();
            _actionsByOperation.Clear();
            _actionQueue.Clear();
            _fencedUiOperations.Clear();
            _retiredByDigest.Clear();
            _retiredByOperation.Clear();
            _retiredOrder.Clear();
            ExitCode = 1;
            ExitThread();
        }

        /// <summary>
        /// Releases the UI, timer, tray, hidden control and output writer, then releases the
        /// profile mutex only if this instance owns it. A release error is ignored so the handle is
        /// still disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                ClearUserInterface();
                if (_expiryTimer != null) {
                    _expiryTimer.Dispose();
                    _expiryTimer = null;
                }
                if (_trayIcon != null) {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
                if (_trayMenu != null) {
                    _trayMenu.Dispose();
                    _trayMenu = null;
                }
                _exitItem = null;
                _dispatcher.Dispose();
                _output.Dispose();
                if (_profileMutex != null) {
                    if (_profileMutexOwned) {
                        try {
                            _profileMutex.ReleaseMutex();
                        } catch {
                        }
                        _profileMutexOwned = false;
                    }
                    _profileMutex.Dispose();
                    _profileMutex = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reads stdin byte by byte, splits on LF and strips one trailing CR, then parses and posts
        /// each line in arrival order. End of input, an overlong line or any parse error posts
        /// Fail, and the thread then exits.
        /// </summary>
        private void ReadInput() {
            try {
                Stream stream = Console.OpenStandardInput();
                List<byte> pending = new List<byte>();
                while (true) {
                    int value = stream.ReadByte();
                    // End of stream is treated as a protocol failure, so the host closing stdin
                    // stops the process.
                    if (value < 0) {
                        throw new ProtocolException();
                    }
                    if (value == 10) {
                        // At the terminator, the line plus its LF may use the full 16384 bytes.
                        if (pending.Count + 1 > MaximumLineBytes) {
                            throw new ProtocolException();
                        }
                        int length = pending.Count;
                        if (length > 0 && pending[length - 1] == 13) {
                            length -= 1;
                        }
                        // An empty line or a lone CR yields an empty array; accepting or rejecting
                        // it is left to ProtocolSchema.Parse.
                        byte[] line = pending.GetRange(0, length).ToArray();
                        WireCommand command = ProtocolSchema.Parse(line);
                        PostCommand(command);
                        pending.Clear();
                        continue;
                    }
                    // Each stored byte must leave room for the LF. Worked example: with 16382
                    // bytes held, 16382 + 2 = 16384 passes and the line reaches 16383 bytes. The
                    // next non-LF byte gives 16385 and fails, while an LF then passes the check
                    // above with exactly 16384.
                    if (pending.Count + 2 > MaximumLineBytes) {
                        throw new ProtocolException();
                    }
                    pending.Add((byte)value);
                }
            } catch {
                PostFailure();
            }
        }

        /// <summary>
        /// Queues ProcessCommand on the UI thread; BeginInvoke runs posted calls in the order they
        /// were posted. If posting throws, a failure is posted instead.
        /// </summary>
        private void PostCommand(WireCommand command) {
            try {
                _dispatcher.BeginInvoke(new Action<WireCommand>(ProcessCommand), command);
            } catch {
                PostFailure();
            }
        }

        /// <summary>
        /// Posts Fail to the UI thread. If even that throws, the error is dropped, because this
        /// runs on the reader thread with nothing left to report to.
        /// </summary>
        private void PostFailure() {
            try {
                _dispatcher.BeginInvoke(new Action(Fail));
            } catch {
            }
        }

        /// <summary>
        /// Dispatches one command on the UI thread and enforces protocol order. Any exception from
        /// a handler, including ProtocolException, becomes Fail, so a single bad command ends the
        /// session.
        /// </summary>
        private void ProcessCommand(WireCommand command) {
            if (_failed || _closing) {
                return;
            }
            try {
                if (!_initialized) {
                    if (command.Kind != CommandKind.Init) {
                        throw new ProtocolException();
                    }
                    // The mutex is claimed before any UI exists. If another instance holds the
                    // profile, the throw leads to Fail before ready is written.
                    AcquireProfileMutex(command.ProfileId);
                    InitializeUserInterface();
                    _initialized = true;
                    _profileId = command.ProfileId;
                    _profileRevision = command.ProfileRevision;
                    WriteReady();
                    return;
                }
                if (command.Kind == CommandKind.Init) {
                    throw new ProtocolException();
                }
                // After a tray exit, Publish is refused as a breach. Retract stays allowed so the
                // host can settle the actions already denied, and Shutdown stays allowed so the
                // session can finish.
                if (_exitRequested && command.Kind != CommandKind.Retract && command.Kind != CommandKind.Shutdown) {
                    throw new ProtocolException();
                }
                if (command.Kind == CommandKind.Publish) {
                    Publish(command.Action);
                    return;
                }
                if (command.Kind == CommandKind.Retract) {
                    Retract(command.OperationId, command.ProposalSha256);
                    return;
                }
                if (command.Kind == CommandKind.Shutdown) {
                    Shutdown();
                    return;
                }
                // Reached only by a kind not handled above.
                throw new ProtocolException();
            } catch {
                Fail();
            }
        }

        /// <summary>
        /// Accepts a new action only if it meets all of these conditions: it is for the initialized
        /// profile id and revision, it has not yet expired, fewer than 1024 actions are pending,
        /// and neither its operation id nor its digest is used by any pending or retained retired
        /// action. It then registers the action and its form in every map, reports published, and
        /// lets ShowNextAction display it if nothing else is showing.
        /// </summary>
        private void Publish(PendingAction action) {
            if (
                action == null ||
                action.Presentation.ProfileId != _profileId ||
                action.Presentation.ProfileRevision != _profileRevision ||
                action.ExpiresAt <= CurrentUnixMilliseconds() ||
                _actionsByOperation.Count >= 1024 ||
                _actionsByOperation.ContainsKey(action.OperationId) ||
                _actionsByDigest.ContainsKey(action.ProposalSha256) ||
                _retiredByOperation.ContainsKey(action.OperationId) ||
                _retiredByDigest.ContainsKey(action.ProposalSha256)
            ) {
                throw new ProtocolException();
            }
            // The callback closes over this exact action, so HandleDecision can check by reference
            // that a decision belongs to the action currently shown.
            ConfirmationForm form = new ConfirmationForm(
                action,
                delegate(string decision) {
                    HandleDecision(action, decision);
                }
            );
            _actionsByOperation.Add(action.OperationId, action);
            _actionsByDigest.Add(action.ProposalSha256, action);
            _formsByOperation.Add(action.OperationId, form);
            _actionQueue.AddLast(action);
            // The published line is written before the form can be shown, so a decision never
            // precedes its published message.
            WritePair("published", action.OperationId, action.ProposalSha256);
            ShowNextAction();
        }

        /// <summary>
        /// Retracts a pending or recently retired action whose operation id and digest resolve to
        /// the same object. A pending action loses its form, leaves the queue and is retired. A
        /// retired one is acknowledged again with no state change. A pair that matches nothing, or
        /// matches two different actions, is a protocol breach.
        /// </summary>
        private void Retract(string operationId, string proposalSha256) {
            PendingAction byOperation;
            PendingAction byDigest;
            bool pending = _actionsByOperation.TryGetValue(operationId, out byOperation);
            bool pendingContent = _actionsByDigest.TryGetValue(proposalSha256, out byDigest);
            if (pending || pendingContent) {
                // For example, the id of one pending action with the digest of another finds two
                // objects and fails rather than retracting either.
                if (!pending || !pendingContent || !object.ReferenceEquals(byOperation, byDigest)) {
                    throw new ProtocolException();
                }
                _actionsByOperation.Remove(operationId);
                _actionsByDigest.Remove(proposalSha256);
                FenceUserInterface(byOperation);
                // No longer pending, so it leaves the fenced set; its ids stay barred while retired.
                _fencedUiOperations.Remove(operationId);
                Retire(byOperation);
                WritePair("retracted", operationId, proposalSha256);
                // Retracting the shown action frees the display slot for the next queued one.
                ShowNextAction();
                return;
            }
            bool retiredOperation = _retiredByOperation.TryGetValue(operationId, out byOperation);
            bool retiredContent = _retiredByDigest.TryGetValue(proposalSha256, out byDigest);
            if (!retiredOperation || !retiredContent || !object.ReferenceEquals(byOperation, byDigest)) {
                throw new ProtocolException();
            }
            WritePair("retracted", operationId, proposalSha256);
        }

        /// <summary>
        /// Adds the action to both retired maps and the FIFO. Once 1025 are held, the oldest is
        /// evicted from all three, after which its id and digest may be published again.
        /// </summary>
        private void Retire(PendingAction action) {
            _retiredByOperation.Add(action.OperationId, action);
            _retiredByDigest.Add(action.ProposalSha256, action);
            _retiredOrder.Enqueue(action);
            while (_retiredOrder.Count > 1024) {
                PendingAction evicted = _retiredOrder.Dequeue();
                _retiredByOperation.Remove(evicted.OperationId);
                _retiredByDigest.Remove(evicted.ProposalSha256);
            }
        }

        /// <summary>
        /// Makes a non-blocking claim of a session-local named mutex for this profile; WaitOne with
        /// a timeout of 0 returns at once. An abandoned mutex still grants ownership, so it counts
        /// as acquired.
        /// </summary>
        private void AcquireProfileMutex(string profileId) {
            Mutex mutex = new Mutex(false, "Local\\SybeTix.ConfirmationUi." + profileId);
            bool acquired;
            try {
                acquired = mutex.WaitOne(0, false);
            } catch (AbandonedMutexException) {
                acquired = true;
            }
            if (!acquired) {
                mutex.Dispose();
                throw new ProtocolException();
            }
            _profileMutex = mutex;
            _profileMutexOwned = true;
        }

        /// <summary>
        /// Ends the session on request. It clears the UI and all state, writes the shutdown
        /// message, then commits exit code 0 before leaving the message loop.
        /// </summary>
        private void Shutdown() {
            _closing = true;
            ClearUserInterface();
            _actionsByOperation.Clear();
            _actionsByDigest.Clear();
            _actionQueue.Clear();
            _fencedUiOperations.Clear();
            _retiredByOperation.Clear();
            _retiredByDigest.Clear();
            _retiredOrder.Clear();
            WriteLine("{\"schemaVersion\":1,\"type\":\"shutdown\"}");
            // Set before ExitThread, so a later Fail from Application.ThreadException or the
            // reader leaves exit code 0 unchanged.
            _exitCommitted = true;
            ExitCode = 0;
            ExitThread();
        }

        /// <summary>
        /// Builds the tray icon with its Exit menu item and starts a 250 ms UI-thread timer that
        /// fences expired actions. With display suppressed, as in the self-test, the icon stays
        /// hidden but the menu item still works through PerformClick.
        /// </summary>
        private void InitializeUserInterface() {
            _trayMenu = new ContextMenuStrip();
            _trayMenu.AccessibleName = "SybeTix confirmation menu";
            _exitItem = new ToolStripMenuItem("Exit");
            _exitItem.AccessibleName = "Exit SybeTix confirmations";
            _exitItem.Click += delegate {
                ExitFromTray();
            };
            _trayMenu.Items.Add(_exitItem);
            _trayIcon = new NotifyIcon();
            _trayIcon.ContextMenuStrip = _trayMenu;
            _trayIcon.Icon = SystemIcons.Shield;
            _trayIcon.Text = "SybeTix confirmations";
            _trayIcon.Visible = !_suppressWindowDisplay;
            // Double-click reopens the form already chosen by ShowNextAction; it does not pick a
            // new one.
            _trayIcon.DoubleClick += delegate {
                if (!_exitRequested && _currentForm != null) {
                    _currentForm.Show();
                    _currentForm.Activate();
                }
            };
            _expiryTimer = new System.Windows.Forms.Timer();
            _expiryTimer.Interval = 250;
            _expiryTimer.Tick += delegate {
                FenceExpiredActions();
            };
            _expiryTimer.Start();
        }

        /// <summary>
        /// Shows at most one form at a time. It pops queue entries until it finds one that is still
        /// pending under the same object, not fenced and still holding a form; expired entries met
        /// on the way are fenced. With display suppressed, the action becomes current without its
        /// window being shown.
        /// </summary>
        private void ShowNextAction() {
            if (_failed || _closing || _exitRequested || _currentAction != null) {
                return;
            }
            while (_actionQueue.Count > 0) {
                PendingAction action = _actionQueue.First.Value;
                _actionQueue.RemoveFirst();
                PendingAction current;
                ConfirmationForm form;
                if (!_actionsByOperation.TryGetValue(action.OperationId, out current) ||
                    !object.ReferenceEquals(current, action) ||
                    _fencedUiOperations.Contains(action.OperationId) ||
                    !_formsByOperation.TryGetValue(action.OperationId, out form)) {
                    continue;
                }
                // Expiry uses <=, so an action whose ExpiresAt equals the current millisecond
                // counts as expired.
                if (action.ExpiresAt <= CurrentUnixMilliseconds()) {
                    FenceUserInterface(action);
                    continue;
                }
                _currentAction = action;
                _currentForm = form;
                if (!_suppressWindowDisplay) {
                    form.Show();
                    form.Activate();
                }
                return;
            }
        }

        /// <summary>
        /// Handles a choice from a form. The choice is written out only if it is "allow_once" or
        /// "deny" and the action is the current one, still pending, unfenced and unexpired.
        /// Anything else closes that form without a decision and moves on.
        /// </summary>
        private void HandleDecision(PendingAction action, string decision) {
            if (_failed || _closing || _exitRequested) {
                return;
            }
            try {
                PendingAction current;
                if ((decision != "allow_once" && decision != "deny") ||
                    !_actionsByOperation.TryGetValue(action.OperationId, out current) ||
                    !object.ReferenceEquals(current, action) ||
                    !object.ReferenceEquals(_currentAction, action) ||
                    _fencedUiOperations.Contains(action.OperationId) ||
                    action.ExpiresAt <= CurrentUnixMilliseconds()) {
                    FenceUserInterface(action);
                    ShowNextAction();
                    return;
                }
                // Fencing first sends a second click or callback for the same action into the
                // rejection branch, so at most one decision line is written per action. The action
                // itself stays pending until the host retracts it.
                _fencedUiOperations.Add(action.OperationId);
                CloseActionForm(action);
                WriteDecision(decision, action.OperationId, action.ProposalSha256);
                ShowNextAction();
            } catch {
                Fail();
            }
        }

        /// <summary>
        /// Timer handler. It fences every pending action that has passed its expiry and has no
        /// decision yet, without writing any message, then fills the display slot. Expired actions
        /// remain pending until retracted.
        /// </summary>
        private void FenceExpiredActions() {
            if (_failed || _closing || _exitRequested) {
                return;
            }
            try {
                long now = CurrentUnixMilliseconds();
                // Expired actions are gathered first, and fencing runs only after the loop over
                // the pending map has finished.
                List<PendingAction> expired = new List<PendingAction>();
                foreach (PendingAction action in _actionsByOperation.Values) {
                    if (action.ExpiresAt <= now && !_fencedUiOperations.Contains(action.OperationId)) {
                        expired.Add(action);
                    }
                }
                foreach (PendingAction action in expired) {
                    FenceUserInterface(action);
                }
                ShowNextAction();
            } catch {
                Fail();
            }
        }

        /// <summary>
        /// Marks the action as undecidable, drops it from the display queue and closes its form.
        /// Its entries in the pending maps are left untouched.
        /// </summary>
        private void FenceUserInterface(PendingAction action) {
            _fencedUiOperations.Add(action.OperationId);
            _actionQueue.Remove(action);
            CloseActionForm(action);
        }

        /// <summary>
        /// Removes the form entry before dismissing the form, and clears the current slot only when
        /// this action is the one being shown.
        /// </summary>
        private void CloseActionForm(PendingAction action) {
            ConfirmationForm form;
            if (_formsByOperation.TryGetValue(action.OperationId, out form)) {
                _formsByOperation.Remove(action.OperationId);
                form.DismissWithoutDecision();
            }
            if (object.ReferenceEquals(_currentAction, action)) {
                _currentAction = null;
                _currentForm = null;
            }
        }

        /// <summary>
        /// Dismisses all forms, ignoring an error from any one so the rest are still dismissed,
        /// then stops the expiry timer and hides the tray icon. Action maps are left for the caller
        /// to clear or keep.
        /// </summary>
        private void ClearUserInterface() {
            foreach (ConfirmationForm form in _formsByOperation.Values) {
                try {
                    form.DismissWithoutDecision();
                } catch {
                }
            }
            _formsByOperation.Clear();
            _currentAction = null;
            _currentForm = null;
            if (_expiryTimer != null) {
                _expiryTimer.Stop();
            }
            if (_trayIcon != null) {
                _trayIcon.Visible = false;
            }
        }

        /// <summary>
        /// Tray Exit denies every pending action that is neither fenced nor expired, closes all UI
        /// and writes exit_requested. It does not end the message loop, so Retract and Shutdown can
        /// still follow. A second click does nothing.
        /// </summary>
        private void ExitFromTray() {
            if (_failed || _closing || _exitRequested) {
                return;
            }
            try {
                _exitRequested = true;
                long now = CurrentUnixMilliseconds();
                List<PendingAction> snapshot = new List<PendingAction>(_actionsByOperation.Values);
                List<PendingAction> visible = new List<PendingAction>();
                foreach (PendingAction action in snapshot) {
                    // Actions already decided or already expired get no second decision. Those
                    // denied here are fenced so they cannot be decided later.
                    if (!_fencedUiOperations.Contains(action.OperationId) && action.ExpiresAt > now) {
                        _fencedUiOperations.Add(action.OperationId);
                        visible.Add(action);
                    }
                }
                // All forms, the timer and the tray icon are cleared before any deny is written,
                // so no window can still produce a choice.
                ClearUserInterface();
                _actionQueue.Clear();
                if (_exitItem != null) {
                    _exitItem.Enabled = false;
                }
                foreach (PendingAction action in visible) {
                    // Deny order follows the dictionary's enumeration order; the self-test accepts
                    // either order of its two actions.
                    WriteDecision("deny", action.OperationId, action.ProposalSha256);
                }
                WriteLine("{\"schemaVersion\":1,\"type\":\"exit_requested\"}");
            } catch {
                Fail();
            }
        }

        /// <summary>
        /// Keys are written in alphabetical order, as in every message below, and the revision uses
        /// invariant digits. For example, profile "p" at revision 1 gives
        /// {"profileId":"p","profileRevision":1,"schemaVersion":1,"type":"ready"}.
        /// </summary>
        private void WriteReady() {
            WriteLine(
                "{\"profileId\":" + Quote(_profileId) +
                ",\"profileRevision\":" + _profileRevision.ToString(CultureInfo.InvariantCulture) +
                ",\"schemaVersion\":1,\"type\":\"ready\"}"
            );
        }

        private void WritePair(string type, string operationId, string proposalSha256) {
            WriteLine(PairLine(type, operationId, proposalSha256));
        }

        private void WriteDecision(string decision, string operationId, string proposalSha256) {
            WriteLine(DecisionLine(decision, operationId, proposalSha256));
        }

        /// <summary>
        /// Flushed after every message so each line is available to the host at once.
        /// </summary>
        private void WriteLine(string value) {
            _output.WriteLine(value);
            _output.Flush();
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, with the fraction truncated toward zero; the
        /// checked conversion throws rather than wrapping.
        /// </summary>
        private static long CurrentUnixMilliseconds() {
            DateTime now = DateTime.UtcNow;
            return checked((long)(now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
        }

        /// <summary>
        /// UTF-8 without a byte order mark. The encoder throws on invalid UTF-16 such as a lone
        /// surrogate, so a bad string leads to Fail instead of being replaced.
        /// </summary>
        private static TextWriter CreateStandardOutput() {
            return new StreamWriter(
                Console.OpenStandardOutput(),
                new UTF8Encoding(false, true)
            ) { AutoFlush = true };
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches by resuming the search after each hit; for
        /// example, "aaa" searched for "aa" gives 1.
        /// </summary>
        private static int CountOccurrences(string value, string selected) {
            int result = 0;
            int offset = 0;
            while (true) {
                int index = value.IndexOf(selected, offset, StringComparison.Ordinal);
                if (index < 0) {
                    return result;
                }
                result += 1;
                offset = index + selected.Length;
            }
        }

        /// <summary>
        /// For example, type "published" with id "x" and digest "d" gives
        /// {"operationId":"x","proposalSha256":"d","schemaVersion":1,"type":"published"}.
        /// </summary>
        private static string PairLine(string type, string operationId, string proposalSha256) {
            return "{\"operationId\":" + Quote(operationId) +
                ",\"proposalSha256\":" + Quote(proposalSha256) +
                ",\"schemaVersion\":1,\"type\":" + Quote(type) + "}";
        }

        private static string DecisionLine(string decision, string operationId, string proposalSha256) {
            return "{\"decision\":" + Quote(decision) +
                ",\"operationId\":" + Quote(operationId) +
                ",\"proposalSha256\":" + Quote(proposalSha256) +
                ",\"schemaVersion\":1,\"type\":\"decision\"}";
        }

        /// <summary>
        /// Tests the tray exit path without windows or stdin. It returns 0 on success, or a code
        /// from 21 to 25 identifying the check that failed.
        /// </summary>
        internal static int RunExitRequestSelfTest() {
            string firstHash = new string('6', 64);
            string secondHash = new string('7', 64);
            using (StringWriter output = new StringWriter(CultureInfo.InvariantCulture))
            using (ProtocolContext context = new ProtocolContext(output, false, true)) {
                context.ProcessCommand(new WireCommand(
                    CommandKind.Init,
                    "profile_eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee",
                    1,
                    null,
                    null,
                    null
                ));
                Presentation firstPresentation = new Presentation(
                    1,
                    null,
                    "connection-1",
                    new string('8', 64),
                    "create_absent_text_file",
                    null,
                    "absent",
                    0,
                    "61234567-89ab-4def-8abc-0123456789ab",
                    null,
                    "profile_eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee",
                    1,
                    "first.txt",
                    false,
                    "workspace",
                    "create_text_file"
                );
                Presentation secondPresentation = new Presentation(
                    1,
                    null,
                    "connection-2",
                    new string('9', 64),
                    "create_absent_text_file",
                    null,
                    "absent",
                    0,
                    "71234567-89ab-4def-8abc-0123456789ab",
                    null,
                    "profile_eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee",
                    1,
                    "second.txt",
                    false,
                    "workspace",
                    "create_text_file"
                );
                // An expiry of long.MaxValue keeps these actions from expiring during the test.
                PendingAction first = new PendingAction(
                    long.MaxValue,
                    "61234567-89ab-4def-8abc-0123456789ab",
                    firstPresentation,
                    firstHash
                );
                PendingAction second = new PendingAction(
                    long.MaxValue,
                    "71234567-89ab-4def-8abc-0123456789ab",
                    secondPresentation,
                    secondHash
                );
                context.ProcessCommand(new WireCommand(CommandKind.Publish, null, 0, first, null, null));
                context.ProcessCommand(new WireCommand(CommandKind.Publish, null, 0, second, null, null));
                // Expected output is ready, two published lines, two denies in either order, then
                // exit_requested. Both actions must still be pending and the exit code must still
                // be 1.
                context._exitItem.PerformClick();
                string visibleSnapshot = output.ToString();
                string[] precedingLines = visibleSnapshot.Split(
                    new string[] { "\n" },
                    StringSplitOptions.RemoveEmptyEntries
                );
                string firstDeny = DecisionLine(
                    "deny",
                    "61234567-89ab-4def-8abc-0123456789ab",
                    firstHash
                );
                string secondDeny = DecisionLine(
                    "deny",
                    "71234567-89ab-4def-8abc-0123456789ab",
                    secondHash
                );
                if (!context._exitRequested || context._closing || context._exitCommitted || context._failed ||
                    context.ExitCode != 1 || !context._profileMutexOwned || context._actionsByOperation.Count != 2 ||
                    precedingLines.Length != 6 ||
                    precedingLines[0] != "{\"profileId\":\"profile_eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee\",\"profileRevision\":1,\"schemaVersion\":1,\"type\":\"ready\"}" ||
                    precedingLines[1] != PairLine("published", "61234567-89ab-4def-8abc-0123456789ab", firstHash) ||
                    precedingLines[2] != PairLine("published", "71234567-89ab-4def-8abc-0123456789ab", secondHash) ||
                    ((precedingLines[3] != firstDeny || precedingLines[4] != secondDeny) &&
                     (precedingLines[3] != secondDeny || precedingLines[4] != firstDeny)) ||
                    precedingLines[5] != "{\"schemaVersion\":1,\"type\":\"exit_requested\"}") {
                    return 21;
                }
                // A second Exit click must write nothing.
                context._exitItem.PerformClick();
                if (output.ToString() != visibleSnapshot) {
                    return 22;
                }
                // Retracting the denied actions must be accepted after the exit, must empty the
                // pending maps, and must leave the mutex held.
                context.ProcessCommand(new WireCommand(
                    CommandKind.Retract,
                    null,
                    0,
                    null,
                    "61234567-89ab-4def-8abc-0123456789ab",
                    firstHash
                ));
                context.ProcessCommand(new WireCommand(
                    CommandKind.Retract,
                    null,
                    0,
                    null,
                    "71234567-89ab-4def-8abc-0123456789ab",
                    secondHash
                ));
                string[] allLines = output.ToString().Split(
                    new string[] { "\n" },
                    StringSplitOptions.RemoveEmptyEntries
                );
                if (allLines.Length != 8 ||
                    allLines[6] != PairLine("retracted", "61234567-89ab-4def-8abc-0123456789ab", firstHash) ||
                    allLines[7] != PairLine("retracted", "71234567-89ab-4def-8abc-0123456789ab", secondHash) ||
                    context._actionsByOperation.Count != 0 || !context._profileMutexOwned) {
                    return 23;
                }
                // Shutdown must commit exit code 0 and add exactly one final line.
                context.ProcessCommand(new WireCommand(CommandKind.Shutdown, null, 0, null, null, null));
                string[] shutdownLines = output.ToString().Split(
                    new string[] { "\n" },
                    StringSplitOptions.RemoveEmptyEntries
                );
                if (!context._closing || !context._exitCommitted || context._failed || context.ExitCode != 0 ||
                    shutdownLines.Length != 9 ||
                    shutdownLines[8] != "{\"schemaVersion\":1,\"type\":\"shutdown\"}") {
                    return 24;
                }
            }

            // Second case: a Publish after a tray exit is a breach, so the context must fail with
            // exit code 1 and no published line.
            using (StringWriter output = new StringWriter(CultureInfo.InvariantCulture))
            using (ProtocolContext context = new ProtocolContext(output, false, true)) {
                context.ProcessCommand(new WireCommand(
                    CommandKind.Init,
                    "profile_dddddddddddddddddddddddddddddddd",
                    1,
                    null,
                    null,
                    null
                ));
                context._exitItem.PerformClick();
                Presentation presentation = new Presentation(
                    1,
                    null,
                    "connection-3",
                    new string('a', 64),
                    "create_absent_text_file",
                    null,
                    "absent",
                    0,
                    "81234567-89ab-4def-8abc-0123456789ab",
                    null,
                    "profile_dddddddddddddddddddddddddddddddd",
                    1,
                    "fenced.txt",
                    false,
                    "workspace",
                    "create_text_file"
                );
                PendingAction action = new PendingAction(
                    long.MaxValue,
                    "81234567-89ab-4def-8abc-0123456789ab",
                    presentation,
                    new string('b', 64)
                );
                context.ProcessCommand(new WireCommand(CommandKind.Publish, null, 0, action, null, null));
                if (!context._failed || context.ExitCode != 1 || context._actionsByOperation.Count != 0 ||
                    CountOccurrences(output.ToString(), "\"type\":\"published\"") != 0 ||
                    CountOccurrences(output.ToString(), "\"type\":\"exit_requested\"") != 1) {
                    return 25;
                }
            }
            return 0;
        }

        private static string Quote(string value) {
            StringBuilder output = new StringBuilder(value.Length + 2);
            output.Append('"');
            foreach (char symbol in value) {
                switch (symbol) {
                    case '"':
                        output.Append("\\\"");
                        break;
                    case '\\':
                        output.Append("\\\\");
                        break;
                    case '\b':
                        output.Append("\\b");
                        break;
                    case '\f':
                        output.Append("\\f");
                        break;
                    case '\n':
                        output.Append("\\n");
                        break;
                    case '\r':
                        output.Append("\\r");
                        break;
                    case '\t':
                        output.Append("\\t");
                        break;
                    default:
                        if (symbol < ' ') {
                            output.Append("\\u");
                            output.Append(((int)symbol).ToString("x4", CultureInfo.InvariantCulture));
                        } else {
                            output.Append(symbol);
                        }
                        break;
                }
            }
            output.Append('"');
            return output.ToString();
        }
    }

    /// <summary>
    /// Entry point. "--self-test" runs the form self-test and then the exit-request self-test,
    /// returning the first non-zero result. Any other argument returns 1, and no arguments run the
    /// protocol.
    /// </summary>
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            if (args == null) {
                return 1;
            }
            try {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (args.Length == 1 && args[0] == "--self-test") {
                    int result = ConfirmationForm.RunSelfTest();
                    if (result != 0) {
                        return result;
                    }
                    return ProtocolContext.RunExitRequestSelfTest();
                }
                if (args.Length != 0) {
                    return 1;
                }
                // Routes UI-thread exceptions to Application.ThreadException, whose handler calls
                // Fail.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                using (ProtocolContext context = new ProtocolContext()) {
                    Application.ThreadException += delegate {
                        context.Fail();
                    };
                    Application.Run(context);
                    return context.ExitCode;
                }
            } catch {
                // Any exception that escapes to this point maps to exit code 1.
                return 1;
            }
        }
    }
}
