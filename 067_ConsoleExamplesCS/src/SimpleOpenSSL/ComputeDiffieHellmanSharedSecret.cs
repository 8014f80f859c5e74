using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.SimpleOpenSSL
{
    /// <summary>
    /// Each side combines its own private key with the other side's public key to get the same
    /// secret.
    /// </summary>
    public class ComputeDiffieHellmanSharedSecret
    {
        public void Demo()
        {
            // Generating 4096-bit Diffie-Hellman parameters can take a long time.
            KeyPair kpClient = OpenSslUtil.GenerateKeyPair(KeyAlgorithm.DiffieHellman, KeyLength.Length4096);
            PublicKey clientPublicKey = kpClient.Public;

            // server generate a DH key pair
            KeyPair kpServer = OpenSslUtil.GenerateKeyPair(KeyAlgorithm.DiffieHellman, KeyLength.Length4096);
            PublicKey serverPublicKey = kpServer.Public;

            // the server can calculate the shared secret 
            byte[] serverSharedSecret = OpenSslUtil.ComputeDhKey(clientPublicKey, kpServer.Private);

            // then the client can calculate the same shared secret 
            byte[] clientSharedSecret = OpenSslUtil.ComputeDhKey(serverPublicKey, kpClient.Private);

        }
    }
}
