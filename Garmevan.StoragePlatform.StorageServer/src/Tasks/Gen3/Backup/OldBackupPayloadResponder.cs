/*
 * Writes a one-byte response code to the client stream for each backup payload event, and flushes
 * after every message. Some codes carry more: Position and Progress add fixed-width numbers built
 * in a shared scratch buffer, Stop adds an item id, and Error adds a serialized 500 response. A
 * failure while sending an error is logged and not thrown.
 */
using System;
using System.IO;
using Garmevan.StoragePlatform.Common.Web;
using NLog;
using Newtonsoft.Json;
using Renvinex.Utilities;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
  internal class OldBackupPayloadResponder : IBackupPayloadResponder
  {
    private readonly Stream stream;
    private readonly ITaskLogger taskLogger;
    /// <summary>
    /// Scratch space reused by SendPosition and SendProgress. Each call overwrites it from offset
    /// 0, and the largest use is 13 bytes.
    /// </summary>
    private readonly byte[] buffer = new byte[17];

    /// <summary>
    /// These byte values are written on the wire, so changing them changes what the client reads.
    /// </summary>
    private enum PayloadResponseCode : byte
    {
      Position = 0,
      Imported = 1,
      Error = 2,
      Stop = 3,
      Cancel = 4,
      Abort = 5,
      Progress = 6
    }

    public OldBackupPayloadResponder(Stream stream, ITaskLogger taskLogger)
    {
      this.stream = stream;
      this.taskLogger = taskLogger;
    }

    public void SendImported()
    {
      stream.WriteByte((byte)PayloadResponseCode.Imported);
      stream.Flush();
    }

    public void SendError(Exception exception)
    {
      try
      {
        using (MemoryStream jsonBytes = new MemoryStream())
        {
          StreamWriter jsonWriter = new StreamWriter(jsonBytes);
          JsonSerializer jsonSerializer = JsonSerializer.Create(SPHttpResponse.JsonSerializerSettings);
          jsonSerializer.Serialize(jsonWriter, new SPHttpClientResponse(500, exception.Message));
          jsonWriter.Flush();

          // Rewinds after writing so CopyTo sends the JSON from its start; left at the end,
          // nothing would be copied.
          jsonBytes.Position = 0;

          stream.WriteByte((byte)PayloadResponseCode.Error);
          jsonBytes.CopyTo(stream);
          stream.Flush();
        }
      }
      catch (Exception e)
      {
        LogException(LogLevel.Debug, "Unable to send exception details to client: " + e.Message, e);
      }
    }

    public void SendStop(int itemId)
    {
      stream.WriteByte((byte)PayloadResponseCode.Stop);
      stream.WriteInt32(itemId);
      stream.Flush();
    }

    public void SendPosition(long position)
    {
      buffer[0] = (byte)PayloadResponseCode.Position;
      ByteOrderConverter.ToBytes(position, buffer, 1);
      // Nine bytes: the code plus the eight-byte position.
      stream.Write(buffer, 0, 9);
      stream.Flush();
    }

    public void SendProgress(long position, int fileCount)
    {
      buffer[0] = (byte)PayloadResponseCode.Progress;
      ByteOrderConverter.ToBytes(position, buffer, 1);
      ByteOrderConverter.ToBytes(fileCount, buffer, 9);
      // Thirteen bytes: the code, the eight-byte position at offset 1 and the four-byte file count
      // at offset 9.
      stream.Write(buffer, 0, 13);
      stream.Flush();
    }

    public void SendLimitExceeded(long size, long limit)
    {
      // Size and limit are not sent; the client only receives the Cancel code.
      SendCancel();
    }

    public void SendCancel()
    {
      stream.WriteByte((byte)PayloadResponseCode.Cancel);
      stream.Flush();
    }

    private void LogException(LogLevel level, string msg, Exception exception)
    {
      taskLogger.LogException(level, msg, exception);
    }
  }
}
