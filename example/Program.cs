using System;
using System.IO;
using jp.torlatix.ssh.jsch;
using Tamir.SharpSsh.jsch;

namespace Example
{
    /// <summary>
    /// Does JSch's part with an SSH.com key: Example KEYFILE [PASSPHRASE] &lt; DATA prints the
    /// public key line, then the SSH signature of DATA, both in Base64.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example KEYFILE [PASSPHRASE] < DATA");
                return 2;
            }
            try
            {
                var identity = new SECSHIdentityFile(args[0], args.Length > 1 ? args[1] : null);
                var data = new MemoryStream();
                Console.OpenStandardInput().CopyTo(data);
                Console.WriteLine("{0} {1} {2}", identity.getAlgName(), Convert.ToBase64String(identity.getPublicKeyBlob()), identity.Comment);
                Console.WriteLine(Convert.ToBase64String(identity.getSignature(new Session(), data.ToArray())));
                return 0;
            }
            catch (SSHException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
