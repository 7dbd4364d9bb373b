// Stand-in for SharpSSH (Tamir.SharpSsh.jsch), which no package registry here serves: only the
// members that jp.torlatix.ssh.jsch uses. JSch itself is not rebuilt.
namespace Tamir.SharpSsh.jsch
{
    /// <summary>
    /// A private key that JSch signs with during public key authentication.
    /// </summary>
    public interface Identity
    {
        bool setPassphrase(string passphrase);

        byte[] getPublicKeyBlob();

        byte[] getSignature(Session session, byte[] data);

        bool decrypt();

        string getAlgName();

        string getName();

        bool isEncrypted();
    }

    /// <summary>
    /// An SSH session; only handed to Identity.getSignature.
    /// </summary>
    public class Session
    {
    }
}
