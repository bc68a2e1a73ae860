using System.Collections.Generic;
using System;
using System.IO;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Renvinex.StoragePlatform.Indexing {
  /// <summary>
  /// Represends a thumbprint, which is a hash plus size in bytes
  /// </summary>
  public struct Thumbprint : IComparer<Thumbprint>, IComparable<Thumbprint>, IEquatable<Thumbprint>, IEqualityComparer<Thumbprint> {
    /// <summary>
    /// The size of an MD5 hash
    /// </summary>
    public const int HASH_SIZE_MD5 = 16;
    /// <summary>
    /// The size of a SHA-256 hash
    /// </summary>
    public const int HASH_SIZE_SHA256 = 32;
    /// <summary>
    /// The size of a compound hash
    /// </summary>
    public const int HASH_SIZE_COMPOUND_SHA256 = HASH_SIZE_SHA256;
    /// <summary>
    /// The size of a compound thumbprint (hash + type + hash info + length bytes)
    /// </summary>
    public const int THUMB_SIZE_COMPOUND = HASH_SIZE_COMPOUND_SHA256 + 1 + 8;
    /// <summary>
    /// The size of a thumbprint using SHA-256 hash
    /// </summary>
    public const int THUMB_SIZE_SHA256 = HASH_SIZE_SHA256 + 8;
    /// <summary>
    /// The size of a legacy MD5 hash
    /// </summary>
    public const int THUMB_SIZE_MD5 = 16 + 8;
    private static readonly byte[] emptyThumbprintBuffer = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };

    /// <summary>
    /// The raw thumbprint bytes.
    /// </summary>
    public readonly byte[] Value;

    /// <summary>
    /// An empty thumbprint
    /// </summary>
    public static readonly Thumbprint Empty = new Thumbprint(null);

    /// <summary>
    /// Gets an instance of a <see cref="Thumbprint"/> that can be used as a comparer if the IComparer&lt;Thumbprint&gt; interface is required.
    /// This is also simpler to use than the default instance constructor, available for testing purpose only.
    /// </summary>
    /// <value>
    /// The comparer.
    /// </value>
    public static readonly Thumbprint Comparer = new Thumbprint(null);

    // log2() that uses a de Bruijn sequence
    // and a table lookup to get the log base 2 of a uint
    private static readonly int[] log2Table = { 0, 9, 1, 10, 13, 21, 2, 29,
        11, 14, 16, 18, 22, 25, 3, 30,
        8, 12, 20, 28, 15, 17, 24, 7,
        19, 27, 23, 6, 26, 5, 4, 31 };

    private static int Log2(uint value) {
      value |= value >> 1;
      value |= value >> 2;
      value |= value >> 4;
      value |= value >> 8;
      value |= value >> 16;

      return log2Table[(int)(value * 0x07c4acddU >> 27)];
    }

    /// <summary>
    /// <para>Gets the hash part (not the whole thumbprint).</para>
    /// <para>Will return null if this is an empty thumbprint or if the thumbprint length is not a known one.</para>
    /// </summary>
    public byte[] Hash {
      get {
        if (Value == null) {
          return null;
        }

        switch (Value.Length) {
          case THUMB_SIZE_COMPOUND:
            return Value.Range(0, HASH_SIZE_SHA256);
          case THUMB_SIZE_SHA256:
            return Value.Range(0, HASH_SIZE_SHA256);
          case THUMB_SIZE_MD5:
            return Value.Range(0, HASH_SIZE_MD5);
          default:
            return null;
        }
      }
    }

    /// <summary>
    /// Gets the <see cref="ThumbprintHash"/> type represented.
    /// <para>Will return <see cref="ThumbprintHash.Empty"/> if this is an empty thumbprint.</para>
    /// </summary>
    public ThumbprintHash HashType {
      get {
        if (Value == null) {
          return ThumbprintHash.Empty;
        }

        switch (Value.Length) {
          case THUMB_SIZE_COMPOUND:
            return ThumbprintHash.CompoundSha256Md5;
          case THUMB_SIZE_SHA256:
            return ThumbprintHash.Sha256;
          case THUMB_SIZE_MD5:
            return ThumbprintHash.Md5;
          default:
            return ThumbprintHash.Empty;
        }
      }
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="Thumbprint"/> is a legacy format; that is, it is 24 bytes long, with an MD-5 and size, with no type.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is legacy format; otherwise, <c>false</c>.
    /// </value>
    public bool IsLegacyFormat => Value?.Length == THUMB_SIZE_MD5; // no type as first byte

    /// <summary>
    /// Gets a value indicating whether this <see cref="Thumbprint"/> is a <see cref="ThumbprintHash.CompoundSha256Md5"/> thumbprint.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is compound hash; otherwise, <c>false</c>.
    /// </value>
    public bool IsCompoundHash => Value?.Length == THUMB_SIZE_COMPOUND;

    /// <summary>
    /// Gets the delta block size from a compound hash; otherwise, returns the default block size of 32768 bytes if not a thumbprint with compound hash.
    /// </summary>
    /// <returns></returns>
    public int GetDeltaBlockSize() {
      if (!IsCompoundHash) {
        return 32768;
      }

      //2^(0~9 + 9) = 512 to 262_144 bytes blocks (256KB)

      return 512 << ((Value[32] & 0xF0)>>4);
    }

    /// <summary>
    /// Gets the size from the last 8 bytes of the thumbprint.
    /// </summary>
    public long Size {
      get {
        return ByteOrderConverter.ToInt64(Value, Value.Length - 8);
      }
    }

    /// <summary>
    /// Gets the <see cref="Size"/> or 0 if not present/<see cref="IsEmpty"/>.
    /// </summary>
    public long SizeOrDefault {
      get {
        // Avoids "index out of range" exception when getting empty thumprint size.
        if (Value == null || Value.Length < 8) {
          return 0;
        }
        return Size;
      }
    }

    /// <summary>
    /// Returns true if the size is unknown, or false otherwise.
    /// </summary>
    public bool SizeIsUnknown {
      get {
        return Value[Value.Length - 8] >> 7 != 0;
      }
    }

    /// <summary>
    /// Returns true if this thumbprint is null or empty (only has size), or false otherwise.
    /// </summary>
    public bool IsEmpty {
      get { return Value == null || Value.Length == 0 + 8; }
    }

    /// <summary>
    /// Gets the full path segment for this thumbprint.
    /// </summary>
    public string GetFileName() {
      byte[] hash = GetHashForFileName();
      if (hash.Length == Thumbprint.THUMB_SIZE_MD5 & Size < 0) {
        return Storage.GetLegacyBucketFileName(Hash, false); // Old transferred files
      }
      else {
        return Storage.GetBucketFileName(hash);
      }
    }

    /// <summary>
    /// Gets the full path segment for this thumbprint.
    /// <para>If the thumbprint is empty, will return a null path.</para>
    /// </summary>
    public string GetFileNameOrDefault() {
      return IsEmpty ? null : GetFileName();
    }

    /// <summary>
    /// Gets the bytes used to generate the filename from the hash (hash part of the thumprint).
    /// </summary>
    /// <returns></returns>
    /// <exception cref="NullReferenceException">If the object is empty.</exception>
    public byte[] GetHashForFileName() {
      if (Value != null) {
        switch (Value.Length) {
          case THUMB_SIZE_COMPOUND: {
            byte[] buffer = new byte[THUMB_SIZE_COMPOUND];
            EvpSha256.ComputeHashStatic(Value, 0, HASH_SIZE_SHA256, buffer, 0); // hash
            Buffer.BlockCopy(Value, 32, buffer, 32, 9); // type + hash size + size
            return buffer;
          }
          case THUMB_SIZE_SHA256: {
            byte[] buffer = new byte[THUMB_SIZE_SHA256];
            EvpSha256.ComputeHashStatic(Value, 0, HASH_SIZE_SHA256, buffer, 0); // hash
            Buffer.BlockCopy(Value, Value.Length - 8, buffer, 32, 8); // size
            return buffer;
          }
          case THUMB_SIZE_MD5:
            return Value; // MD-5 + size except no type as first byte
        }
      }
      throw new NullReferenceException("Thumbprint is empty");
    }

    /// <summary>
    /// Gets the bytes used to generate the filename from the hash (hash part of the thumprint)
    /// or null if the object is <see cref="IsEmpty"/>.
    /// </summary>
    /// <returns></returns>
    public byte[] GetHashForFileNameOrDefault() {
      if (IsEmpty) {
        return null;
      }
      else {
        return GetHashForFileName();
      }
    }

    /// <summary>
    /// Loads the thumbprint from the stream, reading the <see cref="ThumbprintHash"/> type from the first byte.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="sizeOverride">The size override.</param>
    /// <returns></returns>
    public static Thumbprint LoadFromStream(Stream stream, long? sizeOverride = null) {
      ThumbprintHash hashType = (ThumbprintHash)(byte)stream.ReadByte();
      return LoadFromStream(stream, hashType, sizeOverride);
    }

    /// <summary>
    /// Loads the thumbprint from the stream.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="hashType">The <see cref="ThumbprintHash"/> of the data.</param>
    /// <param name="sizeOverride">The size override.</param>
    /// <returns></returns>
    /// <exception cref="ArgumentOutOfRangeException">hashType - Invalid hash type:  + (int)hashType</exception>
    public static Thumbprint LoadFromStream(Stream stream, ThumbprintHash hashType, long? sizeOverride = null) {
      byte[] value;

      switch (hashType) {
        case ThumbprintHash.Empty:
          value = sizeOverride != null ? new byte[8] : stream.ReadBytes(8);
          break;
        case ThumbprintHash.Md5:
          value = new byte[HASH_SIZE_MD5 + 8];
          stream.ReadBuffer(value, 0, sizeOverride == null ? THUMB_SIZE_MD5 : HASH_SIZE_MD5);
          break;
        case ThumbprintHash.Sha256:
          value = new byte[HASH_SIZE_SHA256 + 8];
          stream.ReadBuffer(value, 0, sizeOverride == null ? THUMB_SIZE_SHA256 : HASH_SIZE_SHA256);
          break;
        case ThumbprintHash.CompoundSha256Md5:
          value = new byte[THUMB_SIZE_COMPOUND];
          if (sizeOverride != null) {
            stream.ReadBuffer(value, 0, HASH_SIZE_SHA256 + 1); // Don't read size
          }
          else {
            stream.ReadBuffer(value, 0, THUMB_SIZE_COMPOUND);
          }
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(hashType), Resources.Invalid_hash_type_x + (int)hashType);
      }

      if (sizeOverride != null) {
        ByteOrderConverter.ToBytes(sizeOverride.Value, value, value.Length - 8);
      }

      return new Thumbprint(value);
    }

    /// <summary>
    /// Saves the thumbprint to the stream.
    /// <para>The thumbprint is written the same way the constructor parses it, that is, without the type.</para>
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="writeType">
    /// <para>If true, writes the type (<see cref="HashType"/>).</para>
    /// <para>This is <c>false</c> by default to maintain backwards compatibility, since we should know the <see cref="HashType"/> at any point when writing the thumbprint.</para>
    /// </param>
    public void SaveToStream(Stream stream, bool writeType = false) {
      if (writeType) {
        stream.WriteByte((byte)HashType);
      }

      stream.Write(Value ?? emptyThumbprintBuffer);
    }

    /// <summary>
    /// Initializes the with the specified bytes containing the <see cref="ThumbprintHash"/> type, hash and thumbprint size (field at the end, last 8 bytes) bytes.
    /// <para>The type can be determined from the size (not recommended).</para>
    /// </summary>
    /// <param name="value">The value.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">value</exception>
    public Thumbprint(byte[] value) {
      if (value != null) {
        int length = value.Length;

        // Typed thumbnail = THUMB_SIZE_* | Legacy thumbnail = THUMB_SIZE_MD5 | Empty thumbnail = 8 (size field)
        if (length != THUMB_SIZE_COMPOUND && length != THUMB_SIZE_SHA256 && length != THUMB_SIZE_MD5 && length != 0 + 8) {
          throw new ArgumentOutOfRangeException(nameof(value), Resources.Incorrect_thumbprint_length_x.FormatWith(length));
        }
      }

      this.Value = value;
    }

    /// <summary>
    /// A hash with no <see cref="ThumbprintHash" /> type.
    /// <para>Size = <see cref="HASH_SIZE_MD5" />, SHA-256 = <see cref="HASH_SIZE_SHA256" /></para>
    /// </summary>
    /// <param name="hash">The MD-5/SHA-256 hash.</param>
    /// <param name="size">The size of the file.</param>
    /// <exception cref="System.ArgumentNullException"> hash</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">hash - Incorrect hash length.</exception>
    public Thumbprint(byte[] hash, long size) {
      if (hash == null) {
        throw new ArgumentNullException(nameof(hash));
      }
      // LENGTH: Hash + 8 bytes for the size
      if (hash.Length != HASH_SIZE_MD5 && hash.Length != HASH_SIZE_SHA256) {
        throw new ArgumentOutOfRangeException(nameof(hash), Resources.Incorrect_hash_length);
      }

      var buffer = new byte[hash.Length + 8];
      Buffer.BlockCopy(hash, 0, buffer, 0, hash.Length);
      ByteOrderConverter.ToBytes(size, buffer, hash.Length);

      Value = buffer;
    }

    /// <summary>
    /// Creates a thumbprint for a compound hash with the information bit.
    /// </summary>
    /// <param name="compoundHashInfo">The compound hash information.
    /// <para>The size will typically be <c>2^(INFO[7:4]+9)</c>, and the SHA-256 will <c>2^(INFO[3:0]+9)</c>.</para>
    /// </param>
    /// <param name="hash">The SHA-256 hash.</param>
    /// <param name="size">The size.</param>
    /// <exception cref="System.ArgumentNullException"> hash</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">hash - Incorrect hash length.</exception>
    public Thumbprint(byte compoundHashInfo, byte[] hash, long size) {
      if (hash == null) {
        throw new ArgumentNullException(nameof(hash));
      }
      // LENGTH: hash + 1 byte for info
      //       + 8 bytes for the size
      if (hash.Length != HASH_SIZE_SHA256) { // HASH_SIZE_MD5 doesn't support delta blocks
        throw new ArgumentOutOfRangeException(nameof(hash), Resources.Incorrect_hash_length);
      }

      var buffer = new byte[THUMB_SIZE_COMPOUND];
      Buffer.BlockCopy(hash, 0, buffer, 0, HASH_SIZE_SHA256);
      buffer[HASH_SIZE_SHA256] = compoundHashInfo;
      ByteOrderConverter.ToBytes(size, buffer, HASH_SIZE_SHA256 + 1);

      Value = buffer;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Thumbprint"/> struct as a <see cref="ThumbprintHash.CompoundSha256Md5"/> thumbprint.
    /// <para>Uses <see cref="HASH_SIZE_SHA256"/> and the delta block size is written as a base 2 log of <c>block size - 9</c>.</para>
    /// <para>Therefore, only sizes of 512, 1024, 2048, 4096, 8192, 16384, 32768, 65536, 131072, 262144 can be used.</para>
    /// </summary>
    /// <param name="hash">The SHA-256 hash.</param>
    /// <param name="deltaBlockSize">Size of the delta block.</param>
    /// <param name="size">The size of the file data.</param>
    public Thumbprint(byte[] hash, int deltaBlockSize, long size)
      : this((byte)(((Log2((uint)deltaBlockSize) - 9) << 4) | 4), hash, size) {
    }

    /// <summary>
    /// Compares the objects.
    /// </summary>
    /// <param name="other">The other object.</param>
    /// <returns>Equality.</returns>
    public int CompareTo(Thumbprint other) => Value.CompareTo(other.Value);

    /// <summary>
    /// Compares the objects.
    /// </summary>
    /// <param name="x">The first object.</param>
    /// <param name="y">The second object.</param>
    /// <returns>Equality.</returns>
    public int Compare(Thumbprint x, Thumbprint y) => x.Value.CompareTo(y.Value);

    /// <summary>
    /// Determines whether the current object is equal to the specified one.
    /// </summary>
    /// <param name="other">The other object.</param>
    /// <returns>Equality.</returns>
    public bool Equals(Thumbprint other) => Value.ContentsEquals(other.Value);

    /// <summary>
    /// Returns a short string representation of this thumbprint.
    /// </summary>
    /// <param name="includeFileName">If true, include the file name in the string representation.</param>
    public string ToShortString(bool includeFileName = true) {
      if (Value == null) {
        return "<null>";
      }
      string fileName = includeFileName ? ", file = " + GetFileNameOrDefault() : string.Empty;
      switch (HashType) {
        case ThumbprintHash.Empty:
          return "None";
        case ThumbprintHash.Md5:
          return $"MD-5 = {Value.ToHex(0, 4)}..., Size = {Size}" + fileName;
        case ThumbprintHash.Sha256:
          return $"SHA-256 = {Value.ToHex(0, 4)}..., Size = {Size}" + fileName;
        case ThumbprintHash.CompoundSha256Md5:
          return $"Compound = {Value.ToHex(0, 4)}..., BlockSize = {GetDeltaBlockSize()}, Size = {Size}" + fileName;
        default:
          return "<out of range>";
      }
    }

    /// <summary>
    /// Returns a long string representation of this thumbprint.
    /// </summary>
    public string ToLongString() {
      if (Value == null) {
        return "<null>";
      }
      switch (HashType) {
        case ThumbprintHash.Empty:
          return "None";
        case ThumbprintHash.Md5:
          return $"MD-5 = {Value.ToHex(0, HASH_SIZE_MD5)}, Size = {Size}, file = {GetFileNameOrDefault()}";
        case ThumbprintHash.Sha256:
          return $"SHA-256 = {Value.ToHex(0, HASH_SIZE_SHA256)}, Size = {Size}, file = {GetFileNameOrDefault()}";
        case ThumbprintHash.CompoundSha256Md5:
          return $"Compound = {Value.ToHex(0, 32)}, BlockSize = {GetDeltaBlockSize()}, Size = {Size}, file = {GetFileNameOrDefault()}";
        default:
          return "<out of range>";
      }
    }

    /// <summary>
    /// Returns a string that represents this thumbprint.
    /// </summary>
    public override string ToString() => ToShortString(true);

    /// <summary>
    /// Determines whether the specified <see cref="object" />, is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj) {
      if (obj is byte[] valueAsBytes) {
        return Value.ContentsEquals(valueAsBytes); // Support for previous Thumbprint usages as byte[]
      }
      else if (obj is Thumbprint thumbPrint) {
        return this.Equals(thumbPrint);
      }
      else {
        return base.Equals(obj);
      }
    }

    /// <summary>
    /// <para>Returns a hash code for this by reading the first 4 bytes of the value as an integer.</para>
    /// </summary>
    public override int GetHashCode() {
      if (Value == null) {
        return 0;
      }
      if (Value.Length < 4) { // smallest value is empty thumbnail, no less than 8 bytes
        int h = 0;
        for (int i = 0; i < Value.Length; i++) {
          h = h * 256 + Value[i];
        }
        return h;
      }
      return BitConverter.ToInt32(Value, 0);
    }

    /// <summary>
    /// Determines whether the two objects are equal.
    /// </summary>
    /// <param name="a">A.</param>
    /// <param name="b">The b.</param>
    /// <returns>Equality.</returns>
    public static bool operator ==(Thumbprint a, Thumbprint b) => a.Equals(b);

    /// <summary>
    /// Determines whether the two objects are different.
    /// </summary>
    /// <param name="a">A.</param>
    /// <param name="b">The b.</param>
    /// <returns>Equality.</returns>
    public static bool operator !=(Thumbprint a, Thumbprint b) => !a.Equals(b);

    /// <summary>
    /// Converts from byte[] to <see cref="Thumbprint"/>.
    /// </summary>
    /// <param name="bytes">The value.</param>
    public static implicit operator Thumbprint(byte[] bytes) => new Thumbprint(bytes);

    /// <summary>
    /// Converts from <see cref="Thumbprint"/> to byte[].
    /// </summary>
    /// <param name="thumbprint">The <see cref="Thumbprint"/> value.</param>
    public static implicit operator byte[] (Thumbprint thumbprint) {
      return thumbprint.Value;
    }

    /// <summary>
    /// Returns true if the hash parts are the same (including <see cref="ThumbprintHash"/> type and hash data bytes, excluding size).
    /// </summary>
    /// <param name="otherHash">The other hash (part of thumbprint), which can be retrieved using <see cref="Hash"/> if the other is a thumbprint.</param>
    public bool HashEquals(byte[] otherHash) {
      return Hash.ContentsEquals(otherHash);
    }

    /// <summary>
    /// Returns true if the hash parts are the same (excluding size).
    /// </summary>
    /// <param name="other">The other thumbprint container hash part.</param>
    public bool HashEquals(Thumbprint other) {
      return Value.ContentsEquals(0, other.Value, 0, Value.Length - 8);
    }

    /// <summary>
    /// Calculates the hash's actual size in bytes without any metadata (little endian).
    /// </summary>
    /// <param name="hash">The hash type.</param>
    /// <exception cref="ArgumentOutOfRangeException" />
    public static int CalcHashSize(ThumbprintHash hash) {
      switch (hash) {
        case ThumbprintHash.Empty:
          return 0;
        case ThumbprintHash.Md5:
          return HASH_SIZE_MD5;
        case ThumbprintHash.Sha256:
          return HASH_SIZE_SHA256;
        case ThumbprintHash.CompoundSha256Md5:
          return HASH_SIZE_COMPOUND_SHA256;
        default:
          throw new ArgumentOutOfRangeException(nameof(hash));
      }
    }

    /// <summary>
    /// Determines whether the specified object is equal to another.
    /// </summary>
    /// <param name="x">The <see cref="Thumbprint"/> x.</param>
    /// <param name="y">The <see cref="Thumbprint"/> y.</param>
    public bool Equals(Thumbprint x, Thumbprint y) => x.Equals(y);

    /// <summary>
    /// Returns the object's hash code.
    /// </summary>
    /// <param name="obj">The <see cref="Thumbprint"/>.</param>
    public int GetHashCode(Thumbprint obj) => obj.GetHashCode();

    /// <summary>
    /// Gets the compound hash information only if the <see cref="ThumbprintHash"/> type is a <see cref="ThumbprintHash.CompoundSha256Md5"/>.
    /// </summary>
    public byte GetCompoundHashInfo() {
      if (HashType != ThumbprintHash.CompoundSha256Md5) {
        throw new Exception($"Only {nameof(ThumbprintHash.CompoundSha256Md5)} has compound hash info.");
      }
      return Value[32];
    }
  }
}
