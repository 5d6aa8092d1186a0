/*
 * Checks the confirmation UI's line protocol in three ways. It runs the executable with
 * newline-joined JSON commands as input and compares its exit code and output lines. It drives a
 * ProtocolContext inside this process through reflection, so the test can decide windows itself.
 * It calls ProtocolSchema.Parse on single lines. Output is compared as exact strings, so key order
 * and spacing in the helpers below must match what the program writes, byte for byte. The
 * in-process tests each send Init first, and their line counts include the ready line it produces.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SybeTix.ConfirmationUi.Win32;
using Xunit;

public class ConfirmationUiTests
{
    private const string Exe = "SybeTix.ConfirmationUi.Win32.exe";
    private const string Operation = "01234567-89ab-4def-8abc-0123456789ab";
    private static readonly string Digest = new string('a', 64);
    private static readonly string Init = "{\"profileId\":\"profile_1\",\"profileRevision\":1,\"schemaVersion\":1,\"type\":\"init\"}";
    /// <summary>
    /// Keys are in alphabetical order, as in every message here;
    /// ParserReadsEachTypeAndTheProcessPresetLayout swaps this whole text for another presentation
    /// with Replace, so Publish must contain it verbatim.
    /// </summary>
    private static readonly string Presentation = "{\"bytes\":12,\"changeId\":null,\"connectionId\":\"connection-1\",\"contentSha256\":\"" + new string('b', 64) + "\",\"effect\":\"create_absent_text_file\",\"expectedOldSha256\":null,\"expectedState\":\"absent\",\"hunkCount\":0,\"operationId\":\"" + Operation + "\",\"patchSha256\":null,\"profileId\":\"profile_1\",\"profileRevision\":1,\"relativePath\":\"notes/hello.txt\",\"reversible\":false,\"rootId\":\"workspace\",\"tool\":\"create_text_file\"}";
    /// <summary>
    /// The expiry literal 4102444800000 is found by text in the expiry test and in a refused case,
    /// so it must stay spelled exactly this way here.
    /// </summary>
    private static readonly string Publish = "{\"action\":{\"expiresAt\":4102444800000,\"operationId\":\"" + Operation + "\",\"presentation\":" + Presentation + ",\"proposalSha256\":\"" + Digest + "\"},\"schemaVersion\":1,\"type\":\"publish\"}";
    private static readonly string Retract = "{\"operationId\":\"" + Operation + "\",\"proposalSha256\":\"" + Digest + "\",\"schemaVersion\":1,\"type\":\"retract\"}";
    private const string Shutdown = "{\"schemaVersion\":1,\"type\":\"shutdown\"}";

    /// <summary>
    /// Adds a trailing newline so the last command is a full line, runs the program with no
    /// arguments, and splits its output into lines; the exit code is returned for the test to
    /// assert.
    /// </summary>
    private static int Session(out string[] lines, params string[] input)
    {
        string output;
        int exitCode = ProgramRun.Run(Exe, "", Encoding.UTF8.GetBytes(string.Join("\n", input) + "\n"), out output);
        lines = ProgramRun.Lines(output);
        return exitCode;
    }

    /// <summary>
    /// Expected reply to Publish or Retract: the same operation and digest echoed back with the
    /// given type, e.g. Pair("retracted") once for each Retract.
    /// </summary>
    private static string Pair(string type)
    {
        return "{\"operationId\":\"" + Operation + "\",\"proposalSha256\":\"" + Digest + "\",\"schemaVersion\":1,\"type\":\"" + type + "\"}";
    }

    [Fact]
    public void SessionPublishesRetractsTwiceAndShutsDown()
    {
        string[] lines;
        // Retracting the same operation twice is answered with retracted both times, and shutdown
        // is echoed back unchanged as the last line.
        Assert.Equal(0, Session(out lines, Init, Publish, Retract, Retract, Shutdown));
        Assert.Equal(new[]
        {
            "{\"profileId\":\"profile_1\",\"profileRevision\":1,\"schemaVersion\":1,\"type\":\"ready\"}",
            Pair("published"), Pair("retracted"), Pair("retracted"), Shutdown
        }, lines);
    }

    [Fact]
    public void SecondInitOrEndOfInputFailsTheSession()
    {
        string[] lines;
        // A second Init ends the run with exit 1, after only the ready line from the first Init.
        Assert.Equal(1, Session(out lines, Init, Init));
        Assert.Single(lines);
        // Input ending while an action is still published also gives exit 1; the two lines are
        // ready and published.
        Assert.Equal(1, Session(out lines, Init, Publish));
        Assert.Equal(2, lines.Length);
    }

    [Fact]
    public void SelfTestPasses()
    {
        string output;
        Assert.Equal(0, ProgramRun.Run(Exe, "--self-test", new byte[0], out output));
    }

    /// <summary>
    /// The protocol context as Program.Main joins it, writing to a StringWriter with its windows
    /// built but not shown.
    /// </summary>
    private sealed class Context : IDisposable
    {
        /// <summary>
        /// Every reflected member below must stay a non-public instance member; if one is renamed
        /// or made public, GetMethod or GetField returns null and the call on it throws
        /// NullReferenceException instead of a clear failure.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        internal readonly StringWriter Output = new StringWriter();
        private readonly ProtocolContext context;

        internal Context()
        {
            // Activator looks for the non-public constructor that matches these three arguments,
            // so a change to its signature shows up here as MissingMethodException.
            context = (ProtocolContext)Activator.CreateInstance(typeof(ProtocolContext), Private, null, new object[] { Output, false, true }, null);
        }

        internal void Send(string line)
        {
            // Parses the line with the same schema parser as the wire and hands the command
            // straight to ProcessCommand; anything thrown inside arrives wrapped in
            // TargetInvocationException by Invoke.
            typeof(ProtocolContext).GetMethod("ProcessCommand", Private).Invoke(context, new object[] { Parse(line) });
        }

        internal void Call(string method)
        {
            typeof(ProtocolContext).GetMethod(method, Private).Invoke(context, null);
        }

        internal ConfirmationForm CurrentForm
        {
            // Reads _currentForm afresh on each access, so a value kept in a local across a
            // decision still refers to the old form, which is how the tests compare first and
            // second.
            get { return (ConfirmationForm)typeof(ProtocolContext).GetField("_currentForm", Private).GetValue(context); }
        }

        /// <summary>
        /// Splits everything written so far, so each read sees all lines from Init onward.
        /// </summary>
        internal string[] Lines { get { return ProgramRun.Lines(Output.ToString()); } }

        public void Dispose()
        {
            context.Dispose();
        }
    }

    /// <summary>
    /// Exact line expected after a window is decided; decision is the wire value, such as
    /// allow_once or deny.
    /// </summary>
    private static string Decision(string decision, string operation, string digest)
    {
        return "{\"decision\":\"" + decision + "\",\"operationId\":\"" + operation + "\",\"proposalSha256\":\"" + digest + "\",\"schemaVersion\":1,\"type\":\"decision\"}";
    }

    [Fact]
    public void EachWindowDecidesOnceThenTheNextActionShows()
    {
        string secondOperation = "11234567-89ab-4def-8abc-0123456789ab";
        string secondDigest = new string('c', 64);
        using (Context context = new Context())
        {
            context.Send(Init);
            context.Send(Publish);
            // String.Replace changes every occurrence, so the operation id inside the presentation
            // changes along with the action's; the digest is swapped too, giving a second,
            // distinct action queued behind the first.
            context.Send(Publish.Replace(Operation, secondOperation).Replace(Digest, secondDigest));
            ConfirmationForm first = context.CurrentForm;
            // Deciding the shown form moves CurrentForm on to the queued action.
            first.TestAllowOnce();
            ConfirmationForm second = context.CurrentForm;
            Assert.NotSame(first, second);
            Assert.True(second.TestWindowClose());
            second.TestDeny();
            Assert.Null(context.CurrentForm);
            string[] lines = context.Lines;
            // Five lines: one ready, two published, then one decision per window; lines[3] and
            // lines[4] follow the order in which the windows were decided. The count also shows
            // that the close attempt wrote no line.
            Assert.Equal(5, lines.Length);
            Assert.Equal(Decision("allow_once", Operation, Digest), lines[3]);
            Assert.Equal(Decision("deny", secondOperation, secondDigest), lines[4]);
        }
    }

    [Fact]
    public void ExpiredActionIsFencedWithoutADecision()
    {
        using (Context context = new Context())
        {
            context.Send(Init);
            // Expiry is one second from now in Unix milliseconds, so the 1100 ms sleep puts the
            // clock 100 ms past it before fencing.
            long expiresAt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + 1000;
            context.Send(Publish.Replace("4102444800000", expiresAt.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            ConfirmationForm form = context.CurrentForm;
            Thread.Sleep(1100);
            // FenceExpiredActions is called directly through reflection, so the test decides when
            // fencing runs.
            context.Call("FenceExpiredActions");
            Assert.Null(context.CurrentForm);
            // Deciding the fenced form afterwards must write nothing: after ready, the output is
            // only published and retracted, and Retract is still answered after the fence.
            form.TestAllowOnce();
            context.Send(Retract);
            Assert.Equal(new[] { Pair("published"), Pair("retracted") }, context.Lines.Skip(1));
        }
    }

    [Fact]
    public void OperationEvictedFromTheRetiredListShowsAndDecidesWhenPublishedAgain()
    {
        using (Context context = new Context())
        {
            context.Send(Init);
            context.Send(Publish);
            context.Send(Retract);
            // Each pass builds a distinct operation by writing i as eight hex digits over the
            // first eight characters, e.g. i = 1 gives 00000001-89ab-4def-8abc-0123456789ab. Its
            // digest is i as 64 hex digits. 1024 publish and retract pairs run before the first
            // operation is published again.
            for (int i = 1; i <= 1024; i++)
            {
                string operation = i.ToString("x8", System.Globalization.CultureInfo.InvariantCulture) + Operation.Substring(8);
                string digest = i.ToString("x64", System.Globalization.CultureInfo.InvariantCulture);
                context.Send(Publish.Replace(Operation, operation).Replace(Digest, digest));
                context.Send(Retract.Replace(Operation, operation).Replace(Digest, digest));
            }
            context.Send(Publish);
            // The republished first operation gets a window and its decision is written, so its
            // earlier retraction no longer blocks it.
            context.CurrentForm.TestAllowOnce();
            Assert.Equal(Decision("allow_once", Operation, Digest), context.Lines.Last());
        }
    }

    private static WireCommand Parse(string line)
    {
        return ProtocolSchema.Parse(Encoding.UTF8.GetBytes(line));
    }

    [Fact]
    public void ParserReadsEachTypeAndTheProcessPresetLayout()
    {
        // Reads back typed fields: the expiry as a 64-bit number, a JSON null changeId as null,
        // and profileRevision from Init.
        WireCommand publish = Parse(Publish);
        Assert.Equal(CommandKind.Publish, publish.Kind);
        Assert.Equal(4102444800000, publish.Action.ExpiresAt);
        Assert.Equal("notes/hello.txt", publish.Action.Presentation.RelativePath);
        Assert.Null(publish.Action.Presentation.ChangeId);
        Assert.Equal(CommandKind.Retract, Parse(Retract).Kind);
        Assert.Equal(1, Parse(Init).ProfileRevision);

        string preset = "{\"argvCount\":2,\"argvSha256\":\"e\",\"connectionId\":\"c\",\"effect\":\"start_profile_owned_process_preset\",\"environment\":\"systemroot_windir_only\",\"executableName\":\"node.exe\",\"executableSha256\":\"f\",\"executesWorkspaceCode\":true,\"expectedState\":\"profile_preset_binding\",\"graceMs\":5000,\"jobMemoryBytes\":268435456,\"maxProcesses\":4,\"maxStderrBytes\":65536,\"maxStdoutBytes\":131072,\"maxTotalOutputBytes\":196608,\"network\":\"not_enforced\",\"operationId\":\"o\",\"presetId\":\"lint\",\"presetTitle\":\"Lint \\u0022all\\\"\",\"profileId\":\"profile_1\",\"profileRevision\":1,\"relativePath\":\".\",\"requestId\":\"r\",\"rootId\":\"workspace\",\"taskId\":\"t\",\"tool\":\"start_process_preset\",\"wallTimeoutMs\":60000}";
        Presentation presentation = Parse(Publish.Replace(Presentation, preset)).Action.Presentation;
        Assert.Equal("Lint \"all\"", presentation.PresetTitle);
        Assert.True(presentation.ExecutesWorkspaceCode);
        Assert.Equal(268435456, presentation.JobMemoryBytes);
        Assert.Equal(60000, presentation.WallTimeoutMs);
    }

    [Fact]
    public void ParserRefusesWhatTheProtocolDoesNotTake()
    {
        // One case per rule: a duplicate key, an unknown key, schemaVersion as a string, an
        // unsupported schemaVersion, and init without profileRevision. Then a boolean given as 0,
        // a missing required field, a fractional integer, text after the object, and a number with
        // a leading zero.
        string[] refused =
        {
            "{\"schemaVersion\":1,\"type\":\"shutdown\",\"type\":\"shutdown\"}",
            "{\"schemaVersion\":1,\"type\":\"shutdown\",\"extra\":1}",
            "{\"schemaVersion\":\"1\",\"type\":\"shutdown\"}",
            "{\"schemaVersion\":2,\"type\":\"shutdown\"}",
            "{\"schemaVersion\":1,\"type\":\"init\",\"profileId\":\"p\"}",
            Publish.Replace("\"reversible\":false", "\"reversible\":0"),
            Publish.Replace("\"hunkCount\":0,", ""),
            Publish.Replace("4102444800000", "4102444800000.5"),
            "{\"schemaVersion\":1,\"type\":\"shutdown\"} x",
            "{\"schemaVersion\":01,\"type\":\"shutdown\"}",
        };
        foreach (string line in refused)
        {
            Assert.Throws<ProtocolException>(() => Parse(line));
        }
        // 0xC3 begins a two-byte UTF-8 sequence and 0x28 is not a continuation byte, so the bytes
        // written over the first two question marks make the line invalid UTF-8, which the parser
        // must refuse.
        byte[] invalidUtf8 = Encoding.UTF8.GetBytes(Init.Replace("profile_1", "profile_??"));
        int index = Array.IndexOf(invalidUtf8, (byte)'?');
        invalidUtf8[index] = 0xC3;
        invalidUtf8[index + 1] = 0x28;
        Assert.Throws<ProtocolException>(() => ProtocolSchema.Parse(invalidUtf8));
    }
}
