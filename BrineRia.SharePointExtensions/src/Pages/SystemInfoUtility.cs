/*
 * Collects farm details into a SystemInfo object: the build version, a product label chosen by a
 * registry check, the global server language LCID and text built from the farm's servers and the
 * installed languages. SystemInfo's setters are internal, so only code in this assembly fills it.
 * Reading the farm and the registry needs matching access rights, and a denied registry read
 * surfaces as an ApplicationException.
 */
using System;
using System.Text;

using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

using Microsoft.Win32;
using System.Security;

namespace BrineRia.SharePointExtensions.Pages {
    internal class SystemInfo {
        private string productName;
        private string version;
        private string serverLanguage;
        private string installedLanguages;

        public string ProductName {
            get { return productName; }
            internal set { productName = value; }
        }

        public string Version {
            get { return version; }
            internal set { version = value; }
        }

        public string ServerLanguage {
            get { return serverLanguage; }
            internal set { serverLanguage = value; }
        }

        public string InstalledLanguages {
            get { return installedLanguages; }
            internal set { installedLanguages = value; }
        }
    }

    internal sealed class SystemInfoUtility {

        public static SystemInfo GetSystemInfo() {

            SPFarm spFarm = SPFarm.Local;

            SystemInfo info = null;

            info = new SystemInfo();
            // ToString(4) formats all four parts as major.minor.build.revision and throws if the
            // version defines fewer parts.
            info.Version = spFarm.BuildVersion.ToString(4);
            info.ProductName = IsMossInstalled ? "MOSS" : "WSS";

            StringBuilder sb = new StringBuilder();

            // Each server adds "address (role)", with ";" between entries, e.g. "srv1
            // (Application);srv2 (WebFrontEnd)".
            foreach (SPServer server in spFarm.Servers) {

                if (sb.Length > 0) {
                    sb.Append(";");
                }

                sb.Append(server.Address);
                sb.Append(" (");
                sb.Append(server.Role);
                sb.Append(")");
            }

            info.InstalledLanguages = sb.ToString();
            info.ServerLanguage = SPRegionalSettings.GlobalServerLanguage.LCID.ToString();
            
            {
                StringBuilder sbb = new StringBuilder();

                // Each installed language adds its LCID number as text, in enumeration order.
                foreach (SPLanguage lang in SPRegionalSettings.GlobalInstalledLanguages) {
                    sbb.Append(lang.LCID);
                }

                info.InstalledLanguages = sbb.ToString();
            }

            return info;
        }

        /// <summary>
        /// True only when the key exists, its BuildVersion value is a string and that version's
        /// major part is 12. A malformed string makes the Version constructor throw, which the
        /// catch below does not handle.
        /// </summary>
        private static bool IsMossInstalled { 
            get {
                string regRoot = "SOFTWARE\\Microsoft\\Office Server\\12.0";

                try {
                    RegistryKey mKey = Registry.LocalMachine.OpenSubKey(regRoot);
                    if (mKey != null) {
                        // Key not null, so check for build version
                        string strBuild = mKey.GetValue("BuildVersion") as string;
                        if (strBuild != null) {
                            Version v = new Version(strBuild);
                            if (v.Major == 12) {
                                return true;
                            }
                        }
                    }

                    return false;
                } catch (SecurityException sx) {
                    // Registry access errors are wrapped with the key path so the caller sees
                    // which key failed.
                    throw new ApplicationException("Access denied. Could not read the Windows Registry key '" + regRoot + "'", sx);
                }
            }
        }
    }
}
