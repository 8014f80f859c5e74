/*
 * Runs fixed-size blocks of data through a key imported into a native algorithm provider. Create
 * is the entry point: it returns null while a static flag is cleared. It clears that flag for the
 * whole process once the platform check fails or construction throws, so later calls return null
 * without retrying. The constructor derives block sizes from the primary component's bit length,
 * opens the provider, serialises the KeyData into a blob and imports it. FillBuffer then handles
 * one block per call, and Dispose releases both native handles.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

sealed class NativeRsaEncryptor : IEntropySource, IDisposable
{
    private const uint KeyBlobMagic = 826364754u;
    protected NativeMethods.NativeContextHandle context;
    protected NativeMethods.NativeKeyHandle keyHandle;
    protected int blockSize;
    int inputBlockSize;
    int outputBlockSize;
    private byte[] input_buffer;
    private byte[] output_buffer;
    private bool isInitialized;
    /// <summary>
    /// Create an Encryption / Decryption instance
    /// </summary>
    /// <param name="isEncrypt">true for encryption, false for decryption</param>
    /// <param name="props">key to be used</param>
    protected NativeRsaEncryptor(bool isEncrypt, KeyData props)
    {
        if (null == props)
        {
            throw new ArgumentNullException(StringResolver.Resolve(-523398598));
        }
        // Sizes follow from the bit length. For 2048 bits the work block is 256 bytes; encryption
        // takes 255-byte input and returns 256 bytes, while decryption takes 256 and returns 255.
        // For 1000 bits the values are 125, 124 and 125.
        int keySize = props.GetPrimaryPart().GetBitLength();
        this.blockSize = round(keySize);
        this.SetInputBlockSize(KeySizeConvertToBytes(keySize, isEncrypt));
        this.SetOutputBlockSize(BlockSizeConvert(keySize, isEncrypt));
        NativeMethods.CheckStatus(NativeMethods.OpenAlgorithmProvider(out context, StringResolver.Resolve(-523398581), 0u));
        string blobType;
        byte[] bytes = BuildKeyBlob(props, out blobType);
        NativeMethods.CheckStatus(NativeMethods.ImportKeyPair(context, IntPtr.Zero, blobType, IntPtr.Zero, out keyHandle, bytes, bytes.Length, 64u));
    }
    static bool isActive = true;
    public static NativeRsaEncryptor Create(bool isEncrypt, KeyData props)
    {
        if (!isActive)
        {
            return null;
        }
        if (!Platform.IsSupported())
        {
            isActive = false;
            return null;
        }
        NativeRsaEncryptor ret = null;
        try
        {
            ret = new NativeRsaEncryptor(isEncrypt, props);
        }
        catch
        {
            if (ret != null)
            {
                ret.Dispose();
            }
            isActive = false;
            return null;
        }
        return ret;
    }
    /// <summary>
    /// Size in bytes of one input block
    /// </summary>
    public int NextValue()
    {
        return inputBlockSize;
    }
    private void SetInputBlockSize(int value)
    {
        inputBlockSize = value;
    }
    /// <summary>
    /// Size in bytes of one output block
    /// </summary>
    public int Remaining()
    {
        return outputBlockSize;
    }
    private void SetOutputBlockSize(int value)
    {
        outputBlockSize = value;
    }
    private static int KeySizeConvertToBytes(int BitRSASize, bool isEncrypt)
    {
        return isEncrypt ? (BitRSASize - 1) / 8 : (BitRSASize + 7) / 8;
    }
    private static int BlockSizeConvert(int BitRSASize, bool isEncrypt)
    {
        return isEncrypt ? (BitRSASize + 7) / 8 : (BitRSASize - 1) / 8;
    }
    static int round(int bitRSASize)
    {
        return (bitRSASize + 7) / 8;
    }
    /// <summary>
    /// Both buffers are allocated once, sized to the work block, and reused by every later
    /// FillBuffer call.
    /// </summary>
    private void InternalInit()
    {
        if (!isInitialized)
        {
            input_buffer = new byte[blockSize];
            output_buffer = new byte[blockSize];
            isInitialized = true;
        }
    }
    /// <summary>
    /// Runs one block through the native key
    /// </summary>
    public int FillBuffer(byte[] input, int inputOffset, int inputLen, byte[] output, int outputOffset, RandomNumberGenerator random)
    {
        InternalInit();
        byte[] tmpIn = input_buffer;
        // Input is right-aligned in the block and the bytes before it are zeroed, so 255 bytes
        // placed in a 256-byte block leave one leading zero.
        int paddingSize = tmpIn.Length - inputLen;
        if (paddingSize > 0)
        {
            Array.Clear(tmpIn, 0, paddingSize);
        }
        Buffer.BlockCopy(input, inputOffset, tmpIn, paddingSize, inputLen);
        int res;
        NativeMethods.CheckStatus(NativeMethods.Encrypt(keyHandle, tmpIn, tmpIn.Length, IntPtr.Zero, output_buffer, blockSize, out res, 1));
        // Only the last outputBlockSize bytes of the native result are returned: with 256 bytes
        // produced and 255 wanted, the first byte is skipped.
        int resultLength = Remaining();
        int offSet = res - resultLength;
        Buffer.BlockCopy(output_buffer, offSet, output, outputOffset, resultLength);
        return resultLength;
    }
    protected byte[] BuildKeyBlob(KeyData props, out string blobType)
    {
        blobType = StringResolver.Resolve(-523398535);
        return SerializeKeyBlob(props);
    }
    /// <summary>
    /// The blob is the header, then the secondary component's bytes, then the primary's. Each
    /// WriteTo returns the number of bytes it wrote, which moves the offset past it.
    /// </summary>
    protected static byte[] SerializeKeyBlob(KeyData props)
    {
        int initAndMainStructSize = Marshal.SizeOf(typeof(NativeMethods.NativeKeyBlobHeader));
        byte[] bytes = new byte[initAndMainStructSize + props.GetSecondaryPart().GetLength() + props.GetPrimaryPart().GetLength()];
        WriteStruct(new NativeMethods.NativeKeyBlobHeader
        {
            Magic = KeyBlobMagic,
            BitLength = props.GetPrimaryPart().GetBitLength(),
            SecondaryLength = props.GetSecondaryPart().GetLength(),
            PrimaryLength = props.GetPrimaryPart().GetLength()
        },
            bytes,
            0);
        int inputStructOffset = initAndMainStructSize;
        inputStructOffset += props.GetSecondaryPart().WriteTo(bytes, inputStructOffset);
        inputStructOffset += props.GetPrimaryPart().WriteTo(bytes, inputStructOffset);
        return bytes;
    }
    /// <summary>
    /// Checks that the header fits, marshals it into unmanaged memory and copies its bytes into
    /// buffer at offset. The unmanaged copy is then destroyed and freed in the same block.
    /// </summary>
    protected static void WriteStruct(NativeMethods.NativeKeyBlobHeader header, byte[] buffer, int offset)
    {
        int size = Marshal.SizeOf((object)header);
        if (offset + size > buffer.Length)
        {
            throw new ArgumentException(StringResolver.Resolve(-523398763));
        }
        try
        { }
        finally
        {
            nint pointer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr((object)header, pointer, false);
            Marshal.Copy(pointer, buffer, offset, size);
            Marshal.DestroyStructure(pointer, typeof(NativeMethods.NativeKeyBlobHeader));
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Each handle is set to null after disposal, so a second call to Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        if (context != null)
        {
            context.Dispose();
            context = null;
        }
        if (keyHandle != null)
        {
            keyHandle.Dispose();
            keyHandle = null;
        }
    }
}
