using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Serilog;
#if WINDOWS
using System.Windows.Interop;
#endif

namespace Flasher.Disks.Win32
{
	/// <summary>
	/// Reads WMI's disk drives, their partitions and volumes through PowerShell's CIM cmdlets.
	/// </summary>
	public class WmiDriveManager : IDriveManager
	{
		private const int WM_DEVICECHANGE = 0x0219;

		// Every drive with its partitions and each partition's volumes, as one JSON array.
		private const string DrivesQuery =
			"ConvertTo-Json -Depth 6 -Compress -InputObject @(Get-CimInstance Win32_DiskDrive | ForEach-Object { $d = $_; [pscustomobject]@{ " +
			"DeviceId = $d.DeviceID; Caption = $d.Caption; Model = $d.Model; Description = $d.Description; " +
			"BytesPerSector = [uint32]$d.BytesPerSector; Index = [uint32]$d.Index; Size = [uint64]$d.Size; InterfaceType = $d.InterfaceType; " +
			"Partitions = @(Get-CimAssociatedInstance -InputObject $d -ResultClassName Win32_DiskPartition | ForEach-Object { $p = $_; [pscustomobject]@{ " +
			"Id = $p.DeviceID; Size = [uint64]$p.Size; Index = [uint32]$p.Index; DiskIndex = [uint32]$p.DiskIndex; " +
			"Volumes = @(Get-CimAssociatedInstance -InputObject $p -ResultClassName Win32_LogicalDisk | ForEach-Object { [pscustomobject]@{ " +
			"Id = $_.DeviceID; Path = $p.DeviceID; FileSystem = $_.FileSystem; DriveLetter = $_.DeviceID; Name = $_.DeviceID + '\\'; Label = $_.VolumeName " +
			"} }) } }) } })";

		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

		public event Action? DeviceChange;

		private readonly ILogger _logger;

		public WmiDriveManager(ILogger logger)
		{
			_logger = logger;
		}

#if WINDOWS
		public void ListenDeviceEvents(HwndSource source)
		{
			source.AddHook(WndProc);
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == WM_DEVICECHANGE)
			{
				DeviceChange?.Invoke();
			}
			return IntPtr.Zero;
		}
#endif

		public async Task<List<Drive>> GetFlashableDrivesAsync()
		{
			List<Drive> drives = await Task.Run(() => QueryDrives(out _));
			return drives.Where(d => d.Interface == Drive.InterfaceType.Usb
			                         || d.Interface == Drive.InterfaceType.SdCard
			                         || d.Interface == Drive.InterfaceType.Mmc).ToList();
		}

		public List<VolumePartitionMapping> GetPartitionVolumes(List<Partition> partitions)
		{
			QueryDrives(out List<VolumePartitionMapping> volumes);
			return volumes.Where(v => partitions.Any(p => p.Id == v.Partition.Id)).ToList();
		}

		public Task<string?> FindRigConfigVolumeAsync(Drive drive, bool rescan)
		{
			return Task.Run(() =>
			{
				QueryDrives(out List<VolumePartitionMapping> volumes);
				VolumePartitionMapping? configVolume = volumes.FirstOrDefault(v =>
					v.DevicePath == drive.DeviceId
					&& (rescan || drive.Partitions.Any(p => p.Id == v.Partition.Id))
					&& v.Volume.HasKnownFileSystem && v.Volume.HasDriveLetter);
				_logger.Information("Rig config volume on {DeviceId}: {Volume}", drive.DeviceId, configVolume?.Volume.Name);
				return configVolume?.Volume.Name;
			});
		}

		public void CheckAvailableSpace(string path, long bytes)
		{
			var driveInfo = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
			if (driveInfo.AvailableFreeSpace < bytes)
			{
				throw new InsufficientSpaceException(driveInfo.RootDirectory.FullName, bytes);
			}
		}

		/// <summary>
		/// A partition's mount points are its volumes that have a drive letter.
		/// </summary>
		private List<Drive> QueryDrives(out List<VolumePartitionMapping> volumes)
		{
			string json = RunPowerShell(DrivesQuery);
			var drives = new List<Drive>();
			volumes = new List<VolumePartitionMapping>();

			foreach (JsonNode? driveNode in JsonNode.Parse(json)!.AsArray())
			{
				var drive = driveNode.Deserialize<Drive>(JsonOptions)!;
				drive.Interface = Drive.ParseInterfaceType((string?)driveNode!["InterfaceType"] ?? "");
				drive.Partitions = new List<Partition>();

				foreach (JsonNode? partitionNode in driveNode["Partitions"]!.AsArray())
				{
					var partition = partitionNode.Deserialize<Partition>(JsonOptions)!;
					var partitionVolumes = partitionNode!["Volumes"].Deserialize<List<Volume>>(JsonOptions)!;
					partition.MountPoints = partitionVolumes.Where(v => v.HasDriveLetter)
						.Select(v => new Partition.MountPoint { Destination = v.Name, Name = v.Label, Size = partition.Size })
						.ToList();
					drive.Partitions.Add(partition);
					volumes.AddRange(partitionVolumes.Select(v => new VolumePartitionMapping(drive.DeviceId, v, partition)));
				}

				drives.Add(drive);
			}

			return drives;
		}

		private string RunPowerShell(string command)
		{
			var startInfo = new ProcessStartInfo("powershell")
			{
				ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", command },
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};

			using (Process process = Process.Start(startInfo)!)
			{
				Task<string> error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException($"PowerShell query failed ({process.ExitCode}): {error.Result}");
				}
				return output;
			}
		}
	}
}
