/*
 * Plain data holders with no logic: the website session, and the device list the website returns
 * for the signed-in account.
 */
using System;
using System.Collections.Generic;

namespace NorviZo.Client
{
    /// <summary>The website session kept in SiteLogin.SessionFile.</summary>
    public sealed class SiteSession
    {
        public bool LoggedIn { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string CompanyName { get; set; }
        public bool Valid { get; set; }
        public string AuthStatus { get; set; }
        public string ProductNo { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// Nullable, so a session can carry no device limit at all.
        /// </summary>
        public int? MaxDevices { get; set; }
        public int NextCheckDays { get; set; }
        /// <summary>
        /// Nullable, so a session can carry no end time.
        /// </summary>
        public DateTime? AuthEndUtc { get; set; }
    }

    /// <summary>The devices the website has authorised for the signed-in account.</summary>
    public sealed class SiteDeviceList
    {
        /// <summary>
        /// Nullable, like the session's MaxDevices.
        /// </summary>
        public int? MaxDevices { get; set; }
        public string ProductNo { get; set; }
        public string ProductName { get; set; }
        public List<SiteDeviceItem> Items { get; set; }
    }

    public sealed class SiteDeviceItem
    {
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public string FirstSeenLocal { get; set; }
        public string LastSeenLocal { get; set; }
        /// <summary>
        /// Marks the item that matches the machine the client runs on.
        /// </summary>
        public bool IsThisDevice { get; set; }
    }
}
