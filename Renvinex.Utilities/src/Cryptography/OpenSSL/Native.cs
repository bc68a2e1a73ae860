/*
 * Binds the machine's libcrypto through DllImport and picks the library file at run time. The
 * first use of Native or Native.Methods runs EnsureLoaded. That installs a resolver that tries
 * several platform file names and then loads the default and legacy providers. Check and
 * CheckPointer turn OpenSSL failure results into a CryptographicException carrying the text from
 * OpenSSL's error queue.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Renvinex.Utilities.Cryptography.OpenSSL
{
    /// <summary>
    /// The binding to the machine's OpenSSL 3 libcrypto. Blowfish lives in OpenSSL 3's legacy
    /// provider, so the legacy provider is loaded beside the default one.
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// The name in every DllImport below; Resolve answers only this name.
        /// </summary>
        internal const string LibraryName = "libcrypto";

        /// <summary>
        /// Tried in order, and the first one that loads wins.
        /// </summary>
        private static readonly string[] LibraryCandidates =
        {
            "libcrypto.so.3", "libcrypto.so", "libcrypto.3.dylib", "libcrypto-3-x64.dll", "libcrypto-3.dll"
        };

        private static readonly object initLock = new object();
        private static bool initialised;

        /// <summary>
        /// Both static constructors call this, so the resolver is in place whichever class is
        /// touched first.
        /// </summary>
        static Native()
        {
            EnsureLoaded();
        }

        /// <summary>
        /// Points the "libcrypto" imports of this assembly at the installed library and loads the
        /// providers once.
        /// </summary>
        internal static void EnsureLoaded()
        {
            lock (initLock)
            {
                if (initialised)
                {
                    return;
                }
                // Set before the native calls below: they can run the static constructor of
                // Methods, which calls EnsureLoaded again on the same thread. The lock is
                // re-entrant, so only this flag stops the nested call.
                initialised = true;
                // An assembly can have only one resolver; a second call throws
                // InvalidOperationException.
                NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
                // In OpenSSL 3, loading a provider explicitly stops the default one from loading
                // by itself, so it is loaded explicitly next to legacy.
                Methods.OSSL_PROVIDER_load(IntPtr.Zero, "default");
                Methods.OSSL_PROVIDER_load(IntPtr.Zero, "legacy");
            }
        }

        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Any other name returns zero, which leaves it to the runtime's usual lookup.
            if (libraryName != LibraryName)
            {
                return IntPtr.Zero;
            }
            foreach (string candidate in LibraryCandidates)
            {
                if (NativeLibrary.TryLoad(candidate, assembly, searchPath, out IntPtr handle))
                {
                    return handle;
                }
            }
            // Zero lets the runtime fall back to its default probing.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Throws the last error of OpenSSL's error queue (and clears the queue).
        /// </summary>
        /// <exception cref="CryptographicException">Always.</exception>
        public static void ThrowOnOpenSslError()
        {
            // Takes the earliest error off the queue; an empty queue keeps the generic message.
            ulong error = Methods.ERR_get_error();
            string message = "OpenSSL error";
            if (error != 0)
            {
                var buffer = new byte[256];
                // OpenSSL cuts the text to fit the 256 bytes and ends it with a zero byte.
                Methods.ERR_error_string_n(error, buffer, (UIntPtr)buffer.Length);
                // The text ends at the first zero byte, or uses the whole buffer if there is none.
                int end = Array.IndexOf(buffer, (byte)0);
                message = Encoding.ASCII.GetString(buffer, 0, end < 0 ? buffer.Length : end);
                // Empties the queue so that the remaining errors are not reported by a later call.
                while (Methods.ERR_get_error() != 0)
                {
                }
            }
            throw new CryptographicException(message);
        }

        /// <summary>Throws the OpenSSL error when a call returned a result other than 1.</summary>
        internal static void Check(int result)
        {
            // The wrapped calls return 1 on success, so 0 or a negative value throws.
            if (result != 1)
            {
                ThrowOnOpenSslError();
            }
        }

        internal static IntPtr CheckPointer(IntPtr result)
        {
            if (result == IntPtr.Zero)
            {
                ThrowOnOpenSslError();
            }
            return result;
        }

        public static class Methods
        {
            public const int EVP_CTRL_GCM_SET_IVLEN = 0x9;
            /// <summary>
            /// Passed by EvpCipherTransform.GetTag and SetTag to EVP_CIPHER_CTX_ctrl.
            /// </summary>
            public const int EVP_CTRL_GCM_GET_TAG = 0x10;
            public const int EVP_CTRL_GCM_SET_TAG = 0x11;

            static Methods()
            {
                EnsureLoaded();
            }

            [DllImport(LibraryName)] public static extern IntPtr OSSL_PROVIDER_load(IntPtr libraryContext, string name);
            [DllImport(LibraryName)] public static extern ulong ERR_get_error();
            [DllImport(LibraryName)] public static extern void ERR_error_string_n(ulong error, byte[] buffer, UIntPtr length);

            /// <summary>
            /// These return cipher descriptors held by OpenSSL that the caller does not free; the
            /// Blowfish ones need the legacy provider.
            /// </summary>
            [DllImport(LibraryName)] public static extern IntPtr EVP_aes_256_cbc();
            [DllImport(LibraryName)] public static extern IntPtr EVP_aes_256_ecb();
            [DllImport(LibraryName)] public static extern IntPtr EVP_aes_256_gcm();
            [DllImport(LibraryName)] public static extern IntPtr EVP_bf_cbc();
            [DllImport(LibraryName)] public static extern IntPtr EVP_bf_ecb();

            [DllImport(LibraryName)] public static extern IntPtr EVP_CIPHER_CTX_new();
            [DllImport(LibraryName)] public static extern void EVP_CIPHER_CTX_free(IntPtr ctx);
            [DllImport(LibraryName)] public static extern int EVP_CIPHER_CTX_set_key_length(IntPtr ctx, int keyLength);
            [DllImport(LibraryName)] public static extern int EVP_CIPHER_CTX_set_padding(IntPtr ctx, int padding);
            [DllImport(LibraryName)] public static extern int EVP_CIPHER_CTX_ctrl(IntPtr ctx, int type, int arg, IntPtr ptr);
            [DllImport(LibraryName)] public static extern unsafe int EVP_CipherInit_ex(IntPtr ctx, IntPtr cipher, IntPtr engine, byte* key, byte* iv, int encrypt);
            [DllImport(LibraryName)] public static extern unsafe int EVP_CipherUpdate(IntPtr ctx, byte* output, out int outputLength, byte* input, int inputLength);
            [DllImport(LibraryName)] public static extern unsafe int EVP_CipherFinal_ex(IntPtr ctx, byte* output, out int outputLength);

            [DllImport(LibraryName)] public static extern IntPtr EVP_md5();
            [DllImport(LibraryName)] public static extern IntPtr EVP_sha1();
            [DllImport(LibraryName)] public static extern IntPtr EVP_sha256();
            [DllImport(LibraryName)] public static extern IntPtr EVP_MD_CTX_new();
            [DllImport(LibraryName)] public static extern void EVP_MD_CTX_free(IntPtr ctx);
            [DllImport(LibraryName)] public static extern int EVP_DigestInit_ex(IntPtr ctx, IntPtr type, IntPtr engine);
            [DllImport(LibraryName)] public static extern unsafe int EVP_DigestUpdate(IntPtr ctx, byte* data, UIntPtr count);
            [DllImport(LibraryName)] public static extern unsafe int EVP_DigestFinal_ex(IntPtr ctx, byte* hash, out uint size);
            /// <summary>
            /// One-shot digest: it needs no context, and ComputeHash discards the written length.
            /// </summary>
            [DllImport(LibraryName)] public static extern unsafe int EVP_Digest(byte* data, UIntPtr count, byte* hash, out uint size, IntPtr type, IntPtr engine);
        }
    }
}
