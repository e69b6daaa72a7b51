using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Flasher.Helpers.Extensions;
using Flasher.Helpers.IO;
using Serilog;

namespace Flasher.Downloads
{
    /// <summary>
    /// The download server. Its list has one package a line: "&lt;version&gt; &lt;archive file name&gt; &lt;md5&gt;";
    /// empty lines and lines starting with '#' are skipped.
    /// </summary>
    public class PackageRegistry : IPackageRegistry
    {
        /// <summary>
        /// A line must have exactly version, file name and hash sum. A line with more or fewer
        /// fields fails the whole list; it is not skipped.
        /// </summary>
        private const int ManifestFieldCount = 3;
        /// <summary>
        /// MD5 written in hex: 16 bytes, two digits each.
        /// </summary>
        private const int Md5Length = 32;
        private const int DownloadBufferSize = 81920;

        public event Action<PackageDownloadProgress>? DownloadProgress;

        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _manifestFileName;

        public PackageRegistry(ILogger logger, HttpClient httpClient, string baseUrl, string manifestFileName)
        {
            _logger = logger;
            _httpClient = httpClient;
            _baseUrl = baseUrl;
            _manifestFileName = manifestFileName;
        }

        public async Task<Manifest> GetManifest()
        {
            string manifestUrl = $"{_baseUrl}/{_manifestFileName}";
            _logger.Debug("Downloading packages list from {ManifestUrl}", manifestUrl);
            string text = await _httpClient.GetStringAsync(manifestUrl);
            return ParseManifest(text);
        }

        private static Manifest ParseManifest(string text)
        {
            var packages = new List<Package>();
            // Splitting on '\n' alone leaves the '\r' of a CRLF line, which Trim then removes
            // along with any surrounding spaces.
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                // A null separator splits on any white space, and RemoveEmptyEntries treats a run
                // of spaces or tabs as one gap.
                string[] fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != ManifestFieldCount)
                {
                    throw new ManifestParseException($"Expected {ManifestFieldCount} fields in a line but found {fields.Length}", line);
                }
                // Either hex case is accepted. The sum is stored lower case, e.g. "ABCDEF…"
                // becomes "abcdef…".
                if (fields[2].Length != Md5Length || !fields[2].All(Uri.IsHexDigit))
                {
                    throw new ManifestParseException($"Invalid MD5 hash sum '{fields[2]}'", line);
                }

                packages.Add(new Package
                {
                    Version = fields[0],
                    File = new Package.FileInfo { FileName = fields[1], Md5 = fields[2].ToLowerInvariant() }
                });
            }

            // A list holding only comments or blank lines is an error, not an empty manifest.
            if (packages.Count == 0)
            {
                throw new ManifestParseException("No packages in the list", text);
            }

            // The hash covers the whole text, comments and blank lines included, so any change to
            // the served file changes it.
            return new Manifest
            {
                Hash = MD5.HashData(Encoding.UTF8.GetBytes(text)).ToHexString(Casing.Lower),
                Packages = packages
            };
        }

        /// <summary>
        /// 0 where the server does not tell the length.
        /// </summary>
        public async Task<long> GetPackageFileSize(Package package, CancellationToken cancelToken)
        {
            // HEAD fetches only the headers, so learning the size downloads no body.
            using (var request = new HttpRequestMessage(HttpMethod.Head, GetPackageUrl(package)))
            {
                try
                {
                    using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancelToken))
                    {
                        CheckStatus(response, package);
                        return response.Content.Headers.ContentLength ?? 0;
                    }
                }
                catch (HttpRequestException e)
                {
                    // Transport failures reach callers as WebException, as bad status codes do.
                    // Cancellation is not caught and passes through unchanged.
                    throw new WebException(e.Message, e);
                }
            }
        }

        public async Task<string> DownloadPackage(Package package, string directory, CancellationToken cancelToken)
        {
            string filePath = Path.Combine(directory, package.File.FileName);
            _logger.Information("Downloading {PackageUrl} to '{FilePath}'...", GetPackageUrl(package), filePath);

            // Only HTTP and I/O failures are wrapped; an OperationCanceledException from the token
            // passes through as is.
            try
            {
                // ResponseHeadersRead returns once the headers arrive. The body is then streamed
                // to disk with progress, rather than buffered in memory first.
                using (HttpResponseMessage response = await _httpClient.GetAsync(GetPackageUrl(package), HttpCompletionOption.ResponseHeadersRead, cancelToken))
                {
                    // Checked before the file is opened, so a missing package creates no file.
                    CheckStatus(response, package);
                    // Without a length header this is -1, whereas GetPackageFileSize gives 0 for
                    // the same case.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1;
                    // Key carries the bytes received so far and Value the total, possibly -1.
                    var progress = new SynchronousProgress<KeyValuePair<long, long>>(args => DownloadProgress?.Invoke(new PackageDownloadProgress
                    {
                        BytesReceived = args.Key,
                        TotalBytesToReceive = args.Value
                    }));
                    // FileMode.Create truncates a file of the same name left by an earlier
                    // download. The last argument opens the file for asynchronous I/O.
                    using (Stream body = await response.Content.ReadAsStreamAsync(cancelToken))
                    using (var file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, DownloadBufferSize, true))
                    {
                        await body.CopyToAsync(totalBytes, file, DownloadBufferSize, progress, cancelToken);
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException)
            {
                // A refused connection, or a body that breaks off.
                throw new WebException(e.Message, e);
            }

            return filePath;
        }

        private static void CheckStatus(HttpResponseMessage response, Package package)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new WebException($"Server answered {(int)response.StatusCode} {response.ReasonPhrase} for {package.File.FileName}");
            }
        }

        private string GetPackageUrl(Package package) => $"{_baseUrl}/{package.File.FileName}";
    }
}
