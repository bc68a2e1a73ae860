/*
 * Exposes service-level operations over XML-RPC: a status and echo check, paging through the
 * in-memory log, reporting server configuration, listing the exposed methods, returning files from
 * the web root (optionally run through a matching XSLT), changing the admin password, restarting
 * the server and queueing tasks. Each incoming call first passes through the BeforeMethodInvoke
 * hook, which logs the caller and method name unless the method is on a list of frequently polled
 * calls. The server manager, task manager and password helper arrive as Lazy wrappers and are only
 * created when a method first touches them. Settings, the log buffer and caller details come from
 * the shared Globals state rather than from instance fields.
 */
using CookComputing.XmlRpc;
using NLog;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Properties;
using Resources = Garmevan.StoragePlatform.Common.Properties.Resources;
using Garmevan.StoragePlatform.Common.Structs;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Formatting = Renvinex.Utilities.Strings.Formatting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;

namespace Garmevan.StoragePlatform.Common
{
	[XmlRpcService(UseIndentation = false)]
    public class SPXmlRpcService : XmlRpcHttpServerProtocol
    {
        /// <summary>
        /// Supplies the server name and start time used by Status.
        /// </summary>
        private readonly IServerStatus _serverStatus;
        /// <summary>
        /// Held as Lazy so the manager is only constructed when Restart first reads
        /// SPServerManager.
        /// </summary>
        private readonly Lazy<ISPServerManager> _spServerManager;
        private readonly Lazy<ISPTaskManager> _taskManager;
        private readonly Lazy<ISPPasswordHelper> _passwordHelper;

        public SPXmlRpcService(IServerStatus serverStatus, Lazy<ISPServerManager> spServerManager, Lazy<ISPTaskManager> taskManager, Lazy<ISPPasswordHelper> passwordHelper)
        {
            _serverStatus = serverStatus;
            _spServerManager = spServerManager;
            _taskManager = taskManager;
            _passwordHelper = passwordHelper;

            // Subscribed once per instance, so every dispatched XML-RPC call runs the logging hook
            // before the target method.
            BeforeMethodInvoke += OnBeforeMethodInvoke;
		}

        private ISPServerManager SPServerManager => _spServerManager.Value;
	    protected ISPTaskManager SPTaskManager => _taskManager.Value;
	    protected ISPPasswordHelper PasswordHelper => _passwordHelper.Value;

	    /// <summary>
	    /// Logs the calling user, remote address and method name at Info level, and returns true on
	    /// both paths so no call is ever blocked here. For methods whose name starts with "group",
	    /// the first argument is taken as the group name when it is a string; otherwise the group
	    /// stays null.
	    /// </summary>
	    protected virtual bool OnBeforeMethodInvoke(string method, object[] args)
        {
            var methodLower = method.ToLower();
            // The list holds lowercase names, so the method name is lowered first;
            // "Service.Status" and "service.status" are both skipped.
            if (_doNotLogMethodList.Contains(methodLower))
                return true;

            string group = null;
            if (args.Length != 0 && methodLower.StartsWith("group"))
                group = args[0] as string;

            var cc = Globals.CallContext;
            SPUtils.LogMessage(_logger, LogLevel.Info, Globals.BaseSettings.RpcColor, group, null, null, Resources.RPC_from_x_at_y, cc.UserName, cc.RemoteAddress, method);

            return true;
        }

        /// <summary>
        /// Calls left out of the per-call log, matched case-insensitively through the ToLower in
        /// OnBeforeMethodInvoke.
        /// </summary>
        private static readonly List<string> _doNotLogMethodList = new List<string>() { "service.status", "service.getdebug", "service.getusersrealtime", "service.ismirroractive", "service.isrollupactive", "backupclient.getdirs", "group.addplugins" };
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        [XmlRpcMethod("service.Test", Description = "Test if XMLRPC is working.")]
        public string Test(string data)
        {
            _logger.Debug("XmlRpc test");
            return data;
        }

        [XmlRpcMethod("service.Status", Description = "Get the service status, version and up-time.")]
        public ServiceStatus Status()
        {
            _logger.Debug("service.Status");

            ServiceStatus result = new ServiceStatus();

            var now = DateTime.UtcNow;
            result.ServerName = _serverStatus.ServerName;
            result.Version = Globals.Version.ToString();
            // Up-time is the span from the recorded start time to the current UTC time, formatted
            // as a period.
            result.UpTime = Dates.TimePeriod(now - _serverStatus.StartTime);

            return result;
        }

        [XmlRpcMethod("service.ChangeAdminPassword", Description = "Change the password used by the admin user account.")]
        public bool ChangeAdminPassword(string newPassword)
        {
            return PasswordHelper.ChangeAdminPassword(newPassword);
        }

        [XmlRpcMethod("service.GetDebug", Description = "Get log info")]
        public XmlRpcStruct GetDebug(int fromLine)
        {
            var result = new XmlRpcStruct();

            if (Globals.MemLogger != null)
            {
                var messages = Globals.MemLogger.GetMessages(fromLine);

                // When no messages come back, count echoes fromLine so the client keeps polling
                // from the same place.
                if (messages == null)
                {
                    result.Add("count", fromLine);
                    result.Add("messages", new XmlRpcStruct[] { });
                }
                else
                {
                    var logInfoStruct = new List<XmlRpcStruct>();
                    int offset = 0;
                    foreach (var eventInfo in messages)
                    {
                        var text = Globals.MemLogger.Layout.Render(eventInfo);
                        // A line containing the separator marker gets an extra "-" entry placed
                        // before it; offset counts these so they are kept out of the count.
                        if (text.Contains("<----->"))
                        {
                            offset++;
                            logInfoStruct.Add(new XmlRpcStruct
                            {
                                {"color", Globals.BaseSettings.BackupColor},
                                {"txt", "-"}
                            });
                        }

                        XmlRpcStruct entry = new XmlRpcStruct();

                        // Info events carrying a "color" property keep that colour; every other
                        // event uses the colour for its level.
                        if (eventInfo.Level == LogLevel.Info && eventInfo.Properties.TryGetValue("color", out var color))
                        {
                            entry.Add("color", (int)color);
                        }
                        else
                        {
                            entry.Add("color", SPUtils.GetLogColor(eventInfo.Level));
                        }

                        entry.Add("txt", text);

                        logInfoStruct.Add(entry);
                    }

                    result.Add("messages", logInfoStruct.ToArray());
                    // -1 means "start from the logger's current offset", so the count is based on
                    // that offset instead.
                    if (fromLine == -1)
                        fromLine = (int)Globals.MemLogger.Offset;
                    // Example: fromLine 10 with five messages, one containing the marker, gives
                    // six entries and offset 1, so count is 6 - 1 + 10 = 15.
                    result.Add("count", logInfoStruct.Count() - offset + fromLine);
                }

                result.Add("startDate", Globals.StartDate);
            }

            return result;
        }

        [XmlRpcMethod("service.GetServerConfig", Description = "Get Server Config")]
        public XmlRpcStruct GetServerConfig(bool addStatics)
        {
            _logger.Info(Resources.Sending_server_config);

            var serverConfig = new XmlRpcStruct
            {
                {"Version", Globals.Version}
            };

            if (addStatics)
            {
                try
                {
                    // Operating-system fields are fixed constants rather than values read from the
                    // host.
                    XmlRpcStruct phstruct = new XmlRpcStruct
                    {
                        {"ProductType", 1},
                        {"ServicePack", 200},
                        {"Version", 501},
                        {"SuiteMask", 256},
                        {"ProcessorArchitecture", 0},
                    };

                    serverConfig.Add("OperatingSystem", phstruct);

                    XmlRpcStruct pstruct = new XmlRpcStruct();
                    // Processor details come from environment variables, and each key is added
                    // only when its variable has a value.
                    var envVar = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
                    if (!string.IsNullOrEmpty(envVar))
                        pstruct.Add("Identifier", envVar);
                    envVar = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                    if (!string.IsNullOrEmpty(envVar))
                        pstruct.Add("Architecture", envVar);
                    envVar = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
					// An unexpanded value beginning with "%" is treated as unset, so IsWOW64
					// appears only for a real value.
					if (!string.IsNullOrEmpty(envVar) && !envVar.StartsWith("%"))  //NXT-3260 blank on OSX
                        pstruct.Add("IsWOW64", true);
                    pstruct.Add("Count", Environment.ProcessorCount);

                    serverConfig.Add("Processor", pstruct);
                }
                catch (Exception e)
                {
                    _logger.Error(e, Resources.Sending_server_config);
                }
            }

            XmlRpcStruct resources = new XmlRpcStruct();
            if (addStatics)
            {
                resources.Add("MemoryMB", 2);
                resources.Add("DiskSizeGB", 100);
            }
            // Memory and disk figures are fixed; the sizes are sent only with addStatics, the free
            // amounts always.
            resources.Add("MemFreeMB", 200);
            resources.Add("DiskFreeGB", 30);

            serverConfig.Add("Resources", resources);

            return serverConfig;
        }

        [XmlRpcMethod("system.listMethodsAndHelp", Description = "List all XMLRPC Methods And Help")]
        public string[][] ListMethods(string x)
        {
            // Builds each name and description pair from this type's XmlRpcMethod attributes, so
            // new attributed methods appear here automatically; the argument is not read.
            XmlRpcServiceInfo serviceInfo = XmlRpcServiceInfo.CreateServiceInfo(GetType());
            string[][] methods = new string[serviceInfo.Methods.Length][];
            for (int i = 0; i < methods.Length; i++)
            {
                methods[i] = new string[2];
                methods[i][0] = serviceInfo.Methods[i].XmlRpcName;
                methods[i][1] = serviceInfo.Methods[i].Doc;
            }
            return methods;
        }

        [XmlRpcMethod("service.RetrieveFiles", Description = "Downloads one or more files from the AccountServer and returns them Base64-encoded")]
        public XmlRpcStruct RetrieveFiles(string[] fileNames)
        {
            var result = new XmlRpcStruct();
            foreach (var f in fileNames)
            {
                var fileName = Conversion.LocalizeSeparators(f);
                // First screen: a parent-directory segment followed by a separator rejects the
                // name before any path is built.
                if (fileName.Contains(Resources.ParentPath + Path.DirectorySeparatorChar))
                {
                    _logger.Warn(Resources.Security_restrictions_prohibit_the_downloading_of_file_x, fileName);
                    continue;
                }

                var fullPath = Path.Combine(Globals.BaseSettings.WwwRoot, fileName);
                // Second screen: the resolved full path must still sit under WwwRoot, which also
                // covers absolute names that Path.Combine would use as given.
                if (!IsInsideFolder(Globals.BaseSettings.WwwRoot, fullPath))
                {
                    _logger.Warn(Resources.Security_restrictions_prohibit_the_downloading_of_file_x, fileName);
                    continue;
                }

                if (File.Exists(fullPath))
                {
                    var contents = File.ReadAllBytes(fullPath);
                    var xsltFilePath = string.Empty;
                    // The extension and base name are taken from the name as passed in. A file
                    // under www/data/report.xml looks for WwwRoot/xslt/report plus the XSLT
                    // extension.
                    if (f.EndsWith(Resources.XmlExtension))
                    {
                        //Look for a corresponding XSLT file and change the output
                        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(f);
                        xsltFilePath = Formatting.CombinePaths(Globals.BaseSettings.WwwRoot, Resources.xslt, fileNameWithoutExtension + Resources.XsltExtension);
                    }

                    // For non-XML files the path stays empty, File.Exists returns false, and the
                    // raw bytes are returned.
                    if (File.Exists(xsltFilePath))
                    {
                        var filePath = xsltFilePath;
                        // Interesting hack. XslCompiledTransform hold onto the file. Retries not helping.
                        // Use a Stream instead.
                        using (var xslt = Storage.ReadUncachedFile(filePath))
                        {
                            var myXslt = new XslCompiledTransform();
                            // Convert the stream to an XML reader
                            using (var reader = XmlReader.Create(xslt))
                            {
                                // Load the TransForm
                                myXslt.Load(reader);

                                // Transform our XML
                                contents = contents.TransformXml(myXslt);
                            }
                        }
                    }

                    result.Add(f, contents);
                }
                else
                {
                    _logger.Warn(Resources.Unable_to_find_x, fileName);
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves both paths to full form and checks for a case-insensitive prefix match. An
        /// empty folder means the current directory, and any path that cannot be resolved counts as
        /// outside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                // The trailing separator stops a sibling such as "/wwwroot2/a" from matching the
                // base "/wwwroot".
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseFull += Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [XmlRpcMethod("service.Restart", Description = "Restarts the server")]
        public string Restart()
        {
            SPServerManager.Restart();
            return "OK";
        }

        /// <summary>
        /// Queues taskFile with the given parameters. When none are given, it tries to read them
        /// from the task file of that name in the task queue folder, parsed as TaskInfo of T.
        /// </summary>
        public string StartTasks<T>(string taskFile, string taskParams) where T:struct
        {
            // The lookup is wrapped so that a missing or unreadable task file leaves taskParams
            // unchanged instead of failing the call.
            if (taskParams.IsNullOrEmpty())
            {
                try
                {
                    var taskPath = Formatting.CombinePath(Globals.BaseSettings.TaskQueuePath, taskFile);
                    var curTask = Storage.FileSystem.GetEntry(taskPath);
                    if (curTask != null)
                    {
                        var taskInfo = TaskInfo<T>.CreateTaskInfo(curTask);
                        if (taskInfo?.Parameters != null)
                            taskParams = Conversion.ToSingleLine(Conversion.ToNameValueLines(taskInfo.Parameters));
                    }
                }
                catch (Exception)
                {
                }

                // Ensures QueueTask never receives null when no parameters could be recovered.
                if (taskParams == null)
                    taskParams = string.Empty;
            }

            var taskId = SPTaskManager.QueueTask(taskFile, taskParams, true);
            return "OK";
        }
    }
}
