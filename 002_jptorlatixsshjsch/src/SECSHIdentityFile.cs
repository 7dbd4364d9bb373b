/*
 * Loads an SSH2 private key file in the SECSH text format and exposes it through the Identity
 * interface so that jsch can authenticate with it. The constructor does all the work in one pass.
 * It checks the header, collects the comment and the base64 body, and verifies the binary header.
 * It then decrypts the body when it is 3DES-encrypted, reads the RSA or DSA values into .NET
 * parameter structures, and builds the public key blob. Later calls only read that state, and
 * getSignature imports the stored parameters into a new provider for each SHA-1 signature, so
 * decrypt and setPassphrase do no decoding.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using jp.torlatix.ex;
using Tamir.SharpSsh.jsch;

namespace jp.torlatix.ssh.jsch
{
    public class SECSHIdentityFile : Identity
    {
        /// <summary>
        /// The first four bytes of the decoded body must equal this value, or the constructor stops
        /// before reading any other field.
        /// </summary>
        const int MAGIC_NUMBER = 0x3F6FF9EB;

        public string FilePath { get; private set; }

        /// <summary>
        /// Set by the constructor to either "ssh-rsa" or "ssh-dss". getAlgName returns it, and
        /// getSignature branches on it.
        /// </summary>
        public string SSHPublicKeyType { get; private set; }

        public string Comment { get; private set; }

        /// <summary>
        /// Holds the body after decryption, or the raw body when the encryption name is "none".
        /// </summary>
        byte[] PrivateKeyBinary;

        byte[] PublicKeyBlob;

        /// <summary>
        /// Only the structure that matches SSHPublicKeyType is filled in; the other keeps its
        /// default value.
        /// </summary>
        RSAParameters RSAParameters;

        DSAParameters DSAParameters;

        /// <summary>
        /// Starts true and becomes false only through setPassphrase.
        /// </summary>
        bool _isEncrypted = true;

        public SECSHIdentityFile(string filePath, string passPhrase)
        {
            this.FilePath = filePath;

            byte[] data = null;
            using (var stream = new FileInfo(filePath).OpenText())
            {
                var line = stream.ReadLine();
                // The first line must equal the header exactly, so extra spaces or a different
                // header are rejected.
                if (line == null || line != "---- BEGIN SSH2 ENCRYPTED PRIVATE KEY ----")
                {
                    throw new SSHException("SECSH（ssh.com）形式の秘密鍵ではありません。");
                }

                line = stream.ReadLine();
                if (line == null || !line.StartsWith("Comment: "))
                {
                    throw new SSHException("コメント行が見つかりませんでした。コメントがない場合でも行は必要です。");
                }
                // The text after the "Comment: " prefix is the start of the comment, which may
                // continue on later lines.
                var c = line.Substring("Comment: ".Length);

                var comment = new StringBuilder();
                // A trailing backslash continues the comment onto the next line, and the pieces
                // are joined with CRLF. For example, "Comment: abc\" followed by "def" gives
                // "abc\r\ndef". If the file ends inside the comment, ReadLine gives null, which
                // becomes "", and that ends the loop.
                while (c.EndsWith("\\"))
                {
                    comment.Append(c.Substring(0, c.Length - "\\".Length) + "\r\n");
                    c = stream.ReadLine() ?? "";
                }
                comment.Append(c);
                this.Comment = comment.ToString();

                // SECSH の形式になっているのを期待。なってないと「終了地点見つかりません」になる。
                var builder = new StringBuilder();
                // Every later line up to the end marker is appended with no separator, so the
                // base64 text is decoded as one string.
                while ((line = stream.ReadLine()) != null)
                {
                    if (line == "---- END SSH2 ENCRYPTED PRIVATE KEY ----")
                    {
                        data = Convert.FromBase64String(builder.ToString());
                        break;
                    }
                    builder.Append(line);
                }
            }
            // data stays null only when the end marker was never found.
            if (data == null)
            {
                throw new SSHException("秘密鍵の終了ポイントが検出されませんでした。期待したフォーマットになっていません。");
            }

            using (var stream = new SSHStream(new MemoryStream(data)))
            {
                var magicNumber = stream.readInt32();
                if (magicNumber != MAGIC_NUMBER) throw new SSHException("ファイルのバイナリの解析に失敗しました。バイナリ最初の識別値が一致しませんでした。");

                // The header check below shows that this total counts the header fields plus the
                // encrypted part.
                var lenOfBinaryPartially = stream.readInt32();

                // algorithm-name is one of:
                //     auth-dampg{all-mean{noreveal{dh}}}
                //     uri-mpka{pkcs{dh}}
                //     pkcs-mprs{padding{sha1{dh}}},
                // or an implementation defined name.
                var algorithmName = stream.readString();

                // Either "none" (no encryption) or "3des-cbc" (3DES encryption, with
                // MD5 hashes).
                var encryptionAlgorithm = stream.readString();

                var encryptedLength = stream.readInt32();
                // These bytes are the key body, which is still encrypted unless the encryption
                // name is "none".
                var encrypted = stream.readCertainly(encryptedLength);

                // The right side counts the magic number, the total, and the first name's length
                // prefix (12 bytes), then the algorithm name, the second length prefix, the
                // encryption name, and the encrypted-length field. For example, with a
                // 30-character algorithm name and "none", the header is 12+30+4+4+4 = 54, so the
                // total must equal encryptedLength + 54.
                if (lenOfBinaryPartially - encryptedLength != 12 + algorithmName.Length + 4 + encryptionAlgorithm.Length + 4)
                {
                    throw new SSHException("エンコード箇所の長さの整合性があっていません。");
                }

                // Only the prefix of the algorithm name is matched. It selects the SSH key type
                // that later code branches on.
                if (algorithmName.StartsWith("if-modn{sign{rsa-"))
                {
                    this.SSHPublicKeyType = "ssh-rsa";
                }
                else if (algorithmName.StartsWith("dl-modp{sign{dsa-"))
                {
                    this.SSHPublicKeyType = "ssh-dss";
                }
                else
                {
                    throw new SSHException(string.Format("未サポートの公開鍵タイプが指定されました。報告があればサポートできるかも？[{0}]", algorithmName));
                }

                byte[] bytes;
                if (encryptionAlgorithm == "none")
                {
                    bytes = encrypted;
                }
                else if (encryptionAlgorithm == "3des-cbc")
                {
                    // The 24-byte 3DES key comes from chained MD5 digests. The first digest is
                    // MD5(passphrase), and the second is MD5(passphrase plus the first digest).
                    // The loop stops once 32 bytes are produced, so the key is the first digest
                    // followed by the first 8 bytes of the second.
                    var md5 = new MD5CryptoServiceProvider();
                    var hashSize = md5.HashSize / 8;
                    var keySize = 24;
                    var key = new byte[keySize];
                    var hashes = new byte[keySize + hashSize];
                    var position = 0;
                    var passPhraseBytes = Encoding.UTF8.GetBytes(passPhrase);
                    var hashSource = new byte[keySize + hashSize + passPhraseBytes.Length];
                    Buffer.BlockCopy(passPhraseBytes, 0, hashSource, position, passPhraseBytes.Length);
                    while (position < keySize)
                    {
                        md5.Initialize();
                        // hashSource holds the passphrase followed by every digest produced so
                        // far, so each round hashes one more digest than the round before.
                        var digest = md5.ComputeHash(hashSource, 0, passPhraseBytes.Length + position);
                        Buffer.BlockCopy(digest, 0, hashes, position, digest.Length);
                        Buffer.BlockCopy(digest, 0, hashSource, passPhraseBytes.Length + position, digest.Length);
                        position += hashSize;
                    }
                    Buffer.BlockCopy(hashes, 0, key, 0, key.Length);

                    bytes = new byte[encrypted.Length];
                    var tripleDES = new TripleDESCryptoServiceProvider();
                    tripleDES.Key = key;
                    tripleDES.Mode = CipherMode.CBC;
                    // Decryption uses CBC with an all-zero IV and zero padding, so bytes keeps the
                    // full encrypted length.
                    tripleDES.Padding = PaddingMode.Zeros;
                    tripleDES.IV = new byte[8];
                    var encryptedStream = new MemoryStream(encrypted);
                    using (var cryptoStream = new CryptoStream(encryptedStream, tripleDES.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        cryptoStream.Read(bytes, 0, encrypted.Length);
                    }
                }
                else
                {
                    throw new SSHException(string.Format("未サポートの暗号化アルゴリズムです。報告があればサポートできるかも？[{0}]", encryptionAlgorithm));
                }

                var privateKeyContent = PrivateKeyBinary = bytes;

                using (var parser = new SSHStream(new MemoryStream(privateKeyContent)))
                {
                    var lengthOfPrivateKeyInfoPartially = parser.readInt32();
                    // The declared length of the key values, plus its own 4-byte field, must fit
                    // inside the decrypted body. Any remainder is treated as padding.
                    if (4 + lengthOfPrivateKeyInfoPartially > privateKeyContent.Length)
                    {   // DISALLOW 中に保持できている秘密鍵情報の長さがデータの長さを超えた。
                        throw new SSHException("鍵の各パラメーターの合計長がパディングを考慮しても長すぎます。");
                    }

                    var publicKeyType = this.SSHPublicKeyType;

                    byte[][] parameters;
                    if (publicKeyType == "ssh-rsa")
                    {
                        // The RSA values are read in the order stored in the file: e, d, n, the
                        // CRT coefficient, and then the two primes.
                        var e = parser.readMpintAsKeyParameter();
                        var d = parser.readMpintAsKeyParameter();
                        var n = parser.readMpintAsKeyParameter();
                        var coefficient = parser.readMpintAsKeyParameter();
                        var Q = parser.readMpintAsKeyParameter();
                        var P = parser.readMpintAsKeyParameter();

                        // NOTE パラメーター配列の生成はないとシグネチャを得られない。
                        parameters = new[] { Encoding.UTF8.GetBytes(publicKeyType), convertMpintPositive(e.copy()), convertMpintPositive(n.copy()) };

                        this.RSAParameters = new RSAParameters();
                        this.RSAParameters.Exponent = e;
                        // RSAParameters import expects D to match the modulus length and InverseQ
                        // to match P, so both are resized with convertFixedLength.
                        this.RSAParameters.D = convertFixedLength(d, n.Length);
                        this.RSAParameters.Modulus = n;
                        this.RSAParameters.InverseQ = convertFixedLength(coefficient, P.Length);
                        this.RSAParameters.P = P;
                        this.RSAParameters.Q = Q;

                        var reversedDbytes = d.copy();
                        var reversedPbytes = P.copy();
                        var reversedQbytes = Q.copy();

                        reversedDbytes = convertMpintPositive(reversedDbytes);
                        reversedPbytes = convertMpintPositive(reversedPbytes);
                        reversedQbytes = convertMpintPositive(reversedQbytes);

                        Array.Reverse(reversedDbytes);
                        Array.Reverse(reversedPbytes);
                        Array.Reverse(reversedQbytes);

                        // The file does not store DP and DQ, so they are computed as d mod (p-1)
                        // and d mod (q-1). BigInteger reads little-endian two's complement, so the
                        // big-endian values are reversed. The zero byte added by
                        // convertMpintPositive ends up as the top byte and keeps each number
                        // non-negative.
                        this.RSAParameters.DP = (new BigInteger(reversedDbytes) % (new BigInteger(reversedPbytes) - 1)).ToByteArray();
                        this.RSAParameters.DQ = (new BigInteger(reversedDbytes) % (new BigInteger(reversedQbytes) - 1)).ToByteArray();
                        // NOTICE この逆順は教えてもらった本家（jsch）では逆順になっていなかったんだけど、
                        // 大きさがおかしい、ということで試行錯誤して逆順にしたら正しくなった。

                        Array.Reverse(this.RSAParameters.DP);
                        // ToByteArray returns little-endian bytes, while RSAParameters expects
                        // big-endian, so both results are reversed back, then fitted to the
                        // primes' length without the sign byte.
                        Array.Reverse(this.RSAParameters.DQ);
                        this.RSAParameters.DP = convertFixedLength(this.RSAParameters.DP, P.Length);
                        this.RSAParameters.DQ = convertFixedLength(this.RSAParameters.DQ, Q.Length);
                    }
                    else if (publicKeyType == "ssh-dss")
                    {
                        // A DSA body starts with a 32-bit field that must be zero. Any other value
                        // stops parsing.
                        var zero = parser.readInt32();
                        if (zero != 0)
                        {
                            throw new SSHException(string.Format("DSAの鍵パラメーター読んでたらなんか、一般的じゃない？値が出てきました。なんの値か不明なので停止します。[{0}]", zero));
                        }

                        var p = parser.readMpintAsKeyParameter();
                        var g = parser.readMpintAsKeyParameter();
                        var q = parser.readMpintAsKeyParameter();
                        var y = parser.readMpintAsKeyParameter();
                        var x = parser.readMpintAsKeyParameter();

                        // NOTE パラメーター配列の生成はないとシグネチャを得られない。
                        parameters = new[] { Encoding.UTF8.GetBytes(publicKeyType), convertMpintPositive(p.copy()), convertMpintPositive(q.copy()), convertMpintPositive(g.copy()), convertMpintPositive(y.copy()) };

                        this.DSAParameters = new DSAParameters();
                        this.DSAParameters.P = p;
                        this.DSAParameters.G = g;
                        this.DSAParameters.Q = q;
                        this.DSAParameters.Y = y;
                        this.DSAParameters.X = x;
                    }
                    else
                    {
                        throw new SSHException(string.Format("未サポートの秘密鍵アルゴリズムです。報告があればサポートできるかも？[{0}]", publicKeyType));
                    }

                    // The blob is built from the type name and the public values only.
                    // getPublicKeyBlob returns it, and jsch sends it to the server.
                    this.PublicKeyBlob = SSHStream.generateSSHFragment(parameters);
                }
            }
        }

        /// <summary>
        /// This adds a leading zero byte when the top bit is set, so the bytes read as a positive
        /// number. For example, {0x80, 0x01} becomes {0x00, 0x80, 0x01}, while {0x7F} is returned
        /// unchanged.
        /// </summary>
        static byte[] convertMpintPositive(byte[] bytes)
        {
            // DISALLOW デフォルトだと符号が反転してしまうので
            if ((bytes[0] & 0x80) == 0x80)
            {
                var mpint = new byte[bytes.Length + 1];
                Buffer.BlockCopy(bytes, 0, mpint, 1, bytes.Length);
                bytes = mpint;
            }
            return bytes;
        }

        /// <summary>
        /// Pads a big-endian value with leading zeros, or drops its leading zero bytes, to exactly
        /// length bytes, the length that RSAParameters needs on import.
        /// </summary>
        static byte[] convertFixedLength(byte[] bytes, int length)
        {
            // The last count bytes are copied to the end of a zeroed array. For example, {0x00,
            // 0xAB, 0xCD} with length 2 gives {0xAB, 0xCD}, and {0x01} with length 3 gives {0x00,
            // 0x00, 0x01}.
            var fixedBytes = new byte[length];
            var count = Math.Min(bytes.Length, length);
            Buffer.BlockCopy(bytes, bytes.Length - count, fixedBytes, length - count, count);
            return fixedBytes;
        }

        /// <summary>
        /// This always reports success.
        /// </summary>
        public bool decrypt()
        {
            // NOTICE すでに鍵ファイルの読込で内容は解析しているから中身はない。
            return true;
        }

        public string getAlgName()
        {
            // NOTICE jsch での利用を見ると "ssh-rsa" が前提になっている。
            return this.SSHPublicKeyType;
        }

        /// <summary>
        /// The file path passed to the constructor serves as the identity name.
        /// </summary>
        public string getName()
        {
            return this.FilePath;
        }

        public byte[] getPublicKeyBlob()
        {
            return this.PublicKeyBlob;
        }

        /// <summary>
        /// The data is hashed with SHA-1 and signed with the stored key, either PKCS#1 v1.5 for RSA
        /// or DSA. The result is wrapped with the key type name.
        /// </summary>
        public byte[] getSignature(Session session, byte[] data)
        {
            byte[] signature;
            if (this.SSHPublicKeyType == "ssh-rsa")
            {
                var hash = new SHA1CryptoServiceProvider();
                // Writing through a CryptoStream into Stream.Null feeds the data to the hash.
                // Disposing the stream finalizes it, and only then can the formatter read the
                // finished hash value.
                using (var stream = new CryptoStream(Stream.Null, hash, CryptoStreamMode.Write))
                {
                    stream.Write(data, 0, data.Length);
                }
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(this.RSAParameters);
                var formatter = new RSAPKCS1SignatureFormatter(rsa);
                formatter.SetHashAlgorithm("SHA1");
                signature = formatter.CreateSignature(hash);
            }
            else if (this.SSHPublicKeyType == "ssh-dss")
            {
                var hash = new SHA1CryptoServiceProvider();
                using (var stream = new CryptoStream(Stream.Null, hash, CryptoStreamMode.Write))
                {
                    stream.Write(data, 0, data.Length);
                }
                var dsa = new DSACryptoServiceProvider();
                dsa.ImportParameters(this.DSAParameters);
                var formatter = new DSASignatureFormatter(dsa);
                formatter.SetHashAlgorithm("SHA1");
                signature = formatter.CreateSignature(hash);
            }
            else
            {
                throw new SSHException("未サポートの公開鍵タイプです。");
            }

            // The signature is wrapped as the type name followed by the signature bytes, the same
            // fragment form used for the public blob.
            return SSHStream.generateSSHFragment(new[] { Encoding.UTF8.GetBytes(this.SSHPublicKeyType), signature });
        }

        public bool isEncrypted()
        {
            return this._isEncrypted;
        }

        /// <summary>
        /// The passphrase is ignored, because the constructor already used its own passphrase to
        /// decrypt. The call only clears the encrypted flag.
        /// </summary>
        public bool setPassphrase(string passphrase)
        {
            // NOTICE コンストラクタで parse 済みから、
            this._isEncrypted = false;
            return true;
        }
    }
}
