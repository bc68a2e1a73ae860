/*
 * Delegates the CRC-32 update to the CRC_Update export of Native.dll, passing a pinned pointer
 * into the array. Seeding and final complementing come from the base class, as in the managed
 * version.
 */
using System;
using System.Runtime.InteropServices;

namespace Renvinex.Utilities.Cryptography
{
	public sealed class Crc32Native: Crc32
	{
		[DllImport("Native.dll", EntryPoint = "CRC_Update", CallingConvention = CallingConvention.Cdecl)]
		[return:MarshalAs(UnmanagedType.U4)]
		private static extern uint CRC_Update ([MarshalAs (UnmanagedType.U4)] uint crc, IntPtr buffer, [MarshalAs (UnmanagedType.U4)] uint count);

		public Crc32Native ()
		{
			Initialize ();
		}

		public static uint Compute (byte[] buffer, int offset, int count)
		{
			return ~Update (CRC_SEED, buffer, offset, count);
		}

		public override void Update (byte[] buffer, int offset, int count)
		{
			RunningValue = Update (RunningValue, buffer, offset, count);
		}

		private static uint Update (uint crc, byte[] buffer, int offset, int count)
		{
			// Returning early on zero avoids taking &buffer[offset], which throws when offset
			// equals the array length.
			if (count == 0) {
				return crc;
			}
			if (count < 0) {
				throw new ArgumentException ("'count' must be greater or equal than 0", nameof(count));
			}

			unsafe {
				fixed (byte *ptr = &buffer[offset]) {
					return CRC_Update(crc, (IntPtr)ptr, (uint)count);
				}
			}
		}
	}
}
