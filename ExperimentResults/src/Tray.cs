/*
 * Wraps one tray's results folder together with its barcode. The folder's full path and name are
 * exposed, and the six data subfolder paths (analyse, ir, fc, rgbs, sc, hs) are built under it
 * with Path.Combine. Every path is recomputed on each access from the stored DirectoryInfo, and
 * nothing checks that the folders exist.
 */
using System.IO;

namespace ExperimentResults
{
    public class Tray
    {
        private DirectoryInfo Dir;

        public Tray(DirectoryInfo folder, string barcode)
        {
            this.Dir = folder;
            this.Barcode = barcode;
        }

        public string Folder => Dir.FullName;
        public string TrayTempId
        {
            get
            {
                // The temporary id is only the folder's last path segment, so a folder ending in
                // "42" gives "42".
                return Dir.Name;
            }
        }
        public string Barcode { get; private set; }

        public string AnalyseDir
        {
            get
            {
                // Only a path string is built here; the subfolder is not created.
                return Path.Combine(Dir.FullName, "analyse");
            }
        }

        public string IrDir
        {
            get
            {
                return Path.Combine(Dir.FullName, "ir");
            }
        }

        public string FcDir
        {
            get
            {
                return Path.Combine(Dir.FullName, "fc");
            }
        }

        public string RgbsDir
        {
            get
            {
                return Path.Combine(Dir.FullName, "rgbs");
            }
        }

        public string ScDir
        {
            get
            {
                return Path.Combine(Dir.FullName, "sc");
            }
        }

        public string HsDir
        {
            get
            {
                return Path.Combine(Dir.FullName, "hs");
            }
        }
    }
}
