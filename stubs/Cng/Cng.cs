// Stand-in for the Windows CNG key store (the Microsoft Software Key Storage Provider) and the
// System.Core types 002 calls on it, for hosts such as Mono on Linux that implement none of them.
// Keys live as one file per key name in a per-user folder under LocalApplicationData; ECDSA
// P-256 signing and verification are done by BouncyCastle. Built only where the build is not on
// Windows; there the real CNG is used.
using System.Globalization;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    [Flags]
    internal enum CngExportPolicies
    {
        None = 0,
        AllowPlaintextExport = 2
    }

    [Flags]
    internal enum CngKeyCreationOptions
    {
        None = 0,
        MachineKey = 0x20
    }

    [Flags]
    internal enum CngKeyUsages
    {
        Signing = 2
    }

    [Flags]
    internal enum CngUIProtectionLevels
    {
        None = 0
    }

    [Flags]
    internal enum CngKeyOpenOptions
    {
        Silent = 0x40
    }

    internal sealed class CngProvider
    {
        internal static readonly CngProvider MicrosoftSoftwareKeyStorageProvider =
            new CngProvider("Microsoft Software Key Storage Provider");

        internal CngProvider(string provider)
        {
            Provider = provider;
        }

        internal string Provider { get; private set; }
    }

    internal sealed class CngAlgorithm
    {
        internal static readonly CngAlgorithm ECDsaP256 = new CngAlgorithm("ECDSA_P256");

        internal CngAlgorithm(string algorithm)
        {
            Algorithm = algorithm;
        }

        internal string Algorithm { get; private set; }
    }

    internal sealed class CngKeyBlobFormat
    {
        internal static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
        internal static readonly CngKeyBlobFormat EccPrivateBlob = new CngKeyBlobFormat();
        internal static readonly CngKeyBlobFormat Pkcs8PrivateBlob = new CngKeyBlobFormat();
    }

    internal sealed class CngUIPolicy
    {
        // The store shows no UI, so the policy is taken and not kept.
        internal CngUIPolicy(CngUIProtectionLevels protectionLevel, string friendlyName)
        {
        }
    }

    internal sealed class CngKeyCreationParameters
    {
        internal CngProvider Provider;
        internal CngExportPolicies ExportPolicy;
        internal CngKeyCreationOptions KeyCreationOptions;
        internal CngKeyUsages KeyUsage;
        internal CngUIPolicy UIPolicy;
    }

    /// <summary>
    /// A persisted P-256 key. The file holds one name=value line for each property ValidateKey
    /// reads back, and the private scalar as hex.
    /// </summary>
    internal sealed class CngKey : IDisposable
    {
        private const uint EccPublicMagic = 0x31534345;
        private const uint EccPrivateMagic = 0x32534345;
        private static readonly X9ECParameters Curve = SecNamedCurves.GetByName("secp256r1");
        private static readonly ECDomainParameters Domain =
            new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);

        private readonly string path;

        private CngKey(string path, string[] lines)
        {
            this.path = path;
            Algorithm = new CngAlgorithm(Value(lines, "algorithm"));
            Provider = new CngProvider(Value(lines, "provider"));
            KeySize = int.Parse(Value(lines, "keySize"), CultureInfo.InvariantCulture);
            IsMachineKey = Value(lines, "machineKey") == "true";
            ExportPolicy = (CngExportPolicies)int.Parse(Value(lines, "exportPolicy"), CultureInfo.InvariantCulture);
            KeyUsage = (CngKeyUsages)int.Parse(Value(lines, "usage"), CultureInfo.InvariantCulture);
            PrivateKey = new ECPrivateKeyParameters(new BigInteger(Value(lines, "d"), 16), Domain);
            PublicKey = new ECPublicKeyParameters(Domain.G.Multiply(PrivateKey.D).Normalize(), Domain);
        }

        internal CngAlgorithm Algorithm { get; private set; }
        internal CngProvider Provider { get; private set; }
        internal int KeySize { get; private set; }
        internal bool IsMachineKey { get; private set; }
        internal CngExportPolicies ExportPolicy { get; private set; }
        internal CngKeyUsages KeyUsage { get; private set; }
        internal ECPrivateKeyParameters PrivateKey { get; private set; }
        internal ECPublicKeyParameters PublicKey { get; private set; }

        internal static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters)
        {
            // Only ECDSA_P256 is accepted here; the real CNG store also creates keys for other
            // algorithms, which this stub refuses with CryptographicException.
            if (algorithm.Algorithm != CngAlgorithm.ECDsaP256.Algorithm)
            {
                throw new CryptographicException("Only ECDSA_P256 keys are kept by this store.");
            }
            string path = KeyPath(keyName, parameters.Provider);
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            ECPrivateKeyParameters privateKey = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
            string[] lines = new string[]
            {
                "algorithm=" + algorithm.Algorithm,
                "provider=" + parameters.Provider.Provider,
                "keySize=256",
                "machineKey=" + ((parameters.KeyCreationOptions & CngKeyCreationOptions.MachineKey) != 0 ? "true" : "false"),
                "exportPolicy=" + ((int)parameters.ExportPolicy).ToString(CultureInfo.InvariantCulture),
                "usage=" + ((int)parameters.KeyUsage).ToString(CultureInfo.InvariantCulture),
                "d=" + privateKey.D.ToString(16)
            };
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                // CreateNew fails where the name exists, so two creates can't both succeed.
                using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    byte[] text = Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n");
                    file.Write(text, 0, text.Length);
                }
            }
            catch (IOException error)
            {
                throw new CryptographicException(error.Message);
            }
            return new CngKey(path, lines);
        }

        internal static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions openOptions)
        {
            string path = KeyPath(keyName, provider);
            if (!File.Exists(path))
            {
                throw new CryptographicException("Keyset does not exist.");
            }
            return new CngKey(path, File.ReadAllLines(path));
        }

        internal static bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options)
        {
            return File.Exists(KeyPath(keyName, provider));
        }

        internal byte[] Export(CngKeyBlobFormat format)
        {
            byte[] x = BigIntegers.AsUnsignedByteArray(32, PublicKey.Q.AffineXCoord.ToBigInteger());
            byte[] y = BigIntegers.AsUnsignedByteArray(32, PublicKey.Q.AffineYCoord.ToBigInteger());
            if (format == CngKeyBlobFormat.EccPublicBlob)
            {
                return Blob(EccPublicMagic, x, y, new byte[0]);
            }
            if ((ExportPolicy & CngExportPolicies.AllowPlaintextExport) == 0)
            {
                throw new CryptographicException("The requested operation is not supported.");
            }
            if (format == CngKeyBlobFormat.EccPrivateBlob)
            {
                return Blob(EccPrivateMagic, x, y, BigIntegers.AsUnsignedByteArray(32, PrivateKey.D));
            }
            // Formats are told apart here only by instance, so any format other than the two ECC
            // blobs is exported as PKCS#8; the real CngKeyBlobFormat is compared by its format
            // name.
            return PrivateKeyInfoFactory.CreatePrivateKeyInfo(PrivateKey).GetEncoded();
        }

        internal void Delete()
        {
            File.Delete(path);
        }

        /// <summary>
        /// Does nothing; the real CngKey frees its native key handle, while this one holds only a
        /// path.
        /// </summary>
        public void Dispose()
        {
        }

        private static byte[] Blob(uint magic, byte[] x, byte[] y, byte[] d)
        {
            byte[] blob = new byte[8 + x.Length + y.Length + d.Length];
            BitConverter.GetBytes(magic).CopyTo(blob, 0);
            BitConverter.GetBytes(32u).CopyTo(blob, 4);
            x.CopyTo(blob, 8);
            y.CopyTo(blob, 8 + x.Length);
            d.CopyTo(blob, 8 + x.Length + y.Length);
            return blob;
        }

        private static string KeyPath(string keyName, CngProvider provider)
        {
            // Only the Microsoft Software Key Storage Provider is known, and keys always go to the
            // per-user folder, with MachineKey merely recorded; real CNG opens other providers too
            // and keeps machine keys in a machine-wide store.
            if (provider.Provider != CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider ||
                keyName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new CryptographicException("Unknown provider or key name.");
            }
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SoftwareKeyStorage");
            return Path.Combine(folder, keyName + ".key");
        }

        private static string Value(string[] lines, string name)
        {
            foreach (string line in lines)
            {
                if (line.StartsWith(name + "=", StringComparison.Ordinal))
                {
                    return line.Substring(name.Length + 1);
                }
            }
            throw new CryptographicException("Damaged key file.");
        }
    }

    /// <summary>
    /// ECDSA over SHA-256 digests with the key's P-256 scalar; signatures are r then s, 32 bytes
    /// each (IEEE P1363).
    /// </summary>
    internal sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey key;

        internal ECDsaCng(CngKey key)
        {
            this.key = key;
        }

        internal byte[] SignHash(byte[] hash)
        {
            ECDsaSigner signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(key.PrivateKey, new SecureRandom()));
            BigInteger[] rs = signer.GenerateSignature(hash);
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
        }

        internal bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (signature.Length != 64)
            {
                return false;
            }
            ECDsaSigner verifier = new ECDsaSigner();
            verifier.Init(false, key.PublicKey);
            return verifier.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        public void Dispose()
        {
        }
    }
}
