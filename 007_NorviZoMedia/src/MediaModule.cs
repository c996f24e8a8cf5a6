/*
 * Supplies one fixed status message, in Chinese, that callers can show once the offline media
 * module has loaded.
 */
using NorviZo.Contracts.Dto;
using NorviZo.Core.Data;
using NorviZo.Core.Security;
using NorviZo.Core.Store;
using NorviZo.Media.Disks;
using NorviZo.Media.Sync;

namespace NorviZo.Media {
    public static class MediaModule {
        public static string StatusText() {
            return "离线介质模块已加载：登记、到点拷包、隔离。";
        }
    }
}
