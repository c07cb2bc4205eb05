/*
 * A plain property bag for a license: contact and owner details, key, public IP, deactivation
 * flag, expiration, time offset, and machine and network limits. Both limits default to -1.
 */
using System;

namespace LicenseServer
{
    public class LicenseInfo
    {       
        public string email { get; set; }
        public string name { get; set; }
        public string key { get; set; }
        public string owner { get; set; }
        public string publicIP { get; set; } = string.Empty;
        public bool deactivated { get; set; }
        public DateTime expiration { get; set; }
        public int machinesAllowed { get; set; } = -1;
        public int networksAllowed { get; set; } = -1;

        public TimeSpan timeOffset { get; set; }
    }
}
