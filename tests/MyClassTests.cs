/*
 * Exercises the signer end to end: it hashes a three-byte file, signs it, then reads firmware.ead
 * back at fixed offsets and verifies its RSA signature with the key from test.pfx. Every test
 * writes fw.bin and firmware.ead in the working directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace BCUsignature.Tests
{
    public class MyClassTests
    {
        // SHA-256 of the three bytes "abc".
        const string AbcSha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

        /// <summary>
        /// Signing needs this hash step first; see the NullReferenceException case below.
        /// </summary>
        static IMyClass HashedSigner()
        {
            File.WriteAllText("fw.bin", "abc");
            Exports.GetClass(out IMyClass signer);
            Assert.True(signer.GetHashSha256("fw.bin"));
            return signer;
        }

        [Fact]
        public void CallerHashesAndSignsIntoFirmwareEad()
        {
            Assert.Equal("", HashedSigner().SignBCUstring("boot", "1", "7", "0123456789ABCDEF0123456789ABCDEF", "test.pfx"));

            byte[] ead = File.ReadAllBytes("firmware.ead");
            // Layout: UTF-16 name ("boot" gives 8 bytes), 32-byte SHA-256, UTF-16 marker, 27-byte
            // header, 256-byte signature.
            Assert.Equal(8 + 32 + 14 + 27 + 256, ead.Length);
            Assert.Equal("boot", Encoding.Unicode.GetString(ead, 0, 8));
            Assert.Equal(AbcSha256, BitConverter.ToString(ead, 8, 32).Replace("-", "").ToLowerInvariant());
            Assert.Equal("<BEAM/>", Encoding.Unicode.GetString(ead, 40, 14));
            byte[] header = ead.Skip(54).Take(27).ToArray();
            // The header ends with the 16 bytes parsed from the UUID hex string.
            Assert.Equal("01-08-00-20-00-01-07-00-00-00-00-01-23-45-67-89-AB-CD-EF-01-23-45-67-89-AB-CD-EF", BitConverter.ToString(header));

            // The file stores the signature byte-reversed, and reversing it restores the
            // big-endian order that PKCS#1 verification expects.
            byte[] signature = ead.Skip(81).Reverse().ToArray();
            // The signed data is the header followed by the name and hash, leaving out the marker.
            byte[] signed = header.Concat(ead.Take(40)).ToArray();
            RSA key = new X509Certificate2("test.pfx", "").GetRSAPublicKey();
            Assert.True(key.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void ShortUuidGivesAllOnesSignerAndEachCallRecreatesTheFile()
        {
            IMyClass signer = HashedSigner();
            signer.SignBCUstring("boot", "1", "7", "12", "test.pfx");
            signer.SignBCUstring("boot", "1", "7", "12", "test.pfx");

            byte[] ead = File.ReadAllBytes("firmware.ead");
            Assert.Equal(8 + 32 + 14 + 27 + 256, ead.Length);
            // A UUID too short for 16 bytes leaves that field, at offset 65, all 0xFF.
            Assert.All(ead.Skip(54 + 11).Take(16), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void SigningWithoutHashBadOneTimeOrMissingFileThrows()
        {
            Exports.GetClass(out IMyClass unhashed);
            // A signer that has never hashed throws instead of signing.
            Assert.Throws<NullReferenceException>(() => unhashed.SignBCUstring("boot", "1", "7", "", "test.pfx"));
            Assert.Throws<OverflowException>(() => HashedSigner().SignBCUstring("boot", "256", "7", "", "test.pfx"));
            Assert.Throws<FileNotFoundException>(() => unhashed.GetHashSha256("missing.bin"));
        }
    }
}
