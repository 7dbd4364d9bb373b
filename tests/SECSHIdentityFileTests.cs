/*
 * Loads SSH.com key files from the data folder next to the test assembly and checks them against
 * the matching OpenSSH public key lines. Each signature is checked with the .NET RSA or DSA
 * provider using the public key values taken from the blob, so a signature passes only if it
 * matches the key. The RSA parameter lengths are read from a private field by reflection. Files
 * that are not readable keys, files that have been damaged, and wrong passphrases must all raise
 * SSHException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using jp.torlatix.ssh.jsch;
using Tamir.SharpSsh.jsch;
using Xunit;

namespace jp.torlatix.tests
{
    public class SECSHIdentityFileTests
    {
        static readonly byte[] Data = Encoding.UTF8.GetBytes("session identifier and request");

        static string path(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        /// <summary>
        /// The blob of an OpenSSH public key line.
        /// </summary>
        static byte[] publicKeyBlob(string name)
        {
            // A public key line is "type base64 comment"; the second field is the blob.
            return Convert.FromBase64String(File.ReadAllText(path(name)).Split(' ')[1]);
        }

        /// <summary>
        /// Splits SSH strings; values lose the sign byte that mpints carry.
        /// </summary>
        static List<byte[]> split(byte[] blob)
        {
            var parts = new List<byte[]>();
            // Each part is a 4-byte big-endian length followed by that many bytes.
            for (var i = 0; i < blob.Length;)
            {
                var length = blob[i] << 24 | blob[i + 1] << 16 | blob[i + 2] << 8 | blob[i + 3];
                // Only the first byte can be skipped, and only if it is zero. Example: 00 00 00 03
                // 00 C1 05 gives C1 05. That strips an mpint's sign byte so .NET receives the
                // unsigned magnitude.
                parts.Add(blob.Skip(i + 4).Take(length).SkipWhile((b, index) => b == 0 && index == 0).ToArray());
                i += 4 + length;
            }
            return parts;
        }

        [Fact]
        public void RSAKeyWithPassphraseSignsForItsPublicKey()
        {
            var identity = new SECSHIdentityFile(path("rsa-3des.key"), "secret");

            Assert.Equal("ssh-rsa", identity.getAlgName());
            Assert.Equal("\"rsa-test\"", identity.Comment);
            Assert.Equal(publicKeyBlob("rsa-3des.pub"), identity.getPublicKeyBlob());

            var key = split(identity.getPublicKeyBlob());
            var signature = split(identity.getSignature(new Session(), Data));
            Assert.Equal("ssh-rsa", Encoding.UTF8.GetString(signature[0]));
            var rsa = new RSACryptoServiceProvider();
            // An ssh-rsa blob lists the name, then the exponent, then the modulus.
            rsa.ImportParameters(new RSAParameters { Exponent = key[1], Modulus = key[2] });
            // The second signature part is a PKCS#1 signature over the SHA-1 hash of the data.
            Assert.True(rsa.VerifyData(Data, new SHA1CryptoServiceProvider(), signature[1]));
        }

        /// <summary>
        /// rsa-3des's d mod (p-1) has its top bit set; rsa-none's coefficient is a byte shorter
        /// than its primes. Windows refuses to import parameters of any other length.
        /// </summary>
        [Theory]
        [InlineData("rsa-3des.key", "secret")]
        [InlineData("rsa-none.key", null)]
        public void RSAKeyParametersHaveTheLengthsThatImportNeeds(string name, string passphrase)
        {
            var identity = new SECSHIdentityFile(path(name), passphrase);
            var rsa = (RSAParameters)typeof(SECSHIdentityFile).GetField("RSAParameters", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(identity);

            // Half the modulus length, rounded up: 256 bytes gives 128, and 129 bytes gives 65.
            var half = (rsa.Modulus.Length + 1) / 2;
            Assert.Equal(rsa.Modulus.Length, rsa.D.Length);
            Assert.Equal(new[] { half, half, half }, new[] { rsa.DP.Length, rsa.DQ.Length, rsa.InverseQ.Length });
        }

        [Fact]
        public void DSAKeyWithoutPassphraseSignsForItsPublicKey()
        {
            var identity = new SECSHIdentityFile(path("dsa-none.key"), null);

            Assert.Equal("ssh-dss", identity.getAlgName());
            Assert.Equal(publicKeyBlob("dsa-none.pub"), identity.getPublicKeyBlob());

            var key = split(identity.getPublicKeyBlob());
            var signature = split(identity.getSignature(new Session(), Data));
            Assert.Equal("ssh-dss", Encoding.UTF8.GetString(signature[0]));
            // The 40 bytes are r and s, 20 bytes each.
            Assert.Equal(40, signature[1].Length);
            var dsa = new DSACryptoServiceProvider();
            // An ssh-dss blob lists the name, then p, q, g and y.
            dsa.ImportParameters(new DSAParameters { P = key[1], Q = key[2], G = key[3], Y = key[4] });
            Assert.True(dsa.VerifyData(Data, signature[1]));
        }

        [Fact]
        public void RejectsWhatIsNotAReadableSSHComKey()
        {
            var text = File.ReadAllText(path("dsa-none.key"));
            var file = Path.GetTempFileName();
            try
            {
                // A public key file is not accepted as a private key.
                Assert.Throws<SSHException>(() => new SECSHIdentityFile(path("dsa-none.pub"), null));

                // The private key without its end marker line.
                File.WriteAllText(file, text.Replace("---- END SSH2 ENCRYPTED PRIVATE KEY ----", ""));
                Assert.Throws<SSHException>(() => new SECSHIdentityFile(file, null));

                // The same key file with part of its text replaced.
                File.WriteAllText(file, text.Replace("P2/5", "AAAA"));
                Assert.Throws<SSHException>(() => new SECSHIdentityFile(file, null));

                // A wrong passphrase throws instead of yielding an unusable key.
                Assert.Throws<SSHException>(() => new SECSHIdentityFile(path("rsa-3des.key"), "wrong"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
