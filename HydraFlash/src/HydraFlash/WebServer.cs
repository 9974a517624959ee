using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using HydraFlash.Forms;

namespace HydraFlash
{
    static class WebServer
    {
        const string LicenseURL = "http://vendor.example/hydra/downloads/license.draverix?id={0}";
        const string BanURL = "http://vendor.example/hydra/downloads/banned.draverix?sn={0}";
        const string ExpandedURL = "http://vendor.example/hydra/downloads/expanded.draverix?sn={0}";

        /// <summary>
        /// True when an interface other than loopback or a tunnel is up (Mono's
        /// NetworkInterface.GetIsNetworkAvailable answers true whatever the interfaces are)
        /// </summary>
        public static bool IsNetworkAvailable
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
            }
        }

        /// <summary>
        /// Puts the AlternateIP setting (an address, with or without a port) in place of the
        /// host of the url, unless it is "0.0.0.0"
        /// </summary>
        public static string GetURL(string url)
        {
            string ip = Properties.Settings.Default.AlternateIP;

            if (ip == "0.0.0.0")
            {
                return url;
            }

            int host = url.IndexOf("//") + 2;
            int path = url.IndexOf('/', host);

            return url.Substring(0, host) + ip + url.Substring(path);
        }

        public static string DownloadString(string url)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(url);
            }
        }

        public static byte[] DownloadData(string url)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }

        public static void UploadString(string url, string data)
        {
            using (WebClient client = new WebClient())
            {
                client.UploadString(url, data);
            }
        }

        public static void UploadData(string url, byte[] data)
        {
            using (WebClient client = new WebClient())
            {
                client.UploadData(url, data);
            }
        }

        /// <summary>
        /// The user's licence, or an empty licence (no containers: offline) when it can't be had
        /// </summary>
        public static LicenseFile GetUserLicense(int id)
        {
            try
            {
                return LicenseFile.FromString(DownloadString(GetURL(string.Format(LicenseURL, id))));
            }
            catch (Exception)
            {
                return new LicenseFile();
            }
        }

        /// <summary>True only when the server answers "1": the chip is banned</summary>
        public static bool VerifyHydraBan()
        {
            return AnswersYes(string.Format(BanURL, globals.ChipSerial));
        }

        /// <summary>True only when the server answers "1": the chip has the expanded library</summary>
        public static bool VerifyHydra()
        {
            return AnswersYes(string.Format(ExpandedURL, globals.ChipSerial));
        }

        static bool AnswersYes(string url)
        {
            try
            {
                return DownloadString(GetURL(url)).Trim() == "1";
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
