/*
 * Tests of the updater: most launch the built program as a separate process in a temporary working
 * folder whose config.ini is the shipped one switched to the fake database, then check console
 * output, exit code and report files. The rest call the folder sorters, result-file parsers and
 * config adapter directly. Start is fixed, so folder names and printed dates are exact strings,
 * e.g. "2024-03-01--08-00-00".
 */
using System;
using System.IO;
using System.Linq;
using ExperimentResults;
using ExperimentResults.Reports;
using Xunit;

namespace LabData.Tests
{
    public class ExperimentUpdaterTests
    {
        static readonly DateTime Start = new DateTime(2024, 3, 1, 8, 0, 0);
        readonly string Work = Programs.TempDir();
        readonly string Experiments = Programs.TempDir();

        /// config.ini of the shipped one with dbmode=Fake and rootFolder=Experiments, in the working folder.
        void Config(string guimode = "Application")
        {
            // Each Replace needs the shipped text exactly, e.g. "dbmode=Real"; with guimode null
            // the guimode entry is replaced by an empty line.
            File.WriteAllText(Path.Combine(Work, "config.ini"), Programs.ShippedConfig
                .Replace("dbmode=Real", "dbmode=Fake")
                .Replace("guimode=Application", guimode == null ? "" : "guimode=" + guimode)
                .Replace("rootFolder=/srv/experiments", "rootFolder=" + Experiments));
        }

        (int Exit, string Output) Run(params string[] args)
        {
            return Programs.Run(Programs.UpdaterDll, Work, args);
        }

        [Fact]
        public void ExpDirStoresEverythingThroughDbFake()
        {
            Config();
            string exp = ExperimentTree.Write(Experiments, Start);
            var result = Run("exp", exp);
            Assert.Equal(0, result.Exit);
            string output = result.Output;
            Assert.Contains("Fake Db connection.", output);
            Assert.Contains(" name:\t\tDrought " + Start.Ticks, output);
            // The end flag printed here is the round's (Interrupted), not the experiment's Ok.
            Assert.Contains(" end-flag:\tInterrupted", output);
            Assert.Contains(" barcode:\tBC-001", output);
            Assert.Contains("DbFake: Storing FC settings\n elevation\t120", output);
            Assert.Contains("DbFake: Storing FC measure for BC-001:", output);
            // Splitting on the message and subtracting one counts its occurrences: one per RGB
            // camera.
            Assert.Equal(2, output.Split("DbFake: Storing Rgb thumbnail.").Length - 1);
            // The fake database reports both FC areas, A1 and A2.
            Assert.Contains("DbFake: Storing FC Analyses data for tray: BC-001:\n areas number:\t2", output);
            Assert.Contains("DbFake: Storing Rgb Analyse. mask center: X=10 Y=20:", output);
            Assert.Contains("DbFake: Storing Rgb Analyses data for tray: BC-001:\n areas number:\t1", output);
            // A run without errors creates no reports folder.
            Assert.False(Directory.Exists(Path.Combine(Work, "reports")));
        }

        [Fact]
        public void LastPicksNewestExperimentFolder()
        {
            Config();
            ExperimentTree.Write(Experiments, Start);
            // Trees are written out of date order, and one folder is not a date; the listing shows
            // only the three dated folders in ascending order, and "last" picks
            // 2024-04-01--08-00-00, so order comes from the names and not from creation.
            string newest = ExperimentTree.Write(Experiments, Start.AddMonths(1));
            ExperimentTree.Write(Experiments, Start.AddDays(-3));
            Directory.CreateDirectory(Path.Combine(Experiments, "2099-not-a-date"));
            var result = Run("last", Experiments);
            Assert.Equal(0, result.Exit);
            Assert.Contains("Experiment folders:\n \"2024-02-27--08-00-00\" \n \"2024-03-01--08-00-00\" \n \"2024-04-01--08-00-00\" \n\nLast experiment:\n folder: " + newest + "\n", result.Output);
        }

        [Fact]
        public void NoArgumentsTakesRootFolderAndDefaultGuiMode()
        {
            Config(guimode: null);
            string exp = ExperimentTree.Write(Experiments, Start);
            // Without arguments the program takes rootFolder from config and processes the
            // experiment found there, with no start prompt.
            var result = Run();
            Assert.Equal(0, result.Exit);
            Assert.Contains("RootDir: " + Experiments, result.Output);
            Assert.Contains(" folder: " + exp, result.Output);
            Assert.DoesNotContain("press any key", result.Output);
        }

        [Fact]
        public void TrayErrorsGoToJobReport()
        {
            Config();
            // The id file maps temp id 7, but the tray folder is 1, so tray 1 gets no barcode.
            string exp = ExperimentTree.Write(Experiments, Start, trayTempId: "7");
            var unassigned = Run("exp", exp);
            // Exit code read as a signed byte, so 254 and -2 both count as -2.
            Assert.Equal(-2, (sbyte)unassigned.Exit);
            string[] reports = Directory.GetFiles(Path.Combine(Work, "reports"), "job-report--*.log");
            // The console names the report by its path relative to Work.
            Assert.Contains(Path.Combine("reports", Path.GetFileName(reports.Single())) + "\n", unassigned.Output);
            string[] lines = File.ReadAllLines(reports.Single());
            // The fourth report line is the database line; from the sixth line on, the report must
            // be exactly this error tree, ending in two empty lines.
            Assert.Equal("Fake Db connection.", lines[3]);
            Assert.Equal(new[] { "UPDATE ERRORS", "", "Experiment dir: " + exp + " -> round errors:", "  Round dir:1 -> tray errors:", "    Tray dir:1 -> Unassigned barcode for: 1", "", "" }, lines.Skip(5));

            // Removing the first report keeps the next run's report the only file in the folder.
            File.Delete(reports.Single());
            // A non-numeric height makes the FC measure fail while the run still stores the RGB
            // analyses and reports the error under the tray's measure errors, in the tenth and
            // eleventh report lines.
            string broken = ExperimentTree.Write(Experiments, Start.AddDays(1), height: "high");
            var measure = Run("exp", broken);
            Assert.Equal(-2, (sbyte)measure.Exit);
            Assert.Contains("DbFake: Storing Rgb Analyses data", measure.Output);
            lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(Work, "reports")).Single());
            Assert.Equal("    Tray dir:1 -> measure errors:", lines[9]);
            Assert.StartsWith("      FcDir -> synchro excp: ", lines[10]);
        }

        [Fact]
        public void NoExperimentWritesErrReport()
        {
            Config();
            Directory.CreateDirectory(Path.Combine(Experiments, "other"));
            // A root holding only a non-date folder gives exit -1 and an err-report rather than a
            // job report.
            var result = Run("last", Experiments);
            Assert.Equal(-1, (sbyte)result.Exit);
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(Work, "err-reports"), "err-report--*.log").Single());
            Assert.StartsWith("ERROR REPORT", report);
            Assert.Contains("Couldn't find any experiment directory in: " + Experiments, report);
        }

        [Fact]
        public void UserModeWaitsForEnterAndSilentModeRuns()
        {
            Config("User");
            string exp = ExperimentTree.Write(Experiments, Start);
            using (var process = Programs.Start(Programs.UpdaterDll, Work, "exp", exp))
            {
                // User mode prompts at start and before exit, so two empty input lines answer
                // both; reading the output to the end before WaitForExit keeps the child from
                // blocking on a full output pipe.
                process.StandardInput.WriteLine();
                process.StandardInput.WriteLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.StartsWith("To start press any key\n", output);
                Assert.EndsWith("Press any key to exit\nGOOD BYE\n", output);
            }

            Config("Silent");
            // Silent mode must finish with exit 0 without any input being written.
            Assert.Equal(0, Run("exp", exp).Exit);
        }

        [Fact]
        public void SortersSelectOnlyMatchingFolders()
        {
            foreach (string name in new[] { "2024-03-01--08-00-00", "2023-12-31--23-59-59", "2024-13-01--08-00-00", "notes", "3", "1" })
                Directory.CreateDirectory(Path.Combine(Experiments, name));
            ExpDirSorter expSorter = new ExpDirSorter(Experiments);
            // Only names that are real dates in the experiment format are selected, in date order;
            // month 13 is invalid and goes to OtherFolders with the rest, in name order.
            Assert.Equal(new[] { "2023-12-31--23-59-59", "2024-03-01--08-00-00" }, expSorter.SelectedFolders.Select(d => d.Name));
            Assert.Equal(new[] { "1", "2024-13-01--08-00-00", "3", "notes" }, expSorter.OtherFolders.Select(d => d.Name));
            // Round and tray sorters select only the numeric names, 1 and 3.
            Assert.Equal(new[] { "1", "3" }, new RoundDirSorter(Experiments).SelectedFolders.Select(d => d.Name));
            Assert.Equal(new[] { "1", "3" }, new TrayDirSorter(Experiments).SelectedFolders.Select(d => d.Name));

            string rounds = Path.Combine(Work, "rounds"), trays = Path.Combine(Work, "trays");
            foreach (string name in new[] { "2", "9", "10" })
                Directory.CreateDirectory(Path.Combine(rounds, name));
            foreach (string name in new[] { "9", "12" })
                Directory.CreateDirectory(Path.Combine(trays, name));
            // Numeric names sort as numbers: 2, 9, 10 ends with 10, where string order would end
            // with 9.
            Assert.Equal("10", new RoundDirSorter(rounds).SelectedFolders.Last().Name);
            Assert.Equal("12", new TrayDirSorter(trays).SelectedFolders.Last().Name);
        }

        [Fact]
        public void ResultFilesParsing()
        {
            File.WriteAllText(Path.Combine(Work, "values.txt"), "Fv\t0.5\nno tab\nFm\tx\nQY\t-1.25\t9\nFv\t2\n");
            // Only key, tab and a parsable number count: "no tab" and "Fm\tx" are dropped,
            // "QY\t-1.25\t9" keeps -1.25 and ignores the third field, and the second Fv does not
            // replace the first.
            Assert.Equal(new[] { "Fv=0.5", "QY=-1.25" }, ResultFolder.ParseKeyValueFromFile(Path.Combine(Work, "values.txt")).Select(p => p.Key + "=" + p.Value));
            File.WriteAllText(Path.Combine(Work, "weight.txt"), "A1\t120\nA2\t1.5\nA3\t7\n");
            // A2's 1.5 is dropped because only integers are accepted.
            Assert.Equal(new[] { "A1=120", "A3=7" }, ResultFolder.ParseKeyIntValueFromFile(Path.Combine(Work, "weight.txt")).Select(p => p.Key + "=" + p.Value));
            File.WriteAllText(Path.Combine(Work, "center.txt"), "Y\t20\nZ\t5\nX\t10\n");
            Point center = ResultFolder.GetCenterFromFile(Path.Combine(Work, "center.txt"));
            // The order of lines does not matter and the unknown key Z is ignored.
            Assert.Equal((10, 20), (center.X, center.Y));

            Directory.CreateDirectory(Path.Combine(Work, "areas"));
            File.WriteAllText(Path.Combine(Work, "areas", "B2.txt"), "area\t3\n");
            var areas = ResultFolder.LoadAreasData(Path.Combine(Work, "areas"));
            // The area name is the file name without .txt.
            Assert.Equal(3, areas["B2"]["area"]);
        }

        [Fact]
        public void ConfigDefaultsForMissingOrMalformedKeys()
        {
            IxneRix.ConfigAdapter adapter = new IxneRix.FakeAdapter();
            Assert.Equal("sampletest", adapter.GetKeyValueOrDefault("MYSQL", "database", "x"));
            Assert.Equal("Application", adapter.GetKeyValueOrDefault("APPLICATION", "guimode", "Application"));
            // The default's type picks the conversion: "database" read as an int, and the missing
            // "port", both give the default 7.
            Assert.Equal(7, adapter.GetKeyValueOrDefault("MYSQL", "database", 7));
            Assert.Equal(7, adapter.GetKeyValueOrDefault("MYSQL", "port", 7));
            Assert.True(adapter.GetKeyValueOrDefault("MYSQL", "user", true));
            Assert.False(adapter.GetKeyValueOrDefault("MYSQL", "compress", false));
        }
    }
}
