using System;
using System.Collections.Generic;
using NorviZo.Contracts.Dto;

namespace NorviZo.Media.Disks {
    /// <summary>
    /// Finds a registered disk among the disks Windows sees now.
    /// </summary>
    public static class DiskEnumerator {
        /// <summary>
        /// The attached disk whose serial, signature (MBR signature as 8 hex digits, or GPT GUID)
        /// and capacity in GB all agree, with its data volume's letter; null when none is attached.
        /// </summary>
        public static LiveDiskDto Find(string serial, string signature, int capacityGb) {
            StorageView view = StorageView.Read();
            foreach (Dictionary<string, object> disk in view.Disks) {
                LiveDiskDto live = ToLive(view, disk);
                if (string.Equals(live.SerialNumber, (serial ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(live.DiskSignature, (signature ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                    && live.CapacityGb == capacityGb) {
                    return live;
                }
            }
            return null;
        }

        private static LiveDiskDto ToLive(StorageView view, Dictionary<string, object> disk) {
            int number = StorageView.Int(disk["Number"]);
            object signature = disk["Signature"];
            var live = new LiveDiskDto {
                DiskNumber = number,
                SerialNumber = (StorageView.Str(disk["SerialNumber"]) ?? "").Trim(),
                DiskSignature = signature != null ? Convert.ToUInt32(signature).ToString("X8") : StorageView.Str(disk["Guid"]) ?? "",
                CapacityGb = (int)Math.Round(StorageView.Long(disk["Size"]) / 1e9),
                IsSystem = StorageView.Bool(disk["IsSystem"]) || StorageView.Bool(disk["IsBoot"])
            };
            Dictionary<string, object> part = view.DataPartition(number);
            if (part != null) {
                live.DriveLetter = StorageView.Letter(part);
                live.VolumeGuid = StorageView.VolumePath(part);
            }
            return live;
        }
    }
}
