/*
 * Holds the optional extra data of an index entry: a 5-byte header (one type byte and a 4-byte
 * attribute value) followed by an application payload. LoadFromStream reads the header and puts
 * the payload in a pooled buffer. ToBase64 re-encodes header and payload, and ReturnDataBuffer or
 * Dispose gives the pooled buffer back.
 */
using System;
using System.IO;
using Renvinex.Utilities;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen2
{
	public class ExtraData : IDisposable
	{
		private const int INIT_LENGTH = 5;

		private static readonly byte[] emptyByteArray = new byte[0];

		public byte Type;
		public int Attributes;
		
		/// <summary>
		/// Extra data that is specific to the applications
		/// </summary>
		public byte[] Data { get; private set; }

		/// <summary>
		/// The payload size in bytes. ToBase64 copies this many bytes, so use it rather than
		/// Data.Length.
		/// </summary>
		public int DataLength;
		public int TotalLength => DataLength + INIT_LENGTH;

		/// <summary>
		/// True only for buffers taken from BufferManager. The shared empty array is never
		/// returned.
		/// </summary>
		private bool returnBuffer;

		public void SetData(byte[] buffer, bool returnPooledBuffer = true)
		{
			this.Data = buffer;
			this.returnBuffer = returnPooledBuffer;
		}

		public static void LoadFromStream(Stream stream, int extraLength, IndexMetaEntry metaEntry,
			byte[] scratchBuffer)
		{
			// Zero means the entry has no extra data, and 1 to 4 bytes cannot hold the header, so
			// they throw. Example: 12 bytes give a 5-byte header and DataLength 7. scratchBuffer
			// must hold at least 5 bytes.
			if (extraLength == 0)
			{
				metaEntry.ExtraData = null;
				return;
			}

			if (extraLength < INIT_LENGTH)
			{
				throw new ArgumentException(
					"Unexpected Extra Data length of {0} for entry {1}".FormatWith(extraLength, metaEntry),
					nameof(extraLength));
			}

			stream.ReadBuffer(scratchBuffer, 0, INIT_LENGTH);
			extraLength -= INIT_LENGTH;

			metaEntry.ExtraData = new ExtraData
			{
				Type = scratchBuffer[0],
				Attributes = ByteOrderConverter.ToInt32(scratchBuffer, 1),
				DataLength = extraLength
			};

			if (extraLength > 0)
			{
				var buffer = BufferManager.TakeBuffer(extraLength);
				stream.ReadBuffer(buffer, 0, extraLength);
				metaEntry.ExtraData.SetData(buffer);
			}
			else
			{
				metaEntry.ExtraData.SetData(emptyByteArray, false);
			}
		}

		public string ToBase64()
		{
			var totalLength = INIT_LENGTH + DataLength;
			// Header and payload are assembled in a pooled buffer. Only totalLength bytes are
			// encoded, and the buffer is returned afterwards.
			var buffer = BufferManager.TakeBuffer(totalLength);
			buffer[0] = Type;
			ByteOrderConverter.ToBytes(Attributes, ByteOrder.BigEndian, buffer, 1);
			if ((DataLength > 0) && (Data != null))
				Buffer.BlockCopy(Data, 0, buffer, INIT_LENGTH, DataLength);
			var base64 = Renvinex.Utilities.Strings.Conversion.ToBase64(buffer, 0, totalLength);
			BufferManager.ReturnBuffer(ref buffer);
			return base64;
		}

		public void ReturnDataBuffer()
		{
			// Data is cleared after it is returned, so a second call, such as Dispose after an
			// explicit return, does nothing.
			if ((returnBuffer) && (Data != null) && (Data.Length > 0))
			{
				var bufferToReturn = Data;
				BufferManager.ReturnBuffer(ref bufferToReturn);
				Data = null;
			}
		}

		#region Implementation of IDisposable

		public void Dispose()
		{
			ReturnDataBuffer();
		}

		#endregion
	}
}
