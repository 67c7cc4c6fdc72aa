/*
 * Console job that takes one experiment folder and pushes it to the results database through
 * DbStorage. The folder is either named on the command line or taken as the newest one under a
 * root folder. The job synchronizes the experiment first, then only its newest round, and within
 * that round only its newest tray. Window mode, database and root folder come from Config.
 * Failures at experiment, round or tray level are nested into a tree of ReportItem entries and
 * written to a job report, while failures during setup produce a separate error report. The exit
 * code is 0 on success, -2 when a job report was written and -1 after a setup error.
 */
using ExperimentResults;
using ExperimentResults.Reports;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace IxneRix
{
    class Program
    {
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        const int SW_MINIMIZE = 6;

        /// <summary>
        /// Run settings filled by InitializeAppMode. The defaults mean "search for the last
        /// experiment" with no folder, and GuiMode stays at User, its enum's zero value, until
        /// InitializeAppMode sets it from config.
        /// </summary>
        private class AppMode
        {
            public AppMode()
            {
                ExpDir = string.Empty;
                DirToSearch = string.Empty;
                SearchMode = SearchMode.LastExperiment;
            }

            public string ExpDir { get; set; }
            public string DirToSearch { get; set; }
            public SearchMode SearchMode { get; set; }
            public GuiMode GuiMode { get; set; }

        }
        /// <summary>
        /// Relative path, so job reports land under the working directory.
        /// </summary>
        private static string REPORT_DIR = "reports";
        /// <summary>
        /// Parsed case-sensitively from the guimode setting. User waits for Enter at start and end,
        /// Silent hides the console window, and Application does neither.
        /// </summary>
        enum GuiMode
        {
            User,
            Application,
            Silent

        }

        enum SearchMode
        {          
            LastExperiment,
            SpecificExperiment
        }

        /// <summary>
        /// Returns 0 when nothing was reported, -2 when a job report was written, and -1 when an
        /// exception reached the outer catch, such as a bad guimode value, a database setup failure
        /// or no experiment folder found.
        /// </summary>
        static int Main(string[] args)
        {
            int lNReturnValue = 0;
            Db LDb = null;
            try
            {
                DateTime LDtStartTime = DateTime.Now;


                AppMode LAppMode = InitializeAppMode(args);

                if (LAppMode.GuiMode == GuiMode.Silent)
                {
                    var LHWnd = GetConsoleWindow();
                    // Hiding happens as soon as the mode is known, before the database is set up;
                    // later output still goes to the now hidden console.
                    ShowWindow(LHWnd, SW_HIDE);
                }

                LDb = InitializeDb();

                if(LAppMode.GuiMode == GuiMode.User)
                {
                    // Console.SetWindowSize throws on platforms other than Windows, hence the
                    // check.
                    if (OperatingSystem.IsWindows()) Console.SetWindowSize(100, 50);
                    Console.WriteLine("To start press any key");
                    // ReadLine returns only after Enter is pressed.
                    Console.ReadLine();
                    Console.Clear();
                }


                Console.WriteLine("APPLICATION STARTED");
                Console.WriteLine("Start time:{0}", LDtStartTime);
                Console.WriteLine();


                DbStorage LDbStorage = new DbStorage(LDb);


                string LSzExpDir;
                ExpDirSorter LExperimentDirSorter = null;
                if(LAppMode.SearchMode == SearchMode.LastExperiment)                
                {
                    //Search last experiment
                    LExperimentDirSorter = new ExpDirSorter(LAppMode.DirToSearch);
                    // The last entry of SelectedFolders is taken as the experiment, so the order
                    // produced by ExpDirSorter decides which folder is processed.
                    if (LExperimentDirSorter.SelectedFolders.Count > 0)
                    {
                        LSzExpDir = LExperimentDirSorter.SelectedFolders.Last().FullName;
                    }
                    else
                    {
                        LSzExpDir = string.Empty;
                        // Thrown before the inner try, so no job report is made; the outer catch
                        // writes an error report and the exit code is -1.
                        throw new ApplicationSpecificException("Couldn't find any experiment directory in: " + LAppMode.DirToSearch);
                    }
                }
                else
                {
                    LSzExpDir = LAppMode.ExpDir;
                }

                // Top of the report tree. Anything added here causes a job report to be written
                // and sets the exit code to -2.
                List<ReportItem> LLHdReportyExperimentu = new List<ReportItem>();
                try
                {

                    // A path that does not exist becomes an experiment-level report entry rather
                    // than a fatal error.
                    if (Directory.Exists(LSzExpDir))
                    {
                        //lExperiment si vse co je treba z expriment directory

                        Experiment LExperiment = new Experiment(LSzExpDir);
                        Console.WriteLine("Connection Parameters:");
                        Console.WriteLine(LDb.GetConnectionInfo());
                        Console.WriteLine();
                        if(LExperimentDirSorter != null)
                        {
                            Console.WriteLine("Mode: Last; Find last experiment in root directory");
                            Console.WriteLine("RootDir: {0}", LAppMode.DirToSearch);
                            Console.WriteLine();
                            Console.WriteLine("Experiment folders:");
                            foreach (var LDir in LExperimentDirSorter.SelectedFolders)
                            {
                                Console.WriteLine(" \"{0}\" ", LDir.Name);
                            }
                            Console.WriteLine();
                            Console.WriteLine("Last experiment:");
                        }
                        else
                        {
                            Console.WriteLine("Mode: Exp; Given name of experiment directory");
                            Console.WriteLine("ExpDir: {0}", LAppMode.ExpDir);
                            Console.WriteLine();
                            Console.WriteLine("Experiemnt:");
                        }

                        Console.WriteLine(" folder: {0}", LExperiment.Folder);
                        Console.WriteLine(" name:\t\t{0}", LExperiment.Name);
                        Console.WriteLine(" start:\t\t{0}", LExperiment.StartDate);
                        Console.WriteLine(" stop:\t\t{0}", LExperiment.StopDate);
                        Console.WriteLine(" ending:\t{0}", LExperiment.EndFlag);
                        Console.WriteLine(" responsible:\t{0}", LExperiment.Responsible);
                        Console.WriteLine();



                        // Runs before any round folder is read, so round and tray failures below
                        // occur only after this call has completed.
                        LDbStorage.SynchronizeExperiment(LExperiment);

                        //reporty za jednotlive kola
                        List<ReportItem> LReportyRoundu = new List<ReportItem>();
                        RoundDirSorter LRoundDirSorter = new RoundDirSorter(LExperiment.RoundsDir);
                        if (LRoundDirSorter.SelectedFolders.Count > 0)
                        {
                            // Only the newest round is synchronized; the other round folders are
                            // only listed.
                            DirectoryInfo LRoundDocument = LRoundDirSorter.SelectedFolders.Last();
                            // Built outside the round try, so an exception from the Round
                            // constructor is reported at experiment level rather than round level.
                            Round LRound = new Round(LRoundDocument);
                            try
                            {
                                Console.WriteLine();
                                Console.WriteLine("Round folders:");
                                foreach (var LDir in LRoundDirSorter.SelectedFolders)
                                {
                                    Console.WriteLine(" \"{0}\" ", LDir.Name);
                                }
                                Console.WriteLine();
                                Console.WriteLine("Last round:");
                                Console.WriteLine(" dir: {0}", LRound.Folder);
                                Console.WriteLine(" order:\t\t{0}", LRound.Order);
                                Console.WriteLine(" start:\t\t{0}", LRound.StartDate);
                                Console.WriteLine(" stop:\t\t{0}", LRound.StopDate);
                                Console.WriteLine(" end-flag:\t{0}", LRound.EndFlag);
                                Console.WriteLine();

                                LDbStorage.SynchronizeRound(LRound);

                                //reporty za jednotlive spodky
                                TrayDirSorter LTrayDirSorter = new TrayDirSorter(LRound.TraysDir);
                                List<ReportItem> LReportySpodku = new List<ReportItem>();
                                if (LTrayDirSorter.SelectedFolders.Count > 0)
                                {
                                    // Only the last tray folder is synchronized. A missing
                                    // barcode, or a failure in Tray or SynchronizeTray, becomes a
                                    // tray-level entry and does not stop the round entry from
                                    // being built.
                                    DirectoryInfo LDirSpodku = LTrayDirSorter.SelectedFolders.Last();
                                    try
                                    {
                                        //kontrola barcodu a tempId
                                        if (!LRound.IDs.ContainsKey(LDirSpodku.Name)) throw new Exception("Unassigned barcode for: " + LDirSpodku.Name);
                                        string LSzBarcode = LRound.IDs[LDirSpodku.Name];
                                        Tray LPosledniSpodek = new Tray(LDirSpodku, LSzBarcode);

                                        Console.WriteLine();
                                        Console.WriteLine("Tray folders:");
                                        foreach (var LDir in LTrayDirSorter.SelectedFolders)
                                        {
                                            Console.WriteLine(" \"{0}\" ", LDir.Name);
                                        }
                                        Console.WriteLine();
                                        Console.WriteLine("Last tray:");
                                        Console.WriteLine(" dir: {0}", LPosledniSpodek.Folder);
                                        Console.WriteLine(" temp id:\t{0}", LPosledniSpodek.TrayTempId);
                                        Console.WriteLine(" barcode:\t{0}", LRound.IDs[LPosledniSpodek.TrayTempId]);
                                        Console.WriteLine();

                                        List<string> LMeasureErrors = new List<String>();
                                        // SynchronizeTray can report per-measurement problems
                                        // through the list without throwing; a non-empty list
                                        // becomes one tray entry with the messages as its
                                        // children.
                                        LDbStorage.SynchronizeTray(LPosledniSpodek, ref LMeasureErrors);
                                        if (LMeasureErrors.Count > 0)
                                        {
                                            string LSzNazevReportu = string.Format("Tray dir:{0} -> measure errors:", LDirSpodku.Name);
                                            var LHdReport = new ReportItem(LSzNazevReportu, LMeasureErrors);
                                            LReportySpodku.Add(LHdReport);
                                        }
                                    }
                                    catch (Exception LExcp)
                                    {
                                        string LSzNazevReportu = string.Format("Tray dir:{0} -> {1}", LDirSpodku.Name, LExcp.Message);
                                        var LHdRaport = new ReportItem(LSzNazevReportu);
                                        LReportySpodku.Add(LHdRaport);
                                    }
                                }
                                else
                                {
                                    // Thrown inside the round try, so it is recorded as a
                                    // round-level entry.
                                    throw new Exception("Couldn't find any tray directory.");
                                }

                                // Wraps the tray entries under one round entry. For example, a
                                // missing barcode for tray folder T gives "Tray dir:T ->
                                // Unassigned barcode for: T", nested under "Round dir:<round> ->
                                // tray errors:", which in turn sits under "Experiment dir:
                                // <folder> -> round errors:".
                                if (LReportySpodku.Count > 0)
                                {
                                    string LSzNazevReportu = string.Format("Round dir:{0} -> tray errors:", LRound.Folder.Name);
                                    var LHdReport = new ReportItem(LSzNazevReportu, LReportySpodku);
                                    LReportyRoundu.Add(LHdReport);
                                }
                            }
                            catch (Exception LExcp)
                            {
                                string LSzNazevReportu = string.Format("Round dir:{0} -> {1}", LRound.Folder, LExcp.Message);
                                var LHdReport = new ReportItem(LSzNazevReportu);
                                LReportyRoundu.Add(LHdReport);
                            }
                        }
                        else
                        {
                            // Thrown inside the inner try, so the catch below records it as an
                            // experiment-level entry.
                            throw new Exception("Couldn't find any round directory.");
                        }

                        if (LReportyRoundu.Count > 0)
                        {
                            string LSzNazevReportu = string.Format("Experiment dir: {0} -> round errors:", LExperiment.Folder);
                            var LHdReport = new ReportItem(LSzNazevReportu, LReportyRoundu);
                            LLHdReportyExperimentu.Add(LHdReport);
                        }
                    }
                    else
                    {
                        throw new Exception("Given path doesn't exist.");
                    }
                }
                catch (Exception LExcp)
                {

                    // Catches anything not handled lower down, including failures in the
                    // Experiment constructor, SynchronizeExperiment or the Round constructor, and
                    // records it as a single entry under the experiment path.
                    string LSzNazevReportu = string.Format("Experiment: {0} -> {1}", LSzExpDir, LExcp.Message);
                    var LReport = new ReportItem(LSzNazevReportu);
                    LLHdReportyExperimentu.Add(LReport);
                }
                finally
                {
                    // Runs after both success and the catch above, so collected errors are always
                    // written. An exception thrown here, for example while writing the file,
                    // reaches the outer catch, and the exit code becomes -1 instead of -2.
                    if (LLHdReportyExperimentu.Count > 0)
                    {
                        // The file name carries a timestamp to the second; CreateReport creates
                        // the reports folder before writing.
                        string LSzReportFileName = Path.Combine(REPORT_DIR, "job-report--" + DateTime.Now.ToString("yyyy-MM-dd--HH-mm-ss") + ".log");
                        var LHdReport = new HeadReportItem("UPDATE ERRORS", LLHdReportyExperimentu);
                        CreateReport(LHdReport, LSzReportFileName, LDb);

                        Console.WriteLine("Some data were not stored correctly - for more details see:");
                        Console.WriteLine(LSzReportFileName);
                        lNReturnValue = -2;
                    }


                    // The duration and, in User mode, the closing prompt are printed on every path
                    // that reaches this finally, including after a job report.
                    var LDuration = DateTime.Now - LDtStartTime;
                    Console.WriteLine();
                    Console.WriteLine("Job time: {0}", LDuration);

                    if(LAppMode.GuiMode == GuiMode.User)
                    {
                        Console.ForegroundColor = ConsoleColor.Magenta;
                        Console.WriteLine();
                        Console.WriteLine("Press any key to exit");
                        Console.ReadLine();
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("GOOD BYE");
                        Thread.Sleep(300);

                    }
                    
                    
                }

            }
            catch (Exception LExcp)
            {
                // Connection info is included only if LDb was already created; a failure in
                // InitializeAppMode or InitializeDb leaves it null.
                CreateErrReport(LExcp, LDb);
                Console.WriteLine("Exception occurs, for more information see errReport");
                Console.WriteLine(LExcp);               
                lNReturnValue = -1;
            }

            finally
            {
                if (LDb != null)
                {
                    // An exact type check, so only an object whose runtime type is DbMySql is
                    // closed here; DbFake or any subclass is left as it is.
                    if (LDb.GetType() == typeof(DbMySql))
                    {
                        ((DbMySql)LDb).CloseConnection();
                    }
                }
            }

            return lNReturnValue;
        }


        #region help methods
        /// <summary>
        /// Only the forms "exp &lt;folder&gt;" and "last &lt;folder&gt;" with an existing folder
        /// are honoured. Any other arguments, including a named folder that does not exist, fall
        /// back to searching the configured rootFolder for the last experiment.
        /// </summary>
        static AppMode InitializeAppMode(string[] args)
        {
            AppMode LAppMode = new AppMode();

            string LSzMode = Config.GetKeyValueOrDefault("APPLICATION", "guimode", "Application");
            // Enum.Parse without ignoreCase is case-sensitive, so "silent" or an unknown name
            // throws and the run ends in the outer catch with -1.
            LAppMode.GuiMode = (GuiMode)Enum.Parse(typeof(GuiMode), LSzMode);

            if (args.Length == 2 && args[0] == "exp" && Directory.Exists(args[1]))
            {
                LAppMode.SearchMode = SearchMode.SpecificExperiment;
                LAppMode.ExpDir = args[1];
            }
            else if (args.Length == 2 && args[0] == "last" && Directory.Exists(args[1]))
            {
                LAppMode.SearchMode = SearchMode.LastExperiment;
                LAppMode.DirToSearch = args[1];
            }
            else
            {
                LAppMode.SearchMode = SearchMode.LastExperiment;
                // With no rootFolder setting, the folder to search is an empty string.
                LAppMode.DirToSearch = Config.GetKeyValueOrDefault("LOCAL_DATA", "rootFolder", string.Empty);

            }

            return LAppMode;
        }

        static ExperimentResults.Db InitializeDb()
        {
            string LSzDbMode = Config.GetKeyValueOrDefault("APPLICATION", "dbmode", "Real");
            Db LDb;

            // Only the exact value "Fake" selects DbFake; any other value, including the default
            // "Real", builds a MySQL connection over TCP from the MYSQL section.
            if (LSzDbMode == "Fake")
            {
                LDb = new ExperimentResults.DbFake();
            }
            else
            {
                MySqlConnectionStringBuilder LMdbBuilder = new MySqlConnectionStringBuilder();
                LMdbBuilder.ConnectionProtocol = MySqlConnectionProtocol.Tcp;
                // GetKeyValue has no default, so a missing setting puts an empty string into the
                // connection string.
                LMdbBuilder.Server = Config.GetKeyValue("MYSQL", "hostname");
                LMdbBuilder.Database = Config.GetKeyValue("MYSQL", "database");
                LMdbBuilder.UserID = Config.GetKeyValue("MYSQL", "user");
                LMdbBuilder.Password = Config.GetKeyValue("MYSQL", "password");

                string LSzOpenType = Config.GetKeyValueOrDefault("MYSQL", "opentype", "Temporary");
                DbMySql.OpenConnectionType LConnectionType;
                // The opentype value must exactly name a member of DbMySql.OpenConnectionType, or
                // Enum.Parse throws and the run ends with -1.
                LConnectionType = (DbMySql.OpenConnectionType)Enum.Parse(typeof(DbMySql.OpenConnectionType), LSzOpenType);
                LDb = new DbMySql(LMdbBuilder.ConnectionString, LConnectionType);
            }

            return LDb;
        }

        /// <summary>
        /// Writes one timestamped file under err-reports in the working directory and creates that
        /// folder if needed; the exception is written through its ToString, which includes the
        /// stack trace.
        /// </summary>
        static void CreateErrReport(Exception excp, ExperimentResults.Db db)
        {
            DateTime LDtNow = DateTime.Now;
            StringBuilder LStbErrorReport = new StringBuilder();
            LStbErrorReport.AppendLine("ERROR REPORT");
            LStbErrorReport.AppendLine("============");
            LStbErrorReport.AppendLine();
            if (db != null) LStbErrorReport.AppendLine(db.GetConnectionInfo());
            LStbErrorReport.AppendLine();
            LStbErrorReport.AppendLine(string.Format("Date: {0}", LDtNow));
            LStbErrorReport.AppendLine();
            LStbErrorReport.AppendLine(string.Format("Exception: {0}", excp));
            Directory.CreateDirectory("err-reports");
            string LSzErrReport = Path.Combine("err-reports", "err-report--" + LDtNow.ToString("yyyy-MM-dd--HH-mm-ss") + ".log");
            File.WriteAllText(LSzErrReport, LStbErrorReport.ToString());

        }

        /// <summary>
        /// Builds a header with the current time and the connection info, then appends the lines
        /// produced by GetStringReport. Only REPORT_DIR is created here, so fileName is expected to
        /// lie inside it, as Main builds it.
        /// </summary>
        static void CreateReport(HeadReportItem report, string fileName, Db db)
        {
            List<string> LList = new List<string>();
            StringBuilder LStbReportItem = new StringBuilder();
            LList.Add("JOB ERROR REPORT" + "  " + DateTime.Now.ToString());
            LList.Add("=====================================");
            LList.Add(string.Empty);
            LList.Add(db.GetConnectionInfo());
            LList.Add(string.Empty);

            LList.AddRange(report.GetStringReport());

            Directory.CreateDirectory(REPORT_DIR);
            File.WriteAllLines(fileName, LList);

        }


        #endregion

    }


    /// <summary>
    /// Thrown by Main when no experiment folder is found and handled by the outer catch. The params
    /// overload formats its message with String.Format, so braces in the statement act as
    /// placeholders.
    /// </summary>
    class ApplicationSpecificException : Exception
    {
        public ApplicationSpecificException(string message) : base(message)
        {

        }

        public ApplicationSpecificException(string statement, params object[] args)
        : base(String.Format(statement, args))
        {

        }


    }


}
