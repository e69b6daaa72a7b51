/*
 * Test harness that builds the program's download, storage, registry and write parts on a fresh
 * temporary folder. It also runs an HttpListener file server on a free loopback port. AddPackage
 * packs images into the server folder and rewrites the list file. AddDrive makes drive files
 * filled with 0xAB, and the Start helpers drive the view models to the wizard or the write page.
 * Tests poll view-model state with WaitUntil. Dispose releases held downloads, stops the server
 * and deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Flasher.Disks.Win32;
using Flasher.Downloads;
using Flasher.Downloads.Formats.LZMA;
using Flasher.Downloads.Formats.Zip;
using Flasher.Helpers.Extensions;
using Flasher.UI;
using Flasher.UI.Mediators;
using Flasher.UI.ViewModels;
using Serilog;
using Xunit;

// The stand-ins read their drives folder from one environment variable of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flasher.Tests
{
    /// <summary>
    /// The program's parts wired as Factory wires them, on a temporary folder: a download server
    /// on 127.0.0.1, the storage and temp folders, and the stand-ins' drives folder.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// A farm hash the wizard accepts, used by the wizard helpers and the startup tests.
        /// </summary>
        public const string FarmHash = "0123456789abcdef0123456789ABCDEF01234567";

        /// <summary>
        /// Each rig gets its own "flasher-" prefixed folder, deleted recursively in Dispose.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("flasher-").FullName;
        private readonly HttpListener _server = new HttpListener();
        /// <summary>
        /// All lines added so far, so each AddPackage rewrites the list file with every package in
        /// order.
        /// </summary>
        private readonly List<string> _manifestLines = new List<string>();
        /// <summary>
        /// Held downloads await this task; Dispose completes it so their responses can finish.
        /// </summary>
        private readonly TaskCompletionSource _released = new TaskCompletionSource();

        /// <summary>
        /// Set, the server sends a package's headers and first 64 KiB, and holds the rest until
        /// disposed.
        /// </summary>
        public bool HoldDownloads { get; set; }

        public string ServerDir => Path.Combine(_root, "server");
        public string DrivesDir => Path.Combine(_root, "drives");
        public string StorageDir => Path.Combine(_root, "profile");
        public string TempDir => Path.Combine(_root, "temp");

        public ILogger Logger { get; } = Serilog.Core.Logger.None;
        public WmiDriveManager DriveManager { get; }
        public PackageRegistry Registry { get; }
        public ImageStorageMediator ImageStorage { get; }
        public PackageRegistryMediator RegistryMediator { get; }
        public DriveImageWriter Writer { get; }

        /// <summary>
        /// Walks up from the test output folder to the first directory containing "stubs" and puts
        /// that folder first on PATH. Processes started by name then resolve there first. If no
        /// such folder exists up to the root, GetDirectoryName returns null and the loop fails.
        /// </summary>
        static Rig()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir)!;
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public Rig()
        {
            foreach (string dir in new[] { ServerDir, DrivesDir, StorageDir, TempDir })
            {
                Directory.CreateDirectory(dir);
            }
            // Process-wide, so the last constructed rig decides the drives folder; this is why
            // parallel tests are disabled.
            Environment.SetEnvironmentVariable("FLASHER_STUB_DRIVES", DrivesDir);

            // Binding to port 0 lets the system pick a free port, which is then released and given
            // to the HttpListener.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)portFinder.LocalEndpoint).Port}";
            portFinder.Stop();
            _server.Prefixes.Add(url + "/");
            _server.Start();
            // Started without awaiting; the loop ends when the listener is closed.
            _ = ServeFiles();

            var packageExtractor = new PackageExtractor(new IPackageReader[]
            {
                new XzPackageReader(Logger),
                new ZipPackageReader(Logger),
            });
            DriveManager = new WmiDriveManager(Logger);
            Registry = new PackageRegistry(Logger, new HttpClient(), url, "VERSIONS.txt");
            var storage = new PackageStorage(Logger, DriveManager, StorageDir, packageExtractor);
            // A 1 MiB write buffer, which the write tests size their image around.
            Writer = new DriveImageWriter(Logger, DriveManager, 1048576);
            RegistryMediator = new PackageRegistryMediator(Logger, Registry, storage);
            ImageStorage = new ImageStorageMediator(Logger, Registry, storage, DriveManager, TempDir);
        }

        public ApplicationViewModel StartApp(StartupParams? startupParams = null) =>
            new ApplicationViewModel(Logger, DriveManager, ImageStorage, RegistryMediator, Writer, startupParams ?? new StartupParams());

        /// <summary>
        /// Returns once the first load has ended, whether it loaded, loaded from cache with an
        /// error, or failed.
        /// </summary>
        public async Task<WizardViewModel> StartWizard()
        {
            var wizard = (WizardViewModel)StartApp().CurrentPageViewModel;
            await WaitUntil(() => wizard.LoadStatus != LoadStatus.Loading);
            return wizard;
        }

        /// <summary>
        /// Takes a new app's wizard to its end with the first package and drive; the write page
        /// has started.
        /// </summary>
        public async Task<(ApplicationViewModel App, WizardViewModel Wizard, WriteViewModel Write)> StartWrite()
        {
            var app = StartApp();
            var wizard = (WizardViewModel)app.CurrentPageViewModel;
            // Requires a successful online load; with the server down this would time out after 30
            // s.
            await WaitUntil(() => wizard.LoadStatus == LoadStatus.Loaded);
            await GoToDriveStep(wizard);
            wizard.NextStepCommand.Execute(null);
            return (app, wizard, (WriteViewModel)app.CurrentPageViewModel);
        }

        public void StopServer() => _server.Close();

        /// <summary>
        /// Packs the image as the file name says (.xz or .zip) into the server's folder and lists it;
        /// an .xz may end in stream padding (four zero bytes).
        /// </summary>
        public void AddPackage(string version, string fileName, byte[] image, string? md5 = null, bool streamPadding = false)
        {
            string archivePath = Path.Combine(ServerDir, fileName);
            // The name the image has inside the archive, derived by Package.FileInfo from the
            // archive name.
            string imageFileName = new Package.FileInfo { FileName = fileName }.ImageFileName;
            if (fileName.EndsWith(".zip"))
            {
                using (ZipArchive zip = ZipFile.Open(archivePath, ZipArchiveMode.Create))
                using (Stream entry = zip.CreateEntry(imageFileName).Open())
                {
                    entry.Write(image);
                }
            }
            else
            {
                // Any name not ending in .zip is treated as xz. Its last three characters are cut
                // off to get the raw image path, e.g. "x.img.xz" becomes "x.img".
                File.WriteAllBytes(archivePath.Substring(0, archivePath.Length - 3), image);
                // xz -z -f compresses that file into the .xz path, overwriting any earlier archive
                // of the same name.
                Process.Start("xz", new[] { "-z", "-f", archivePath.Substring(0, archivePath.Length - 3) }).WaitForExit();
                if (streamPadding)
                {
                    using (FileStream archive = File.Open(archivePath, FileMode.Append))
                    {
                        archive.Write(new byte[4]);
                    }
                }
            }

            // Without an explicit md5, the hash is taken over the finished archive, including any
            // padding, as lower-case hex.
            md5 ??= MD5.HashData(File.ReadAllBytes(archivePath)).ToHexString(Casing.Lower);
            _manifestLines.Add($"{version} {fileName} {md5}");
            File.WriteAllLines(Path.Combine(ServerDir, "VERSIONS.txt"), _manifestLines);
        }

        public static byte[] MakeImage(int size)
        {
            var image = new byte[size];
            // Seeded by size, so equal sizes give equal bytes and tests stay repeatable.
            new Random(size).NextBytes(image);
            return image;
        }

        /// <summary>
        /// A drive of the given size, filled with 0xAB bytes.
        /// </summary>
        public string AddDrive(string name, int size)
        {
            string path = Path.Combine(DrivesDir, name);
            // The 0xAB fill lets tests tell untouched bytes from written ones.
            File.WriteAllBytes(path, Enumerable.Repeat((byte)0xAB, size).ToArray());
            return path;
        }

        /// <summary>
        /// Takes the wizard from its first step through a valid farm hash to the drive step.
        /// </summary>
        public static async Task GoToDriveStep(WizardViewModel wizard)
        {
            // The first Next leaves the version step; the second moves past the farm hash input
            // once a valid hash is set.
            wizard.NextStepCommand.Execute(null);
            wizard.FarmHash = FarmHash;
            wizard.NextStepCommand.Execute(null);
            await WaitUntil(() => wizard.Drives != null);
        }

        /// <summary>
        /// Polls every 20 ms. A condition that is already true returns at once, and the assertion
        /// fails once 30 s (by default) have passed without it.
        /// </summary>
        public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "Timed out waiting for a condition");
                await Task.Delay(20);
            }
        }

        private async Task ServeFiles()
        {
            while (_server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener makes this throw, which ends the loop.
                    context = await _server.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request runs on the thread pool, so a held download does not block the list
                // or other requests.
                _ = Task.Run(() => ServeFile(context));
            }
        }

        private async Task ServeFile(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                // The URL path, less its leading slash, is taken relative to the server folder.
                string path = Path.Combine(ServerDir, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }
                // The length is set before any body, so a HEAD request gets the size without the
                // contents.
                response.ContentLength64 = new FileInfo(path).Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    try
                    {
                        using (FileStream file = File.OpenRead(path))
                        {
                            // The list file is never held. A package sends one read of up to 64
                            // KiB, flushes it so the client sees progress, then waits for Dispose.
                            if (HoldDownloads && !path.EndsWith(".txt"))
                            {
                                var head = new byte[65536];
                                await response.OutputStream.WriteAsync(head, 0, await file.ReadAsync(head));
                                await response.OutputStream.FlushAsync();
                                await _released.Task;
                            }
                            await file.CopyToAsync(response.OutputStream);
                        }
                    }
                    catch (Exception)
                    {
                        // the client went away (a canceled download)
                    }
                }
            }
        }

        public void Dispose()
        {
            // Release held downloads before closing the server and deleting files, so their
            // handlers can finish first. TrySetResult tolerates a second Dispose.
            _released.TrySetResult();
            _server.Close();
            Directory.Delete(_root, true);
        }
    }
}
