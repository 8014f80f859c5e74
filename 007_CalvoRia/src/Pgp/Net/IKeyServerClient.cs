/*
 * Declares a key server client that looks up key bytes by hex ID, numeric ID or user ID, and
 * submits keys.
 */
namespace CalvoRia.Pgp.Net
{
    public interface IKeyServerClient
    {
        int Timeout { get; set; }

        bool PartialMatchUserIds { get; set; }

        byte[] GetKeyByKeyIdHex(string keyIdHex);

        byte[] GetKeyByUserId(string userId);

        byte[] GetKeyByKeyId(long keyId);

        bool SubmitKey(byte[] keyBytes);

        bool SubmitKey(KeyPairInformation key);
    }
}
