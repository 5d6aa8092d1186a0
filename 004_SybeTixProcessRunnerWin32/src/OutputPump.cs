using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SybeTix.ProcessRunner.Win32
{
    /// <summary>
    /// Reads one of the child's pipes on a background thread and hands each chunk, at most one
    /// frame long, to the shared BoundedOutput.
    /// </summary>
    internal sealed class OutputPump
    {
        private readonly SafeFileHandle handle;
        private readonly string stream;
        private readonly BoundedOutput output;
        private readonly byte[] buffer;
        private readonly Thread thread;

        internal OutputPump(SafeFileHandle pipe, string streamName, BoundedOutput selectedOutput,
            int maxOutputFrameBytes)
        {
            handle = pipe;
            stream = streamName;
            output = selectedOutput;
            buffer = new byte[maxOutputFrameBytes];
            thread = new Thread(Run);
            thread.IsBackground = true;
        }

        internal void Start()
        {
            thread.Start();
        }

        internal bool Join(int milliseconds)
        {
            return thread.Join(milliseconds);
        }

        private void Run()
        {
            try
            {
                // The pipe is read to its end even past a limit, so the child never blocks on a
                // full pipe before it is stopped.
                using (FileStream input = new FileStream(handle, FileAccess.Read, 1))
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(stream, buffer, read);
                    }
                }
            }
            catch
            {
                // A broken pipe ends the stream as its end would.
            }
        }
    }

    /// <summary>
    /// The one writer of output lines for both pumps. A chunk past its stream's or the total
    /// limit is cut to what still fits, LimitReached is set, and later chunks are dropped.
    /// </summary>
    internal sealed class BoundedOutput
    {
        private readonly object gate = new object();
        private readonly TextWriter writer;
        private readonly string quotedTaskId;
        private readonly Dictionary<string, long> remaining = new Dictionary<string, long>();
        private readonly ManualResetEvent limitReached = new ManualResetEvent(false);
        private long totalRemaining;
        private bool closed;

        internal BoundedOutput(TextWriter selectedWriter, string selectedTaskId,
            long maxStdoutBytes, long maxStderrBytes, long maxTotalOutputBytes)
        {
            writer = selectedWriter;
            quotedTaskId = Program.Quote(selectedTaskId);
            remaining["stdout"] = maxStdoutBytes;
            remaining["stderr"] = maxStderrBytes;
            totalRemaining = maxTotalOutputBytes;
        }

        internal WaitHandle LimitReached { get { return limitReached; } }

        internal void Write(string stream, byte[] buffer, int count)
        {
            lock (gate)
            {
                if (closed) return;
                int allowed = (int)Math.Min(count, Math.Min(remaining[stream], totalRemaining));
                if (allowed > 0)
                {
                    remaining[stream] -= allowed;
                    totalRemaining -= allowed;
                    writer.WriteLine("{\"data\":\"" + Convert.ToBase64String(buffer, 0, allowed) +
                        "\",\"stream\":" + Program.Quote(stream) + ",\"taskId\":" +
                        quotedTaskId + ",\"type\":\"output\"}");
                }
                if (allowed < count)
                {
                    closed = true;
                    limitReached.Set();
                }
            }
        }

        /// <summary>
        /// Writes the last line; frames that arrive after it are dropped.
        /// </summary>
        internal void Finish(string line)
        {
            lock (gate)
            {
                closed = true;
                writer.WriteLine(line);
            }
        }
    }
}
