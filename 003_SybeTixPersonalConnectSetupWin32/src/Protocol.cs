using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SybeTix.PersonalConnectSetup.Win32 {
    /// <summary>
    /// Any breach of the line protocol; ProtocolContext turns it into a failed session.
    /// </summary>
    internal sealed class ProtocolException : Exception {}

    /// <summary>
    /// Every inbound frame is {"schemaVersion":1,"type":...}, keys in any order, each once.
    /// </summary>
    internal static class ProtocolSchema {
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        // Neither key's value can hold a comma, so the object splits into its pairs on commas.
        private static readonly Regex Pair = new Regex("^[ \\t\\r\\n]*\"(schemaVersion|type)\"[ \\t\\r\\n]*:[ \\t\\r\\n]*(1|\"(init|accepted|rejected|shutdown)\")[ \\t\\r\\n]*$", RegexOptions.CultureInvariant);
        private static readonly Dictionary<string, CommandKind> Kinds = new Dictionary<string, CommandKind>(StringComparer.Ordinal) {
            { "init", CommandKind.Init }, { "accepted", CommandKind.Accepted }, { "rejected", CommandKind.Rejected }, { "shutdown", CommandKind.Shutdown }
        };

        internal static CommandKind Parse(byte[] line) {
            string text;
            try { text = StrictUtf8.GetString(line).Trim(' ', '\t', '\r', '\n'); }
            catch (ArgumentException) { throw new ProtocolException(); }
            if (!text.StartsWith("{", StringComparison.Ordinal) || !text.EndsWith("}", StringComparison.Ordinal)) throw new ProtocolException();
            Dictionary<string, Match> pairs = new Dictionary<string, Match>(StringComparer.Ordinal);
            foreach (string pair in text.Substring(1, text.Length - 2).Split(',')) {
                Match match = Pair.Match(pair);
                if (!match.Success || pairs.ContainsKey(match.Groups[1].Value)) throw new ProtocolException();
                pairs.Add(match.Groups[1].Value, match);
            }
            if (pairs.Count != 2 || pairs["schemaVersion"].Groups[2].Value != "1" || !pairs["type"].Groups[3].Success) throw new ProtocolException();
            return Kinds[pairs["type"].Groups[3].Value];
        }
    }
}
