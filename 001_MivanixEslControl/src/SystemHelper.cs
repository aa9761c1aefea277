using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SkiaSharp;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Services of the host the server runs on: what kind of host it is, its shell scripts,
    /// network address, USB stick and installed fonts.
    /// </summary>
    public static class SystemHelper
    {
        private static readonly object FontLock = new object();
        private static List<FontFileInfo> _fontFiles = null;

        private class FontFileInfo
        {
            public string Family;
            public bool Bold;
            public bool Italic;
            public bool NormalWidth;
            public string File;
        }

        /// <summary>
        /// True only when the program runs on the EBS50 edge box itself. This project runs on an
        /// ordinary Linux or Windows host, so it is always false here.
        /// </summary>
        public static bool HostedOnEBS50 => false;

        /// <summary>
        /// True only on the BLE-only edition of the EBS50 box; false on an ordinary host.
        /// </summary>
        public static bool IsBleOnly => false;

        /// <summary>
        /// Tells whether the given database is the one on the EBS50 box. Without an EBS50 host
        /// there is none.
        /// </summary>
        public static bool DatabaseHostedOnEbs50(Connection connection)
        {
            return false;
        }

        /// <summary>
        /// Runs the named script with /bin/bash and returns what it wrote to standard output. A
        /// relative name is taken from the application folder. Returns "" when the script could
        /// not be run.
        /// </summary>
        public static string ExecuteBashCommand(string script)
        {
            try
            {
                string path = Path.IsPathRooted(script) ? script : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script);
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                startInfo.Arguments = "\"" + path.Replace("\"", "\\\"") + "\"";

                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output ?? "";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ExecuteBashCommand " + script + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// The first IPv4 address of an active, non-loopback network interface, or null.
        /// </summary>
        public static string GetIPAddress()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (UnicastIPAddressInformation address in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(address.Address))
                            return address.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetIPAddress: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Name of an attached USB storage device (Linux /dev/disk/by-id), or null when there is
        /// none.
        /// </summary>
        public static string GetUsbDeviceName()
        {
            try
            {
                const string byId = "/dev/disk/by-id";
                if (!Directory.Exists(byId))
                    return null;
                return Directory.GetFileSystemEntries(byId, "usb-*")
                    .Select(Path.GetFileName)
                    .OrderBy(n => n, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies the imported system settings to the host. Those settings (network, time zone,
        /// services) belong to the EBS50 box; an ordinary host has nothing to apply.
        /// </summary>
        public static void ProcessSettings()
        {
        }

        /// <summary>
        /// Finds an installed family for a font name the system did not resolve. A name such as
        /// "Arial Bold" gives family "Arial" with styleName "Bold". If no installed family matches,
        /// the name is returned unchanged.
        /// </summary>
        public static string GetFontFamily(string family, out string styleName)
        {
            styleName = "";
            if (string.IsNullOrWhiteSpace(family))
                return family;

            List<FontFileInfo> fonts = FontFiles;
            FontFileInfo exact = fonts.FirstOrDefault(f => string.Equals(f.Family, family.Trim(), StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact.Family;

            // Strip trailing words, which are then taken as the style
            string[] words = family.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int n = words.Length - 1; n > 0; n--)
            {
                string candidate = string.Join(" ", words.Take(n));
                FontFileInfo match = fonts.FirstOrDefault(f => string.Equals(f.Family, candidate, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    styleName = string.Join(" ", words.Skip(n));
                    return match.Family;
                }
            }
            return family;
        }

        /// <summary>
        /// Path of the installed font file for the family and style, or null when none is found.
        /// The family is matched by its internal name, or else by the file name.
        /// </summary>
        public static string GetFontFile(string family, bool bold, bool italic)
        {
            if (string.IsNullOrWhiteSpace(family))
                return null;

            List<FontFileInfo> fonts = FontFiles;
            string baseFamily = GetFontFamily(family, out _);
            // normal width before condensed or expanded faces of the family
            List<FontFileInfo> sameFamily = fonts.Where(f => string.Equals(f.Family, baseFamily, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.NormalWidth ? 0 : 1).ToList();
            if (sameFamily.Count > 0)
            {
                return (sameFamily.FirstOrDefault(f => f.Bold == bold && f.Italic == italic) ?? sameFamily[0]).File;
            }

            string compact = family.Replace(" ", "");
            return fonts.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f.File).Replace(" ", ""), compact, StringComparison.OrdinalIgnoreCase))?.File;
        }

        /// <summary>
        /// Forgets the scanned font files, so newly installed fonts are found on the next look-up.
        /// </summary>
        public static void ClearCachedFontFiles()
        {
            lock (FontLock)
            {
                _fontFiles = null;
            }
        }

        private static List<FontFileInfo> FontFiles
        {
            get
            {
                lock (FontLock)
                {
                    if (_fontFiles == null)
                    {
                        _fontFiles = ScanFontFolders();
                    }
                    return _fontFiles;
                }
            }
        }

        private static List<FontFileInfo> ScanFontFolders()
        {
            var result = new List<FontFileInfo>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var folders = new List<string>
            {
                "/usr/share/fonts",
                "/usr/local/share/fonts",
                Path.Combine(home, ".fonts"),
                Path.Combine(home, ".local", "share", "fonts"),
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts)
            };

            foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f)).Distinct())
            {
                IEnumerable<string> files;
                try
                {
                    if (!Directory.Exists(folder))
                        continue;
                    files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories).ToList();
                }
                catch
                {
                    continue;
                }

                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".ttc")
                        continue;
                    try
                    {
                        using (SKTypeface typeface = SKTypeface.FromFile(file))
                        {
                            if (typeface == null)
                                continue;
                            result.Add(new FontFileInfo
                            {
                                Family = typeface.FamilyName,
                                Bold = typeface.FontStyle.Weight >= (int)SKFontStyleWeight.SemiBold,
                                Italic = typeface.FontStyle.Slant != SKFontStyleSlant.Upright,
                                NormalWidth = typeface.FontStyle.Width == (int)SKFontStyleWidth.Normal,
                                File = file
                            });
                        }
                    }
                    catch
                    {
                        // unreadable font file, skipped
                    }
                }
            }
            return result;
        }
    }
}
