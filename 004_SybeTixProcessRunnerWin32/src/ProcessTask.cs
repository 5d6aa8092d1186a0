/*
 * Starts a Windows child process inside a job object that caps active processes and job memory and
 * is set to kill its processes when the job handle closes, then reports the child's exit state,
 * pumps its output and tears it down. Start revalidates the retained path capabilities, creates
 * and configures the job, and wires three anonymous pipes as the child's standard handles through
 * a handle-list attribute. It then builds a quoted command line and a two-variable environment,
 * creates the process suspended, assigns it to the job, closes the child-side pipe ends and
 * resumes it. StartOutput, HasExited, ExitCode, Stop and JoinOutput all rely on the handles Start
 * stores, and Dispose terminates the job and releases every handle and retained path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SybeTix.ProcessRunner.Win32
{
    /// <summary>
    /// Each instance owns at most one child; the process and thread handles are raw IntPtr values,
    /// so they are released only by Dispose.
    /// </summary>
    internal sealed class ProcessTask : IDisposable
    {
        /// <summary>
        /// Both stay zero until CreateProcess succeeds, and HasExited, ExitCode and Stop treat zero
        /// as "no process".
        /// </summary>
        private IntPtr process = IntPtr.Zero, thread = IntPtr.Zero;
        private SafeFileHandle job;
        private SafeFileHandle stdoutRead;
        private SafeFileHandle stderrRead;
        private OutputPump stdoutPump;
        private OutputPump stderrPump;
        /// <summary>
        /// The capabilities are kept open for the task's lifetime and are disposed in reverse order
        /// of addition by Dispose.
        /// </summary>
        private readonly List<VerifiedPathCapability> retainedPaths =
            new List<VerifiedPathCapability>();
        private bool disposed;
        internal int ProcessId { get; private set; }
        /// <summary>
        /// The raw value stays readable after Dispose has closed it, so it must not be used past
        /// disposal.
        /// </summary>
        internal IntPtr ProcessHandle { get { return process; } }

        internal void Start(string executable, string[] arguments,
            string currentDirectory, IDictionary<string, string> environment,
            int maxProcesses, long jobMemoryBytes,
            VerifiedPathCapability root, VerifiedPathCapability cwd,
            VerifiedPathCapability executablePath)
        {
            // The paths are added before any check, so Dispose releases them even when a later
            // step of Start throws.
            retainedPaths.Add(root);
            retainedPaths.Add(cwd);
            retainedPaths.Add(executablePath);
            foreach (VerifiedPathCapability pathCapability in retainedPaths)
            {
                // The first check runs before any job, pipe or memory is created; a second one at
                // the CreateProcess call narrows the gap between check and use.
                pathCapability.Revalidate();
            }
            job = NativeMethods.CreateJobObject(IntPtr.Zero, null);
            if (job == null || job.IsInvalid)
            {
                throw new RunnerException();
            }
            ConfigureJob(job, maxProcesses, jobMemoryBytes);
            ProcessInformation info;
            SafeFileHandle stdinRead = null;
            SafeFileHandle stdinWrite = null;
            SafeFileHandle stdoutWrite = null;
            SafeFileHandle stderrWrite = null;
            IntPtr attributes = IntPtr.Zero;
            IntPtr handles = IntPtr.Zero;
            IntPtr environmentBlock = IntPtr.Zero;
            // This is tracked apart from the allocation, because DeleteProcThreadAttributeList may
            // only run on a list that initialized successfully, while the memory must be freed in
            // either case.
            bool attributesInitialized = false;
            try
            {
                CreatePipes(out stdinRead, out stdinWrite, out stdoutRead,
                    out stdoutWrite, out stderrRead, out stderrWrite);
                StartupInfoEx startup = new StartupInfoEx();
                // cb is set to the extended structure's size; together with
                // EXTENDED_STARTUPINFO_PRESENT this makes CreateProcess read AttributeList.
                startup.StartupInfo.cb = Marshal.SizeOf(typeof(StartupInfoEx));
                startup.StartupInfo.dwFlags = NativeMethods.StartfUseStdHandles;
                startup.StartupInfo.hStdInput = stdinRead.DangerousGetHandle();
                startup.StartupInfo.hStdOutput = stdoutWrite.DangerousGetHandle();
                startup.StartupInfo.hStdError = stderrWrite.DangerousGetHandle();
                IntPtr attributeSize = IntPtr.Zero;
                // The first call passes no buffer and only reports the required size, so its false
                // result is expected; a size of zero means even that query failed.
                NativeMethods.InitializeProcThreadAttributeList(
                    IntPtr.Zero, 1, 0, ref attributeSize);
                if (attributeSize == IntPtr.Zero)
                {
                    throw new RunnerException();
                }
                attributes = Marshal.AllocHGlobal(attributeSize);
                startup.AttributeList = attributes;
                if (!NativeMethods.InitializeProcThreadAttributeList(
                    attributes, 1, 0, ref attributeSize))
                {
                    throw new RunnerException();
                }
                attributesInitialized = true;
                // Only these three handles go into the handle list, so the child inherits just its
                // standard handles even though bInheritHandles is true.
                IntPtr[] inheritedHandles = new IntPtr[]
                {
                    startup.StartupInfo.hStdInput,
                    startup.StartupInfo.hStdOutput,
                    startup.StartupInfo.hStdError
                };
                Array.Sort(inheritedHandles, delegate(IntPtr left, IntPtr right)
                {
                    return left.ToInt64().CompareTo(right.ToInt64());
                });
                // The buffer holds one pointer per handle, for example 3 × 8 = 24 bytes in a
                // 64-bit process; the attribute list refers to it, so it is freed only in finally,
                // after CreateProcess.
                handles = Marshal.AllocHGlobal(IntPtr.Size * inheritedHandles.Length);
                for (int i = 0; i < inheritedHandles.Length; i++)
                {
                    Marshal.WriteIntPtr(handles, i * IntPtr.Size,
                        inheritedHandles[i]);
                }
                if (!NativeMethods.UpdateProcThreadAttribute(attributes,
                    0, new IntPtr(NativeMethods.ProcThreadAttributeHandleList),
                    handles, new IntPtr(IntPtr.Size * inheritedHandles.Length),
                    IntPtr.Zero, IntPtr.Zero))
                {
                    throw new RunnerException();
                }
                string commandLine = BuildCommandLine(executable, arguments);
                // CreateProcess accepts at most 32767 characters including the terminating NUL, so
                // a longer line is rejected before the call.
                if (commandLine.Length > 32766)
                {
                    throw new RunnerException();
                }
                environmentBlock = BuildEnvironmentBlock(environment);
                foreach (VerifiedPathCapability pathCapability in retainedPaths)
                {
                    // This is the last check before the executable and directory paths are used.
                    pathCapability.Revalidate();
                }
                // The child is created suspended so that it cannot run or spawn anything before it
                // is in the job. The new process group lets Stop send CTRL_BREAK to it, and the
                // Unicode flag matches the UTF-16 block from BuildEnvironmentBlock.
                const uint createFlags =
                    0x00000004 |  // CREATE_SUSPENDED
                    0x00000200 |  // CREATE_NEW_PROCESS_GROUP
                    0x00000400 |  // CREATE_UNICODE_ENVIRONMENT
                    0x00080000 |  // EXTENDED_STARTUPINFO_PRESENT
                    0x04000000;   // CREATE_DEFAULT_ERROR_MODE
                // CreateProcess may write into lpCommandLine, so the line is passed as a mutable
                // buffer rather than a string.
                StringBuilder builder = new StringBuilder(commandLine);
                if (!NativeMethods.CreateProcess(executable, builder,
                    IntPtr.Zero, IntPtr.Zero, true, createFlags,
                    environmentBlock, currentDirectory, ref startup, out info))
                {
                    throw new RunnerException();
                }
                process = info.Process;
                thread = info.Thread;
                ProcessId = info.ProcessId;
                // If the assignment fails the job cannot reach the child, so the child is
                // terminated directly and given up to five seconds to exit.
                if (!NativeMethods.AssignProcessToJobObject(job, process))
                {
                    NativeMethods.TerminateProcess(process, 1);
                    NativeMethods.WaitForSingleObject(process, 5000);
                    throw new RunnerException();
                }
                // Close the stdin writer and the child's pipe ends before releasing the child.
                stdinWrite.Dispose(); stdinWrite = null;
                // Setting each field to null keeps finally from disposing it a second time.
                stdinRead.Dispose(); stdinRead = null;
                // Once the parent's copies of the write ends are closed, the pumps on stdoutRead
                // and stderrRead see end of stream when the child and any descendants holding
                // those handles have exited.
                stdoutWrite.Dispose(); stdoutWrite = null;
                stderrWrite.Dispose(); stderrWrite = null;
                // ResumeThread signals failure with 0xFFFFFFFF; the child is already in the job,
                // so terminating the job also ends anything it may have started.
                if (NativeMethods.ResumeThread(thread) == uint.MaxValue)
                {
                    NativeMethods.TerminateJobObject(job, 1);
                    NativeMethods.WaitForSingleObject(process, 5000);
                    throw new RunnerException();
                }
            }
            catch
            {
                // This runs only once a process exists. Both the job and the process are
                // terminated because the failure may have been the job assignment itself, and the
                // process and thread handles stay open for Dispose.
                if (process != IntPtr.Zero)
                {
                    NativeMethods.TerminateJobObject(job, 1);
                    NativeMethods.TerminateProcess(process, 1);
                    NativeMethods.WaitForSingleObject(process, 5000);
                }
                throw;
            }
            finally
            {
                // Finally also runs on success, because the environment block, handle list and
                // attribute list are needed only for the CreateProcess call.
                if (environmentBlock != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(environmentBlock);
                }
                if (handles != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(handles);
                }
                // The list is deleted before its memory is freed, and only when it was
                // initialized.
                if (attributesInitialized)
                {
                    NativeMethods.DeleteProcThreadAttributeList(attributes);
                }
                if (attributes != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(attributes);
                }
                // Any pipe end still non-null here belongs to a failed start.
                if (stdinRead != null) stdinRead.Dispose();
                if (stdinWrite != null) stdinWrite.Dispose();
                if (stdoutWrite != null) stdoutWrite.Dispose();
                if (stderrWrite != null) stderrWrite.Dispose();
            }
        }

        /// <summary>
        /// Call this only after Start has succeeded, since both pumps take the parent's read ends
        /// and write into the same output object.
        /// </summary>
        internal void StartOutput(BoundedOutput output, int maxOutputFrameBytes)
        {
            stdoutPump = new OutputPump(stdoutRead, "stdout", output,
                maxOutputFrameBytes);
            stderrPump = new OutputPump(stderrRead, "stderr", output,
                maxOutputFrameBytes);
            stdoutPump.Start();
            stderrPump.Start();
        }

        internal bool HasExited()
        {
            // A zero timeout makes this a non-blocking poll, and it is false before Start has
            // created a process.
            return process != IntPtr.Zero &&
                NativeMethods.WaitForSingleObject(process, 0) ==
                NativeMethods.WaitObject0;
        }

        /// <summary>
        /// Returns 1 when there is no process or the query fails; for a child still running the
        /// system reports STILL_ACTIVE (259), so the value is meaningful only after exit.
        /// </summary>
        internal uint ExitCode()
        {
            uint result;
            if (process == IntPtr.Zero ||
                !NativeMethods.GetExitCodeProcess(process, out result))
            {
                return 1;
            }
            return result;
        }

        internal uint? Stop(string reason, int graceMilliseconds)
        {
            if (process == IntPtr.Zero)
            {
                return null;
            }
            // For these two reasons CTRL_BREAK goes to the process group whose id is the child's
            // ProcessId, then the child gets the grace period. The unchecked cast turns -1 into
            // 0xFFFFFFFF, which is INFINITE.
            if (reason == "cancelled" || reason == "timed_out")
            {
                NativeMethods.GenerateConsoleCtrlEvent(
                    NativeMethods.CtrlBreakEvent, (uint)ProcessId);
                NativeMethods.WaitForSingleObject(process,
                    unchecked((uint)graceMilliseconds));
            }
            // The job is terminated whatever the reason, so descendants end too; null means the
            // child still had not exited after five seconds.
            NativeMethods.TerminateJobObject(job, 1);
            if (NativeMethods.WaitForSingleObject(process, 5000) !=
                NativeMethods.WaitObject0)
            {
                return null;
            }
            // A child that exited during the grace period reports its own code; otherwise the code
            // is 1 from the job termination.
            return ExitCode();
        }

        /// <summary>
        /// Ends whatever is still in the job with the given code, such as descendants that outlive
        /// the main process.
        /// </summary>
        internal void KillRemainingTree(uint exitCode)
        {
            if (job != null && !job.IsInvalid)
            {
                NativeMethods.TerminateJobObject(job, exitCode);
            }
        }

        internal bool JoinOutput()
        {
            // Each pump gets up to five seconds, so this can block for up to ten; a pump that was
            // never created counts as joined.
            bool stdout = stdoutPump == null || stdoutPump.Join(5000);
            bool stderr = stderrPump == null || stderrPump.Join(5000);
            return stdout && stderr;
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (disposed) return;
            disposed = true;
            if (job != null && !job.IsInvalid)
            {
                // The job is terminated before its handles close, so its processes end before the
                // handles are released.
                NativeMethods.TerminateJobObject(job, 1);
            }
            if (thread != IntPtr.Zero) NativeMethods.CloseHandle(thread);
            if (process != IntPtr.Zero) NativeMethods.CloseHandle(process);
            if (stdoutRead != null) stdoutRead.Dispose();
            if (stderrRead != null) stderrRead.Dispose();
            if (job != null) job.Dispose();
            for (int i = retainedPaths.Count - 1; i >= 0; i--)
            {
                retainedPaths[i].Dispose();
            }
        }

        private static void CreatePipes(out SafeFileHandle stdinRead,
            out SafeFileHandle stdinWrite, out SafeFileHandle stdoutRead,
            out SafeFileHandle stdoutWrite, out SafeFileHandle stderrRead,
            out SafeFileHandle stderrWrite)
        {
            // All six outputs start null so the catch block can tell which pipes exist when an
            // earlier CreatePipe fails.
            stdinRead = stdinWrite = stdoutRead = stdoutWrite =
                stderrRead = stderrWrite = null;
            SecurityAttributes sa = new SecurityAttributes();
            sa.Length = Marshal.SizeOf(typeof(SecurityAttributes));
            // Every pipe end is created inheritable, and the three parent-side ends are then
            // cleared, leaving only the child's ends inheritable.
            sa.InheritHandle = true;
            try
            {
                // The || chain stops at the first failure, so later pipes are never created and
                // their outputs stay null; a size of 0 requests the default buffer size.
                if (!NativeMethods.CreatePipe(out stdinRead, out stdinWrite,
                    ref sa, 0) || !NativeMethods.CreatePipe(out stdoutRead,
                    out stdoutWrite, ref sa, 0) || !NativeMethods.CreatePipe(
                    out stderrRead, out stderrWrite, ref sa, 0))
                {
                    throw new RunnerException();
                }
                // Make the parent's write and both reader ends non-inheritable.
                if (!NativeMethods.SetHandleInformation(stdinWrite,
                    NativeMethods.HandleFlagInherit, 0) ||
                    !NativeMethods.SetHandleInformation(stdoutRead,
                    NativeMethods.HandleFlagInherit, 0) ||
                    !NativeMethods.SetHandleInformation(stderrRead,
                    NativeMethods.HandleFlagInherit, 0))
                {
                    throw new RunnerException();
                }
            }
            catch
            {
                if (stdinRead != null) stdinRead.Dispose();
                if (stdinWrite != null) stdinWrite.Dispose();
                if (stdoutRead != null) stdoutRead.Dispose();
                if (stdoutWrite != null) stdoutWrite.Dispose();
                if (stderrRead != null) stderrRead.Dispose();
                if (stderrWrite != null) stderrWrite.Dispose();
                throw;
            }
        }

        private static void ConfigureJob(SafeFileHandle jobHandle,
            int maxProcesses, long memoryBytes)
        {
            // JobMemoryLimit is a UIntPtr, which holds at most 4294967295 in a 32-bit process, so
            // a larger limit is rejected rather than truncated.
            if (IntPtr.Size == 4 && memoryBytes > uint.MaxValue)
            {
                throw new RunnerException();
            }
            ExtendedLimitInformation information =
                new ExtendedLimitInformation();
            information.BasicLimitInformation.LimitFlags =
                0x00000008 |  // JOB_OBJECT_LIMIT_ACTIVE_PROCESS
                0x00000200 |  // JOB_OBJECT_LIMIT_JOB_MEMORY
                0x00002000;   // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
            information.BasicLimitInformation.ActiveProcessLimit =
                (uint)maxProcesses;
            information.JobMemoryLimit = new UIntPtr((ulong)memoryBytes);
            // The buffer is sized to the marshaled structure, and since it is freshly allocated
            // StructureToPtr gets false for fDeleteOld.
            int length = Marshal.SizeOf(typeof(ExtendedLimitInformation));
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.StructureToPtr(information, buffer, false);
                if (!NativeMethods.SetInformationJobObject(
                    jobHandle, NativeMethods.JobObjectExtendedLimitInformation,
                    buffer, (uint)length))
                {
                    throw new RunnerException();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static IntPtr BuildEnvironmentBlock(
            IDictionary<string, string> environment)
        {
            // Only SystemRoot and WINDIR are passed to the child, and any other dictionary entries
            // are ignored; a missing key makes the indexer throw.
            StringBuilder block = new StringBuilder();
            block.Append("SystemRoot=")
                .Append(environment["SystemRoot"]).Append('\0');
            block.Append("WINDIR=")
                .Append(environment["WINDIR"]).Append('\0');
            // Each pair ends with NUL and one more NUL ends the block, for example
            // "SystemRoot=C:\Windows\0WINDIR=C:\Windows\0\0". The caller frees the result with
            // FreeHGlobal.
            block.Append('\0');
            return Marshal.StringToHGlobalUni(block.ToString());
        }

        internal static string BuildCommandLine(string executable,
            IEnumerable<string> arguments)
        {
            StringBuilder builder = new StringBuilder();
            // The executable is quoted like any argument and becomes the first token; each
            // argument follows after one space.
            builder.Append(QuoteArgument(executable));
            foreach (string argument in arguments)
            {
                builder.Append(' ').Append(QuoteArgument(argument));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Quotes a value so the usual Windows argv parser recovers it: backslashes stay literal
        /// unless they precede a quote, are doubled before the closing quote, and become 2n+1
        /// before an embedded quote. For example, a\"b becomes "a\\\"b", a\ becomes "a\\", and an
        /// empty value becomes "".
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in value)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (character == '"')
                {
                    quoted.Append('\\', backslashes * 2 + 1).Append('"');
                    backslashes = 0;
                    continue;
                }
                quoted.Append('\\', backslashes).Append(character);
                backslashes = 0;
            }
            quoted.Append('\\', backslashes * 2).Append('"');
            return quoted.ToString();
        }
    }
}
