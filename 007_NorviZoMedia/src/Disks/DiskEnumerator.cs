using System;
using System.Collections.Generic;
using System.Globalization;
using NorviZo.Contracts.Dto;

namespace NorviZo.Media.Disks
{
    /// <summary>Finds a registered disk among the disks Windows sees now.</summary>
    public static class DiskEnumerator
    {
        // MSFT_Disk BusType codes, for a Windows that reports the number rather than the name.
        private static readonly string[] Buses =
        {
            "Unknown", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA",
            "SD", "MMC", "Virtual", "File Backed Virtual", "Storage Spaces", "NVMe"
        };

        /// <summary>
        /// The attached disk whose serial, signature (MBR signature as 8 hex digits, or GPT GUID) and capacity in
        /// GB all agree, with its data volume's letter and free space; null when none is attached.
        /// </summary>
        public static LiveDiskDto Find(string serial, string signature, int capacityGb)
        {
            StorageView view = StorageView.Read();
            foreach (Dictionary<string, object> disk in view.Disks)
            {
                LiveDiskDto live = ToLive(view, disk);
                if (string.Equals(live.SerialNumber, (serial ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(live.DiskSignature, (signature ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && live.CapacityGb == capacityGb)
                {
                    return live;
                }
            }

            return null;
        }

        private static LiveDiskDto ToLive(StorageView view, Dictionary<string, object> disk)
        {
            int number = StorageView.Int(disk["Number"]);
            object signature = disk["Signature"];
            string bus = StorageView.Str(disk["BusType"]) ?? "";
            int code;
            if (int.TryParse(bus, out code) && code >= 0 && code < Buses.Length)
            {
                bus = Buses[code];
            }

            var live = new LiveDiskDto
            {
                DiskNumber = number,
                SerialNumber = (StorageView.Str(disk["SerialNumber"]) ?? "").Trim(),
                DiskSignature = signature != null ? Convert.ToUInt32(signature).ToString("X8") : StorageView.Str(disk["Guid"]) ?? "",
                CapacityGb = (int)Math.Round(StorageView.Long(disk["Size"]) / 1e9),
                BusType = bus,
                IsSystem = StorageView.Bool(disk["IsSystem"]) || StorageView.Bool(disk["IsBoot"]),
                Online = !StorageView.Bool(disk["IsOffline"]),
                PnpDeviceId = StorageView.Str(disk["Path"]),
                FreeSpaceText = ""
            };
            Dictionary<string, object> part = view.DataPartition(number);
            if (part != null)
            {
                live.DriveLetter = StorageView.Letter(part);
                live.VolumeGuid = StorageView.VolumePath(part);
                if (live.VolumeGuid != null)
                {
                    live.FreeBytes = view.FreeBytes(live.VolumeGuid);
                    live.FreeSpaceText = (live.FreeBytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
                }
            }

            return live;
        }
    }
}
