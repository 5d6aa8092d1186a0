/*
 * Exercises the process runner through its exe, feeding one JSON request on stdin, and also tests
 * its pieces directly: the size-limited line reader, the cancel reader, the output limiter and
 * Windows command-line quoting. Request builds a valid request for a throwaway root, and
 * single-substring replacements turn it into each broken variant, so every refused request differs
 * from the valid one in one field. Every exe run here is expected to exit with code 1 after
 * writing a single error line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using SybeTix.ProcessRunner.Win32;
using Xunit;

public class ProcessRunnerTests
{
    private const string Exe = "SybeTix.ProcessRunner.Win32.exe";

    /// <summary>
    /// The hash is the lowercase hex SHA-256 of the file's bytes, matched against the file on disk.
    /// Keys are written in alphabetical order.
    /// </summary>
    private static string Request(string root, string executable, string replace = null, string with = null)
    {
        string hash;
        using (SHA256 sha256 = SHA256.Create()) hash = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(executable))).Replace("-", "").ToLowerInvariant();
        JavaScriptSerializer json = new JavaScriptSerializer();
        string request = "{\"argv\":[\"--version\"],\"environment\":\"systemroot_windir_only\",\"executablePath\":" + json.Serialize(executable) +
            ",\"executableSha256\":\"" + hash + "\",\"graceMs\":1000,\"jobMemoryBytes\":268435456,\"maxProcesses\":4,\"maxStderrBytes\":65536," +
            "\"maxStdoutBytes\":65536,\"maxTotalOutputBytes\":131072,\"relativePath\":\"work\",\"rootPath\":" + json.Serialize(root) +
            ",\"taskId\":\"task-1\",\"wallTimeoutMs\":60000}";
        // String.Replace changes every occurrence, so each substring passed in has to appear only
        // once in the request.
        return replace == null ? request : request.Replace(replace, with);
    }

    private static string RunRequest(string request)
    {
        string output;
        Assert.Equal(1, ProgramRun.Run(Exe, "", Encoding.UTF8.GetBytes(request + "\n"), out output));
        return output;
    }

    private static string MakeRoot(out string executable)
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "work"));
        executable = Path.Combine(root, "tool.exe");
        // The file only has to exist and hash to the stated value; nothing here runs it.
        File.WriteAllText(executable, "tool");
        return root;
    }

    [Fact]
    public void RequestPassingThePortableChecksEndsWithPlatformUnsupported()
    {
        string executable;
        string root = MakeRoot(out executable);
        // A request that passes every check made before a process is started still ends with
        // PLATFORM_UNSUPPORTED in this run.
        Assert.Equal("{\"code\":\"PLATFORM_UNSUPPORTED\",\"type\":\"error\"}\n", RunRequest(Request(root, executable)));
    }

    [Fact]
    public void RequestRulesRefuseWithAnErrorLine()
    {
        string executable;
        string root = MakeRoot(out executable);
        string invalid = "{\"code\":\"REQUEST_INVALID\",\"type\":\"error\"}\n";
        // A missing field, a duplicate field, a wrong type, zero or negative limits, and a
        // non-string argument all give REQUEST_INVALID.
        Assert.Equal(invalid, RunRequest(Request(root, executable, "\"graceMs\":1000,", "")));
        Assert.Equal(invalid, RunRequest(Request(root, executable, "\"graceMs\":1000,", "\"graceMs\":1000,\"graceMs\":1000,")));
        Assert.Equal(invalid, RunRequest(Request(root, executable, "\"taskId\":\"task-1\"", "\"taskId\":1")));
        Assert.Equal(invalid, RunRequest(Request(root, executable, "\"maxProcesses\":4", "\"maxProcesses\":0")));
        Assert.Equal(invalid, RunRequest(Request(root, executable, "\"maxStdoutBytes\":65536", "\"maxStdoutBytes\":-1")));
        Assert.Equal(invalid, RunRequest(Request(root, executable, "\"argv\":[\"--version\"]", "\"argv\":[1]")));
        string pathInvalid = "{\"code\":\"PATH_INVALID\",\"type\":\"error\"}\n";
        // Climbing out of the root with "..", an absolute path, and a hash with one extra leading
        // digit all give PATH_INVALID, so a hash mismatch is reported as a path error.
        Assert.Equal(pathInvalid, RunRequest(Request(root, executable, "\"relativePath\":\"work\"", "\"relativePath\":\"work/../..\"")));
        Assert.Equal(pathInvalid, RunRequest(Request(root, executable, "\"relativePath\":\"work\"", "\"relativePath\":\"/tmp\"")));
        Assert.Equal(pathInvalid, RunRequest(Request(root, executable, "\"executableSha256\":\"", "\"executableSha256\":\"0")));
    }

    private static StrictJsonLineReader Reader(byte[] input, int limit = 8)
    {
        return new StrictJsonLineReader(new MemoryStream(input), limit);
    }

    [Fact]
    public void LineReaderHoldsItsLimitAndRefusesBrokenLines()
    {
        // With a limit of 8, an 8-byte line passes, the CR before the LF is dropped, and the end
        // of input gives null.
        StrictJsonLineReader reader = Reader(Encoding.UTF8.GetBytes("12345678\n1234567\r\n"));
        Assert.Equal("12345678", reader.ReadLine());
        Assert.Equal("1234567", reader.ReadLine());
        Assert.Null(reader.ReadLine());
        // These all throw: one byte over the limit, bytes that are not valid text, an empty CRLF
        // line, and input that ends mid-line with no newline.
        Assert.Throws<RunnerException>(() => Reader(Encoding.UTF8.GetBytes("123456789\n")).ReadLine());
        Assert.Throws<RunnerException>(() => Reader(new byte[] { 0xC3, 0x28, 10 }).ReadLine());
        Assert.Throws<RunnerException>(() => Reader(new byte[] { 13, 10 }).ReadLine());
        Assert.Throws<RunnerException>(() => Reader(Encoding.UTF8.GetBytes("{\"op\"")).ReadLine());
    }

    private static ControlReader Control(string line)
    {
        // Uses a 1024-byte limit and expects task "task-1". Ready is awaited for up to 10 seconds
        // after Start, so the single line has been handled before the flags are read.
        ControlReader control = new ControlReader(Reader(Encoding.UTF8.GetBytes(line + "\n"), 1024), new JavaScriptSerializer(), "task-1");
        control.Start();
        Assert.True(control.Ready.WaitOne(10000));
        return control;
    }

    [Fact]
    public void ControlReaderCancelsOnlyItsOwnTask()
    {
        Assert.True(Control("{\"op\":\"cancel\",\"taskId\":\"task-1\"}").Cancelled);
        ControlReader other = Control("{\"op\":\"cancel\",\"taskId\":\"task-2\"}");
        // A cancel for another task fails the reader instead of cancelling it. An extra force
        // field, or a second taskId key spelled with an escape, also fails it.
        Assert.True(other.Failed && !other.Cancelled);
        Assert.True(Control("{\"op\":\"cancel\",\"taskId\":\"task-1\",\"force\":true}").Failed);
        Assert.True(Control("{\"op\":\"cancel\",\"taskId\":\"task-1\",\"t\\u0061skId\":\"task-1\"}").Failed);
    }

    [Fact]
    public void BoundedOutputStopsAtEachLimit()
    {
        byte[] chunk = Encoding.ASCII.GetBytes("abcdef");
        foreach (string stream in new[] { "stdout", "stderr", "total" })
        {
            StringWriter writer = new StringWriter();
            // Only the stream under test gets an 8-byte limit. The total case writes to stdout
            // with its own limit left at 100, so only the combined limit is reached.
            BoundedOutput output = new BoundedOutput(writer, "task-1", stream == "stdout" ? 8 : 100, stream == "stderr" ? 8 : 100, stream == "total" ? 8 : 100);
            string name = stream == "total" ? "stdout" : stream;
            output.Write(name, chunk, chunk.Length);
            // After the first write, 6 of the 8 bytes are used. The second write fits only 2 more,
            // so "ab" goes out as YWI= and LimitReached is set. The third write adds nothing, and
            // Finish's line comes last.
            Assert.False(output.LimitReached.WaitOne(0));
            output.Write(name, chunk, chunk.Length);
            Assert.True(output.LimitReached.WaitOne(0));
            output.Write(name, chunk, chunk.Length);
            output.Finish("end");
            Assert.Equal(new[]
            {
                "{\"data\":\"YWJjZGVm\",\"stream\":\"" + name + "\",\"taskId\":\"task-1\",\"type\":\"output\"}",
                "{\"data\":\"YWI=\",\"stream\":\"" + name + "\",\"taskId\":\"task-1\",\"type\":\"output\"}",
                "end"
            }, writer.ToString().Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    [Fact]
    public void CommandLineQuotesEveryArgumentSoItParsesBack()
    {
        // Follows the Windows argument rules: backslashes are doubled only before a quote or the
        // closing quote. So a\"b becomes three backslashes and then the quote, and an empty
        // argument becomes an empty quoted pair. BuildCommandLine quotes the executable and each
        // argument and joins them with spaces.
        Assert.Equal("\"\"", ProcessTask.QuoteArgument(""));
        Assert.Equal("\"a\\\"b\"", ProcessTask.QuoteArgument("a\"b"));
        Assert.Equal("\"a\\\\\\\"b\"", ProcessTask.QuoteArgument("a\\\"b"));
        Assert.Equal("\"C:\\dir\\\\\"", ProcessTask.QuoteArgument("C:\\dir\\"));
        Assert.Equal("\"C:\\x y.exe\" \"\" \"a b\"", ProcessTask.BuildCommandLine("C:\\x y.exe", new[] { "", "a b" }));
    }
}
