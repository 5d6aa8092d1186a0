namespace SybeTix.ConfirmationUi.Win32 {
    /// <summary>
    /// What the confirmation window shows of one action. Parameters follow the presentation's JSON
    /// keys in alphabetical order; fields a layout doesn't carry stay null, zero or false.
    /// </summary>
    internal sealed class Presentation {
        /// <summary>The file-change layout.</summary>
        internal Presentation(
            long bytes, string changeId, string connectionId, string contentSha256, string effect,
            string expectedOldSha256, string expectedState, long hunkCount, string operationId,
            string patchSha256, string profileId, long profileRevision, string relativePath,
            bool reversible, string rootId, string tool
        ) {
            Bytes = bytes;
            ChangeId = changeId;
            ConnectionId = connectionId;
            ContentSha256 = contentSha256;
            Effect = effect;
            ExpectedOldSha256 = expectedOldSha256;
            ExpectedState = expectedState;
            HunkCount = hunkCount;
            OperationId = operationId;
            PatchSha256 = patchSha256;
            ProfileId = profileId;
            ProfileRevision = profileRevision;
            RelativePath = relativePath;
            Reversible = reversible;
            RootId = rootId;
            Tool = tool;
        }

        /// <summary>The process-preset layout.</summary>
        internal Presentation(
            long argvCount, string argvSha256, string connectionId, string effect, string environment,
            string executableName, string executableSha256, bool executesWorkspaceCode,
            string expectedState, long graceMs, long jobMemoryBytes, long maxProcesses,
            long maxStderrBytes, long maxStdoutBytes, long maxTotalOutputBytes, string network,
            string operationId, string presetId, string presetTitle, string profileId,
            long profileRevision, string relativePath, string requestId, string rootId, string taskId,
            string tool, long wallTimeoutMs
        ) {
            ArgvCount = argvCount;
            ArgvSha256 = argvSha256;
            ConnectionId = connectionId;
            Effect = effect;
            Environment = environment;
            ExecutableName = executableName;
            ExecutableSha256 = executableSha256;
            ExecutesWorkspaceCode = executesWorkspaceCode;
            ExpectedState = expectedState;
            GraceMs = graceMs;
            JobMemoryBytes = jobMemoryBytes;
            MaxProcesses = maxProcesses;
            MaxStderrBytes = maxStderrBytes;
            MaxStdoutBytes = maxStdoutBytes;
            MaxTotalOutputBytes = maxTotalOutputBytes;
            Network = network;
            OperationId = operationId;
            PresetId = presetId;
            PresetTitle = presetTitle;
            ProfileId = profileId;
            ProfileRevision = profileRevision;
            RelativePath = relativePath;
            RequestId = requestId;
            RootId = rootId;
            TaskId = taskId;
            Tool = tool;
            WallTimeoutMs = wallTimeoutMs;
        }

        internal long ArgvCount { get; private set; }
        internal string ArgvSha256 { get; private set; }
        internal long Bytes { get; private set; }
        internal string ChangeId { get; private set; }
        internal string ConnectionId { get; private set; }
        internal string ContentSha256 { get; private set; }
        internal string Effect { get; private set; }
        internal string Environment { get; private set; }
        internal string ExecutableName { get; private set; }
        internal string ExecutableSha256 { get; private set; }
        internal bool ExecutesWorkspaceCode { get; private set; }
        internal string ExpectedOldSha256 { get; private set; }
        internal string ExpectedState { get; private set; }
        internal long GraceMs { get; private set; }
        internal long HunkCount { get; private set; }
        internal long JobMemoryBytes { get; private set; }
        internal long MaxProcesses { get; private set; }
        internal long MaxStderrBytes { get; private set; }
        internal long MaxStdoutBytes { get; private set; }
        internal long MaxTotalOutputBytes { get; private set; }
        internal string Network { get; private set; }
        internal string OperationId { get; private set; }
        internal string PatchSha256 { get; private set; }
        internal string PresetId { get; private set; }
        internal string PresetTitle { get; private set; }
        internal string ProfileId { get; private set; }
        internal long ProfileRevision { get; private set; }
        internal string RelativePath { get; private set; }
        internal string RequestId { get; private set; }
        internal bool Reversible { get; private set; }
        internal string RootId { get; private set; }
        internal string TaskId { get; private set; }
        internal string Tool { get; private set; }
        internal long WallTimeoutMs { get; private set; }
    }
}
