/*
 * Runs the device identity executable once per command, with a temporary key folder, and parses
 * its output as one JSON object. The tests cover a key's whole life: creating it, reading its
 * public key and fingerprint, signing a framed payload and deleting it. They also check the error
 * code that each bad request gives. Signatures are checked on their own with SHA-256 and Bouncy
 * Castle's ECDSA verifier against the SPKI public key the program returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Xunit;

public class DeviceIdentityTests
{
    private const string Exe = "SybeTix.DeviceIdentity.Win32.exe";
    private const string Id = "identity_0123456789abcdef0123456789abcdef";
    // Each test keeps its keys in a folder of its own.
    private readonly Dictionary<string, string> keyFolder = new Dictionary<string, string>
    {
        { "XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) }
    };

    private Dictionary<string, object> Command(string arguments, byte[] input, int expectedExit)
    {
        string output;
        // Fails the test on an unexpected exit code before parsing; null input is sent as empty
        // input.
        Assert.Equal(expectedExit, ProgramRun.Run(Exe, arguments, input ?? new byte[0], out output, keyFolder));
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output);
    }

    private static byte[] Frame(string magic, uint length, byte[] payload)
    {
        // Eight ASCII magic bytes, then the length as four bytes from BitConverter in the
        // machine's byte order, then the payload; e.g. "payload to sign" gives 8 + 4 + 15 = 27
        // bytes. The length is given apart from the payload so tests can make the two disagree.
        return Encoding.ASCII.GetBytes(magic).Concat(BitConverter.GetBytes(length)).Concat(payload).ToArray();
    }

    private static byte[] Base64Url(string value)
    {
        string padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the standard alphabet and padding: an 86-character value gets two '=' signs,
        // while the outer % 4 turns a would-be 4 into 0 for an 88-character one.
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }

    [Fact]
    public void RefusesArgumentsItDoesNotTake()
    {
        string output;
        // The suffix is not 32 hex characters, so the program answers with only a PROTOCOL_ERROR
        // line and exit 1; this run passes no key folder.
        Assert.Equal(1, ProgramRun.Run(Exe, "create --identity-id identity_XYZ", new byte[0], out output));
        Assert.Equal("{\"code\":\"PROTOCOL_ERROR\",\"event\":\"error\"}\n", output);
    }

    [Fact]
    public void CreatesShowsSignsWithAndDeletesOneIdentity()
    {
        Dictionary<string, object> created = Command("create --identity-id " + Id, null, 0);
        Assert.Equal("identity_created", created["event"]);
        Dictionary<string, object> shown = Command("public-key --identity-id " + Id, null, 0);
        string fingerprint = (string)shown["publicKeySha256"];
        Assert.Equal(created["publicKeySha256"], fingerprint);
        byte[] spki = Base64Url((string)shown["publicKeySpki"]);
        using (SHA256 sha256 = SHA256.Create())
        {
            // The fingerprint must be SHA-256 of the SPKI bytes, written as lowercase hex with no
            // dashes.
            Assert.Equal(fingerprint, BitConverter.ToString(sha256.ComputeHash(spki)).Replace("-", "").ToLowerInvariant());
        }

        byte[] payload = Encoding.UTF8.GetBytes("payload to sign");
        Dictionary<string, object> signed = Command("sign --identity-id " + Id + " --expected-fingerprint " + fingerprint, Frame("AIMESIG1", (uint)payload.Length, payload), 0);
        byte[] signature = Base64Url((string)signed["signature"]);
        ECDsaSigner verifier = new ECDsaSigner();
        verifier.Init(false, (ECPublicKeyParameters)PublicKeyFactory.CreateKey(spki));
        byte[] digest;
        using (SHA256 sha256 = SHA256.Create()) digest = sha256.ComputeHash(payload);
        // The signature is 64 bytes, r then s, each 32 unsigned big-endian bytes. It verifies over
        // SHA-256 of the payload alone, not over the magic or the length.
        Assert.True(verifier.VerifySignature(digest, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32)));

        Assert.Equal("identity_deleted", Command("delete --identity-id " + Id + " --expected-fingerprint " + fingerprint, null, 0)["event"]);
        // Deleting again is not an error: exit 0 with identity_absent.
        Assert.Equal("identity_absent", Command("delete --identity-id " + Id + " --expected-fingerprint " + fingerprint, null, 0)["event"]);
    }

    [Fact]
    public void ReportsEachRefusalByItsCode()
    {
        string fingerprint = (string)Command("create --identity-id " + Id, null, 0)["publicKeySha256"];
        Assert.Equal("IDENTITY_EXISTS", Command("create --identity-id " + Id, null, 1)["code"]);
        string other = new string('0', 64);
        // A valid frame with a wrong fingerprint, so only the fingerprint can cause the refusal.
        Assert.Equal("FINGERPRINT_MISMATCH", Command("sign --identity-id " + Id + " --expected-fingerprint " + other, Frame("AIMESIG1", 1, new byte[1]), 1)["code"]);
        string sign = "sign --identity-id " + Id + " --expected-fingerprint " + fingerprint;
        // Bad magic, a declared length of zero, and a declared length of 1 followed by 2 bytes all
        // give SIGNING_INPUT_INVALID.
        Assert.Equal("SIGNING_INPUT_INVALID", Command(sign, Frame("AIMESIG2", 1, new byte[1]), 1)["code"]);
        Assert.Equal("SIGNING_INPUT_INVALID", Command(sign, Frame("AIMESIG1", 0, new byte[0]), 1)["code"]);
        Assert.Equal("SIGNING_INPUT_INVALID", Command(sign, Frame("AIMESIG1", 1, new byte[2]), 1)["code"]);
        Assert.Equal("IDENTITY_NOT_FOUND", Command("public-key --identity-id identity_" + new string('f', 32), null, 1)["code"]);
        // create takes no input, so even one byte gives PROTOCOL_ERROR.
        Assert.Equal("PROTOCOL_ERROR", Command("create --identity-id identity_" + new string('e', 32), new byte[] { 1 }, 1)["code"]);
    }
}
