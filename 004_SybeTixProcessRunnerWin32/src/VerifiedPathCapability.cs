using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SybeTix.SafeFs.Win32;

namespace SybeTix.ProcessRunner.Win32
{
    /// <summary>
    /// A file or folder opened and held by handle without delete sharing, so it can't be renamed,
    /// deleted or replaced while held. Revalidate checks that its path still names what is held.
    /// </summary>
    internal sealed class VerifiedPathCapability : IDisposable
    {
        private readonly IDisposable held;
        private readonly FileIdentity identity;
        private readonly bool directory;
        private bool disposed;

        private VerifiedPathCapability(string fullPath, bool isDirectory,
            SafeFileHandle handle, IDisposable heldHandles)
        {
            FullPath = fullPath;
            directory = isDirectory;
            held = heldHandles;
            try
            {
                identity = QueryIdentity(handle);
            }
            catch
            {
                held.Dispose();
                throw;
            }
        }

        internal string FullPath { get; private set; }

        /// <summary>
        /// Opens the executable for reading with only reads shared, so its content can't change
        /// while held, and checks that content against the lowercase hex SHA-256 expected.
        /// </summary>
        internal static VerifiedPathCapability OpenFile(string path, string expectedSha256)
        {
            if (!Path.IsPathRooted(path))
            {
                throw new RunnerException();
            }
            string fullPath = Path.GetFullPath(path);
            FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            try
            {
                StringBuilder actual = new StringBuilder();
                using (SHA256 sha256 = SHA256.Create())
                {
                    foreach (byte value in sha256.ComputeHash(stream))
                    {
                        actual.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                    }
                }
                if (actual.ToString() != expectedSha256)
                {
                    throw new RunnerException();
                }
                return new VerifiedPathCapability(fullPath, false, stream.SafeFileHandle, stream);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        internal static VerifiedPathCapability OpenDirectory(string path)
        {
            if (!Path.IsPathRooted(path))
            {
                throw new RunnerException();
            }
            string fullPath = Path.GetFullPath(path);
            SafeFileHandle handle = OpenDirectoryHandle(fullPath);
            return new VerifiedPathCapability(fullPath, true, handle,
                new OpenedHandle(handle, true));
        }

        /// <summary>
        /// Splits a working directory given relative to the root; "." is the root itself. A
        /// rooted path, an empty, "." or ".." step, or a stream name would leave the root.
        /// </summary>
        internal static string[] SplitRelativePath(string relativePath)
        {
            if (relativePath == ".")
            {
                return new string[0];
            }
            string[] steps = relativePath.Split('\\', '/');
            foreach (string step in steps)
            {
                if (step.Length == 0 || step == "." || step == ".." || step.IndexOf(':') >= 0 ||
                    step.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new RunnerException();
                }
            }
            return steps;
        }

        /// <summary>
        /// Pins every folder from this root down to the working directory. The first must be the
        /// held root and none may be a reparse point, so the working directory lies inside it.
        /// </summary>
        internal VerifiedPathCapability OpenSubdirectory(string[] steps)
        {
            List<SafeFileHandle> handles = new List<SafeFileHandle>();
            PinnedDirectoryChain chain = new PinnedDirectoryChain(handles);
            try
            {
                string current = FullPath;
                handles.Add(OpenDirectoryHandle(current));
                if (!identity.Matches(QueryIdentity(handles[0])))
                {
                    throw new RunnerException();
                }
                foreach (string step in steps)
                {
                    current = Path.Combine(current, step);
                    handles.Add(OpenDirectoryHandle(current));
                }
                return new VerifiedPathCapability(current, true, chain.TerminalHandle, chain);
            }
            catch
            {
                chain.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens the path again by name; it must be the same file or folder that is held.
        /// </summary>
        internal void Revalidate()
        {
            if (disposed)
            {
                throw new RunnerException();
            }
            using (SafeFileHandle current = directory ? OpenDirectoryHandle(FullPath) :
                NativeMethods.CreateFile(FullPath, NativeMethods.FileReadAttributes,
                    NativeMethods.FileShareRead | NativeMethods.FileShareWrite |
                    NativeMethods.FileShareDelete, IntPtr.Zero, NativeMethods.OpenExisting, 0,
                    IntPtr.Zero))
            {
                if (!identity.Matches(QueryIdentity(current)))
                {
                    throw new RunnerException();
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            held.Dispose();
        }

        /// <summary>
        /// The folder itself, not what a reparse point would lead to; a reparse point is refused.
        /// </summary>
        private static SafeFileHandle OpenDirectoryHandle(string path)
        {
            SafeFileHandle handle = NativeMethods.CreateFile(path,
                NativeMethods.FileReadAttributes,
                NativeMethods.FileShareRead | NativeMethods.FileShareWrite, IntPtr.Zero,
                NativeMethods.OpenExisting,
                NativeMethods.FileFlagBackupSemantics | NativeMethods.FileFlagOpenReparsePoint,
                IntPtr.Zero);
            FileAttributeTagInfo information;
            if (handle.IsInvalid || !NativeMethods.GetFileInformationByHandleEx(handle,
                NativeMethods.FileAttributeTagInfoClass, out information,
                (uint)Marshal.SizeOf(typeof(FileAttributeTagInfo))) ||
                (information.FileAttributes & NativeMethods.FileAttributeDirectory) == 0 ||
                (information.FileAttributes & NativeMethods.FileAttributeReparsePoint) != 0)
            {
                handle.Dispose();
                throw new RunnerException();
            }
            return handle;
        }

        private static FileIdentity QueryIdentity(SafeFileHandle handle)
        {
            FileIdentity result;
            if (handle.IsInvalid || !NativeMethods.GetFileInformationByHandleEx(handle,
                NativeMethods.FileIdInfoClass, out result,
                (uint)Marshal.SizeOf(typeof(FileIdentity))))
            {
                throw new RunnerException();
            }
            return result;
        }
    }
}
