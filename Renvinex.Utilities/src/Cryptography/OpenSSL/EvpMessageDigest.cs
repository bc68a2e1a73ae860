/*
 * Runs OpenSSL EVP digests as a HashAlgorithm. Each instance owns one digest context: Initialize
 * resets it, HashCore feeds it, and HashFinal finishes it and resets it again so the next message
 * can start. The static ComputeHash leaves the context alone and hashes a whole range in one
 * EVP_Digest call. The MD5, SHA-1 and SHA-256 classes bind a digest handle and its size.
 */
using System;
using System.Security.Cryptography;

namespace Renvinex.Utilities.Cryptography.OpenSSL
{
    /// <summary>
    /// An OpenSSL EVP message digest as a <see cref="HashAlgorithm"/>.
    /// </summary>
    public abstract class EvpMessageDigest : HashAlgorithm
    {
        /// <summary>
        /// The algorithm handle is only read here; Dispose frees only the context.
        /// </summary>
        private readonly IntPtr digest;
        private IntPtr context;

        protected EvpMessageDigest(IntPtr digest, int hashSizeInBits)
        {
            this.digest = Native.CheckPointer(digest);
            // In bits; HashFinal and ComputeHash divide by 8, so 256 gives a 32-byte hash.
            HashSizeValue = hashSizeInBits;
            context = Native.CheckPointer(Native.Methods.EVP_MD_CTX_new());
            // The context is ready from construction, so hashing can start without an explicit
            // Initialize.
            Initialize();
        }

        public override void Initialize()
        {
            Native.Check(Native.Methods.EVP_DigestInit_ex(context, digest, IntPtr.Zero));
        }

        protected override unsafe void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Without this early return, an empty range at the end of the array would make
            // &array[ibStart] throw.
            if (cbSize == 0)
            {
                return;
            }
            fixed (byte* data = &array[ibStart])
            {
                Native.Check(Native.Methods.EVP_DigestUpdate(context, data, (UIntPtr)cbSize));
            }
        }

        protected override unsafe byte[] HashFinal()
        {
            var hash = new byte[HashSizeValue / 8];
            fixed (byte* hashPtr = hash)
            {
                // The reported length is discarded; the buffer size comes from HashSizeValue.
                Native.Check(Native.Methods.EVP_DigestFinal_ex(context, hashPtr, out _));
            }
            // Resets the finished context so the instance can hash the next message.
            Initialize();
            return hash;
        }

        /// <summary>Hashes count bytes of data with this digest (apart from running hashing) and writes the hash at hashOffset.</summary>
        public void ComputeHash(byte[] data, int offset, int count, byte[] hash, int hashOffset)
        {
            // A separate one-shot hash, so a hash in progress is left as it was.
            ComputeHash(digest, HashSizeValue / 8, data, offset, count, hash, hashOffset);
        }

        /// <summary>Hashes count bytes of data in one call and writes the hash at hashOffset.</summary>
        protected static unsafe void ComputeHash(IntPtr digest, int hashSize, byte[] data, int offset, int count, byte[] hash, int hashOffset)
        {
            // Null data passes only with count 0. The uint casts turn negative values into large
            // ones, so one test catches both negative and too-large values: length 10, offset 4
            // and count 7 throw, since 7 > 6.
            if (data == null ? count != 0 : (uint)offset > (uint)data.Length || (uint)count > (uint)(data.Length - offset))
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            // The hash array needs hashSize bytes from hashOffset: a 32-byte array at offset 1
            // fails for SHA-256.
            if ((uint)hashOffset > (uint)hash.Length || hash.Length - hashOffset < hashSize)
            {
                throw new ArgumentOutOfRangeException(nameof(hashOffset));
            }
            // A null or empty data array pins to a null pointer, which the checks above allow only
            // with count 0.
            fixed (byte* dataPtr = data)
            fixed (byte* hashPtr = &hash[hashOffset])
            {
                Native.Check(Native.Methods.EVP_Digest(dataPtr + offset, (UIntPtr)count, hashPtr, out _, digest, IntPtr.Zero));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (context != IntPtr.Zero)
            {
                Native.Methods.EVP_MD_CTX_free(context);
                context = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>MD-5 through OpenSSL.</summary>
    public sealed class EvpMd5 : EvpMessageDigest
    {
        /// <summary>
        /// Fetched once per class, when the class is first used.
        /// </summary>
        private static readonly IntPtr Digest = Native.Methods.EVP_md5();

        public EvpMd5() : base(Digest, 128)
        {
        }

        public static void ComputeHashStatic(byte[] data, int offset, int count, byte[] hash, int hashOffset)
        {
            ComputeHash(Digest, 16, data, offset, count, hash, hashOffset);
        }
    }

    /// <summary>SHA-1 through OpenSSL.</summary>
    public sealed class EvpSha1 : EvpMessageDigest
    {
        private static readonly IntPtr Digest = Native.Methods.EVP_sha1();

        public EvpSha1() : base(Digest, 160)
        {
        }

        public static void ComputeHashStatic(byte[] data, int offset, int count, byte[] hash, int hashOffset)
        {
            ComputeHash(Digest, 20, data, offset, count, hash, hashOffset);
        }
    }

    /// <summary>SHA-256 through OpenSSL.</summary>
    public sealed class EvpSha256 : EvpMessageDigest
    {
        private static readonly IntPtr Digest = Native.Methods.EVP_sha256();

        public EvpSha256() : base(Digest, 256)
        {
        }

        public static void ComputeHashStatic(byte[] data, int offset, int count, byte[] hash, int hashOffset)
        {
            ComputeHash(Digest, 32, data, offset, count, hash, hashOffset);
        }
    }
}
