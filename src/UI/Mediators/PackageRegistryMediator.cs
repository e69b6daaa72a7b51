/*
 * Publishes the package list first from the local cache, then from the remote registry, through
 * events. A cached manifest is announced as LocalCache. When offline, it either confirms the cache
 * with a Downloaded event carrying no list or reports NoInternet. When online, it fetches the
 * remote manifest, compares hashes with the cached one, announces it as Downloaded with a changed
 * flag and caches it if it changed. Parse failures are reported as CorruptedManifest and all other
 * fetch failures as DownloadError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Flasher.Downloads;
using Flasher.Helpers.Net;
using Serilog;

namespace Flasher.UI.Mediators
{
    public class PackageRegistryMediator
    {
        public enum ListDownloadErrorType
        {
            NoInternet,
            CorruptedManifest,
            DownloadError
        }

        public enum PackageListSource
        {
            LocalCache,
            Downloaded
        }

        /// <summary>
        /// packages is null in the offline Downloaded event, where changed is false and the cached
        /// list stays in force.
        /// </summary>
        public delegate void PackageListChangeEvent(PackageListSource source, bool changed, List<Package> packages);
        public delegate void PackageListDownloadErrorEvent(ListDownloadErrorType reason, string message);


        public event PackageListChangeEvent? PackageListChange;
        public event PackageListDownloadErrorEvent? PackageListDownloadError;
        
        private readonly IPackageRegistry _registry;
        private readonly IPackageStorage _packageStorage;
        private readonly ILogger _logger;

        public PackageRegistryMediator(ILogger logger, IPackageRegistry remoteRegistry, IPackageStorage pkgStorage)
        {
            _logger = logger;
            _registry = remoteRegistry ?? throw new ArgumentNullException(nameof(remoteRegistry));
            _packageStorage = pkgStorage ?? throw new ArgumentNullException(nameof(pkgStorage));
        }

        /// <summary>
        /// async void cannot be awaited, so callers learn the outcome only through the two events.
        /// </summary>
        public async void FetchPackages()
        {
            var localManifest = await GetLocalManifest();
            // Null covers both an empty cache and a cache that failed to load.
            var hasPackagesCached = localManifest != null;
            if (hasPackagesCached)
            {
                PackageListChange?.Invoke(PackageListSource.LocalCache, true, localManifest!.Packages);
            }
            else
            {
                _logger.Information("No package list cached");
            }
            
            if (!NetworkState.IsInternetAvailable())
            {
                if (hasPackagesCached)
                {
                    _logger.Warning("No internet connection, using packages list cache");
                    PackageListChange?.Invoke(PackageListSource.Downloaded, false, null);
                }
                else
                {
                    _logger.Warning("No internet connection, but also no packages list in cache");
                    PackageListDownloadError?.Invoke(ListDownloadErrorType.NoInternet, "No Internet");
                }
                return;
            }

            try
            {
                _logger.Information("Checking for a new manifest from server...");
                var newManifest = await _registry.GetManifest();
                _logger.Information("Downloaded manifest from server with hash {ManifestHash}", newManifest.Hash);

                // With no cache, the list always counts as changed; otherwise only differing
                // hashes count, so a cached hash equal to the remote one gives false and nothing
                // is saved.
                var hasChanged = !hasPackagesCached || newManifest.Hash != localManifest!.Hash;
                // Raised before saving, and SaveManifest only logs its failures, so subscribers
                // get the new list even when caching it fails.
                PackageListChange?.Invoke(PackageListSource.Downloaded, hasChanged, newManifest.Packages);
                
                if (hasChanged)
                {
                    _logger.Information("Remote packages list changed, using a new one");
                    await SaveManifest(newManifest);
                }
            }
            catch (ManifestParseException e)
            {
                _logger.Error(e, "corrupted remote manifest: {Message} (in '{ErrorContext}')", e.Message, e.Context);
                PackageListDownloadError?.Invoke(ListDownloadErrorType.CorruptedManifest, e.Message);
            }
            catch (Exception e)
            {
                // Unlike the parse-error branch, this one logs nothing before reporting.
                PackageListDownloadError?.Invoke(ListDownloadErrorType.DownloadError, e.Message);
                return;
            }
        }

        private async Task<Manifest?> GetLocalManifest()
        {
            try
            {
                var manifest = await _packageStorage.GetManifest();
                // Logs a count of 0 when either the manifest or its package list is null.
                _logger.Information("Found local manifest in cache with {PkgCount} packages", manifest?.Packages?.Count ?? 0);
                return manifest;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Can't load cached packages list, skip");
                return null;
            }
        }

        private async Task SaveManifest(Manifest newManifest)
        {
            try
            {
                await _packageStorage.SaveManifest(newManifest);
                _logger.Information("Successfully saved cached new manifest");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to cache a manifest");
            }
        }
    }
}
