/*
 * A Windows command-line tool that keeps per-user ECDSA P-256 signing keys in the CNG software key
 * storage provider and answers each run with one JSON line on standard output. Main parses the
 * arguments into a ParsedCommand, and ExecuteCommand takes a per-identity named mutex before
 * dispatching to the create, public-key, sign or delete handler. Each handler passes its key
 * through ValidateKey, which checks the key's properties and derives the SPKI and its SHA-256
 * fingerprint. Sign and delete act on a present key only when the caller's expected fingerprint
 * matches. Failures become a DeviceIdentityException whose code Main prints as an error event with
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SybeTix.DeviceIdentity.Win32
{
    /// <summary>
    /// Carries one of the fixed error codes; the code also serves as the exception message.
    /// </summary>
    internal sealed class DeviceIdentityException : Exception
    {
        internal DeviceIdentityException(string code) : base(code)
        {
            Code = code;
        }

        internal string Code { get; private set; }
    }

    /// <summary>
    /// Arguments accepted by ParseCommand; ExpectedFingerprint stays null for create and
    /// public-key.
    /// </summary>
    internal sealed class ParsedCommand
    {
        internal string Name;
        internal string IdentityId;
        internal string ExpectedFingerprint;
    }

    /// <summary>
    /// Public data derived by ValidateKey: PublicKeySha256 is the lowercase hex SHA-256 of the SPKI
    /// bytes, and PublicKeySpki is those same bytes in unpadded base64url.
    /// </summary>
    internal sealed class IdentityMaterial
    {
        internal string PublicKeySha256;
        internal string PublicKeySpki;
    }

    internal static class Program
    {
        /// <summary>
        /// Upper bound on the length declared in the sign input header; the lower bound is 1.
        /// </summary>
        private const int MaximumSigningPayloadBytes = 8192;
        private const string KeyNamePrefix = "SybeTix.DeviceIdentity.Win32.v1.";
        private const string IdentityMutexPrefix = "SybeTix.DeviceIdentity.Win32.Identity.";
        /// <summary>
        /// Milliseconds ExecuteCommand waits for the identity mutex before reporting
        /// IDENTITY_UNAVAILABLE.
        /// </summary>
        private const int IdentityMutexTimeout = 5000;
        /// <summary>
        /// ECDsaCng.SignHash on a P-256 key returns r and s as two 32-byte values back to back, so
        /// any other length is rejected.
        /// </summary>
        private const int P1363SignatureLength = 64;
        /// <summary>
        /// The public ECC blob is an 8-byte header, with the magic at offset 0 and the coordinate
        /// length at offset 4, followed by X and Y of 32 bytes each: 72 bytes in all.
        /// </summary>
        private const int PublicBlobHeaderLength = 8;
        private const int PublicPointLength = 64;
        private const uint PublicCoordinateLength = 32;
        private const uint EcdsaPublicMagic = 0x31534345;
        /// <summary>
        /// Eight bytes of SigningMagic followed by a 32-bit payload length.
        /// </summary>
        private const int SigningHeaderLength = 12;
        private const string P256Algorithm = "ecdsa-p256-sha256";
        private const string Protection = "cng-current-user-nonexportable";
        private const string SignatureFormat = "ieee-p1363";

        private static readonly byte[] SigningMagic = Encoding.ASCII.GetBytes("AIMESIG1");
        private static readonly CngProvider SoftwareProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        /// <summary>
        /// Uppercase hex is rejected, so each identity has exactly one spelling and therefore one
        /// key name and one mutex name.
        /// </summary>
        private static readonly Regex IdentityIdPattern = new Regex("^identity_[a-f0-9]{32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex FingerprintPattern = new Regex("^[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Main prints only these codes; any other code is replaced by INTERNAL_ERROR.
        /// </summary>
        private static readonly HashSet<string> KnownErrorCodes = new HashSet<string>(StringComparer.Ordinal)
        {
            "CREATE_FAILED",
            "DELETE_FAILED",
            "FINGERPRINT_MISMATCH",
            "IDENTITY_EXISTS",
            "IDENTITY_INVALID",
            "IDENTITY_NOT_FOUND",
            "IDENTITY_UNAVAILABLE",
            "INTERNAL_ERROR",
            "PROTOCOL_ERROR",
            "SIGNING_FAILED",
            "SIGNING_INPUT_INVALID"
        };

        // SEC1 uncompressed NIST P-256 X.509 SPKI / RFC 5480 ASN.1 prefix.
        private static readonly byte[] P256SubjectPublicKeyInfoPrefix = new byte[]
        {
            0x30, 0x59,                         // SEQUENCE, 89 bytes
            0x30, 0x13,                         // algorithm SEQUENCE, 19 bytes
            0x06, 0x07,                         // OBJECT IDENTIFIER id-ecPublicKey
            0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
            0x06, 0x08,                         // OBJECT IDENTIFIER prime256v1
            0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07,
            0x03, 0x42, 0x00, 0x04              // 66-byte uncompressed point
        };

        /// <summary>
        /// Returns 0 after one result line or 1 after one error line; every exception is caught
        /// here, so only JSON reaches standard output.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // UTF-8 without a byte order mark; if setting the encoding throws, the generic
                // handler reports INTERNAL_ERROR.
                Console.OutputEncoding = new UTF8Encoding(false, true);
                ParsedCommand command = ParseCommand(args);
                ExecuteCommand(command);
                return 0;
            }
            catch (DeviceIdentityException error)
            {
                WriteError(KnownErrorCodes.Contains(error.Code) ? error.Code : "INTERNAL_ERROR");
                return 1;
            }
            catch
            {
                WriteError("INTERNAL_ERROR");
                return 1;
            }
        }

        /// <summary>
        /// Accepts exactly two shapes, matched ordinally and case-sensitively: three arguments for
        /// create or public-key, or five for sign or delete with the fingerprint flag last. Any
        /// reordering, extra argument or missing value is PROTOCOL_ERROR. Null elements are
        /// replaced by empty strings so they fail the pattern rather than throw.
        /// </summary>
        private static ParsedCommand ParseCommand(string[] args)
        {
            if (args == null) throw new DeviceIdentityException("PROTOCOL_ERROR");
            if (args.Length == 3 &&
                (string.Equals(args[0], "create", StringComparison.Ordinal) ||
                 string.Equals(args[0], "public-key", StringComparison.Ordinal)) &&
                string.Equals(args[1], "--identity-id", StringComparison.Ordinal) &&
                IdentityIdPattern.IsMatch(args[2] ?? string.Empty))
            {
                return new ParsedCommand { Name = args[0], IdentityId = args[2] };
            }
            if (args.Length == 5 &&
                (string.Equals(args[0], "sign", StringComparison.Ordinal) ||
                 string.Equals(args[0], "delete", StringComparison.Ordinal)) &&
                string.Equals(args[1], "--identity-id", StringComparison.Ordinal) &&
                IdentityIdPattern.IsMatch(args[2] ?? string.Empty) &&
                string.Equals(args[3], "--expected-fingerprint", StringComparison.Ordinal) &&
                FingerprintPattern.IsMatch(args[4] ?? string.Empty))
            {
                return new ParsedCommand
                {
                    Name = args[0],
                    IdentityId = args[2],
                    ExpectedFingerprint = args[4]
                };
            }
            throw new DeviceIdentityException("PROTOCOL_ERROR");
        }

        /// <summary>
        /// Relies on ParseCommand having matched the identity pattern, so the nine-character prefix
        /// is present; "identity_" plus 32 hex digits becomes KeyNamePrefix plus those 32 digits.
        /// </summary>
        private static string KeyName(string identityId)
        {
            return KeyNamePrefix + identityId.Substring("identity_".Length);
        }

        /// <summary>
        /// The Local\ namespace scopes the mutex to the current logon session, so runs for the same
        /// identity in one session execute one after another, while different identities do not
        /// block each other.
        /// </summary>
        private static string IdentityMutexName(string identityId)
        {
            return @"Local\" + IdentityMutexPrefix + identityId.Substring("identity_".Length);
        }

        private static void ExecuteCommand(ParsedCommand command)
        {
            Mutex identityMutex;
            try
            {
                identityMutex = new Mutex(false, IdentityMutexName(command.IdentityId));
            }
            catch
            {
                throw new DeviceIdentityException("IDENTITY_UNAVAILABLE");
            }

            bool acquired = false;
            try
            {
                try
                {
                    // WaitOne returns false when the timeout passes without ownership.
                    acquired = identityMutex.WaitOne(IdentityMutexTimeout, false);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is owned by this thread once the exception is raised, so
                    // the command proceeds and the finally block releases it.
                    acquired = true;
                }
                catch
                {
                    throw new DeviceIdentityException("IDENTITY_UNAVAILABLE");
                }
                if (!acquired) throw new DeviceIdentityException("IDENTITY_UNAVAILABLE");

                if (command.Name == "create")
                {
                    // Commands that take no input require standard input to be at its end; this
                    // read blocks until a byte arrives or the stream closes.
                    EnsureEmptyInput();
                    CreateCommand(command.IdentityId);
                }
                else if (command.Name == "public-key")
                {
                    EnsureEmptyInput();
                    PublicKeyCommand(command.IdentityId);
                }
                else if (command.Name == "sign")
                {
                    // Sign reads its payload from standard input inside SignCommand, after the
                    // fingerprint check.
                    SignCommand(command.IdentityId, command.ExpectedFingerprint);
                }
                else if (command.Name == "delete")
                {
                    EnsureEmptyInput();
                    DeleteCommand(command.IdentityId, command.ExpectedFingerprint);
                }
                else
                {
                    throw new DeviceIdentityException("PROTOCOL_ERROR");
                }
            }
            finally
            {
                if (acquired)
                {
                    // Released only when owned; a failing release is ignored so it cannot replace
                    // the command's own result or error.
                    try { identityMutex.ReleaseMutex(); } catch { }
                }
                identityMutex.Dispose();
            }
        }

        /// <summary>
        /// Creates the key only when none exists under the derived name, then validates and prints
        /// it; any failure after creation deletes the key again, so a failed create leaves no key
        /// behind. A key found before creation is never touched, because attempted is still false.
        /// </summary>
        private static void CreateCommand(string identityId)
        {
            string keyName = KeyName(identityId);
            CngKey key = null;
            bool attempted = false;
            bool succeeded = false;
            DeviceIdentityException failure = null;
            try
            {
                if (KeyExists(keyName)) throw new DeviceIdentityException("IDENTITY_EXISTS");
                CngKeyCreationParameters parameters = new CngKeyCreationParameters();
                parameters.Provider = SoftwareProvider;
                // No export flags and signing-only usage; the key is per-user because no
                // machine-key option is set, and ValidateKey checks all of these properties again.
                parameters.ExportPolicy = CngExportPolicies.None;
                parameters.KeyCreationOptions = CngKeyCreationOptions.None;
                parameters.KeyUsage = CngKeyUsages.Signing;
                parameters.UIPolicy = new CngUIPolicy(CngUIProtectionLevels.None, "SybeTix device identity");
                try
                {
                    key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, parameters);
                    attempted = true;
                }
                catch (CryptographicException)
                {
                    // If creation fails but the name exists afterwards, the result is
                    // IDENTITY_EXISTS rather than CREATE_FAILED.
                    if (KeyExists(keyName)) throw new DeviceIdentityException("IDENTITY_EXISTS");
                    throw new DeviceIdentityException("CREATE_FAILED");
                }
                // A new key lacking the requested properties raises IDENTITY_INVALID here, which
                // leads to the cleanup below.
                IdentityMaterial material = ValidateKey(key);
                WritePublicResult("identity_created", identityId, material);
                succeeded = true;
            }
            catch (DeviceIdentityException error)
            {
                failure = error;
            }
            catch
            {
                failure = new DeviceIdentityException("CREATE_FAILED");
            }
            finally
            {
                if (!succeeded && attempted && key != null)
                {
                    // If the cleanup delete fails, the reported code becomes CREATE_FAILED,
                    // whatever the first failure was.
                    try { key.Delete(); }
                    catch { failure = new DeviceIdentityException("CREATE_FAILED"); }
                }
                if (key != null) key.Dispose();
            }
            // Thrown only after the finally block has deleted and disposed the key.
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Read-only: opens and validates the key, then prints the same fields create prints under
        /// the event public_key.
        /// </summary>
        private static void PublicKeyCommand(string identityId)
        {
            using (CngKey key = OpenKey(identityId))
            {
                IdentityMaterial material = ValidateKey(key);
                WritePublicResult("public_key", identityId, material);
            }
        }

        /// <summary>
        /// Checks the fingerprint before reading standard input, hashes the payload with SHA-256,
        /// signs the digest and verifies the signature with the same key before printing it.
        /// Payload, digest and signature are zeroed on every path; the signature is zeroed only
        /// after being encoded into the output line.
        /// </summary>
        private static void SignCommand(string identityId, string expectedFingerprint)
        {
            byte[] payload = null;
            byte[] digest = null;
            byte[] signature = null;
            try
            {
                using (CngKey key = OpenKey(identityId))
                {
                    IdentityMaterial material = ValidateKey(key);
                    EnsureExpectedFingerprint(material.PublicKeySha256, expectedFingerprint);
                    payload = ReadSigningPayload();
                    using (SHA256 sha256 = SHA256.Create()) digest = sha256.ComputeHash(payload);
                    using (ECDsaCng ecdsa = new ECDsaCng(key))
                    {
                        signature = ecdsa.SignHash(digest);
                        // A result that is not 64 bytes or that fails verification is reported as
                        // SIGNING_FAILED instead of being printed.
                        if (signature == null || signature.Length != P1363SignatureLength ||
                            !ecdsa.VerifyHash(digest, signature))
                        {
                            throw new DeviceIdentityException("SIGNING_FAILED");
                        }
                    }
                    WriteSignResult(identityId, material.PublicKeySha256, Base64Url(signature));
                }
            }
            catch (DeviceIdentityException)
            {
                // Codes such as FINGERPRINT_MISMATCH or SIGNING_INPUT_INVALID pass through
                // unchanged.
                throw;
            }
            catch
            {
                // Any other exception, including ones from the CNG calls, becomes SIGNING_FAILED.
                throw new DeviceIdentityException("SIGNING_FAILED");
            }
            finally
            {
                Clear(payload);
                Clear(digest);
                Clear(signature);
            }
        }

        /// <summary>
        /// Deleting an absent identity succeeds with identity_absent and needs no fingerprint
        /// match; a present key is deleted only after validation and a matching fingerprint.
        /// </summary>
        private static void DeleteCommand(string identityId, string expectedFingerprint)
        {
            string keyName = KeyName(identityId);
            if (!KeyExists(keyName))
            {
                WriteDeleteResult("identity_absent", identityId);
                return;
            }

            try
            {
                using (CngKey key = OpenKey(identityId))
                {
                    IdentityMaterial material = ValidateKey(key);
                    EnsureExpectedFingerprint(material.PublicKeySha256, expectedFingerprint);
                    key.Delete();
                }
                // Existence is checked again after Delete, so a key that is still present gives
                // DELETE_FAILED rather than identity_deleted.
                if (KeyExists(keyName)) throw new DeviceIdentityException("DELETE_FAILED");
                WriteDeleteResult("identity_deleted", identityId);
            }
            catch (DeviceIdentityException)
            {
                throw;
            }
            catch
            {
                throw new DeviceIdentityException("DELETE_FAILED");
            }
        }

        /// <summary>
        /// The existence check comes first so a missing key gives IDENTITY_NOT_FOUND, while a key
        /// that exists but cannot be opened gives IDENTITY_UNAVAILABLE. Silent forbids any UI
        /// during open.
        /// </summary>
        private static CngKey OpenKey(string identityId)
        {
            string keyName = KeyName(identityId);
            if (!KeyExists(keyName)) throw new DeviceIdentityException("IDENTITY_NOT_FOUND");
            try
            {
                return CngKey.Open(keyName, SoftwareProvider, CngKeyOpenOptions.Silent);
            }
            catch
            {
                throw new DeviceIdentityException("IDENTITY_UNAVAILABLE");
            }
        }

        /// <summary>
        /// A failure of the lookup itself becomes IDENTITY_UNAVAILABLE, so callers see only true,
        /// false or that code.
        /// </summary>
        private static bool KeyExists(string keyName)
        {
            try
            {
                return CngKey.Exists(keyName, SoftwareProvider, CngKeyOpenOptions.Silent);
            }
            catch
            {
                throw new DeviceIdentityException("IDENTITY_UNAVAILABLE");
            }
        }

        /// <summary>
        /// Rejects a key that is not 256-bit ECDSA P-256 in the software provider, is a machine
        /// key, allows export, or has usage other than signing alone. It then confirms by
        /// experiment that private export fails before deriving the public material. A 91-byte SPKI
        /// yields a 64-character fingerprint and a 122-character base64url string.
        /// </summary>
        private static IdentityMaterial ValidateKey(CngKey key)
        {
            if (key == null ||
                !string.Equals(key.Algorithm.Algorithm, CngAlgorithm.ECDsaP256.Algorithm, StringComparison.Ordinal) ||
                !string.Equals(key.Provider.Provider, SoftwareProvider.Provider, StringComparison.Ordinal) ||
                key.KeySize != 256 || key.IsMachineKey ||
                key.ExportPolicy != CngExportPolicies.None ||
                key.KeyUsage != CngKeyUsages.Signing)
            {
                throw new DeviceIdentityException("IDENTITY_INVALID");
            }
            // This call runs outside the try below, so an exception other than
            // CryptographicException from it is not turned into IDENTITY_INVALID here and reaches
            // the caller's own handler.
            bool privateExportsBlocked = PrivateExportsBlocked(key);
            if (!privateExportsBlocked) throw new DeviceIdentityException("IDENTITY_INVALID");

            byte[] publicBlob = null;
            byte[] spki = null;
            byte[] digest = null;
            try
            {
                publicBlob = key.Export(CngKeyBlobFormat.EccPublicBlob);
                spki = P256SubjectPublicKeyInfo(publicBlob);
                using (SHA256 sha256 = SHA256.Create()) digest = sha256.ComputeHash(spki);
                return new IdentityMaterial
                {
                    PublicKeySha256 = Hex(digest),
                    PublicKeySpki = Base64Url(spki)
                };
            }
            catch (DeviceIdentityException)
            {
                throw;
            }
            catch
            {
                throw new DeviceIdentityException("IDENTITY_INVALID");
            }
            finally
            {
                // The returned strings were built before this runs, so zeroing the intermediate
                // buffers does not affect them.
                Clear(publicBlob);
                Clear(spki);
                Clear(digest);
            }
        }

        /// <summary>
        /// Both private formats must fail to export; if either export succeeds, the key is invalid.
        /// </summary>
        private static bool PrivateExportsBlocked(CngKey key)
        {
            return PrivateExportBlocked(key, CngKeyBlobFormat.EccPrivateBlob) &&
                   PrivateExportBlocked(key, CngKeyBlobFormat.Pkcs8PrivateBlob);
        }

        /// <summary>
        /// Only CryptographicException counts as blocked; a successful export returns false, and
        /// the exported bytes are zeroed in finally.
        /// </summary>
        private static bool PrivateExportBlocked(CngKey key, CngKeyBlobFormat format)
        {
            byte[] blob = null;
            try
            {
                blob = key.Export(format);
                return false;
            }
            catch (CryptographicException)
            {
                return true;
            }
            finally
            {
                Clear(blob);
            }
        }

        /// <summary>
        /// Requires a 72-byte blob with the expected magic and a coordinate length of 32, then
        /// places X and Y after the fixed 27-byte DER prefix: 27 + 64 = 91 bytes, matching the
        /// outer SEQUENCE length of 89 plus its two header bytes. BitConverter reads in machine
        /// byte order, which on Windows matches the little-endian blob header.
        /// </summary>
        private static byte[] P256SubjectPublicKeyInfo(byte[] publicBlob)
        {
            if (publicBlob == null || publicBlob.Length != PublicBlobHeaderLength + PublicPointLength ||
                BitConverter.ToUInt32(publicBlob, 0) != EcdsaPublicMagic ||
                BitConverter.ToUInt32(publicBlob, 4) != PublicCoordinateLength)
            {
                throw new DeviceIdentityException("IDENTITY_INVALID");
            }
            byte[] spki = new byte[P256SubjectPublicKeyInfoPrefix.Length + PublicPointLength];
            Buffer.BlockCopy(P256SubjectPublicKeyInfoPrefix, 0, spki, 0, P256SubjectPublicKeyInfoPrefix.Length);
            Buffer.BlockCopy(publicBlob, PublicBlobHeaderLength, spki, P256SubjectPublicKeyInfoPrefix.Length, PublicPointLength);
            return spki;
        }

        /// <summary>
        /// Both strings are decoded to 32 bytes and compared by OR-ing the XOR of every byte pair
        /// with no early exit, so the running time does not depend on where they first differ.
        /// Invalid hex in either string raises PROTOCOL_ERROR instead.
        /// </summary>
        private static void EnsureExpectedFingerprint(string actual, string expected)
        {
            byte[] actualBytes = DecodeHex(actual);
            byte[] expectedBytes = DecodeHex(expected);
            int difference = actualBytes.Length ^ expectedBytes.Length;
            for (int index = 0, count = Math.Min(actualBytes.Length, expectedBytes.Length); index < count; index++)
            {
                difference |= actualBytes[index] ^ expectedBytes[index];
            }
            Clear(actualBytes);
            Clear(expectedBytes);
            if (difference != 0) throw new DeviceIdentityException("FINGERPRINT_MISMATCH");
        }

        /// <summary>
        /// Input must be exactly SigningMagic, a 32-bit length in machine byte order, and that many
        /// payload bytes, then end of stream. For example, length bytes 10 00 00 00 declare 16, so
        /// the whole input is 12 + 16 = 28 bytes, and a 29th byte is rejected.
        /// </summary>
        private static byte[] ReadSigningPayload()
        {
            Stream input = Console.OpenStandardInput();
            byte[] header = new byte[SigningHeaderLength];
            byte[] payload = null;
            try
            {
                ReadExact(input, header, "SIGNING_INPUT_INVALID");
                int magicDifference = 0;
                for (int index = 0; index < SigningMagic.Length; index++)
                {
                    // Every magic byte is compared before deciding, and the magic and length are
                    // judged together in one check.
                    magicDifference |= header[index] ^ SigningMagic[index];
                }
                uint declaredLength = BitConverter.ToUInt32(header, SigningMagic.Length);
                // A length of 0 or above 8192 is rejected, which also keeps the cast to int below
                // in range.
                if (magicDifference != 0 || declaredLength < 1 || declaredLength > MaximumSigningPayloadBytes)
                {
                    throw new DeviceIdentityException("SIGNING_INPUT_INVALID");
                }
                payload = new byte[(int)declaredLength];
                ReadExact(input, payload, "SIGNING_INPUT_INVALID");
                if (input.ReadByte() != -1) throw new DeviceIdentityException("SIGNING_INPUT_INVALID");
                // Moving the reference and nulling payload stops the finally block from wiping the
                // returned buffer, while a payload that fails a later check is still zeroed.
                byte[] accepted = payload;
                payload = null;
                return accepted;
            }
            finally
            {
                Clear(header);
                Clear(payload);
            }
        }

        private static void EnsureEmptyInput()
        {
            if (Console.OpenStandardInput().ReadByte() != -1) throw new DeviceIdentityException("PROTOCOL_ERROR");
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested; a return of zero before
        /// the buffer is full means the input ended early and raises errorCode.
        /// </summary>
        private static void ReadExact(Stream input, byte[] buffer, string errorCode)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = input.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0) throw new DeviceIdentityException(errorCode);
                offset += read;
            }
        }

        /// <summary>
        /// Accepts only 64 lowercase hex characters, high nibble first, so "0f" becomes byte 15. On
        /// a bad character the partly filled result is zeroed before throwing.
        /// </summary>
        private static byte[] DecodeHex(string value)
        {
            if (value == null || value.Length != 64) throw new DeviceIdentityException("PROTOCOL_ERROR");
            byte[] result = new byte[32];
            for (int index = 0; index < result.Length; index++)
            {
                int high = HexValue(value[index * 2]);
                int low = HexValue(value[index * 2 + 1]);
                if (high < 0 || low < 0)
                {
                    Clear(result);
                    throw new DeviceIdentityException("PROTOCOL_ERROR");
                }
                result[index] = (byte)((high << 4) | low);
            }
            return result;
        }

        private static int HexValue(char value)
        {
            if (value >= '0' && value <= '9') return value - '0';
            if (value >= 'a' && value <= 'f') return value - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// Two lowercase digits per byte, so 15 becomes "0f" and 32 bytes give the 64 characters
        /// that DecodeHex and FingerprintPattern accept.
        /// </summary>
        private static string Hex(byte[] value)
        {
            StringBuilder builder = new StringBuilder(value.Length * 2);
            for (int index = 0; index < value.Length; index++)
            {
                builder.Append(value[index].ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Standard base64 with padding removed, and + and / replaced by - and _. A 64-byte
        /// signature gives 88 base64 characters ending in "==", so 86 after trimming.
        /// </summary>
        private static string Base64Url(byte[] value)
        {
            return Convert.ToBase64String(value).TrimEnd(new[] { '=' }).Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Zeroes the array in place; null is ignored so finally blocks can call it on buffers that
        /// were never allocated.
        /// </summary>
        private static void Clear(byte[] value)
        {
            if (value != null) Array.Clear(value, 0, value.Length);
        }

        /// <summary>
        /// The JSON is built by concatenation without escaping; every inserted value comes from
        /// constants, the identity pattern, Hex or Base64Url, none of which produce quotes or
        /// backslashes. Keys are written in alphabetical order.
        /// </summary>
        private static void WritePublicResult(string eventName, string identityId, IdentityMaterial material)
        {
            Console.Out.WriteLine("{\"algorithm\":\"" + P256Algorithm + "\",\"event\":\"" + eventName +
                "\",\"identityId\":\"" + identityId + "\",\"protection\":\"" + Protection +
                "\",\"publicKeySha256\":\"" + material.PublicKeySha256 + "\",\"publicKeySpki\":\"" +
                material.PublicKeySpki + "\",\"schemaVersion\":1}");
        }

        /// <summary>
        /// Same key ordering as the other results; the signature is the base64url form of the
        /// 64-byte P1363 value.
        /// </summary>
        private static void WriteSignResult(string identityId, string publicKeySha256, string signature)
        {
            Console.Out.WriteLine("{\"algorithm\":\"" + P256Algorithm + "\",\"event\":\"signed\",\"identityId\":\"" +
                identityId + "\",\"publicKeySha256\":\"" + publicKeySha256 + "\",\"schemaVersion\":1,\"signature\":\"" +
                signature + "\",\"signatureFormat\":\"" + SignatureFormat + "\"}");
        }

        private static void WriteDeleteResult(string eventName, string identityId)
        {
            Console.Out.WriteLine("{\"event\":\"" + eventName + "\",\"identityId\":\"" +
                identityId + "\",\"schemaVersion\":1}");
        }

        /// <summary>
        /// A failure to write is swallowed so Main still returns exit code 1.
        /// </summary>
        private static void WriteError(string code)
        {
            try
            {
                Console.Out.WriteLine("{\"code\":\"" + code + "\",\"event\":\"error\"}");
            }
            catch
            {
            }
        }
    }
}
