/*
 * Configures NLog to write to a per-user log file under the data path and gives callers a shared
 * logger. Init reads a Debug setting from the data file to choose the minimum level, Debug or
 * Info, and should run before logging is expected to reach the file.
 */
using System;
using EasyConnectManager.Data;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace EasyConnectManager.Utils
{
    internal class Logger
    {
        public static NLog.Logger Get()
        {
            return LogManager.GetCurrentClassLogger();
        }

        public static void Init()
        {
            LoggingConfiguration config = new LoggingConfiguration();

            string userName = Environment.UserName;
            // The log goes to a subfolder named after the Windows user. It is archived once it
            // passes 10 MB, keeping at most 10 archives and at most 20 days.
            var fileTarget = new FileTarget
            {
                FileName = Util.GetDataPath() + userName + @"\EasyConnectManager.log",
                Layout = @"${longdate}|${level}|${threadid}|${callsite}|${message}",
                MaxArchiveFiles = 10,
                MaxArchiveDays = 20,
                ArchiveAboveSize = 10 * 1024 * 1024
            };

            // The Global/Debug value decides the level: for example "1" enables Debug, while "0",
            // a negative number or a missing value keeps Info.
            string debug = Util.Read("Global", "Debug", Util.GetDataPath() + Defines.DATA_FILE_NAME);
            if (!string.IsNullOrEmpty(debug))
            {
                int level = 0;
                // A Debug value that is present but not an integer counts as 0 and keeps Info.
                if (int.TryParse(debug, out level) && level > 0)
                    config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);
                else
                    config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget);
            }
            else
            {
                config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget);
            }

            // Assigning the configuration replaces any earlier one and applies the rules to
            // loggers already obtained through Get.
            LogManager.Configuration = config;
        }
    }
}
