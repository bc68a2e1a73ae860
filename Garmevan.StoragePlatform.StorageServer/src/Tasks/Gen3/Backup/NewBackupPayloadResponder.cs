/*
 * Writes binary response frames to a client stream while a backup payload is processed. Each frame
 * is a response code byte, a flag byte (1 critical, 0 optional), a 4-byte data length and then the
 * data. Fixed-size frames are built in one shared 22-byte buffer, so calls on one instance must
 * not overlap. Error frames have variable length and are built in a separate memory stream.
 */
using System;
using System.IO;
using System.Net;
using NLog;
using Garmevan.StoragePlatform.Common.Web;
using Newtonsoft.Json;
using Renvinex.Utilities;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
	internal class NewBackupPayloadResponder : IBackupPayloadResponder
	{
		private const byte OPTIONAL_FLAG = 0;
		private const byte CRITICAL_FLAG = 1;
		private const int ERROR_CODE_UNKNOWN = 0;

		private readonly Stream stream;
		private readonly ITaskLogger taskLogger;
		/// <summary>
		/// 22 bytes is the largest fixed frame: LimitExceeded uses 2 + 4 + 8 + 8.
		/// </summary>
		private readonly byte[] buffer = new byte[22];

		public NewBackupPayloadResponder(Stream stream, ITaskLogger taskLogger)
		{
			this.stream = stream;
			this.taskLogger = taskLogger;
		}

		/// <summary>
		/// A frame with no data: 6 bytes in all.
		/// </summary>
		public void SendImported()
		{
			const int dataLength = 0;

			buffer[0] = (byte) PayloadResponseCode.Imported;
			buffer[1] = CRITICAL_FLAG;

			ByteOrderConverter.ToBytes(dataLength, buffer, 2);

			stream.Write(buffer, 0, 2 + 4);
			stream.Flush();
		}

		public void SendError(Exception exception)
		{
			// The error text is the exception message, serialised as JSON in an
			// internal-server-error client response.
			SendError(ERROR_CODE_UNKNOWN, writer =>
			{
				JsonSerializer serializer = JsonSerializer.Create(SPHttpResponse.JsonSerializerSettings);
				serializer.Serialize(writer, new SPHttpClientResponse(HttpStatusCode.InternalServerError, exception.Message));
			});
		}

		public void SendLimitExceeded(long size, long limit)
		{
			const int dataLength = sizeof (long)*2;

			buffer[0] = (byte) PayloadResponseCode.LimitExceeded;
			buffer[1] = CRITICAL_FLAG;

			ByteOrderConverter.ToBytes(dataLength, buffer, 2);
			ByteOrderConverter.ToBytes(size, buffer, 2 + 4);
			ByteOrderConverter.ToBytes(limit, buffer, 2 + 4 + 8);

			// Writes 22 bytes: header, size, then limit.
			stream.Write(buffer, 0, 2 + 4 + dataLength);
			stream.Flush();
		}

		/// <summary>
		/// Writes code, flag, total-length placeholder, error code, text-length placeholder, then
		/// the text, and patches both lengths afterwards. With 10 bytes of text, the total length
		/// becomes 18 (text plus error code and text-length ints) and the text length becomes 10.
		/// Failures while sending are logged at debug level and swallowed.
		/// </summary>
		private void SendError(int errorCode, Action<TextWriter> writeErrorMessage)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream())
				{
					ms.WriteByte((byte) PayloadResponseCode.Error);
					ms.WriteByte(CRITICAL_FLAG);

					ms.WriteInt32(0); //Placeholder for complete message length
					ms.WriteInt32(errorCode);
					ms.WriteInt32(0); //Placeholder for error message length

					long messageStart = ms.Position;

					StreamWriter textWriter = new StreamWriter(ms);
					writeErrorMessage(textWriter);
					textWriter.Flush();

					long textWritten = ms.Position - messageStart;

					ms.Position = sizeof (byte)*2;
					ms.WriteInt32((int) textWritten + sizeof (int)*2);
					// Skips over the error code already written.
					ms.Position += sizeof (int);
					ms.WriteInt32((int) textWritten);

					ms.Position = 0;
					ms.CopyTo(stream); //We're in a trusted context; no need for progress updates
					stream.Flush();
				}
			}
			catch (Exception e)
			{
				LogException(LogLevel.Debug, "Unable to send error to client: " + e.Message, e);
			}
		}

		public void SendStop(int itemId)
		{
			// 10 bytes in all: the data length written is 10 - 2 - 4 = 4, holding the item id.
			const int payloadLength = sizeof (byte)*2 + sizeof (int) + sizeof (int);

			buffer[0] = (byte) PayloadResponseCode.Stop;
			buffer[1] = OPTIONAL_FLAG;

			ByteOrderConverter.ToBytes(payloadLength - sizeof (byte)*2 - sizeof (int), buffer, 2);
			ByteOrderConverter.ToBytes(itemId, buffer, 2 + 4);

			stream.Write(buffer, 0, payloadLength);
			stream.Flush();
		}

		public void SendPosition(long position)
		{
			// 14 bytes in all with 8 bytes of data holding the position; sent as critical, unlike
			// Stop and Progress.
			const int payloadLength = sizeof (byte)*2 + sizeof (int) + sizeof (long);

			buffer[0] = (byte) PayloadResponseCode.Position;
			buffer[1] = CRITICAL_FLAG;

			ByteOrderConverter.ToBytes(payloadLength - sizeof (byte)*2 - sizeof (int), buffer, 2);
			ByteOrderConverter.ToBytes(position, buffer, 2 + 4);

			stream.Write(buffer, 0, payloadLength);
			stream.Flush();
		}

		public void SendProgress(long position, int fileCount)
		{
			// 18 bytes in all with 12 bytes of data: position, then file count.
			const int payloadLength = sizeof (byte)*2 + sizeof (int) + sizeof (long) + sizeof (int);

			buffer[0] = (byte) PayloadResponseCode.Progress;
			buffer[1] = OPTIONAL_FLAG;

			ByteOrderConverter.ToBytes(payloadLength - sizeof (byte)*2 - sizeof (int), buffer, 2);
			ByteOrderConverter.ToBytes(position, buffer, 2 + 4);
			ByteOrderConverter.ToBytes(fileCount, buffer, 2 + 4 + 8);

			stream.Write(buffer, 0, payloadLength);
			stream.Flush();
		}

		public void SendCancel()
		{
			buffer[0] = (byte) PayloadResponseCode.Cancel;
			buffer[1] = OPTIONAL_FLAG;

			ByteOrderConverter.ToBytes(0, buffer, 2);

			stream.Write(buffer, 0, 6);
			stream.Flush();
		}

		private void LogException(LogLevel level, string msg, Exception exception)
		{
			taskLogger.LogException(level, msg, exception);
		}

		private enum PayloadResponseCode : byte
		{
			Position = 0,
			Imported = 1,
			Error = 2,
			Stop = 3,
			Cancel = 4,
			Progress = 6,
			LimitExceeded = 7
		}
	}
}
