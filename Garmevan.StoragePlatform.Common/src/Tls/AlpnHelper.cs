using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Garmevan.StoragePlatform.Common.Tls
{
    // See http://tools.ietf.org/html/rfc5246#section-7.4.1.4 for where these come from.
    internal static class AlpnHelper
    {
        // Size of two-byte protocol version field.
        private const int ProtocolVersionSize = 2;

        // Size of three-byte UInt24 field.
        private const int UInt24Size = 3;

        // Size of Random field in ClientHello handshake message.
        private const int RandomSize = 32;

        private enum ContentType : byte
        {
            Handshake = 22
        }

        private enum HandshakeType : byte
        {
            ClientHello = 1
        }

        private enum ExtensionType : ushort
        {
            ApplicationLayerProtocolNegotiation = 16
        }

        public static ReadOnlySpan<byte> GetAlpnNames(byte[] clientHello, int offset, int length)
        {
            return GetAlpnNamesFromSslPlainText(new ReadOnlySpan<byte>(clientHello, offset, length));
        }

        private static readonly IdnMapping s_idnMapping = CreateIdnMapping();
        private static readonly Encoding s_encoding = CreateEncoding();

        // TLS record version is ignored, the protocol version sent in the "ClientHello" is the authoritative
        // version. As per RFC section 5.1:
        // "This field is deprecated.... Servers MUST accept any value {03,XX} as the record layer version number."
        // Below is a partial TLS record structure for a "ClientHello" messsage. See RFC for full structure.
        // Byte 0     = content type (should be 22 for Handshake record)
        // Bytes 1-2  = version
        // Bytes 3-4  = length
        // Byte 5     = HandshakeType (should be 1 for ClientHello)
        // Bytes 6-8  = Length (should be same value as "length" above)
        // Bytes 9-10 = Client-selected version (should match "version" above)
        // Bytes 11-42= Random (ignored)
        // Byte 43    = SessionID length [0-32] (unused)
        // Bytes 44-…2= remaining SessionID data (unused)
        // Next 2     = CipherSuites length  [2-2^16](assumed to be empty/ignored)
        // Next n     = remaining CipherSuites data (assumed to be empty/ignored)
        // Next 1     = CompressionMethods length [1-255](assumed to be empty/ignored)
        // Next n     = remaining CompressionMethods data (assumed to be empty/ignored)
        // Next 2     = ProtocolExtensionsData length [0-2^16]
        // Next n     = each extension… + matching length
        //
        // Each protocol extension consists of
        // Bytes  0-1 = Extension type
        // Bytes 2-3 = Length of extension data (Can be 0)
        // Next n    = extension data

        /// <summary>
        /// Parses the given byte array of an SSL request for the ALPN extension data
        /// </summary>
        /// <param name="sslPlainText">Byte array of an SSL request</param>
        /// <returns>
        /// The data of the ALPN extension found in the request, or an empty span if there is none
        /// or the request is malformed.
        /// </returns>
        private static ReadOnlySpan<byte> GetAlpnNamesFromSslPlainText(ReadOnlySpan<byte> sslPlainText)
        {
            if (sslPlainText.Length < 5 || sslPlainText[0] != (byte)ContentType.Handshake)
            {
                return ReadOnlySpan<byte>.Empty;
            }

            int length = ReadUInt16BigEndian(sslPlainText.Slice(3)); // Bytes 3-4 hold the record length
            ReadOnlySpan<byte> sslHandshake = sslPlainText.Slice(5);

            if (length != sslHandshake.Length)
            {
                return ReadOnlySpan<byte>.Empty;
            }

            return GetAlpnFromSslHandshake(sslHandshake);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ushort ReadUInt16BigEndian(ReadOnlySpan<byte> bytes)
        {
            return (ushort)((bytes[0] << 8) | bytes[1]);
        }

        private static ReadOnlySpan<byte> GetAlpnFromSslHandshake(ReadOnlySpan<byte> sslHandshake)
        {
            if (sslHandshake.Length < 4 || sslHandshake[0] != (byte)HandshakeType.ClientHello)
            {
                return ReadOnlySpan<byte>.Empty;
            }

            int length = ReadUInt24BigEndian(sslHandshake.Slice(1)); // Skip handshake type
            ReadOnlySpan<byte> clientHello = sslHandshake.Slice(4);

            if (clientHello.Length != length)
            {
                return ReadOnlySpan<byte>.Empty;
            }

            return GetAlpnFromClientHello(clientHello);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int ReadUInt24BigEndian(ReadOnlySpan<byte> bytes)
        {
            return (bytes[0] << 16) | (bytes[1] << 8) | bytes[2];
        }

        private static ReadOnlySpan<byte> GetAlpnFromClientHello(ReadOnlySpan<byte> clientHello)
        {
            // 2 bytes for version, and SessionIdLength below
            ReadOnlySpan<byte> remainingBytes = SkipBytes(clientHello, ProtocolVersionSize + RandomSize);

            // Ignore client-selected protocol version as well as "Random" fields above.
            remainingBytes = SkipOpaqueType1(remainingBytes); // skip SessionId

            remainingBytes = SkipOpaqueType2(remainingBytes, out bool invalid); // Skip CipherSuites

            remainingBytes = SkipOpaqueType1(remainingBytes); // Skip CompressionMethods.

            // remainingBytes now points to extensions.

            if (remainingBytes.Length < 2)
            {
                return ReadOnlySpan<byte>.Empty;
            }

            int protocolExtensionsDataLength = ReadUInt16BigEndian(remainingBytes);

            remainingBytes = SkipBytes(remainingBytes, 2); // Skip protocol extension length
            if (protocolExtensionsDataLength != remainingBytes.Length)
            {
                return ReadOnlySpan<byte>.Empty;
            }

            ReadOnlySpan<byte> selectedNames = ReadOnlySpan<byte>.Empty;
            while (!remainingBytes.IsEmpty)
            {
                ReadOnlySpan<byte> names = GetAlpnFromExtension(remainingBytes, out remainingBytes, out bool extensionInvalid);

                if (extensionInvalid)
                {
                    // Bad protocol extension encoding
                    return null;
                }

                if (selectedNames != null && names != null)
                {
                    return null; // Duplicate extensions.
                }

                if (names != null)
                {
                    selectedNames = names;
                }
            }

            return selectedNames;
        }

        /// <summary>
        /// Analyzes a TLS extension of the "Client Hello" message to extract the ALPN extension.
        /// If the passed extension is the ALPN extension, returns the data of the ALPN extension. Always returns an updated
        /// buffer which does not contain this extension.
        /// </summary>
        /// <param name="extension">The extension to analyze.</param>
        /// <param name="remainingBytes">
        /// The bytes that remain after removing this extension. If the extension is invalid, this array will be empty.
        /// </param>
        /// <param name="invalid">Set to <c>true</c> if the passed extension is invalid.</param>
        /// <returns>
        /// The data of the ALPN extension. If the passed extension is not the ALPN extension, returns
        /// an empty span.
        /// </returns>
        /// <remarks>
        /// <para>See RFC 7301 for the definition of the ALPN extension.</para>
        /// </remarks>
        private static ReadOnlySpan<byte> GetAlpnFromExtension(ReadOnlySpan<byte> extension, out ReadOnlySpan<byte> remainingBytes, out bool invalid)
        {
            if (extension.Length < 2)
            {
                remainingBytes = ReadOnlySpan<byte>.Empty;
                invalid = true;
                return ReadOnlySpan<byte>.Empty;
            }

            var type = (ExtensionType)ReadUInt16BigEndian(extension);

            // 2 bytes for the type, 2 additional bytes for named extension skip below.
            ReadOnlySpan<byte> namedExtension = extension.Slice(2);

            if (type == ExtensionType.ApplicationLayerProtocolNegotiation)
            {
                // ApplicationLayerProtocolNegotiationExtension is OpaqueType2 + 2 bytes of length
                remainingBytes = SkipOpaqueType2(namedExtension, out invalid);
                if (invalid)
                {
                    return ReadOnlySpan<byte>.Empty;
                }

                int applicationLayerProtocolNegotiationExtensionLength = ReadUInt16BigEndian(namedExtension);
                return namedExtension.Slice(2, applicationLayerProtocolNegotiationExtensionLength);
            }

            remainingBytes = SkipOpaqueType2(namedExtension, out invalid);
            return ReadOnlySpan<byte>.Empty;
        }

        private static ReadOnlySpan<byte> SkipBytes(ReadOnlySpan<byte> bytes, int numberOfBytesToSkip)
        {
            if (numberOfBytesToSkip >= bytes.Length)
            {
                return ReadOnlySpan<byte>.Empty;
            }

            // We only use numberOfBytesToSkip for a known number of bytes, so we do not expect to
            // use a value that would be negative (e.g. by upcasting a value to the arg type).
            return bytes.Slice(numberOfBytesToSkip);
        }

        // From RFC: Values listed as OpaqueType1 are preceded by a single length byte, a value in [0-255]
        private static ReadOnlySpan<byte> SkipOpaqueType1(ReadOnlySpan<byte> bytes)
        {
            // Bytes 0    = length
            // Bytes 1-… = opaque type bytes.
            if (bytes.Length < 1)
            {
                return ReadOnlySpan<byte>.Empty;
            }
            byte opaqueTypeLength = bytes[0];
            int bytesToSkip = 1 + opaqueTypeLength; // Skip the length.
            return SkipBytes(bytes, bytesToSkip);
        }

        // From RFC: Values listed as OpaqueType2 are preceded by a two-byte length: [0-2^16].
        // Returns the remainder of bytes and whether bytes are considered malformed, 
        // for example if length indicates that there are not enough bytes in bytes.
        private static ReadOnlySpan<byte> SkipOpaqueType2(ReadOnlySpan<byte> bytes, out bool invalid)
        {
            if (bytes.Length < 2)
            {
                invalid = true;
                return ReadOnlySpan<byte>.Empty;
            }

            // Bytes 0-1    = length
            // Bytes 2-…  = opaque type bytes.
            int opaqueTypeLength = ReadUInt16BigEndian(bytes);
            int bytesToSkip = 2 + opaqueTypeLength; // Skip 2 length bytes.
            invalid = bytes.Length < bytesToSkip;
            if (invalid)
            {
                return ReadOnlySpan<byte>.Empty;
            }
            return bytes.Slice(bytesToSkip);
        }

        private static IdnMapping CreateIdnMapping()
        {
            var idnMapping = new IdnMapping();
            idnMapping.AllowUnassigned = true;
            return idnMapping;
        }

        private static Encoding CreateEncoding()
        {
            return Encoding.GetEncoding("utf-8", new EncoderExceptionFallback(), new DecoderExceptionFallback());
        }
    }
}
