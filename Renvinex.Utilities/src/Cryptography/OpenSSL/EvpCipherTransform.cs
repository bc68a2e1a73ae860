/*
 * Wraps an OpenSSL EVP cipher context so that it can encrypt or decrypt as an ICryptoTransform.
 * The constructor creates the context, selects the cipher and sets the key length, then passes the
 * key and IV in a second init call. TransformBlock feeds data through EVP_CipherUpdate, and
 * TransformFinalBlock or Finalize flush the rest with EVP_CipherFinal_ex. For GCM, GetTag is
 * called after finishing encryption and SetTag before finishing decryption. Dispose frees the
 * context, and a failed constructor also calls it.
 */
using System;
using System.Security.Cryptography;

namespace Renvinex.Utilities.Cryptography.OpenSSL
{
    /// <summary>
    /// An OpenSSL EVP cipher context as an <see cref="ICryptoTransform"/>. The IV is read from the
    /// start of the IV buffer (as many bytes as the cipher needs).
    /// </summary>
    public sealed class EvpCipherTransform : ICryptoTransform
    {
        /// <summary>
        /// Reported as both block sizes; Finalize adds it as room for padding when it is above 1.
        /// </summary>
        private readonly int blockSizeInBytes;
        /// <summary>
        /// Read only by TransformFinalBlock, as a lower bound on the room allocated beyond the
        /// input.
        /// </summary>
        private readonly int minBufferSize;
        /// <summary>
        /// Zero after Dispose, so a second Dispose does nothing.
        /// </summary>
        private IntPtr context;

        public EvpCipherTransform(IntPtr cipher, bool encrypt, int blockSizeInBytes, int minBufferSize, byte[] key, byte[] iv, bool padding)
            : this(cipher, encrypt, blockSizeInBytes, minBufferSize, key, 0, iv, 0)
        {
            // Padding 0 turns off PKCS padding, so the total input must then be whole blocks or
            // the final call fails.
            Native.Check(Native.Methods.EVP_CIPHER_CTX_set_padding(context, padding ? 1 : 0));
        }

        public unsafe EvpCipherTransform(IntPtr cipher, bool encrypt, int blockSizeInBytes, int minBufferSize, byte[] key, int keyOffset, byte[] iv, int ivOffset)
        {
            this.blockSizeInBytes = blockSizeInBytes;
            this.minBufferSize = minBufferSize;
            context = Native.CheckPointer(Native.Methods.EVP_CIPHER_CTX_new());
            try
            {
                int enc = encrypt ? 1 : 0;
                // Selects only the cipher and direction, with no key or IV, so that the key length
                // can be changed before the key is given.
                Native.Check(Native.Methods.EVP_CipherInit_ex(context, Native.CheckPointer(cipher), IntPtr.Zero, null, null, enc));
                // The length is every byte from keyOffset to the end of the array: a 16-byte array
                // at offset 0 gives 16.
                Native.Check(Native.Methods.EVP_CIPHER_CTX_set_key_length(context, key.Length - keyOffset));
                fixed (byte* keyPtr = &key[keyOffset])
                fixed (byte* ivPtr = iv)
                {
                    // A zero cipher keeps the one already set; a null iv array gives a null
                    // pointer, so no IV is passed.
                    Native.Check(Native.Methods.EVP_CipherInit_ex(context, IntPtr.Zero, IntPtr.Zero, keyPtr, iv == null ? null : ivPtr + ivOffset, enc));
                }
            }
            catch
            {
                // Frees the native context before the original exception goes on.
                Dispose();
                throw;
            }
        }

        public int InputBlockSize => blockSizeInBytes;

        public int OutputBlockSize => blockSizeInBytes;

        public bool CanTransformMultipleBlocks => true;

        /// <summary>
        /// Nothing resets the context after the final call, so each message needs a new transform.
        /// </summary>
        public bool CanReuseTransform => false;

        public unsafe int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount == 0)
            {
                return 0;
            }
            fixed (byte* input = inputBuffer)
            fixed (byte* output = outputBuffer)
            {
                // For a block cipher OpenSSL may hold back a partial or last block, so written can
                // differ from inputCount.
                Native.Check(Native.Methods.EVP_CipherUpdate(context, output + outputOffset, out int written, input + inputOffset, inputCount));
                return written;
            }
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            // For example 10 input bytes, block size 16 and minBufferSize 0 allocate 26 bytes,
            // later trimmed to the count written.
            byte[] output = new byte[inputCount + Math.Max(blockSizeInBytes, minBufferSize)];
            int written = Finalize(inputBuffer, inputOffset, inputCount, ref output, 0);
            if (written != output.Length)
            {
                Array.Resize(ref output, written);
            }
            return output;
        }

        /// <summary>
        /// Transforms the last input and finishes the cipher; the output buffer is enlarged when it
        /// cannot hold the result. Returns the number of bytes written from outputOffset.
        /// </summary>
        public unsafe int Finalize(byte[] inputBuffer, int inputOffset, int inputCount, ref byte[] outputBuffer, int outputOffset)
        {
            // A block cipher may add up to a block (padding); a stream mode (block size 1) adds nothing.
            int required = outputOffset + inputCount + (blockSizeInBytes > 1 ? blockSizeInBytes : 0);
            // Array.Resize puts a new array in the reference, so the caller must use outputBuffer
            // as returned. Offset 4, 20 bytes and block size 16 need 40.
            if (outputBuffer == null || outputBuffer.Length < required)
            {
                Array.Resize(ref outputBuffer, required);
            }
            int written = 0;
            fixed (byte* output = outputBuffer)
            {
                // With no input only the final call runs, flushing what earlier updates held back.
                if (inputCount > 0)
                {
                    fixed (byte* input = inputBuffer)
                    {
                        Native.Check(Native.Methods.EVP_CipherUpdate(context, output + outputOffset, out written, input + inputOffset, inputCount));
                    }
                }
                // Writes after the update's bytes; for GCM decryption a wrong tag fails here and
                // throws.
                Native.Check(Native.Methods.EVP_CipherFinal_ex(context, output + outputOffset + written, out int finalWritten));
                return written + finalWritten;
            }
        }

        /// <summary>Reads the authentication tag after an AEAD encryption.</summary>
        public unsafe void GetTag(byte[] tag, int offset, int length)
        {
            fixed (byte* tagPtr = &tag[offset])
            {
                // The tag length in bytes is passed as the control argument.
                Native.Check(Native.Methods.EVP_CIPHER_CTX_ctrl(context, Native.Methods.EVP_CTRL_GCM_GET_TAG, length, (IntPtr)tagPtr));
            }
        }

        /// <summary>Sets the expected authentication tag before an AEAD decryption is finished.</summary>
        public unsafe void SetTag(byte[] tag, int offset, int length)
        {
            fixed (byte* tagPtr = &tag[offset])
            {
                // Must come before Finalize for the tag check to use it.
                Native.Check(Native.Methods.EVP_CIPHER_CTX_ctrl(context, Native.Methods.EVP_CTRL_GCM_SET_TAG, length, (IntPtr)tagPtr));
            }
        }

        public void Dispose()
        {
            if (context != IntPtr.Zero)
            {
                Native.Methods.EVP_CIPHER_CTX_free(context);
                context = IntPtr.Zero;
            }
        }
    }
}
