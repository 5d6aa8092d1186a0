using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SybeTix.ConfirmationUi.Win32 {
    /// <summary>
    /// Any breach of the line protocol; ProtocolContext turns it into a failed session.
    /// </summary>
    internal sealed class ProtocolException : Exception {
    }

    internal sealed class PendingAction {
        internal PendingAction(long expiresAt, string operationId, Presentation presentation, string proposalSha256) {
            ExpiresAt = expiresAt;
            OperationId = operationId;
            Presentation = presentation;
            ProposalSha256 = proposalSha256;
        }

        /// <summary>Unix time in milliseconds.</summary>
        internal long ExpiresAt { get; private set; }
        internal string OperationId { get; private set; }
        internal Presentation Presentation { get; private set; }
        internal string ProposalSha256 { get; private set; }
    }

    /// <summary>
    /// One inbound line. Only the fields of its kind are set: profile for Init, Action for
    /// Publish, operation and digest for Retract.
    /// </summary>
    internal sealed class WireCommand {
        internal WireCommand(
            CommandKind kind, string profileId, long profileRevision, PendingAction action,
            string operationId, string proposalSha256
        ) {
            Kind = kind;
            ProfileId = profileId;
            ProfileRevision = profileRevision;
            Action = action;
            OperationId = operationId;
            ProposalSha256 = proposalSha256;
        }

        internal CommandKind Kind { get; private set; }
        internal string ProfileId { get; private set; }
        internal long ProfileRevision { get; private set; }
        internal PendingAction Action { get; private set; }
        internal string OperationId { get; private set; }
        internal string ProposalSha256 { get; private set; }
    }

    /// <summary>
    /// The inbound half of the protocol. Each object must hold exactly the keys of its type, each
    /// once and of its JSON type; numbers are integers. Anything else throws ProtocolException.
    /// </summary>
    internal static class ProtocolSchema {
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal static WireCommand Parse(byte[] line) {
            string text;
            try {
                text = StrictUtf8.GetString(line);
            } catch (ArgumentException) {
                throw new ProtocolException();
            }
            int position = 0;
            Dictionary<string, object> root = ReadValue(text, ref position) as Dictionary<string, object>;
            SkipWhitespace(text, ref position);
            if (root == null || position != text.Length || Integer(root, "schemaVersion") != 1) {
                throw new ProtocolException();
            }
            string type = Text(root, "type");
            if (type == "init") {
                ExpectKeys(root, 4);
                return new WireCommand(CommandKind.Init, Text(root, "profileId"), Integer(root, "profileRevision"), null, null, null);
            }
            if (type == "publish") {
                ExpectKeys(root, 3);
                Dictionary<string, object> action = Object(root, "action");
                ExpectKeys(action, 4);
                return new WireCommand(CommandKind.Publish, null, 0, new PendingAction(
                    Integer(action, "expiresAt"),
                    Text(action, "operationId"),
                    ReadPresentation(Object(action, "presentation")),
                    Text(action, "proposalSha256")
                ), null, null);
            }
            if (type == "retract") {
                ExpectKeys(root, 4);
                return new WireCommand(CommandKind.Retract, null, 0, null, Text(root, "operationId"), Text(root, "proposalSha256"));
            }
            if (type == "shutdown") {
                ExpectKeys(root, 2);
                return new WireCommand(CommandKind.Shutdown, null, 0, null, null, null);
            }
            throw new ProtocolException();
        }

        /// <summary>
        /// The tool picks the key set, as it picks the window layout: start_process_preset takes
        /// the process-preset keys, every other tool the file-change keys, where the digests and
        /// changeId, which the window shows only for the tools that have them, may be null.
        /// </summary>
        private static Presentation ReadPresentation(Dictionary<string, object> value) {
            if (Text(value, "tool") == "start_process_preset") {
                ExpectKeys(value, 27);
                return new Presentation(
                    Integer(value, "argvCount"), Text(value, "argvSha256"), Text(value, "connectionId"),
                    Text(value, "effect"), Text(value, "environment"), Text(value, "executableName"),
                    Text(value, "executableSha256"), Boolean(value, "executesWorkspaceCode"),
                    Text(value, "expectedState"), Integer(value, "graceMs"), Integer(value, "jobMemoryBytes"),
                    Integer(value, "maxProcesses"), Integer(value, "maxStderrBytes"),
                    Integer(value, "maxStdoutBytes"), Integer(value, "maxTotalOutputBytes"),
                    Text(value, "network"), Text(value, "operationId"), Text(value, "presetId"),
                    Text(value, "presetTitle"), Text(value, "profileId"), Integer(value, "profileRevision"),
                    Text(value, "relativePath"), Text(value, "requestId"), Text(value, "rootId"),
                    Text(value, "taskId"), Text(value, "tool"), Integer(value, "wallTimeoutMs")
                );
            }
            ExpectKeys(value, 16);
            return new Presentation(
                Integer(value, "bytes"), OptionalText(value, "changeId"), Text(value, "connectionId"),
                OptionalText(value, "contentSha256"), Text(value, "effect"), OptionalText(value, "expectedOldSha256"),
                Text(value, "expectedState"), Integer(value, "hunkCount"), Text(value, "operationId"),
                OptionalText(value, "patchSha256"), Text(value, "profileId"), Integer(value, "profileRevision"),
                Text(value, "relativePath"), Boolean(value, "reversible"), Text(value, "rootId"),
                Text(value, "tool")
            );
        }

        /// <summary>
        /// With the count right and every required key read, no key outside the type can remain.
        /// </summary>
        private static void ExpectKeys(Dictionary<string, object> value, int count) {
            if (value.Count != count) {
                throw new ProtocolException();
            }
        }

        private static object Required(Dictionary<string, object> value, string key) {
            object result;
            if (!value.TryGetValue(key, out result)) {
                throw new ProtocolException();
            }
            return result;
        }

        private static string Text(Dictionary<string, object> value, string key) {
            string result = Required(value, key) as string;
            if (result == null) {
                throw new ProtocolException();
            }
            return result;
        }

        private static string OptionalText(Dictionary<string, object> value, string key) {
            object result = Required(value, key);
            if (result != null && !(result is string)) {
                throw new ProtocolException();
            }
            return (string)result;
        }

        private static long Integer(Dictionary<string, object> value, string key) {
            object result = Required(value, key);
            if (!(result is long)) {
                throw new ProtocolException();
            }
            return (long)result;
        }

        private static bool Boolean(Dictionary<string, object> value, string key) {
            object result = Required(value, key);
            if (!(result is bool)) {
                throw new ProtocolException();
            }
            return (bool)result;
        }

        private static Dictionary<string, object> Object(Dictionary<string, object> value, string key) {
            Dictionary<string, object> result = Required(value, key) as Dictionary<string, object>;
            if (result == null) {
                throw new ProtocolException();
            }
            return result;
        }

        /// <summary>
        /// Reads objects, strings, integers, true, false and null. No key of the protocol takes an
        /// array or a fraction, so those fail here already.
        /// </summary>
        private static object ReadValue(string text, ref int position) {
            SkipWhitespace(text, ref position);
            char symbol = Peek(text, position);
            if (symbol == '{') {
                Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                position += 1;
                SkipWhitespace(text, ref position);
                if (Peek(text, position) == '}') {
                    position += 1;
                    return result;
                }
                while (true) {
                    SkipWhitespace(text, ref position);
                    string key = ReadString(text, ref position);
                    SkipWhitespace(text, ref position);
                    Expect(text, ref position, ':');
                    if (result.ContainsKey(key)) {
                        throw new ProtocolException();
                    }
                    result.Add(key, ReadValue(text, ref position));
                    SkipWhitespace(text, ref position);
                    if (Peek(text, position) != ',') {
                        Expect(text, ref position, '}');
                        return result;
                    }
                    position += 1;
                }
            }
            if (symbol == '"') {
                return ReadString(text, ref position);
            }
            foreach (KeyValuePair<string, object> literal in new KeyValuePair<string, object>[] {
                new KeyValuePair<string, object>("true", true),
                new KeyValuePair<string, object>("false", false),
                new KeyValuePair<string, object>("null", null)
            }) {
                if (string.CompareOrdinal(text, position, literal.Key, 0, literal.Key.Length) == 0) {
                    position += literal.Key.Length;
                    return literal.Value;
                }
            }
            int start = position;
            if (symbol == '-') {
                position += 1;
            }
            // JSON integers: a lone 0 or a run of digits without a leading zero.
            while (position < text.Length && text[position] >= '0' && text[position] <= '9') {
                position += 1;
            }
            string digits = text.Substring(start, position - start);
            string magnitude = digits.TrimStart('-');
            long number;
            if ((magnitude.Length > 1 && magnitude[0] == '0') ||
                !long.TryParse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number)) {
                throw new ProtocolException();
            }
            return number;
        }

        private static string ReadString(string text, ref int position) {
            Expect(text, ref position, '"');
            StringBuilder result = new StringBuilder();
            while (true) {
                char symbol = Peek(text, position);
                position += 1;
                if (symbol == '"') {
                    return result.ToString();
                }
                if (symbol < ' ') {
                    throw new ProtocolException();
                }
                if (symbol != '\\') {
                    result.Append(symbol);
                    continue;
                }
                char escape = Peek(text, position);
                position += 1;
                int index = "\"\\/bfnrt".IndexOf(escape);
                if (index >= 0) {
                    result.Append("\"\\/\b\f\n\r\t"[index]);
                } else if (escape == 'u' && position + 4 <= text.Length &&
                    int.TryParse(text.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out index)) {
                    result.Append((char)index);
                    position += 4;
                } else {
                    throw new ProtocolException();
                }
            }
        }

        private static void SkipWhitespace(string text, ref int position) {
            while (position < text.Length && " \t\r\n".IndexOf(text[position]) >= 0) {
                position += 1;
            }
        }

        /// <summary>
        /// The end of the line reads as NUL, which matches no token, so a cut-off value throws.
        /// </summary>
        private static char Peek(string text, int position) {
            return position < text.Length ? text[position] : '\0';
        }

        private static void Expect(string text, ref int position, char symbol) {
            if (Peek(text, position) != symbol) {
                throw new ProtocolException();
            }
            position += 1;
        }
    }
}
