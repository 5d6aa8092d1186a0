/*
 * Runs one child process for a single JSON request read from standard input and answers on
 * standard output with JSON lines. Main reads and strictly checks the request, pins the
 * executable, root and working directory by handle, and starts the process with only SystemRoot
 * and WINDIR in its environment. It then waits for the first of four events: the child exits, a
 * control line arrives, the output limit is reached or the wall timeout passes. Once the
 * BoundedOutput exists, output frames and the closing result or error line go through it, so
 * nothing is written after the last line. The failure variable moves through stages so that an
 * exception is reported with the code of the stage it happened in. The process exits 0 only after
 * a result line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace SybeTix.ProcessRunner.Win32
{
    /// <summary>
    /// Any refused request or failed step; Main reports it as one error line.
    /// </summary>
    internal sealed class RunnerException : Exception
    {
    }

    /// <summary>
    /// Runs one process preset: a request line in, output frames and one result line out. The
    /// same stdin then carries at most one cancel line.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Cap handed to the reader for each stdin line, 64 * 1024 = 65536 bytes; the same reader
        /// later serves ControlReader, so the control line shares the cap.
        /// </summary>
        private const int MaximumLineBytes = 64 * 1024;
        /// <summary>
        /// Size of each pump's read buffer, so one output frame carries at most 4096 bytes, which
        /// base64 turns into at most 5464 characters of data.
        /// </summary>
        private const int MaximumOutputFrameBytes = 4096;
        /// <summary>
        /// Equals the fourteen distinct keys Main reads below; a key added to the request must
        /// raise it, or every request carrying that key is refused.
        /// </summary>
        private const int RequestKeyCount = 14;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static int Main(string[] args)
        {
            // No byte order mark is written, and invalid UTF-16 throws instead of being replaced;
            // AutoFlush hands each line to the parent as it is written, and "\n" keeps line ends
            // the same on every host.
            TextWriter writer = new StreamWriter(Console.OpenStandardOutput(),
                new UTF8Encoding(false, true)) { AutoFlush = true, NewLine = "\n" };
            // Stays null until the limits are parsed; the catch block uses it to choose between
            // writing straight to the writer and finishing through BoundedOutput.
            BoundedOutput output = null;
            // Names what failed if anything throws; each stage sets its own.
            string failure = "REQUEST_INVALID";
            try
            {
                // Any command-line argument refuses the run; everything arrives over stdin.
                if (args.Length != 0) throw new RunnerException();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                StrictJsonLineReader reader = new StrictJsonLineReader(
                    Console.OpenStandardInput(), MaximumLineBytes);
                string line = reader.ReadLine();
                // A null line from the reader is refused as an invalid request.
                if (line == null) throw new RunnerException();
                // Duplicates are checked on the raw text first, since the dictionary built below
                // keeps only one value per key.
                RequireNoDuplicateObjectKeys(line, serializer);
                Dictionary<string, object> request = serializer.DeserializeObject(line) as
                    Dictionary<string, object>;
                // With the count right and every key below read, no other key can be present.
                if (request == null || request.Count != RequestKeyCount ||
                    RequiredString(request, "environment") != "systemroot_windir_only")
                {
                    throw new RunnerException();
                }
                string taskId = RequiredString(request, "taskId");
                string[] arguments = RequiredStrings(request, "argv");
                // These casts cannot overflow, as RequiredNumber caps these three values at
                // int.MaxValue.
                int graceMs = (int)RequiredNumber(request, "graceMs", int.MaxValue);
                int wallTimeoutMs = (int)RequiredNumber(request, "wallTimeoutMs", int.MaxValue);
                int maxProcesses = (int)RequiredNumber(request, "maxProcesses", int.MaxValue);
                long jobMemoryBytes = RequiredNumber(request, "jobMemoryBytes", long.MaxValue);
                // Built before the path checks, so an error from there on is written through it,
                // under its lock, and closes it against late frames.
                output = new BoundedOutput(writer, taskId,
                    RequiredNumber(request, "maxStdoutBytes", long.MaxValue),
                    RequiredNumber(request, "maxStderrBytes", long.MaxValue),
                    RequiredNumber(request, "maxTotalOutputBytes", long.MaxValue));
                string relativePath = RequiredString(request, "relativePath");
                string executablePath = RequiredString(request, "executablePath");
                string executableSha256 = RequiredString(request, "executableSha256");
                string rootPath = RequiredString(request, "rootPath");
                // From here a thrown exception reports PATH_INVALID, and then START_FAILED and
                // RUN_FAILED as the stages below are entered.
                failure = "PATH_INVALID";
                // Split before anything is opened, so a bad relative path fails without touching
                // the file system.
                string[] workingDirectory = VerifiedPathCapability.SplitRelativePath(relativePath);
                // The usings are disposed in reverse, so the task goes first and the executable,
                // root and working directory stay held for the whole run.
                using (VerifiedPathCapability executable = VerifiedPathCapability.OpenFile(
                    executablePath, executableSha256))
                using (VerifiedPathCapability root = VerifiedPathCapability.OpenDirectory(rootPath))
                using (VerifiedPathCapability cwd = root.OpenSubdirectory(workingDirectory))
                using (ProcessTask task = new ProcessTask())
                {
                    failure = "START_FAILED";
                    // The child's environment holds only these two names, copied from this
                    // process; a name that is unset here is left out rather than set empty.
                    Dictionary<string, string> environment =
                        new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (string name in new string[] { "SystemRoot", "WINDIR" })
                    {
                        string value = Environment.GetEnvironmentVariable(name);
                        if (value != null) environment[name] = value;
                    }
                    task.Start(executable.FullPath, arguments, cwd.FullPath, environment,
                        maxProcesses, jobMemoryBytes, root, cwd, executable);
                    failure = "RUN_FAILED";
                    task.StartOutput(output, MaximumOutputFrameBytes);
                    // The control reader takes over the same line reader, so it reads whatever
                    // stdin carries after the request line.
                    ControlReader control = new ControlReader(reader, serializer, taskId);
                    control.Start();
                    string reason;
                    uint? exitCode;
                    using (ManualResetEvent exited = new ManualResetEvent(false))
                    {
                        // Because ownsHandle is false, disposing the event does not close the
                        // process handle, which the task still owns.
                        exited.SafeWaitHandle = new SafeWaitHandle(task.ProcessHandle, false);
                        // WaitAny returns the lowest signalled index, so exit (0) wins over
                        // control (1) and the limit (2) when several are set at once.
                        int signalled = WaitHandle.WaitAny(new WaitHandle[]
                        {
                            exited, control.Ready, output.LimitReached
                        }, wallTimeoutMs);
                        if (signalled == 0)
                        {
                            reason = "exited";
                            exitCode = task.ExitCode();
                        }
                        else
                        {
                            // Example: index 1 with Cancelled false gives "control_failed", while
                            // index 1 with Cancelled true gives "cancelled"; WaitTimeout gives
                            // "timed_out" whatever else is pending.
                            reason = signalled == WaitHandle.WaitTimeout ? "timed_out" :
                                signalled == 2 ? "output_limit" :
                                control.Cancelled ? "cancelled" : "control_failed";
                            exitCode = task.Stop(reason, graceMs);
                        }
                    }
                    // JoinOutput's result is reported as outputComplete, unless the limit check
                    // below clears it.
                    bool complete = task.JoinOutput();
                    // A limit reached as the child exited, or while its pipes drained, still cut
                    // the output, whichever handle was signalled first.
                    if (output.LimitReached.WaitOne(0))
                    {
                        reason = "output_limit";
                        complete = false;
                    }
                    task.KillRemainingTree(1);
                    // Keys are written in sorted order, as in the frames; exitCode is null where
                    // no exit code was obtained.
                    output.Finish("{\"exitCode\":" + (exitCode.HasValue ?
                        exitCode.Value.ToString(CultureInfo.InvariantCulture) : "null") +
                        ",\"outputComplete\":" + (complete ? "true" : "false") +
                        ",\"reason\":" + Quote(reason) + ",\"taskId\":" + Quote(taskId) +
                        ",\"type\":\"result\"}");
                    // Exit code 0 means a result line was written, whatever the child's own exit
                    // code was.
                    return 0;
                }
            }
            catch (Exception error)
            {
                // Where kernel32 is missing (Mono off Windows) the request may be sound, but this
                // host can't run it.
                if (error is EntryPointNotFoundException || error is DllNotFoundException)
                {
                    // The platform code replaces whichever stage code was set.
                    failure = "PLATFORM_UNSUPPORTED";
                }
                string line = "{\"code\":" + Quote(failure) + ",\"type\":\"error\"}";
                try
                {
                    // Once BoundedOutput exists the error line goes through it, so it is
                    // serialized with the pumps and later frames are dropped; a failure to write
                    // is ignored so that 1 is still returned.
                    if (output != null) output.Finish(line);
                    else writer.WriteLine(line);
                }
                catch
                {
                }
                return 1;
            }
        }

        /// <summary>
        /// Throws where one object, at any depth, names a key twice once escapes are decoded; the
        /// serializer would keep only one of them.
        /// </summary>
        internal static void RequireNoDuplicateObjectKeys(string json,
            JavaScriptSerializer serializer)
        {
            // One set of keys for each open object; null for each open array.
            Stack<HashSet<string>> scopes = new Stack<HashSet<string>>();
            // Strings are skipped as a unit, so braces and brackets inside them do not open or
            // close scopes.
            for (int index = 0; index < json.Length; index++)
            {
                char symbol = json[index];
                if (symbol == '{')
                {
                    scopes.Push(new HashSet<string>(StringComparer.Ordinal));
                }
                else if (symbol == '[')
                {
                    scopes.Push(null);
                }
                else if ((symbol == '}' || symbol == ']') && scopes.Count > 0)
                {
                    // A closer pops whatever scope is on top without checking that it matches; the
                    // guard only keeps a stray closer from throwing.
                    scopes.Pop();
                }
                else if (symbol == '"')
                {
                    int start = index;
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string.
                    for (index++; index < json.Length && json[index] != '"'; index++)
                    {
                        if (json[index] == '\\') index++;
                    }
                    // An unterminated string is refused.
                    if (index >= json.Length) throw new RunnerException();
                    int next = index + 1;
                    while (next < json.Length && char.IsWhiteSpace(json[next])) next++;
                    // A string is a key where an object is open and a colon follows it.
                    if (scopes.Count > 0 && scopes.Peek() != null && next < json.Length &&
                        json[next] == ':' && !scopes.Peek().Add(serializer.Deserialize<string>(
                            json.Substring(start, index - start + 1))))
                    {
                        throw new RunnerException();
                    }
                }
            }
        }

        internal static string RequiredString(Dictionary<string, object> value, string key)
        {
            object result;
            // A missing key or a value of any other type, null included, is refused.
            if (!value.TryGetValue(key, out result) || !(result is string))
            {
                throw new RunnerException();
            }
            return (string)result;
        }

        /// <summary>
        /// A whole number from 1 to maximum; the serializer gives int or long for those.
        /// </summary>
        private static long RequiredNumber(Dictionary<string, object> value, string key,
            long maximum)
        {
            object result;
            long number;
            if (!value.TryGetValue(key, out result)) throw new RunnerException();
            // Example: 3000 arrives as int and 5000000000 as long; a fraction or a quoted number
            // reaches the else branch and is refused, and 0 fails the range check.
            if (result is int) number = (int)result;
            else if (result is long) number = (long)result;
            else throw new RunnerException();
            if (number < 1 || number > maximum) throw new RunnerException();
            return number;
        }

        private static string[] RequiredStrings(Dictionary<string, object> value, string key)
        {
            object result;
            IList list;
            // A JSON array arrives as a list; an empty array gives an empty argument array, which
            // is accepted here.
            if (!value.TryGetValue(key, out result) || (list = result as IList) == null)
            {
                throw new RunnerException();
            }
            string[] strings = new string[list.Count];
            for (int index = 0; index < strings.Length; index++)
            {
                strings[index] = list[index] as string;
                // A null or non-string element refuses the whole list.
                if (strings[index] == null) throw new RunnerException();
            }
            return strings;
        }

        internal static string Quote(string value)
        {
            // Gives a JSON string literal, quotes and escapes included, for every string placed in
            // an output line.
            return Json.Serialize(value);
        }
    }
}
