/*
 * A license as entered by the user, saved in local.lic / <MACHINE>.lic (Newtonsoft) and sent to the license
 * server: the members sent are properties, since Tools.CopyPropertiesT copies properties into LicenseServer.LicenseInfo.
 * validateKey is only the offline check (name, e-mail and key present, not expired, not refused at the license server's
 * last answer); acceptance is the license server's.
 */
using System;
using System.Collections.Generic;
using QuaviBex;

namespace RenderBoss {
    public class License {
        public string name { get; set; }
        public string email { get; set; }
        public string key { get; set; }
        public string owner { get; set; }
        public string publicIP { get; set; } = string.Empty;
        public bool valid { get; set; }
        public bool deactivated { get; set; }
        public bool allowCopies { get; set; }
        public bool isNetworkLicense { get; set; }
        public bool testedOffline { get; set; }
        public bool internetConnection { get; set; }
        /// <summary>The license server's last answer: null = none yet</summary>
        public bool? allowed { get; set; }
        /// <summary>-1 = unlimited</summary>
        public int machinesAllowed { get; set; }
        /// <summary>-1 = unlimited</summary>
        public int networksAllowed { get; set; }
        public int totalMachinesAllowed { get; set; }
        public DateTime lastCheckedOnline { get; set; }
        public DateTime lastSaved { get; set; }
        /// <summary>DateTime.MinValue = no expiration</summary>
        public DateTime expiration { get; set; }
        /// <summary>Server clock minus this machine's clock</summary>
        public TimeSpan timeOffset { get; set; }
        public List<RenderMachine> machines { get; set; }

        public static License Empty => new License();

        public License() {
        }

        public License(License copy) {
            if (copy != null) Tools.CopyPropertiesT(copy, this);
        }

        /// <summary>A single license: one machine, one network (licenses are combined to add machines).</summary>
        public License(string name, string email, string key, bool allowCopies) {
            this.name = name;
            this.email = email;
            this.key = key;
            this.allowCopies = allowCopies;
            machinesAllowed = totalMachinesAllowed = networksAllowed = 1;
        }

        /// <summary>Now, corrected by the license server's clock</summary>
        public DateTime Now() {
            return DateTime.Now + timeOffset;
        }

        public bool isExpired() {
            return expiration != DateTime.MinValue && Now() > expiration;
        }

        /// <summary>Offline check only: name, e-mail and key present, not expired, not refused at the server's last answer. The license server accepts or refuses the key.</summary>
        public bool validateKey(Func<License, string, string> onValidation = null) {
            string problem = null;
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(key)) problem = "Name, e-mail and license key are required.";
            else if (isExpired()) problem = "License is expired.";
            else if (allowed == false) problem = "The license server refused this license.";
            valid = problem == null;
            testedOffline = true;
            onValidation?.Invoke(this, problem ?? "Checking license with the license server...");
            return valid;
        }

        public void validate(RenderBoss boss) {
            internetConnection = !string.IsNullOrEmpty(boss?.publicIP);
            validateKey();
        }

        public void updateLastCheckedOnline() {
            lastCheckedOnline = Now();
        }

        public void updateTimeOffset(DateTime serverUtc) {
            timeOffset = serverUtc - DateTime.UtcNow;
        }

        public string getTextForUI(int machinesAllowed, int networksAllowed) {
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(email)) return "No license";
            string text = $"{name} ({email})" + (isNetworkLicense ? $" - shared by {owner}" : "") + Environment.NewLine;
            text += deactivated ? "Deactivated" : isExpired() ? "Expired" : valid ? "Valid (offline check)" : testedOffline ? "Not valid" : "Not checked";
            if (machinesAllowed != 0) text += " | Machines: " + (machinesAllowed == -1 ? "unlimited" : machinesAllowed.ToString());
            if (networksAllowed != 0) text += " | Networks: " + (networksAllowed == -1 ? "unlimited" : networksAllowed.ToString());
            if (lastCheckedOnline != DateTime.MinValue) text += Environment.NewLine + "Last checked online: " + lastCheckedOnline;
            return text;
        }
    }
}
