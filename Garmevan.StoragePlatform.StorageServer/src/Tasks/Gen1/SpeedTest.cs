/*
 * Measures link throughput in one direction. Without reverse, the server reads segmented data from
 * the client until an empty segment arrives. With reverse, it writes 64 KiB blocks to the client
 * for a number of seconds the client chooses. Both directions add the bytes moved to dataPosition,
 * which Execute logs with the elapsed time and speed. Execute then writes a single zero byte to
 * end the exchange.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.Utilities;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1
{
	public class SpeedTest : BaseClientRequest
	{
		private readonly bool reverse;

		public SpeedTest(IClientProxy client, IClientRequest request, bool reverse) : base(client, request)
		{
			this.reverse = reverse;
			LogContext["color"] = Globals.BaseSettings.TraceColor;
			this.activityType = ActivityType.ActivitySpeedTest;
			this.showProgressSpeed = true;
		}

		protected override bool ShouldVerifyDiskCapacity()
		{
			return false;
		}

		public override void Execute()
		{
			base.Execute();
			base.LogInfo(Properties.Resources.Performing_speed_test, new string[0]);
			this.message = Properties.Resources.Speed_test;
			if (!this.reverse)
			{
				this.ReceiveFromClient();
			}
			else
			{
				this.SendToClient();
			}
			base.LogInfo(Properties.Resources.Test_Result_x_in_y, new object[]
			{
				this.dataPosition.ToSizeStringTrimmed(true, RoundingType.KiloBytes),
				this.GetProgressTimeAndSpeed()
			});
			this.Client.IOStream.WriteByte(0);
		}

		private void SendToClient()
		{
			base.StartProgress(-1L, false, null, true);
			// The client sends three values in this order: the duration as an Int32, the buffer
			// size as an Int32, and the thread count as one byte.
			int numSeconds = this.Client.IOStream.ReadInt32();
			base.LogInfo(Properties.Resources.Sending_data_to_client_for_x, new object[]
			{
				numSeconds.QuantStr(Properties.Resources.second)
			});
			int bufferSize = this.Client.IOStream.ReadInt32();
			int maxThread = this.Client.IOStream.ReadByte();
			Stream output = this.Client.IOStream;
			// An asynchronous writer is used only when both the buffer size and the thread count
			// are positive. Otherwise the client stream is wrapped so that disposing output leaves
			// it open.
			if (maxThread > 0 && bufferSize > 0)
			{
				output = new AsyncWriteStream(output, true, CancellationToken.None, bufferSize, maxThread);
			}
			else
			{
				output = output.DoNotClose();
			}
			byte[] buffer = new byte[65536];
			// Writes 65532, the block size minus these four bytes, into the start of the block.
			// The same block is then sent unchanged on every write.
			ByteOrderConverter.ToBytes(65532, buffer, 0);
			Stopwatch timer = Stopwatch.StartNew();
			using (output)
			{
				// The clock is checked only between writes, so the run can go slightly past
				// numSeconds.
				while (timer.ElapsedMilliseconds < (numSeconds * 1000))
				{
					output.Write(buffer, 0, 65536);
					this.dataPosition += 65536L;
				}
				// A zero Int32 after the last block tells the reader that no more blocks follow.
				output.WriteInt32(0);
			}
		}

		private void ReceiveFromClient()
		{
			base.StartProgress(-1L, false, null, true);
			using (SegmentStream from = new SegmentStream(this.Client.IOStream, SegmentHeaderFormat.Int16, true))
			{
				byte[] buffer = new byte[65536];
				// Reading stops when no further segment arrives or when a segment has zero length.
				while (from.MoveToNextSegment() && from.Length > 0L)
				{
					int read;
					while ((read = from.Read(buffer)) > 0)
					{
						this.dataPosition += read;
					}
				}
			}
		}
	}
}
