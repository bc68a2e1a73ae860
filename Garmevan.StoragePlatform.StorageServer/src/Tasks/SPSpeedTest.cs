namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
   using System;
   using System.IO;
   using Garmevan.StoragePlatform.Common;
   using Garmevan.StoragePlatform.Common.Enums;
   using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;

   using Renvinex.Utilities;
   using Renvinex.Utilities.Strings;
   using Renvinex.Utilities.Cryptography;
   using Renvinex.Utilities.Streams;
   using Extensions = Renvinex.Utilities.Streams.Extensions;

   /// <summary>
   /// Measures transfer speed to another storage server, and also acts as the receiving end through
   /// MemConsumer and FileConsumer.
   /// </summary>
   public class SPSpeedTest : BackgroundTask
   {
      /// <summary>
      /// A fixed account name, so one login lock covers every speed test on this server.
      /// </summary>
      internal const string LOGIN_ACCOUNT = "<System>_Speed-test";

      public SPSpeedTest()
      {
         activityType = ActivityType.SpeedTest;
         LogContext["color"] = Common.Globals.BaseSettings.SearchColor;
      }

      public SPSpeedTest(FileStream taskFile)
         :base(taskFile)
      {
         if (taskFile == null)
         {
            throw new ArgumentNullException("taskFile");
         }

         activityType = ActivityType.SpeedTest;
         LogContext["color"] = Common.Globals.BaseSettings.SearchColor;
      }

      /// <summary>
      /// A speed test writes no backup data, so disk capacity is not checked.
      /// </summary>
      protected override bool ShouldVerifyDiskCapacity()
      {
         return false;
      }

      public override void Execute()
      {
         this.AccountGuid = LOGIN_ACCOUNT;

         // We only want this to operate once per set of parameters
         isTaskDone = true;
         SkipDoneMessage = true;

         LogInfo(Properties.Resources.Performing_StoragePlatform_speed_test);

         // Put a lock so we can only have one speed test job at a time
         if (!this.activityManager.AccountLogin(this.activityType, this))
         {
            LogInfo(Properties.Resources.Speed_test_already_in_progress);
            return;
         }

         // First we make sure we got a server
         if (!taskParams.ContainsKey("Server"))
         {
            LogInfo("No Server specified in task file, should be like Server=ip:port");
            return;
         }

         // Server is expected in ip:port form.
         var server = taskParams["Server"];

         // Get the length of time to do the mem test (optional parameter)
         TimeSpan time = new TimeSpan(0, 0, 0, 15);
         if (taskParams.ContainsKey("TimeSpan"))
         {
            TimeSpan parsedTime;
            if (TimeSpan.TryParse(taskParams["TimeSpan"], out parsedTime))
            {
               time = parsedTime;
            }
         }

         message = "Connecting to " + server;

         // Open a stream to the file for our test
         Stream testStream;
         if (taskParams.ContainsKey("File"))
         {
            // A File parameter sends that file instead of a generated buffer.
            testStream = Storage.ReadUncachedFile(taskParams["File"]);
            SetMessageAndLog("Transmitting a {0} file: {1}", testStream.Length.ToSizeString(), taskParams["File"]);

            // This is a speed test from the storage platform
            if (taskParams.ContainsKey("User"))
            {
               // User and Password must both be present; a User without a Password makes the
               // lookup throw.
               using (var proxy = SPProxyFactory.Instance.GetProxy<ISSDataService>(server, taskParams["User"], taskParams["Password"], SSGlobals.Settings.IntraPlatformSslOnly))
               {
                  this.StartProgress(testStream.Length);

                  // If the async flag is set then read data into memory asynchronously to test out speed.
                  if (taskParams.ContainsKey("Async"))
                  {
                     // Replaces the stream after the progress total was taken from the original
                     // stream's length.
                     testStream = testStream.AsyncRead(false);
                  }

                  proxy.FileSpeedTest(new ByteCounterStream(testStream)
                  {
                     OnProgress = new ByteCounterStream.StreamProgressDelegate(this.UpdateProgress),
                     MaxBytesPerRead = SSGlobals.Settings.MaxBytesPerRead,
                  });
               }
            }
            else
            {
               using (var proxy = SPProxyFactory.Instance.GetProxy<ISSDataService>(server, "admin", Common.Globals.BaseSettings.AdminPass, SSGlobals.Settings.IntraPlatformSslOnly))
               {
                  this.StartProgress(testStream.Length);

                  // If the async flag is set then read data into memory asynchronously to test out speed.
                  if (taskParams.ContainsKey("Async"))
                  {
                     testStream = testStream.AsyncRead(false);
                  }

                  proxy.FileSpeedTest(new ByteCounterStream(testStream)
                  {
                     OnProgress = new ByteCounterStream.StreamProgressDelegate(this.UpdateProgress),
                     MaxBytesPerRead = SSGlobals.Settings.MaxBytesPerRead,
                  });
               }
            }
         }
         else
         {
            var buffer = new byte[65536];
            // A 64 KiB random buffer is sent over and over until the time runs out.
            testStream = new FireHoseStream(time, buffer.FillWithRandomData());

            // We set the length extremely long so the progress will stay at a low percent and not estimate the time end
            testStream.SetLength(int.MaxValue);

            SetMessageAndLog("Transmitting a {0} memory buffer for {1}", ((long)buffer.Length).ToSizeString(), time.TimePeriod());

            // This is a speed test from the storage platform
            if (taskParams.ContainsKey("User"))
            {
               using (var proxy = SPProxyFactory.Instance.GetProxy<ISSDataService>(server, taskParams["User"], taskParams["Password"], SSGlobals.Settings.IntraPlatformSslOnly))
               {
                  // Minus one starts progress with no known total, since the memory test is
                  // bounded by time rather than size.
                  this.StartProgress(-1);

                  // If the async flag is set then read data into memory asynchronously to test out speed.
                  if (taskParams.ContainsKey("Async"))
                  {
                     testStream = testStream.AsyncRead(false);
                  }

                  proxy.MemSpeedTest(new ByteCounterStream(testStream)
                  {
                     OnProgress = new ByteCounterStream.StreamProgressDelegate(this.UpdateProgress),
                  });
               }
            }
            else
            {
               using (var proxy = SPProxyFactory.Instance.GetProxy<ISSDataService>(server, "admin", Common.Globals.BaseSettings.AdminPass, SSGlobals.Settings.IntraPlatformSslOnly))
               {
                  this.StartProgress(-1);

                  // If the async flag is set then read data into memory asynchronously to test out speed.
                  if (taskParams.ContainsKey("Async"))
                  {
                     testStream = testStream.AsyncRead(false);
                  }

                  proxy.MemSpeedTest(new ByteCounterStream(testStream)
                  {
                     OnProgress = new ByteCounterStream.StreamProgressDelegate(this.UpdateProgress),
                  });
               }
            }
         }

         // dataPosition is advanced by UpdateProgress through the counting stream, so it holds the
         // bytes sent.
         LogInfo("Test Results: {0} in {1}".FormatWith(this.dataPosition.ToSizeStringTrimmed(), this.GetProgressTimeAndSpeed()));
      }

      /// <summary>
      /// Receiving end of the memory test: reads and discards everything sent, counting bytes.
      /// </summary>
      public void MemConsumer(Stream stream)
      {
         this.AccountGuid = LOGIN_ACCOUNT;
         SkipDoneMessage = true;

         // Put a lock so we can only have one speed test job at a time
         if (!this.activityManager.AccountLogin(this.activityType, this))
         {
            LogInfo(Properties.Resources.Speed_test_already_in_progress);
            return;
         }

         LogInfo("Performing StoragePlatform speed test from {0} using memory buffer", Common.Globals.CallContext.RemoteAddress);

         message = "SpeedTest from " + Common.Globals.CallContext.RemoteAddress;
         this.StartProgress(-1);

         var dummyBuffer = new byte[65536];
         int bytesRead = 0;
         while ((bytesRead = stream.Read(dummyBuffer)) > 0)
         {
            this.dataPosition += bytesRead;
            if (this.Terminated)
            {
               // Throwing, rather than returning, aborts the transfer so the sender stops too.
               throw new OperationCanceledException();
            }
         }

         LogInfo("Test Results: {0} in {1}".FormatWith(this.dataPosition.ToSizeStringTrimmed(), this.GetProgressTimeAndSpeed()));
      }

      /// <summary>
      /// Writes the stream to a temp file to test out storage platform remote file read speed
      /// </summary>
      public void FileConsumer(Stream stream)
      {
         this.AccountGuid = LOGIN_ACCOUNT;
         SkipDoneMessage = true;

         // Put a lock so we can only have one speed test job at a time
         if (!this.activityManager.AccountLogin(this.activityType, this))
         {
            LogInfo(Properties.Resources.Speed_test_already_in_progress);
            return;
         }

         LogInfo("Performing StoragePlatform speed test from {0} saving to a file", Common.Globals.CallContext.RemoteAddress);

         message = "SpeedTest from " + Common.Globals.CallContext.RemoteAddress;
         this.StartProgress(-1);

         // Get a temp path next to the first volume
         var tempFolderPath = Formatting.CombinePath(SSGlobals.Settings.StorageVolumes[0], ".Temp");
         Directory.CreateDirectory(tempFolderPath);
         try
         {
            // Get a temp file
            using (var tempStream = Storage.CreateUncachedFile(Formatting.CombinePath(tempFolderPath, "Temp.dat")))
            {
               stream.CopyTo(tempStream, (bytesCopiedSoFar, bytesTotal) =>
                {
                   this.dataPosition = bytesCopiedSoFar;
                   // Returning false asks the copy to stop once the task is terminated.
                   return !this.Terminated;
                });
            }

            if (this.Terminated)
            {
               throw new OperationCanceledException();
            }
         }
         finally
         {
            // Removes the whole temp folder even when the copy fails or is cancelled.
            Storage.FileSystem.DeleteDirectory(tempFolderPath);
         }

         LogInfo("Test Results: {0} in {1}".FormatWith(this.dataPosition.ToSizeStringTrimmed(), this.GetProgressTimeAndSpeed()));
      }
   }
}
