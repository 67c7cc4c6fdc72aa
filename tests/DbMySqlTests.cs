/*
 * Integration tests that run the updater program against a live MariaDB, or call DbStorage
 * directly, and then check the stored rows with raw SQL. Each instance gets a random start date
 * between 2030 and about 2125, a random barcode and its own temporary folders, so runs are
 * unlikely to collide in the shared database. Run rewrites config.ini in Work before each launch,
 * so a test can switch the open type or the host. Scalar opens a new connection for every query.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ExperimentResults;
using MySql.Data.MySqlClient;
using Xunit;

namespace LabData.Tests
{
    /// Against the MariaDB that .ci/run starts, with the settings of the shipped config.ini.
    public class DbMySqlTests
    {
        /// <summary>
        /// Built once per class; if Key finds no such setting, First throws and class
        /// initialization fails.
        /// </summary>
        static readonly string ConnectionString = new MySqlConnectionStringBuilder
        {
            Server = Key("hostname"), Database = Key("database"), UserID = Key("user"), Password = Key("password")
        }.ConnectionString;
        // unique start dates: the program finds experiments and rounds by their start date
        readonly DateTime Start = new DateTime(2030, 1, 1).AddMinutes(Random.Shared.Next(0, 50000000));
        /// <summary>
        /// Twelve hex characters from a new Guid make the barcode unlikely to match tray rows left
        /// by earlier runs.
        /// </summary>
        readonly string Barcode = "T-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Work holds config.ini and the program's reports, while Experiments holds the written
        /// experiment trees.
        /// </summary>
        readonly string Work = Programs.TempDir();
        readonly string Experiments = Programs.TempDir();

        static string Key(string key)
        {
            // Takes the text after "key=" on the first trimmed line that starts with it, e.g.
            // "database=x" gives "x"; section headers are not considered, so the first match in
            // any section wins.
            return Programs.ShippedConfig.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        static object Scalar(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            using (var cmd = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                // ExecuteScalar gives the first column of the first row, or null when there is no
                // row.
                return cmd.ExecuteScalar();
            }
        }

        /// Registers the tray from yesterday on, with a plant mapped to area A1 only.
        int RegisterTray()
        {
            // The tray counts as registered from yesterday, which lies before every Start.
            int tray = Convert.ToInt32(Scalar("INSERT INTO tab_tray (tray_barcode, tray_registered_from) VALUES (@p0, @p1); SELECT LAST_INSERT_ID();", Barcode, DateTime.Now.AddDays(-1)));
            Scalar("INSERT INTO tab_plant_mapping (pm_idf_tray, pm_area) VALUES (@p0, 'A1')", tray);
            return tray;
        }

        (int Exit, string Output) Run(string exp, string opentype = "Temporary", string hostname = null)
        {
            // Each Replace needs the exact shipped text ("opentype=Temporary", "hostname=" plus
            // the shipped value); without it the override has no effect and the shipped setting is
            // used.
            string config = Programs.ShippedConfig.Replace("opentype=Temporary", "opentype=" + opentype);
            if (hostname != null)
                config = config.Replace("hostname=" + Key("hostname"), "hostname=" + hostname);
            File.WriteAllText(Path.Combine(Work, "config.ini"), config);
            return Programs.Run(Programs.UpdaterDll, Work, "exp", exp);
        }

        string JobReport()
        {
            // Single throws unless exactly one job report exists, so each test must leave exactly
            // one in its own Work folder.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(Work, "reports"), "job-report--*.log").Single());
        }

        [Fact]
        public void ExpDirStoresExperimentAndFindsItAgain()
        {
            RegisterTray();
            string exp = ExperimentTree.Write(Experiments, Start, Barcode);
            Assert.Equal(0, Run(exp).Exit);

            // Found by the values the tree writes: stop is Start plus 4 days, e.g. 2030-01-01
            // 00:00 gives 2030-01-05 00:00, and the name ends with Start.Ticks.
            int expId = (int)Scalar("SELECT exp_id FROM tab_experiment WHERE exp_start_date = @p0 AND exp_stop_date = @p1 AND exp_ending = 'Ok' AND exp_name = @p2", Start, Start.AddDays(4), "Drought " + Start.Ticks);
            // The round's stop is Start plus 2 hours and its end flag is Interrupted, both from
            // rounds/1.
            int roundId = (int)Scalar("SELECT round_id FROM tab_round WHERE round_idf_experiment = @p0 AND round_order = 1 AND round_stop_date = @p1 AND round_ending = 'Interrupted'", expId, Start.AddHours(2));
            // The FC start date is Start plus 70 minutes, and height.txt (120) must end up as the
            // elevation of its settings.
            Assert.Equal(120, Convert.ToInt32(Scalar("SELECT fcs_elevation FROM tab_fc_measure JOIN tab_fc_settings ON fcs_id = fcm_idf_settings WHERE fcm_idf_round = @p0 AND fcm_date = @p1", roundId, Start.AddMinutes(70))));
            // Cameras 1 and 2 each store the PNG bytes unchanged, together with their length.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM tab_rgb_measure WHERE rgbm_idf_round = @p0 AND rgbm_picture = @p1 AND rgbm_picture_size = @p2", roundId, ExperimentTree.Png, ExperimentTree.Png.Length));
            // Both thumbnails must begin with FF D8 FF, the JPEG start-of-image marker.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM tab_rgb_measure JOIN tab_rgb_img_thumbnail ON rgbit_idf_measure = rgbm_id WHERE rgbm_idf_round = @p0 AND HEX(LEFT(rgbit_thumbnail, 3)) = 'FFD8FF'", roundId));
            // The single analyse row belongs to the measure of camera 2 and carries center 10, 20
            // and mask.png as its mask.
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT rgbm_cam_id FROM tab_rgb_measure JOIN tab_rgb_analyse ON rgba_idf_measure = rgbm_id WHERE rgbm_idf_round = @p0 AND rgba_center_x = 10 AND rgba_center_y = 20 AND rgba_mask = @p1", roundId, ExperimentTree.Png)));
            // area A2 has no plant mapping: skipped
            Assert.Equal("Fm=1.5 Fv=0.81", Scalar("SELECT GROUP_CONCAT(fcpa_name, '=', fcpa_value ORDER BY fcpa_name SEPARATOR ' ') FROM tab_fc_measure JOIN tab_fc_plant_analyse ON fcpa_idf_measure = fcm_id WHERE fcm_idf_round = @p0", roundId));
            Assert.Equal("area=321.5", Scalar("SELECT GROUP_CONCAT(rgbpa_name, '=', rgbpa_value) FROM tab_rgb_measure JOIN tab_rgb_plant_analyse ON rgbpa_idf_measure = rgbm_id WHERE rgbm_idf_round = @p0", roundId));

            // A second run over the same tree with a persistent connection finds the experiment
            // and round already stored and adds no rows for them, but the RGB measures are stored
            // again, so their count goes from 2 to 4.
            var again = Run(exp, "Persistent");
            Assert.Equal(0, again.Exit);
            Assert.Contains("DbMySql.CheckExperiment -> EXISTS", again.Output);
            Assert.Contains("DbMySql.CheckRound -> EXISTS", again.Output);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM tab_experiment WHERE exp_start_date = @p0", Start));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM tab_round WHERE round_idf_experiment = @p0", expId));
            Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM tab_rgb_measure WHERE rgbm_idf_round = @p0", roundId));
        }

        [Fact]
        public void UnregisteredTrayIsReported()
        {
            var result = Run(ExperimentTree.Write(Experiments, Start, Barcode));
            // Read as a signed byte, the exit code is -2 both when the platform reports it as -2
            // and when it keeps only the low 8 bits and reports 254.
            Assert.Equal(-2, (sbyte)result.Exit);
            Assert.Contains("DbMySql.LoadTrayInfo -> FAIL: Tray " + Barcode + " is not registered", result.Output);
            Assert.Contains("    Tray dir:1 -> Tray is not registered. Barcode: " + Barcode, JobReport());
        }

        [Fact]
        public void RefusedFcMeasureIsReported()
        {
            int tray = RegisterTray();
            // The trigger refuses FC measure inserts only for this test's tray, with message text
            // "refused", and finally drops it even when an assertion fails.
            Scalar("CREATE TRIGGER refuse_fc_measure BEFORE INSERT ON tab_fc_measure FOR EACH ROW IF NEW.fcm_idf_tray = " + tray + " THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'refused'; END IF");
            try
            {
                var result = Run(ExperimentTree.Write(Experiments, Start, Barcode));
                Assert.Equal(-2, (sbyte)result.Exit);
                Assert.Contains("      FcDir -> synchro excp: DbMySql.StoreFcMeasure -> Tray '" + Barcode + "' Exception: refused", JobReport());
            }
            finally
            {
                Scalar("DROP TRIGGER refuse_fc_measure");
            }
        }

        [Fact]
        public void UnreachableDatabaseIsReported()
        {
            Stopwatch watch = Stopwatch.StartNew();
            var result = Run(ExperimentTree.Write(Experiments, Start, Barcode), hostname: "127.0.0.2");
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60));
            Assert.Equal(-2, (sbyte)result.Exit);
            Assert.Contains("DbMySql.CheckExperiment -> Exception: Unable to connect", JobReport());
        }

        [Fact]
        public void DbStorageStoresAndChecksExperimentAndRound()
        {
            string folder = ExperimentTree.Write(Experiments, Start, Barcode);
            Experiment exp = new Experiment(folder);
            Round round = new Round(new DirectoryInfo(Path.Combine(folder, "rounds", "1")));
            // DbStorage is used directly here, with a temporary-connection DbMySql and neither the
            // program nor config.ini.
            DbStorage storage = new DbStorage(new DbMySql(ConnectionString, DbMySql.OpenConnectionType.Temporary));

            // Both checks must be false before storing and true after; the round is stored after
            // its experiment.
            Assert.False(storage.CheckExperiment(exp));
            Assert.False(storage.CheckRound(round));
            storage.StoreExperiment(exp);
            storage.StoreRound(round);
            Assert.True(storage.CheckExperiment(exp));
            Assert.True(storage.CheckRound(round));

            // "jdoe" comes from responsible.txt of the tree.
            int expId = (int)Scalar("SELECT exp_id FROM tab_experiment WHERE exp_start_date = @p0 AND exp_stop_date = @p1 AND exp_ending = 'Ok' AND exp_responsible = 'jdoe'", Start, Start.AddDays(4));
            Assert.Equal("Interrupted", Scalar("SELECT round_ending FROM tab_round WHERE round_idf_experiment = @p0 AND round_start_date = @p1 AND round_protocol = 'R1'", expId, Start.AddHours(1)));
        }
    }
}
