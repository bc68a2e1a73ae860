/*
 * Computes CRC-32 in unsafe managed code using slicing-by-8. A static table of eight 256-entry
 * slices lets the main loop fold eight bytes per step. Byte-wise steps before it align the pointer
 * to four bytes, and byte-wise steps after it handle the tail.
 */
using System;

namespace Renvinex.Utilities.Cryptography
{
	public sealed class Crc32Managed: Crc32
	{
		private const uint CRCPOLY = 0xEDB88320; // reversed 0x04C11DB7

		public Crc32Managed ()
		{
			Initialize ();
		}

		public static uint Compute (byte[] buffer, int offset, int count)
		{
			// One-shot form: it seeds, folds and complements, giving the same result as Value on a
			// fresh instance after a single Update.
			return ~Update (CRC_SEED, buffer, offset, count);
		}

		public override void Update (byte[] buffer, int offset, int count)
		{
			RunningValue = Update (RunningValue, buffer, offset, count);
		}

		private static uint Update (uint crc, byte[] buffer, int offset, int count)
		{
			if (count == 0) {
				return crc;
			}
			if (count < 0) {
				throw new ArgumentException ("'count' must be greater or equal than 0", nameof(count));
			}

			unsafe {
				fixed (byte *ptr = &buffer[offset]) {
					return Update(crc, ptr, (uint)count);
				}
			}
		}

		static readonly uint[] g_crc_slicing = GetSlicingArray();

		private static uint[] GetSlicingArray()
		{
			var flat = new uint[8 * 256];

			// same algorithm than crc32_bitwise
			for (uint i = 0; i <= 0xFF; i++) {
				uint crc = i;

				for (uint j = 0; j < 8; j++) {
					// (crc & 1) - 1 is 0 when the low bit is 1 and all ones otherwise. Its
					// complement therefore mixes in CRCPOLY only when the shifted-out bit is 1,
					// without a branch.
					crc = (crc >> 1) ^ (CRCPOLY & ~((crc & 1) - 1));
				}

				flat[i] = crc;
			}

			// ... and the following slicing-by-8 algorithm (from Intel):
			// http://www.intel.com/technology/comms/perfnet/download/CRC_generators.pdf
			// http://sourceforge.net/projects/slicing-by-8/

			for (uint slice = 0x00; slice <= 0xFF; slice++) {
				uint previous = flat[slice];

				for (uint index = 1; index < 8; index++) {
					// Slice index holds the CRC of byte slice followed by index zero bytes. It
					// extends the previous slice by one more byte through the base table.
					previous = flat[previous & 0xFF] ^ (previous >> 8);
					flat[(int)(index << 8) + (int)slice] = previous;
				}
			}

			return flat;
		}

		private static unsafe uint Update (uint crc, byte *buf, uint len)
		{
			// Counts the bytes needed to reach a 4-byte-aligned address. For example, an address
			// ending in 5 gives (4 - 5) & 3 = 3; the count is then capped at len.
			var initial_bytes = ((4 - (uint)(long)buf) & 0x3);
			if (initial_bytes > 0) {
				initial_bytes = (initial_bytes < len) ? initial_bytes : len;
				len -= initial_bytes;

				while (initial_bytes > 0) {
					crc = g_crc_slicing[((crc ^ *buf++) & 0xFF)] ^ (crc >> 8);
					initial_bytes--;
				}
			}

			for (uint i = len / 8; i > 0; i--) {
				// On a little-endian read, the word's low byte is the first buffer byte, so this
				// XOR matches the byte-wise step. These four bytes use slices 7 to 4 because more
				// bytes follow them.
				crc ^= *((uint*)buf);
				buf += 4;

				uint high = *((uint*)buf);
				buf += 4;

				crc = g_crc_slicing[0x700 + ((crc >> 00) & 0xFF)] ^
				      g_crc_slicing[0x600 + ((crc >> 8) & 0xFF)] ^
				      g_crc_slicing[0x500 + ((crc >> 16) & 0xFF)] ^
				      g_crc_slicing[0x400 + ((crc >> 24))] ^
				      g_crc_slicing[0x300 + ((high >> 00) & 0xFF)] ^
				      g_crc_slicing[0x200 + ((high >> 8) & 0xFF)] ^
				      g_crc_slicing[0x100 + ((high >> 16) & 0xFF)] ^
				      g_crc_slicing[0x000 + ((high >> 24))];
			}

			// Keeps the 0 to 7 bytes left over by the eight-byte loop.
			len &= 7;

			while (len > 0) {
				crc = g_crc_slicing[((crc ^ *buf++) & 0xFF)] ^ (crc >> 8);
				len--;
			}

			return crc;
		}
	}
}
