using System.Collections.Generic;
using NorviZo.Contracts.Dto;

namespace NorviZo.Media.Disks {
    /// <summary>
    /// Gives a disk's data volume a letter.
    /// </summary>
    public static class DiskMount {
        /// <summary>
        /// The data volume's letter, assigning the next free one when it has none; null when the
        /// disk has no partition or Windows gave none.
        /// </summary>
        public static string EnsureLetter(LiveDiskDto live) {
            Dictionary<string, object> part = StorageView.Read().DataPartition(live.DiskNumber);
            if (part == null || StorageView.Letter(part) != null) return part == null ? null : StorageView.Letter(part);
            StorageShell.Run("Add-PartitionAccessPath " + StorageView.Address(part) + " -AssignDriveLetter");
            part = StorageView.Read().DataPartition(live.DiskNumber);
            return part == null ? null : StorageView.Letter(part);
        }
    }
}
