/*
 * Reads one newline-terminated UTF-8 line from a stream within a byte limit, and uses it to detect
 * a JSON cancel request for one task on a background thread. StrictJsonLineReader throws
 * RunnerException for over-long, empty, unterminated or invalid UTF-8 lines and zeroes its byte
 * copy after decoding. ControlReader.Start reads a single line on a new thread, sets Cancelled or
 * Failed, and then signals Ready, so the flags are meaningful only after Ready is set.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SybeTix.ProcessRunner.Win32
{
    internal sealed class StrictJsonLineReader
    {
        private readonly Stream input;
        private readonly int maximumBytes;
        /// <summary>
        /// throwOnInvalidBytes is true, so malformed UTF-8 raises an error instead of being
        /// replaced.
        /// </summary>
        private readonly UTF8Encoding encoding = new UTF8Encoding(false, true);

        internal StrictJsonLineReader(Stream selectedInput, int limit)
        {
            input = selectedInput;
            maximumBytes = limit;
        }

        internal string ReadLine()
        {
            using (MemoryStream frame = new MemoryStream())
            {
                while (true)
                {
                    int value = input.ReadByte();
                    if (value < 0)
                    {
                        // End of stream yields null only at a line boundary; a partial line
                        // without its newline is an error.
                        if (frame.Length == 0) return null;
                        throw new RunnerException();
                    }
                    if (value == 10) break;
                    // The check runs before each byte is stored, so the newline is not counted but
                    // a CR is: with a limit of 4, "abcd\n" passes and "abcde" fails on the fifth
                    // byte.
                    if (frame.Length >= maximumBytes)
                    {
                        throw new RunnerException();
                    }
                    frame.WriteByte((byte)value);
                }
                byte[] bytes = frame.ToArray();
                int length = bytes.Length;
                // One trailing CR is removed so CRLF lines decode the same as LF lines; a line
                // holding only "\r\n" or "\n" is then empty and rejected.
                if (length > 0 && bytes[length - 1] == 13) length--;
                if (length == 0) throw new RunnerException();
                try
                {
                    return encoding.GetString(bytes, 0, length);
                }
                catch
                {
                    throw new RunnerException();
                }
                finally
                {
                    // The copied bytes are zeroed whether decoding succeeded or failed.
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
        }
    }

    internal sealed class ControlReader
    {
        private readonly StrictJsonLineReader reader;
        private readonly JavaScriptSerializer serializer;
        private readonly string taskId;
        private readonly System.Threading.ManualResetEvent ready =
            new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Both flags are written by the reader thread before Ready is set.
        /// </summary>
        private bool cancelled, failed;

        internal ControlReader(StrictJsonLineReader lineReader,
            JavaScriptSerializer selectedSerializer, string expectedTaskId)
        {
            reader = lineReader;
            serializer = selectedSerializer;
            taskId = expectedTaskId;
        }

        internal System.Threading.WaitHandle Ready { get { return ready; } }
        internal bool Cancelled { get { return cancelled; } }
        internal bool Failed { get { return failed; } }

        internal void Start()
        {
            System.Threading.Thread thread = new System.Threading.Thread(Run);
            // The thread is a background thread, so a read that stays blocked does not keep the
            // process running.
            thread.IsBackground = true;
            thread.Start();
        }

        private void Run()
        {
            try
            {
                string line = reader.ReadLine();
                // End of input before any line counts as a failure, not a cancellation.
                if (line == null) throw new RunnerException();
                // Duplicate keys are checked on the raw text before deserializing, where one value
                // per key would remain.
                Program.RequireNoDuplicateObjectKeys(line, serializer);
                System.Collections.Generic.Dictionary<string, object> value =
                    serializer.DeserializeObject(line) as
                    System.Collections.Generic.Dictionary<string, object>;
                // The message must have exactly two members, with op equal to "cancel" and taskId
                // equal to the expected task.
                if (value == null || value.Count != 2 ||
                    Program.RequiredString(value, "op") != "cancel" ||
                    Program.RequiredString(value, "taskId") != taskId)
                {
                    throw new RunnerException();
                }
                foreach (string key in value.Keys)
                {
                    if (key != "op" && key != "taskId")
                    {
                        throw new RunnerException();
                    }
                }
                cancelled = true;
            }
            catch
            {
                // Any exception, including a malformed or mismatched line, sets Failed and leaves
                // Cancelled false.
                failed = true;
            }
            finally
            {
                // Ready is set on every outcome, so a waiter is never left blocked after Run ends.
                ready.Set();
            }
        }
    }
}
