using System;
using NorviZo.Contracts.Dto;

namespace NorviZo.Media.Disks {
    /// <summary>
    /// Shows or hides a registered disk's letter on request.
    /// </summary>
    public static class MediaService {
        /// <summary>
        /// Brings the registered disk online with a letter: null with letter set, or the error
        /// text.
        /// </summary>
        public static string ShowLetter(MediaRecordDto record, out string letter) {
            letter = null;
            try {
                LiveDiskDto live = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
                if (live == null) return "盘未接入。";
                DiskIsolate.BringOnline(live, record.VolumeGuid);
                live = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
                if (live == null || string.IsNullOrEmpty(live.DriveLetter)) return "未能分配盘符。";
                letter = live.DriveLetter;
                return null;
            } catch (InvalidOperationException ex) {
                return ex.Message;
            }
        }

        /// <summary>
        /// Removes the registered disk's letters: null, or the error text.
        /// </summary>
        public static string HideLetter(MediaRecordDto record) {
            try {
                LiveDiskDto live = DiskEnumerator.Find(record.SerialNumber, record.DiskSignature, record.CapacityGb);
                if (live == null) return "盘未接入。";
                DiskIsolate.Isolate(live, 1);
                return null;
            } catch (InvalidOperationException ex) {
                return ex.Message;
            }
        }
    }
}
