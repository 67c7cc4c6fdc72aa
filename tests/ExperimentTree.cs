/*
 * Writes to disk a complete experiment folder for the tests: metadata text files, one round whose
 * id file maps a temporary tray id to a barcode, and one tray with an FC measure, two RGB camera
 * pictures, a scale weight and FC and RGB analysis files. Every date is derived from the given
 * start, so tests can look rows up by exact times. The folder is named after the start to the
 * second, e.g. 2024-03-01--08-00-00, so two trees with the same start share a folder.
 */
using System;
using System.IO;

namespace LabData.Tests
{
    /// Writes an experiment folder tree as the ExperimentResults readers expect it.
    static class ExperimentTree
    {
        // a real 4x4 RGB PNG
        public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAAECAIAAAAmkwkpAAAAKUlEQVR42g3HMQEAAAzCMOQgBzk9K33LlyQ2LhKT2rpKP7Nzk32wOAQPXQMPgeIZ1NgAAAAASUVORK5CYII=");

        /// <summary>
        /// Creates the folder if needed and overwrites an existing file.
        /// </summary>
        static void Write(string dir, string file, string text)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, file), text);
        }

        /// An experiment started at `start`, one round, one tray "1" (temp id -> barcode in id.txt),
        /// FC measure with `height`, RGB cameras 1 and 2, FC analyses of areas A1, A2 and the RGB analyse of A1.
        public static string Write(string root, DateTime start, string barcode = "BC-001", string trayTempId = "1", string height = "120")
        {
            string exp = Path.Combine(root, start.ToString("yyyy-MM-dd--HH-mm-ss"));
            Write(exp, "name.txt", "Drought " + start.Ticks);
            Write(exp, "protocol.txt", "P1");
            Write(exp, "description.txt", "Arabidopsis");
            Write(exp, "responsible.txt", "jdoe");
            Write(exp, "end-flag.txt", "Ok");
            Write(exp, "start-date.txt", start.ToString("yyyy-MM-dd HH:mm:ss"));
            Write(exp, "stop-date.txt", start.AddDays(4).ToString("yyyy-MM-dd HH:mm:ss"));

            string round = Path.Combine(exp, "rounds", "1");
            Write(round, "protocol.txt", "R1");
            Write(round, "end-flag.txt", "Interrupted");
            Write(round, "start-date.txt", start.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"));
            Write(round, "stop-date.txt", start.AddHours(2).ToString("yyyy-MM-dd HH:mm:ss"));
            // A tab separates temp id and barcode; the second line has no tab, so every run also
            // meets one malformed line in the id file.
            Write(round, "id.txt", trayTempId + "\t" + barcode + "\nbroken line\n");

            string tray = Path.Combine(round, "trays", "1");
            string fc = Path.Combine(tray, "fc");
            Write(fc, "start-date.txt", start.AddMinutes(70).ToString("yyyy-MM-dd HH:mm:ss"));
            Write(fc, "protocol.txt", "FC1");
            Write(fc, "height.txt", height);
            // The FC end flag is "0", unlike the "Ok" and "Interrupted" text flags of experiment
            // and round.
            Write(fc, "end-flag.txt", "0");
            foreach (string cam in new[] { "1", "2" })
            {
                string rgb = Path.Combine(tray, "rgbs", cam);
                Write(rgb, "start-date.txt", start.AddMinutes(80).ToString("yyyy-MM-dd HH:mm:ss"));
                File.WriteAllBytes(Path.Combine(rgb, "image.png"), Png);
            }
            Write(Path.Combine(tray, "sc"), "start-date.txt", start.AddMinutes(90).ToString("yyyy-MM-dd HH:mm:ss"));
            // One integer weight per area.
            Write(Path.Combine(tray, "sc"), "weight.txt", "A1\t120\n");
            // A1 gets Fv and Fm, A2 only Fv, so area-specific storing can be told apart.
            Write(Path.Combine(tray, "analyse", "fc", "areas"), "A1.txt", "Fv\t0.81\nFm\t1.5\n");
            Write(Path.Combine(tray, "analyse", "fc", "areas"), "A2.txt", "Fv\t0.7\n");
            string rgbAnalyse = Path.Combine(tray, "analyse", "rgb");
            Write(Path.Combine(rgbAnalyse, "areas"), "A1.txt", "area\t321.5\n");
            // X=10 and Y=20 are the mask center values the tests look for.
            Write(rgbAnalyse, "center.txt", "X\t10\nY\t20\n");
            File.WriteAllBytes(Path.Combine(rgbAnalyse, "mask.png"), Png);
            return exp;
        }
    }
}
