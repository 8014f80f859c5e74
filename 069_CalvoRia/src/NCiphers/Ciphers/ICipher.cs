/*
 * Contract for a symmetric cipher that reports its key size bounds and encrypts either byte arrays
 * or a source file into a target file. A key comes as raw bytes or as a password, with an optional
 * IV.
 */
using System.IO;

namespace NCiphers.Ciphers
{
    public interface ICipher
    {
        int GetMinKeySize();

        int GetMaxKeySize();

        byte[] EncryptBytes(byte[] data, byte[] key);

        byte[] EncryptBytes(byte[] data, byte[] key, byte[] IV);

        byte[] EncryptBytes(byte[] data, string password);

        byte[] EncryptBytes(byte[] data, string password, byte[] IV);

        void EncryptFile(FileInfo file, FileInfo toFile, byte[] key);

        void EncryptFile(FileInfo file, FileInfo toFile, byte[] key, byte[] IV);

        void EncryptFile(FileInfo file, FileInfo toFile, string password);

        void EncryptFile(FileInfo file, FileInfo toFile, string password, byte[] IV);
    }
}
