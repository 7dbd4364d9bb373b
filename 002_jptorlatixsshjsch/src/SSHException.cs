/*
 * Message-only exception for truncated SSH data and key files that cannot be accepted.
 */
using System;

namespace jp.torlatix.ssh.jsch
{
    /// <summary>
    /// 鍵ファイルを受け付けられなかったときの例外。
    /// </summary>
    public class SSHException : Exception
    {
        public SSHException(string message)
            : base(message)
        {
        }
    }
}
