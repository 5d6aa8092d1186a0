/*
 * Holds the shared data types for a Windows file-access layer: an exception with a code, wrappers
 * around native file handles, per-mutation limits, a record of one file replacement, and the
 * limits and counters of a search. The handle-holding types close their handles only in Dispose,
 * so whoever creates them must dispose them. FileIdentity decides whether two files are the same
 * by comparing a volume serial number and a 16-byte file ID.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SybeTix.SafeFs.Win32 {
  internal sealed class SafeFsException : Exception {
    internal SafeFsException(string code, string message) : base(message) { Code = code; }
    internal string Code { get; private set; }
  }

  internal sealed class RootCapability : IDisposable {
    internal RootCapability(string id, string configuredPath, SafeFileHandle handle, FileIdentity identity) {
      Id = id; ConfiguredPath = configuredPath; Handle = handle; Identity = identity;
    }
    internal string Id { get; private set; }
    internal string ConfiguredPath { get; private set; }
    internal SafeFileHandle Handle { get; private set; }
    internal FileIdentity Identity { get; private set; }
    /// <summary>
    /// Closes the handle; Id, ConfiguredPath and Identity stay readable afterwards, but Handle can
    /// no longer be used.
    /// </summary>
    public void Dispose() { Handle.Dispose(); }
  }

  internal sealed class MutationContext {
    internal MutationContext(
      int maxRollbackBytes, int maxWriteBytes, string profileId, long profileRevision,
      int rollbackRetentionOperations
    ) {
      MaxRollbackBytes = maxRollbackBytes; MaxWriteBytes = maxWriteBytes;
      ProfileId = profileId; ProfileRevision = profileRevision;
      RollbackRetentionOperations = rollbackRetentionOperations;
    }
    internal int MaxRollbackBytes { get; private set; }
    internal int MaxWriteBytes { get; private set; }
    internal string ProfileId { get; private set; }
    internal long ProfileRevision { get; private set; }
    internal int RollbackRetentionOperations { get; private set; }
  }

  internal sealed class ReplaceArtifact : IDisposable {
    internal string State;
    internal string ChangeId;
    internal string RootId;
    internal string RelativePath;
    internal byte[] PathHash;
    internal byte[] OldContent;
    internal byte[] OldHash;
    internal FileIdentity OldIdentity;
    internal byte[] NewHash;
    internal int NewLength;
    internal FileIdentity NewIdentity;
    internal string StagedLeaf;
    internal byte[] MetadataHash;
    /// <summary>
    /// Zeroes each byte array before dropping the reference, so old content and hashes do not
    /// linger in these arrays. Any other holder of the same array also sees zeros. Strings and the
    /// FileIdentity fields are left untouched.
    /// </summary>
    public void Dispose() {
      Clear(PathHash); Clear(OldContent); Clear(OldHash); Clear(NewHash); Clear(MetadataHash);
      PathHash = null; OldContent = null; OldHash = null; NewHash = null; MetadataHash = null;
    }
    /// <summary>
    /// Skips null, so Dispose works on a partly filled artifact and can run twice.
    /// </summary>
    private static void Clear(byte[] value) { if (value != null) Array.Clear(value, 0, value.Length); }
  }

  internal sealed class OpenedHandle : IDisposable {
    /// <summary>
    /// With ownsHandle false the handle is only borrowed, and Dispose leaves it open for its owner
    /// to close.
    /// </summary>
    internal OpenedHandle(SafeFileHandle handle, bool ownsHandle) { Handle = handle; OwnsHandle = ownsHandle; }
    internal SafeFileHandle Handle { get; private set; }
    internal bool OwnsHandle { get; private set; }
    public void Dispose() { if (OwnsHandle) Handle.Dispose(); }
  }

  internal sealed class PinnedDirectoryChain : IDisposable {
    private readonly List<SafeFileHandle> handles;
    internal PinnedDirectoryChain(List<SafeFileHandle> handles) { this.handles = handles; }
    /// <summary>
    /// Returns the last handle in the list; throws ArgumentOutOfRangeException if the list is
    /// empty, including after Dispose has cleared it.
    /// </summary>
    internal SafeFileHandle TerminalHandle { get { return handles[handles.Count - 1]; } }
    public void Dispose() {
      // Closes the handles from last to first, the reverse of the order in which they were added;
      // the Clear afterwards makes a second Dispose do nothing.
      for (int index = handles.Count - 1; index >= 0; index--) handles[index].Dispose();
      handles.Clear();
    }
  }

  internal sealed class SearchState {
    internal string Query;
    internal int MaxDepth, MaxFiles, MaxBytes, MaxFileBytes, MaxDirectoryEntries, MaxMatches, MaxResultBytes, MaxDurationMs;
    internal List<Dictionary<string, object>> Matches;
    internal Stopwatch Timer;
    internal string TruncationReason;
    internal int BytesScanned, FilesConsidered, FilesScanned, FilesSkipped, MatchResultBytes;
    internal bool Stop;
    internal SearchState(string query, int maxDepth, int maxFiles, int maxBytes, int maxFileBytes,
      int maxDirectoryEntries, int maxMatches, int maxResultBytes, int maxDurationMs, Stopwatch timer) {
      Query = query; MaxDepth = maxDepth; MaxFiles = maxFiles; MaxBytes = maxBytes;
      MaxFileBytes = maxFileBytes; MaxDirectoryEntries = maxDirectoryEntries;
      MaxMatches = maxMatches; MaxResultBytes = maxResultBytes; MaxDurationMs = maxDurationMs;
      Matches = new List<Dictionary<string, object>>(); Timer = timer;
      TruncationReason = "none";
    }
  }

  internal struct FileIdentity {
    internal ulong VolumeSerialNumber;
    /// <summary>
    /// SizeConst = 16 fixes the marshaled size of the array; Matches reads exactly 16 bytes from
    /// each side.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] internal byte[] FileId;
    internal bool Matches(FileIdentity other) {
      // A null FileId never matches, so two default(FileIdentity) values compare as different, not
      // as equal.
      if (VolumeSerialNumber != other.VolumeSerialNumber || FileId == null || other.FileId == null) return false;
      // An array shorter than 16 bytes would throw IndexOutOfRangeException here, and bytes past
      // index 15 are ignored.
      for (int index = 0; index < 16; index++) if (FileId[index] != other.FileId[index]) return false;
      return true;
    }
  }
}
