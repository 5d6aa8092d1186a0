/*
 * Runs a Windows Forms setup dialog driven by a line-delimited JSON protocol over standard input
 * and output. A background thread reads stdin byte by byte and splits it into LF-terminated
 * frames. It parses each frame into a CommandKind and marshals it to the UI thread through a
 * hidden control. There ProcessCommand advances a state machine: init first, then any number of
 * submit/rejected rounds, ending with accepted or shutdown. The form's submit and cancel callbacks
 * write frames back to stdout, and errors in reading, handling or writing end in Fail, which stops
 * the message loop with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SybeTix.PersonalConnectSetup.Win32 {
    /// <summary>
    /// Commands ProtocolSchema.Parse can yield; ProcessCommand accepts each one only in certain
    /// session states.
    /// </summary>
    internal enum CommandKind { Init, Accepted, Rejected, Shutdown }

    /// <summary>
    /// Owns the message loop's lifetime: CompleteSuccess or Fail calls ExitThread, and ExitCode
    /// carries the result back to Main.
    /// </summary>
    internal sealed class ProtocolContext : ApplicationContext {
        /// <summary>
        /// Limit for one stdin frame including its terminating LF, so at most 255 content bytes,
        /// with a trailing CR counted among them.
        /// </summary>
        private const int MaximumInputFrameBytes = 256;
        /// <summary>
        /// Limit for one stdout frame in UTF-8 bytes, including the LF that WriteLine appends.
        /// </summary>
        private const int MaximumOutputFrameBytes = 64 * 1024;
        private readonly TextWriter _output;
        /// <summary>
        /// Hidden control whose handle belongs to the constructing thread; the reader thread uses
        /// its BeginInvoke to run work on that thread.
        /// </summary>
        private readonly Control _dispatcher;
        private readonly bool _suppressDisplay;
        private bool _initialized;
        /// <summary>
        /// True between a submit frame and the host's accepted or rejected reply; only then are
        /// those replies valid.
        /// </summary>
        private bool _awaitingDecision;
        private bool _cancelled;
        /// <summary>
        /// Set on success; afterwards commands and Fail are ignored.
        /// </summary>
        private bool _terminal;
        private bool _failed;
        private SetupForm _form;
        internal int ExitCode { get; private set; }

        internal ProtocolContext() : this(CreateStandardOutput(), true, false) {}
        internal ProtocolContext(TextWriter output, bool startReader, bool suppressDisplay) {
            _dispatcher = new Control();
            // Reading Handle forces the window handle to be created now, on this thread.
            // BeginInvoke throws until a handle exists, and this binds marshalled calls to the
            // thread that will run Application.Run.
            IntPtr handle = _dispatcher.Handle;
            _output = output;
            // Frames end with LF alone, which is what the reader splits on and what the self-test
            // expectations contain.
            _output.NewLine = "\n";
            _suppressDisplay = suppressDisplay;
            // Starts as failure, so a loop that ends by any route other than CompleteSuccess
            // reports 1.
            ExitCode = 1;
            if (startReader) {
                Thread thread = new Thread(ReadInput);
                // Background, so a reader blocked on stdin does not keep the process alive after
                // the message loop exits.
                thread.IsBackground = true;
                thread.Name = "SybeTix Personal Connect setup protocol reader";
                thread.Start();
            }
        }

        internal void Fail() {
            // A recorded success is never downgraded. For example, stdin reaching EOF after
            // shutdown posts Fail, which then does nothing.
            if (_failed || _terminal) return;
            _failed = true;
            ExitCode = 1;
            DismissForm();
            ExitThread();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                DismissForm();
                _dispatcher.Dispose();
                _output.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs on the reader thread and never touches UI state directly. EOF, an oversize frame, a
        /// parse error or any other exception posts Fail and ends the reader.
        /// </summary>
        private void ReadInput() {
            try {
                Stream input = Console.OpenStandardInput();
                List<byte> buffer = new List<byte>();
                int value;
                while (true) {
                    value = input.ReadByte();
                    // End of input before the host ends the session counts as a protocol failure.
                    if (value < 0) throw new ProtocolException();
                    if (value == 0x0A) {
                        // For example, 255 buffered bytes plus this LF make 256 and pass.
                        if (buffer.Count + 1 > MaximumInputFrameBytes) throw new ProtocolException();
                        int end = buffer.Count;
                        // Strips one CR so that CRLF-terminated frames parse the same as LF ones.
                        if (end > 0 && buffer[end - 1] == 0x0D) end -= 1;
                        CommandKind command = ProtocolSchema.Parse(buffer.GetRange(0, end).ToArray());
                        PostCommand(command);
                        buffer.Clear();
                    } else {
                        // The +2 reserves room for the LF that must follow, so the buffer stops at
                        // 255 bytes. At 254 a byte is accepted (making 255); at 255 another byte
                        // gives 257 and throws.
                        if (buffer.Count + 2 > MaximumInputFrameBytes) throw new ProtocolException();
                        buffer.Add((byte)value);
                    }
                }
            } catch {
                PostFailure();
            }
        }

        private void PostCommand(CommandKind command) {
            // Asynchronous, so the reader never waits on the UI thread; commands still run in
            // arrival order on the dispatcher's thread.
            try { _dispatcher.BeginInvoke(new Action<CommandKind>(ProcessCommand), command); }
            catch { PostFailure(); }
        }

        private void PostFailure() {
            // If marshalling itself fails, for example because the dispatcher handle is gone after
            // shutdown, the failure is dropped because nothing else can receive it.
            try { _dispatcher.BeginInvoke(new Action(Fail)); }
            catch {}
        }

        /// <summary>
        /// Runs on the UI thread. Any invalid command for the current state throws, and the catch
        /// turns it into Fail.
        /// </summary>
        internal void ProcessCommand(CommandKind command) {
            if (_failed || _terminal) return;
            try {
                if (!_initialized) {
                    if (command != CommandKind.Init) throw new ProtocolException();
                    // The form is created before ready is written, so a submit or cancel callback
                    // always has a form; with suppressDisplay it is never shown.
                    _form = new SetupForm(SubmitSelection, Cancel, _suppressDisplay);
                    _initialized = true;
                    WriteSimple("ready");
                    if (!_suppressDisplay) _form.Show();
                    return;
                }
                // After init, a second init is always invalid. Once cancelled, only shutdown is
                // allowed, or accepted/rejected answering a pending submit.
                if (command == CommandKind.Init || (_cancelled && (command != CommandKind.Shutdown) && (!_awaitingDecision || (command != CommandKind.Accepted && command != CommandKind.Rejected)))) throw new ProtocolException();
                if (command == CommandKind.Accepted) {
                    if (!_awaitingDecision) throw new ProtocolException();
                    _awaitingDecision = false;
                    WriteSimple("accepted");
                    CompleteSuccess();
                    return;
                }
                if (command == CommandKind.Rejected) {
                    if (!_awaitingDecision || _form == null) throw new ProtocolException();
                    _awaitingDecision = false;
                    // Rejection re-enables the form for another attempt unless the user already
                    // cancelled; in that case the session just waits for shutdown.
                    if (!_cancelled) _form.ShowRejected();
                    WriteSimple("rejected");
                    return;
                }
                // Shutdown is valid at any time after init, even with a submit still pending.
                if (command == CommandKind.Shutdown) {
                    WriteSimple("shutdown");
                    CompleteSuccess();
                    return;
                }
                throw new ProtocolException();
            } catch { Fail(); }
        }

        /// <summary>
        /// Form callback on the UI thread. A submit outside its one valid window (after init, not
        /// cancelled, no decision pending) fails the session instead of being ignored.
        /// </summary>
        private void SubmitSelection(SetupSelection selection) {
            if (_failed || _terminal || !_initialized || _cancelled || _awaitingDecision) { Fail(); return; }
            try {
                // Set before writing so a decision never arrives without its pending flag; if the
                // write throws, Fail ends the session anyway.
                _awaitingDecision = true;
                // Keys appear in alphabetical order and every value goes through Quote; the
                // self-test compares this exact text.
                WriteLine("{\"profilePath\":" + Quote(selection.ProfilePath) + ",\"runtimeKeyBlobPath\":" + Quote(selection.RuntimeKeyBlobPath) + ",\"schemaVersion\":1,\"tunnelClientPath\":" + Quote(selection.TunnelClientPath) + ",\"tunnelId\":" + Quote(selection.TunnelId) + ",\"type\":\"submit\"}");
            } catch { Fail(); }
        }

        private void Cancel() {
            // Unlike a bad submit, a repeated or late cancel is ignored, and a pending submit
            // stays pending so the host can still answer it.
            if (_failed || _terminal || !_initialized || _cancelled) return;
            try { _cancelled = true; WriteSimple("cancel"); }
            catch { Fail(); }
        }

        private void CompleteSuccess() {
            _terminal = true;
            ExitCode = 0;
            DismissForm();
            // ExitThread ends the Application.Run loop in Main, which then returns ExitCode.
            ExitThread();
        }

        private void DismissForm() {
            if (_form == null) return;
            // Teardown errors are swallowed so that Fail and Dispose can always finish.
            try { _form.Dismiss(); _form.Dispose(); } catch {}
            _form = null;
        }

        private void WriteSimple(string type) { WriteLine("{\"schemaVersion\":1,\"type\":" + Quote(type) + "}"); }

        private void WriteLine(string value) {
            // For example, a 65535-byte line plus LF is exactly 64 KiB and passes; one byte more
            // throws before anything is written.
            if (Encoding.UTF8.GetByteCount(value) + 1 > MaximumOutputFrameBytes) throw new ProtocolException();
            _output.WriteLine(value);
            _output.Flush();
        }

        private static TextWriter CreateStandardOutput() {
            // UTF-8 without a byte-order mark, with throwOnInvalidBytes set so unencodable text
            // such as an unpaired surrogate makes the write throw rather than emit a replacement.
            return new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false, true)) { AutoFlush = true };
        }

        private static string Quote(string value) {
            StringBuilder builder = new StringBuilder(value.Length + 2);
            builder.Append('"');
            foreach (char c in value) {
                switch (c) {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < 0x20) builder.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Exercises the parser, the form and the state machine without reading stdin or showing a
        /// window. It returns 0 if every check passes, the number of the first failed check (11 to
        /// 22), or 23 if anything throws.
        /// </summary>
        internal static int RunSelfTest() {
            try {
                CommandKind parsedInit = ProtocolSchema.Parse(Encoding.UTF8.GetBytes("{\"type\":\"init\",\"schemaVersion\":1}"));
                if (parsedInit != CommandKind.Init) return 11;
                try {
                    // Parse must throw ProtocolException on a duplicate key; a successful parse
                    // here is failure 12.
                    ProtocolSchema.Parse(Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"type\":\"init\",\"type\":\"init\"}"));
                    return 12;
                } catch (ProtocolException) {}
                try {
                    // Likewise, an unrecognised member must be rejected.
                    ProtocolSchema.Parse(Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"type\":\"init\",\"unknown\":1}"));
                    return 13;
                } catch (ProtocolException) {}

                SetupSelection selection = SetupSelection.Create("tunnel_0123456789abcdef0123456789abcdef", "C:\\SybeTix\\state\\profile.json", "C:\\SybeTix\\state\\runtime-key.dpapi", "C:\\SybeTix\\runtime\\tunnel-client.exe");
                int submissions = 0;
                int cancellations = 0;
                using (SetupForm form = new SetupForm(received => { if (received.TunnelId == selection.TunnelId) submissions += 1; }, () => cancellations += 1, true)) {
                    if (form.InputFieldCount != 4 || !form.TestInputsEnabled) return 14;
                    form.TestSetValues(selection);
                    form.TestSubmit();
                    // A second submit with no decision in between must not reach the callback and
                    // must leave the inputs disabled.
                    form.TestSubmit();
                    if (submissions != 1 || form.TestInputsEnabled) return 15;
                    form.ShowRejected();
                    if (!form.TestInputsEnabled) return 16;
                    form.TestSubmit();
                    // The checks below require that neither closing the form with a submit pending
                    // nor Dismiss invokes the cancel callback.
                    form.Close();
                    if (submissions != 2 || form.TestInputsEnabled || cancellations != 0) return 17;
                    form.Dismiss();
                    if (cancellations != 0) return 18;
                }

                using (StringWriter output = new StringWriter(CultureInfo.InvariantCulture))
                using (ProtocolContext context = new ProtocolContext(output, false, true)) {
                    context.ProcessCommand(CommandKind.Init);
                    context.ProcessCommand(CommandKind.Shutdown);
                    string expected = "{\"schemaVersion\":1,\"type\":\"ready\"}\n" + "{\"schemaVersion\":1,\"type\":\"shutdown\"}\n";
                    if (context.ExitCode != 0 || output.ToString() != expected) return 19;
                }

                using (StringWriter output = new StringWriter(CultureInfo.InvariantCulture))
                using (ProtocolContext context = new ProtocolContext(output, false, true)) {
                    context.ProcessCommand(CommandKind.Init);
                    context._form.TestSetValues(selection);
                    context._form.TestSubmit();
                    // A full round: submit, rejection, resubmit, then acceptance ending the
                    // session with code 0.
                    context.ProcessCommand(CommandKind.Rejected);
                    context._form.TestSubmit();
                    context.ProcessCommand(CommandKind.Accepted);
                    string submit = "{\"profilePath\":" + Quote(selection.ProfilePath) + ",\"runtimeKeyBlobPath\":" + Quote(selection.RuntimeKeyBlobPath) + ",\"schemaVersion\":1,\"tunnelClientPath\":" + Quote(selection.TunnelClientPath) + ",\"tunnelId\":" + Quote(selection.TunnelId) + ",\"type\":\"submit\"}\n";
                    string expected = "{\"schemaVersion\":1,\"type\":\"ready\"}\n" + submit + "{\"schemaVersion\":1,\"type\":\"rejected\"}\n" + submit + "{\"schemaVersion\":1,\"type\":\"accepted\"}\n";
                    if (context.ExitCode != 0 || output.ToString() != expected) return 20;
                }
                int code = 21;
                // Code 21 covers accepted after cancel, and code 22 covers rejected after cancel.
                foreach (CommandKind decision in new CommandKind[] { CommandKind.Accepted, CommandKind.Rejected }) {
                    using (StringWriter output = new StringWriter(CultureInfo.InvariantCulture))
                    using (ProtocolContext context = new ProtocolContext(output, false, true)) {
                        context.ProcessCommand(CommandKind.Init);
                        context._form.TestSetValues(selection);
                        context._form.TestSubmit();
                        context.Cancel();
                        context.ProcessCommand(decision);
                        string submit = "{\"profilePath\":" + Quote(selection.ProfilePath) + ",\"runtimeKeyBlobPath\":" + Quote(selection.RuntimeKeyBlobPath) + ",\"schemaVersion\":1,\"tunnelClientPath\":" + Quote(selection.TunnelClientPath) + ",\"tunnelId\":" + Quote(selection.TunnelId) + ",\"type\":\"submit\"}\n";
                        string expected = "{\"schemaVersion\":1,\"type\":\"ready\"}\n" + submit + "{\"schemaVersion\":1,\"type\":\"cancel\"}\n{\"schemaVersion\":1,\"type\":\"" + (decision == CommandKind.Accepted ? "accepted" : "rejected") + "\"}\n";
                        if (decision == CommandKind.Accepted) {
                            if (!context._terminal || context.ExitCode != 0) return code;
                        } else {
                            // A rejection after cancel leaves the session open with exit code
                            // still 1; only the following shutdown makes it succeed.
                            if (context._terminal || context.ExitCode != 1) return code;
                            context.ProcessCommand(CommandKind.Shutdown);
                            expected += "{\"schemaVersion\":1,\"type\":\"shutdown\"}\n";
                        }
                        if (context.ExitCode != 0 || output.ToString() != expected) return code;
                    }
                    code += 1;
                }
                return 0;
            } catch {
                return 23;
            }
        }
    }

    internal static class Program {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            try {
                if (args.Length == 1 && args[0] == "--self-test") {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    return ProtocolContext.RunSelfTest();
                }
                // Any other argument list is refused with exit code 1.
                if (args.Length != 0) return 1;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The context is built on this thread before Application.Run, so commands posted
                // early queue until the loop starts.
                using (ProtocolContext context = new ProtocolContext()) {
                    // Unhandled exceptions on the UI thread end the session as a failure instead
                    // of bringing up the default error dialog.
                    Application.ThreadException += delegate { context.Fail(); };
                    Application.Run(context);
                    return context.ExitCode;
                }
            } catch { return 1; }
        }
    }
}
