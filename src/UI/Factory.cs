/*
 * Builds and holds the application's shared services: a logger, an HTTP client, a drive manager, a
 * remote package registry, local package storage with two package readers, a drive image writer,
 * and two mediators that combine them. A single static instance is created lazily on first access
 * from startup parameters that SetStartupParams must supply beforehand; if none were set, default
 * parameters are used.
 */
using System;
using System.IO;
using System.Net.Http;
using Flasher.Disks;
using Flasher.Disks.Win32;
using Flasher.Downloads;
using Flasher.Downloads.Formats.LZMA;
using Flasher.Downloads.Formats.Zip;
using Flasher.UI.Mediators;
using Serilog;
using Serilog.Events;

namespace Flasher.UI
{
    public class Factory
    {
        private const string FileLogTemplate = "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";
        private const string ConsoleLogTemplate = "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {Message}{NewLine}{Exception}";

        public HttpClient HttpClient { get; }
        public IPackageRegistry PackageRegistry { get; }
        public IDriveManager DriveManager { get; }
        public IPackageStorage PackageStorage { get; }
        public PackageRegistryMediator PackageRegistryMediator { get; }
        public ImageStorageMediator ImageStorageMediator { get; }
        public IDriveImageWriter DriveImageWriter { get; }
        public ILogger Logger { get; }
        public StartupParams StartupParams { get; }

        public Factory(StartupParams startupParams)
        {
            string userDirPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The file name carries only the day, so all runs on the same day log to the same path
            // in the temp folder.
            string logFilePath = GetLogFileName(Path.GetTempPath());
            ILogger logger = CreateLogger(startupParams, logFilePath);

            var packageExtractor = new PackageExtractor(new IPackageReader[]
            {
                new XzPackageReader(logger),
                new ZipPackageReader(logger),
            });

            Logger = logger;
            StartupParams = startupParams;
            HttpClient = new HttpClient();

            DriveManager = new WmiDriveManager(logger);
            PackageRegistry = new PackageRegistry(logger, HttpClient, "https://download.installer.example", "VERSIONS.txt");
            // Packages are kept under the user's profile folder.
            PackageStorage = new PackageStorage(logger, DriveManager, userDirPath, packageExtractor);
            // Writes go to the drive in chunks of the writer's default buffer size (1 MiB).
            DriveImageWriter = new DriveImageWriter(logger, DriveManager);

            PackageRegistryMediator = new PackageRegistryMediator(logger, PackageRegistry, PackageStorage);
            // Both mediators receive the same registry and storage objects.
            ImageStorageMediator = new ImageStorageMediator(logger, PackageRegistry, PackageStorage, DriveManager, Path.GetTempPath());
        }

        private static string GetLogFileName(string baseDirName)
        {
            string nowStr = DateTime.Now.ToString("dd-MM-yyyy");
            var fileName = $"HiveInstaller_{nowStr}.log";
            return Path.Combine(baseDirName, fileName);
        }

        private static ILogger CreateLogger(StartupParams startupParams, string logFilePath)
        {
            LoggerConfiguration loggerConfig = new LoggerConfiguration()
                .WriteTo.Console(LogEventLevel.Verbose, ConsoleLogTemplate)
                .WriteTo.Async(a => a.File(logFilePath, LogEventLevel.Verbose, FileLogTemplate));

            // Both sinks accept every level, so the minimum level decides what is logged: Verbose
            // with the verbose flag, otherwise Debug, which drops Verbose events such as the
            // startup notice.
            if (startupParams.IsVerbose)
                return loggerConfig.MinimumLevel.Verbose().CreateLogger();
            else
                return loggerConfig.MinimumLevel.Debug().CreateLogger();
        }

        private static Factory _instance;
        private static StartupParams _startupParams;

        /// <summary>
        /// Parameters passed to SetStartupParams after the first access are ignored, because the
        /// instance is already built.
        /// </summary>
        public static Factory Instance => _instance
            ?? (_instance = new Factory(_startupParams ?? new StartupParams()));

        public static void SetStartupParams(StartupParams startupParams)
        {
            _startupParams = startupParams;
        }
    }
}
