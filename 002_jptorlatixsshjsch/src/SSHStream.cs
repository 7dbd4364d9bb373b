/*
 * Reads the SSH binary encoding from a seekable stream: 32-bit big-endian integers,
 * length-prefixed strings and bit-counted integers. Every read goes through readCertainly, which
 * checks the remaining length first and throws SSHException instead of returning short data.
 * generateSSHFragment is static and builds the same length-prefixed encoding in memory.
 */
using System;
using System.IO;
using System.Text;

namespace jp.torlatix.ssh.jsch
{
    /// <summary>
    /// SSH のバイナリ形式（ビッグエンディアン）を読み書きするストリーム。
    /// </summary>
    public class SSHStream : IDisposable
    {
        /// <summary>
        /// Owned by this instance; Dispose closes it.
        /// </summary>
        readonly Stream stream;

        public SSHStream(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// ビッグエンディアンの32ビット整数を読む。
        /// </summary>
        public int readInt32()
        {
            var bytes = readCertainly(4);
            // Bytes are promoted to int before shifting, so a first byte of 0x80 or more gives a
            // negative result; used as a length, readCertainly then rejects it.
            return bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3];
        }

        /// <summary>
        /// ちょうど n バイトを読む。途中でストリームが終われば SSHException。
        /// </summary>
        public byte[] readCertainly(int n)
        {
            // Uses Length and Position, so the stream must support seeking. Example: with 3 bytes
            // left, asking for 4 throws.
            if (n < 0 || n > stream.Length - stream.Position)
            {
                throw new SSHException(string.Format("データが途中で終わりました。残り {1} バイトから {0} バイトは読めません。", n, stream.Length - stream.Position));
            }
            var bytes = new byte[n];
            var position = 0;
            // Read may return fewer bytes than asked, so it is repeated until the buffer is full.
            while (position < n)
            {
                position += stream.Read(bytes, position, n - position);
            }
            return bytes;
        }

        /// <summary>
        /// 長さ（32ビット）付きの文字列を読む。
        /// </summary>
        public string readString()
        {
            return Encoding.UTF8.GetString(readCertainly(readInt32()));
        }

        /// <summary>
        /// SSH.com 形式の整数（ビット数と符号なしビッグエンディアンのバイト列）を読み、
        /// RSAParameters/DSAParameters に渡せるバイト列を返す。
        /// </summary>
        public byte[] readMpintAsKeyParameter()
        {
            var bits = readInt32();
            // Rounds the bit count up to whole bytes: 1023 and 1024 bits give 128 bytes, 1025
            // gives 129. No sign byte is added.
            return readCertainly((bits + 7) / 8);
        }

        /// <summary>
        /// 各配列を長さ（32ビット）付きの SSH 文字列にして連結する。
        /// </summary>
        public static byte[] generateSSHFragment(byte[][] fragments)
        {
            var result = new MemoryStream();
            foreach (var fragment in fragments)
            {
                var length = fragment.Length;
                // Example: a 2-byte fragment is written as 00 00 00 02 followed by its two bytes.
                result.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
                result.Write(fragment, 0, length);
            }
            return result.ToArray();
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
