using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Properties;
using Resources = Garmevan.StoragePlatform.Common.Properties.Resources;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Garmevan.StoragePlatform.Common.Structs;
using System.IO;
using Renvinex.Utilities;

namespace Garmevan.StoragePlatform.Common.Sys.Server
{
	public class CommonServerServiceHandler : IRestHandler
	{
		private readonly ICommonServerService commonServerService;

		public CommonServerServiceHandler(ICommonServerService commonServerService)
		{
			this.commonServerService = commonServerService;
		}

		public virtual bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest,
		  SPHttpResponse httpResponse)
		{
			// Response fields are reset first, so each branch only sets what it needs.
			httpResponse.ContentType = null;
			httpResponse.KeepAlive = httpRequest.KeepAlive;
			httpResponse.OutputStream = null;

			var firstRequestLevel = httpRequest.RequestLevels[0];
			// For every method except DELETE, "keys" routes must pass the signature check; on
			// failure the result is 401 and the request is treated as handled.
			if (firstRequestLevel.SameText("keys") && httpRequest.HttpMethod != "DELETE" && !CheckPragmaHeader(httpRequest, httpResponse))
			{
				httpResponse.StatusCode = 401;
				return true;
			}

			if (httpRequest.HttpMethod == "PUT")
			{
				// Every PUT route needs a top-level admin; otherwise the result is 403.
				if (!callContext.TopLevelAdmin)
				{
					httpResponse.StatusCode = 403;
					return true;
				}

				switch (firstRequestLevel)
				{
					case "adminpassword":
						// A false result from the service, such as a rejected password, becomes a
						// 400 with no body.
						if (!commonServerService.ChangeAdminPassword(httpRequest.QueryParams.GetValueOrDefault("password")))
						{
							httpResponse.StatusCode = 400;
						}
						return true;
					case "instrumentation":
						if (httpRequest.QueryParams.Count == 0)
						{
							httpResponse.StatusCode = 400;
							return true;
						}

						commonServerService.SetInstrumentationConfig(httpRequest.QueryParams);
						return true;
					case "files":
						var segments = httpRequest.InputStream;
						commonServerService.StoreFilesFromSegments(ref segments);
						return true;
					case "certificate":
						// The body must be between 1 byte and Globals.OneMibibyte, which also
						// keeps the int cast below in range.
						if (!httpRequest.QueryParams.ContainsKey("filename") || httpRequest.ContentLength <= 0 || httpRequest.ContentLength > Globals.OneMibibyte)
						{
							httpResponse.StatusCode = 400;
							return true;
						}

						var fileData = httpRequest.InputStream.ReadBytes((int)httpRequest.ContentLength);
						if (!commonServerService.SaveCertificate(httpRequest.QueryParams.GetValueOrDefault("filename"), fileData))
						{
							// A failed save does not change the status code; it only stops the
							// connection from being kept alive.
							httpResponse.KeepAlive = false;
						}
						return true;

					default:
						return false;
				}
			}

			if (httpRequest.HttpMethod == "DELETE")
			{
				switch (firstRequestLevel)
				{
					case "updatefiles":
					case "agentfiles":
						// Deleting update or agent files is limited to top-level admins; the inner
						// switch then picks the sync type for the same two routes.
						if (!callContext.TopLevelAdmin)
						{
							httpResponse.StatusCode = 403;
							return true;
						}

						switch (firstRequestLevel)
						{
							case "updatefiles":
								commonServerService.DeleteUpdateFileList(SyncType.Client, httpRequest.Deserialize<List<string>>());
								break;
							case "agentfiles":
								commonServerService.DeleteUpdateFileList(SyncType.Agent, httpRequest.Deserialize<List<string>>());
								break;
						}

						return true;
					case "session":
						// The session id comes from the query parameter first and from the
						// "Session" header otherwise; if neither is present the result is 400.
						var sessionId = httpRequest.QueryParams.GetValueOrDefault(Resources.sessionId) ?? httpRequest.RequestHeaders.GetValueOrDefault("Session");
						if (sessionId.IsNullOrEmpty())
						{
							httpResponse.StatusCode = 400;
							return true;
						}

						try
						{
							// A false result and a KeyNotFoundException both become 404; on
							// success the body is the serialized value true.
							if (!commonServerService.DeleteSession(sessionId))
							{
								httpResponse.StatusCode = 404;
								return true;
							}

							httpResponse.Serialize(true, httpRequest.Accept);
						}
						catch (KeyNotFoundException)
						{
							httpResponse.StatusCode = 404;
						}

						return true;

					default:
						return false;
				}
			}

			// This handler takes no POST routes.
			if (httpRequest.HttpMethod == "POST")
				return false;


			switch (firstRequestLevel)
			{
				case "updatefiles":
					httpResponse.Serialize(this.commonServerService.GetUpdateFileList(SyncType.Client),
					  httpRequest.Accept);
					break;
				case "agentfiles":
					httpResponse.Serialize(this.commonServerService.GetUpdateFileList(SyncType.Agent),
					  httpRequest.Accept);
					break;
				case "version":
					httpResponse.Serialize(this.commonServerService.GetServerVersion(), httpRequest.Accept);
					break;
				case "guid":
					// The port is stripped from the Host header before it is stored globally; for
					// example, "myhost:8443" becomes "myhost".
					if (!httpRequest.Host.IsNullOrEmpty())
						Globals.Host = httpRequest.Host.Split(':')[0];
					httpResponse.Serialize(this.commonServerService.GetServerGuid(), httpRequest.Accept);
					break;
				case "session":
					string sessionType = null;
					if (httpRequest.QueryParams.ContainsKey("type"))
						sessionType = httpRequest.QueryParams.GetValueOrDefault("type");
					httpResponse.Serialize(this.commonServerService.CreateSession(sessionType), httpRequest.Accept);
					break;
				case "touchsession":
					if (!httpRequest.QueryParams.ContainsKey("sessionId"))
					{
						httpResponse.StatusCode = 400;
					}
					else
					{
						try
						{
							var sessionId = httpRequest.QueryParams.GetValueOrDefault("sessionId");
							var expireDate = commonServerService.TouchSession(sessionId);
							// The expiry is sent as a round-trip ISO 8601 string ("o" format).
							httpResponse.Serialize(expireDate.ToString("o"), httpRequest.Accept);
							return true;
						}
						catch (KeyNotFoundException)
						{
							httpResponse.StatusCode = 404;
							return true;
						}
					}
					break;
				case "commstest":
					httpResponse.Serialize(CommsTest(callContext), "text/plain;");
					break;
				case "servers":
					httpResponse.Serialize(this.commonServerService.ChildServers(), httpRequest.Accept);
					break;
				case "diskspace":
					commonServerService.GetDiskSpace(out var dataSpace, out var availSpace);
					httpResponse.Serialize(new DataStorageStatus { TotalSpace = dataSpace, FreeSpace = availSpace }, httpRequest.Accept);
					break;
				case "telemetry":

					if (!httpRequest.QueryParams.ContainsKey("allowstats"))
					{
						httpResponse.StatusCode = 400;
					}
					else
					{
						// The allowstats value is parsed with false as the fallback, but the
						// parameter itself must be present or the result is 400.
						httpResponse.Serialize(this.commonServerService.GetTelemetry(httpRequest.QueryParams.GetValueOrDefault("allowstats").ToBool(false)),
						  httpRequest.Accept);
					}
					break;
				case "serverbackups":
					if (!callContext.TopLevelAdmin)
					{
						httpResponse.StatusCode = 403;
						return true;
					}
					// The file name is the second request level; without it an ArgumentException
					// is thrown instead of a status code being set.
					if (httpRequest.RequestLevels.Length <= 1)
					{
						throw new ArgumentException("No file name specified", nameof(httpRequest));
					}
					var fileName = httpRequest.RequestLevels[1];
					using (var fileStream = commonServerService.RetrieveServerBackup(Globals.CallContext, fileName))
					{
						httpResponse.ContentType = Storage.GetMimeType(fileName);
						httpResponse.ContentLength = fileStream.Length;
						// The file is copied straight into the content stream after the headers
						// are written, so the response is flagged as already written.
						httpResponse.ContentAlreadyWritten = true;
						fileStream.CopyTo(httpResponse.WriteHeadersAndReturnContentStream());
					}
					break;
				case "help":
					// Only the content type is set; no body is written.
					httpResponse.ContentType = "application/atom+xml";
					break;
				default:
					return false;
			}
			return true;
		}

		public static bool CheckPragmaHeader(SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			try
			{
				var pragma = httpRequest.RequestHeaders["Pragma"];
				var pragmaHeaders = pragma.Split(':');
				var message = pragmaHeaders[0].FromBase64();
				var signature = pragmaHeaders[1].FromBase64();

				bool isDataCorrect;
				using (var rsa = Globals.ServerCertificate.GetRSAPublicKey())
				{
					isDataCorrect = rsa.VerifyData(message, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}

				// A bad signature or a wrong GUID returns false without setting a status; the
				// caller sets 401 in both cases.
				if (!isDataCorrect || Encoding.UTF8.GetString(message) != Globals.BaseSettings.ServerGuid)
				{
					return false;
				}
			}
			catch (Exception)
			{
				// A missing header, a missing colon part, invalid base64 or a verification error
				// all end up here.
				httpResponse.StatusCode = 401;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Each operation runs in its own try block, so one failure is recorded as a FAILED line
		/// and the remaining calls still run.
		/// </summary>
		public virtual string CommsTest(CallContext callContext1)
		{
			// With this flag set, the password and certificate calls made through the proxy only
			// check their test inputs and change nothing; it is cleared before returning.
			commonServerService.CommsTestFlag = true;
			var response = new StringBuilder();
			response.AppendLine("Testing calls on ICommonServerService");

			using (var proxy = SPProxyFactory.Instance.GetProxy<ICommonServerService>("localhost", Globals.BaseSettings.PublicPort, "admin", Globals.BaseSettings.AdminPass, true))
			{
				try
				{
					response.AppendLine("Save commstest.zip file for later retrieval...");
					"PASSED".SaveToFile(Formatting.CombinePath(Globals.BaseSettings.ServerBackupPath, "commstest.zip"));

					response.AppendLine("GetServerVersion() PASSED : " + proxy.GetServerVersion());
				}
				catch (Exception e)
				{
					response.AppendLine("GetServerVersion() FAILED: " + e.Message);
				}

				try
				{
					response.AppendLine("GetServerGuid() PASSED: " + proxy.GetServerGuid());
				}
				catch (Exception e)
				{
					response.AppendLine("GetServerGuid() FAILED: " + e.Message);
				}

				try
				{
					proxy.GetDiskSpace(out var total, out var free);
					response.AppendLine(Formatting.FormatWith("GetDiskSpace PASSED : total {0},free {1}", total, free));
				}
				catch (Exception e)
				{
					response.AppendLine("GetDiskSpace() FAILED: " + e.Message);
				}

				try
				{
					proxy.GetTelemetry(true);
					response.AppendLine("GetTelemetry(): PASSED");
				}
				catch (Exception e)
				{
					response.AppendLine("GetTelemetry() FAILED: " + e.Message);
				}

				try
				{
					// With the test flag set, an empty password returns true, so this call
					// exercises the round trip without changing anything.
					proxy.ChangeAdminPassword("");
					response.AppendLine("ChangeAdminPassword(): PASSED");
				}
				catch (Exception e)
				{
					response.AppendLine("ChangeAdminPassword() FAILED: " + e.Message);
				}

				try
				{
					var id = proxy.CreateSession();
					response.AppendLine(Formatting.FormatWith("GetSession() {0}: PASSED", id));
				}
				catch (Exception e)
				{
					response.AppendLine("GetSession() FAILED: " + e.Message);
				}

				try
				{
					response.AppendLine("Retrieve commstest.zip file...");
					response.AppendLine("RetrieveServerBackup(): " + proxy.RetrieveServerBackup(Globals.CallContext, "commstest.zip").ContentsAsString());
				}
				catch (Exception e)
				{
					response.AppendLine("RetrieveServerBackup() FAILED: " + e.Message);
				}
				Storage.DeleteFile(Formatting.CombinePath(Globals.BaseSettings.ServerBackupPath, "commstest.zip"), true);
				try
				{
					Stream segmentStream = null;

					// Segment layout written here: an int64 header length, the UTF-8 header
					// "FileName=test.dat", an int64 file length, the bytes of the entry assembly's
					// own file, and finally an int64 zero.
					using (var transaction = proxy.StoreFilesFromSegments(ref segmentStream))
					{
						var headerData = Conversion.ToUtf8("FileName=test.dat");
						segmentStream.WriteInt64(headerData.Length);
						segmentStream.Write(headerData);
						using (var fileStream = Storage.ReadFile(Assembly.GetEntryAssembly().Location, FileShare.ReadWrite))
						{
							segmentStream.WriteInt64(fileStream.Length);
							fileStream.CopyTo(segmentStream);
						}
						segmentStream.WriteInt64(0);
						transaction.Completed = true;
					}

					// Removes the test.dat file the upload stored in the backup folder.
					Storage.DeleteFile(Formatting.CombinePath(Globals.BaseSettings.ServerBackupPath, "test.dat"), true);

					segmentStream.Dispose();
					response.AppendLine("StoreFilesFromSegments(SegmentStream): PASSED");
				}
				catch (Exception e)
				{
					response.AppendLine("StoreFilesFromSegments(SegmentStream) FAILED: " + e.Message);
				}
				try
				{
					// The test-mode service throws with the message "PASSED" for this input, so
					// the expected line is "Exception handling  PASSED"; reaching the next line
					// means the exception was not passed back.
					proxy.ChangeAdminPassword("throw");
					response.AppendLine("Exception handling FAILED");
				}
				catch (Exception e)
				{
					response.AppendLine("Exception handling  " + e.Message);
				}
			}
			// The second proxy differs from the first only in its last argument (false instead of
			// true), and its result is labeled non secure.
			using (var localHostProxy = SPProxyFactory.Instance.GetProxy<ICommonServerService>("localhost", Globals.BaseSettings.PublicPort, "admin", Globals.BaseSettings.AdminPass, false))
			{
				var securePort = Globals.BaseSettings.PublicPort;
				var nonSecurePort = Globals.BaseSettings.NonSecurePublicPort;
				// NonSecurePublicPort is temporarily set to PublicPort for this call and restored
				// afterwards.
				if (securePort != nonSecurePort)
					Globals.BaseSettings.NonSecurePublicPort = securePort;
				try
				{
					response.AppendLine("GetServerGuid() non secure PASSED: " + localHostProxy.GetServerGuid());
				}
				catch (Exception e)
				{
					response.AppendLine("GetServerGuid() non secure FAILED: " + e.Message);
				}
				Globals.BaseSettings.NonSecurePublicPort = nonSecurePort;
			}

			commonServerService.CommsTestFlag = false;
			return response.ToString();
		}
	}
}
