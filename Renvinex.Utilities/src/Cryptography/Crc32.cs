/*
 * Base for CRC-32 hash algorithms. Subclasses supply Update, which folds bytes into RunningValue.
 * HashCore forwards to Update, and HashFinal emits the complemented value as four big-endian
 * bytes.
 */
using System.Security.Cryptography;

namespace Renvinex.Utilities.Cryptography
{
	public abstract class Crc32: HashAlgorithm
	{
		protected const uint CRC_SEED = 0xFFFFFFFF;

		public abstract void Update (byte[] buffer, int offset, int count);

		public override void Initialize ()
		{
			RunningValue = CRC_SEED;
		}

		protected override void HashCore (byte[] array, int ibStart, int cbSize)
		{
			Update (array, ibStart, cbSize);
		}

		protected override byte[] HashFinal ()
		{
			return ByteOrderConverter.GetBytes (Value, ByteOrder.BigEndian);
		}

		public override int HashSize
		{
			get { return 32; }
		}

		/// <summary>
		/// Value is the complement of RunningValue, so setting it resumes a CRC from a finished
		/// checksum.
		/// </summary>
		public uint Value {
			get {
				return ~RunningValue;
			}
			set {
				RunningValue = ~value;
			}
		}

		protected uint RunningValue = CRC_SEED;
	}
}
