/*
 * Stores plant-experiment results in a database through the abstract Db base, with DbMySql writing
 * to MySQL and DbFake only printing to the console. DbMySql keeps one MySqlConnection. Each
 * operation builds a parameterized SQL statement or stored-procedure call, runs it, and, in
 * Temporary mode, closes the connection again afterwards. Results chain through the inherited
 * ExpRef and RoundRef. CheckExperiment, CreateExperiment or StoreExperiment sets ExpRef, which
 * FinalizeExperiment and CreateRound need. CheckRound or CreateRound sets RoundRef, which
 * FinalizeRound, StoreFcMeasure and StoreRgbMeasure need. Every DbMySql method writes a status
 * line to ResultMessage and, on failure, rethrows a plain Exception carrying that text.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.IO;

namespace ExperimentResults
{
    /// <summary>
    /// Implementation of database support for MySQL.
    /// </summary>
    public class DbMySql: Db
    {
        /// <summary>
        /// Persistent leaves the connection open between commands, so the caller closes it with
        /// CloseConnection. Temporary makes each command close the connection once it finishes.
        /// </summary>
        public enum OpenConnectionType: int { Persistent = 0, Temporary };

        /// <summary>
        /// One connection is shared by every command this class creates. The constructor creates it
        /// unopened, and it is opened lazily by the first command or by OpenConnection.
        /// </summary>
        private MySqlConnection   DbConnection;

        /// <summary>
        /// Properties
        /// </summary>
        public OpenConnectionType OpenConType { get; set; }

        /// <summary>
        /// Helper function executes MySQL command that doesn't return rows.
        /// </summary>
        /// <param name="cmd">Command to execute.</param>
        /// <param name="conType">MySQL connection type (persistent or temporary)</param>
        /// <returns>Number of rows affected.</returns>
        private static Int32 ExecuteNonCmd(MySqlCommand cmd, OpenConnectionType conType)
        {
            // Returns the affected-row count from ExecuteNonQuery. Any exception passes to the
            // caller unchanged; the finally block still runs first.
            try
            {
                // Opens only when needed. In Persistent mode the connection usually stays open
                // after the first call, so later calls skip this step.
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }
                return cmd.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on success and on failure, so a Temporary connection is not left open after
                // a failed command. A Persistent connection is left as it is.
                if (conType == OpenConnectionType.Temporary && cmd.Connection != null && cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    cmd.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Helper function executes MySQL command that returns a single value.
        /// </summary>
        /// <param name="cmd">Command to execute.</param>
        /// <param name="conType">MySQL connection type (persistent or temporary)</param>
        /// <returns>First coloumn of the first row in the result set, or a null reference if the result set is empty.</returns>
        private static Object ExecuteScalarCmd(MySqlCommand cmd, OpenConnectionType conType)
        {
            // Same open/close handling as ExecuteNonCmd, but returns the first column of the first
            // row. Callers cast the result with (Int32), which works only if the boxed value is
            // exactly an Int32. A null result throws NullReferenceException and any other boxed
            // type throws InvalidCastException.
            try
            {
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }
                return cmd.ExecuteScalar();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (conType == OpenConnectionType.Temporary && cmd.Connection != null && cmd.Connection.State == System.Data.ConnectionState.Open)
                {
                    cmd.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connectionString">Connection string for MySQL ADO.NET driver.</param>
        /// <param name="conType">Type of connection.</param>
        public DbMySql(String connectionString, OpenConnectionType conType)
        {
            // Only parses the connection string; no network contact happens until the connection
            // is opened.
            DbConnection = new MySqlConnection(connectionString);
            // The mode is fixed for every later command unless the public OpenConType property is
            // changed.
            OpenConType  = conType;
        }

        /// <summary>
        /// Connects to the database.
        /// </summary>
        /// <returns>True if successful.</returns>
        public bool OpenConnection()
        {
            // Calling this again on an open connection does nothing. Errors from Open propagate to
            // the caller; the returned flag only reports the state afterwards.
            if (DbConnection.State != System.Data.ConnectionState.Open)
            {
                DbConnection.Open();
            }
            return DbConnection.State == System.Data.ConnectionState.Open;
        }

        /// <summary>
        /// Closes connection to database.
        /// </summary>
        /// <returns>True if successful.</returns>
        public bool CloseConnection()
        {
            // Closes only an Open connection. In any other state, for example Broken, no close is
            // attempted and the result is false unless the state is already Closed.
            if (DbConnection.State == System.Data.ConnectionState.Open)
            {
                DbConnection.Close();
            }
            return DbConnection.State == System.Data.ConnectionState.Closed;
        }

        /// <summary>
        /// Check if experiment is already registered in database.
        /// </summary>
        /// <param name="startDate">Experiment start date and time.</param>
        /// <returns>True if experiment already exists.</returns>
        internal override bool CheckExperiment(DateTime startDate)
        {
            String strCmd;
            try
            {
                // Matches on the exact start timestamp and returns at most one id. No row means
                // the experiment is not registered.
                strCmd =   "SELECT exp_id as id " +
                            "FROM tab_experiment " +
                            "WHERE exp_start_date = @startDate LIMIT 1;";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@startDate", startDate);
                    // ExecuteScalar yields null when the query returns no row, which is the
                    // "doesn't exist" case below.
                    Object objId = ExecuteScalarCmd(cmd, OpenConType);
                    if (objId != null)
                    {
                        // Stores the existing primary key so FinalizeExperiment and CreateRound
                        // can address this experiment without creating a new one.
                        ExpRef = new RecordRefMySql(startDate, (Int32)objId);
                        ResultMessage = "DbMySql.CheckExperiment -> EXISTS";
                        return true;
                    }
                    else
                    {
                        // Clears any reference left from a previous experiment so it cannot be
                        // reused by mistake.
                        ExpRef = null;
                        ResultMessage = String.Format("DbMySql.CheckExperiment -> Experiment {0} doesn't exist", startDate);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure ExpRef is cleared and the message is rethrown in a new Exception.
                // The original exception is not attached as InnerException, so only its message
                // survives.
                ExpRef = null;
                String message = String.Format("DbMySql.CheckExperiment -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Create an entry for new experiment database.
        /// </summary>
        /// <param name="expParams">Experiment parameters.</param>
        internal override void CreateExperiment(ExpParams expParams)
        {
            try
            {
                // The stored procedure must return the new experiment id as a scalar, because it
                // is cast to Int32 below.
                String strCmd = "CALL Experiment_Create(@name, @notes , @protocol, @responsible, @startDate);";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    // Parameters are bound by name, so the order of AddWithValue calls does not
                    // have to follow the placeholder order in the CALL text.
                    cmd.Parameters.AddWithValue("@name",        expParams.ExeprimentName);
                    cmd.Parameters.AddWithValue("@notes",       expParams.Notes);
                    cmd.Parameters.AddWithValue("@protocol",    expParams.Protocol);
                    cmd.Parameters.AddWithValue("@startDate",   expParams.StartDate);
                    cmd.Parameters.AddWithValue("@responsible", expParams.ResponsiblePerson);
                    // Casting a null result throws here and ends in the catch below, leaving
                    // ExpRef null.
                    Int32 expId = (Int32) ExecuteScalarCmd(cmd, OpenConType);
                    // From here on, later round and finalize calls use this primary key.
                    ExpRef = new RecordRefMySql(expParams.StartDate, expId);
                    ResultMessage = "DbMySql.CreateExperiment -> OK";
                }
            }
            catch (Exception ex)
            {
                ExpRef = null;
                String message = String.Format("DbMySql.CreateExperiment -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Update end date-time and type of ending flag for finished experiment.
        /// </summary>
        /// <param name="stopDate">Experiment stop date and time.</param>
        /// <param name="endFlag">Type of ending flag.</param>
        internal override void FinalizeExperiment(DateTime stopDate, ExpEndType endFlag)
        {
            try
            {
                // Requires ExpRef from CheckExperiment, CreateExperiment or StoreExperiment. A
                // null ExpRef throws NullReferenceException and a plain RecordReference throws
                // InvalidCastException; both are wrapped by the catch below.
                Int32 expId = ((RecordRefMySql)ExpRef).PrimaryKey;
                String strCmd = "UPDATE tab_experiment SET exp_stop_date = @stopDate, exp_ending = @ending WHERE exp_id = @expId;";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@stopDate", stopDate);
                    // The enum is stored by its member name as text, not by its numeric value.
                    cmd.Parameters.AddWithValue("@ending",   endFlag.ToString());
                    cmd.Parameters.AddWithValue("@expId",    expId);
                    // The affected-row count is ignored, so an UPDATE that matches no row still
                    // reports OK.
                    ExecuteNonCmd(cmd, OpenConType);
                    ResultMessage = "DbMySql.FinalizeExperiment -> OK";
                }
            }
            catch (Exception ex)
            {
                // A failed finalize also clears ExpRef, so later calls that need it fail until the
                // experiment is checked or created again.
                ExpRef = null;
                String message = String.Format("DbMySql.FinalizeExperiment -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Store whole experiment data.
        /// </summary>
        /// <param name="expParams">Experiment parameters.</param>
        internal override void StoreExperiment(ExpParams expParams)
        {
            try
            {
                // Writes start and end data in one call and returns the new id, replacing the
                // CreateExperiment plus FinalizeExperiment pair.
                String strCmd = "CALL Experiment_Store(@name, @notes , @protocol, @responsible, @startDate, @stopDate, @endFlag );";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@name", expParams.ExeprimentName);
                    cmd.Parameters.AddWithValue("@notes", expParams.Notes);
                    cmd.Parameters.AddWithValue("@protocol", expParams.Protocol);
                    cmd.Parameters.AddWithValue("@startDate", expParams.StartDate);
                    cmd.Parameters.AddWithValue("@responsible", expParams.ResponsiblePerson);
                    cmd.Parameters.AddWithValue("@stopDate", expParams.StopDate);
                    // EndFlag is passed as it is, without the ToString conversion used in
                    // FinalizeExperiment.
                    cmd.Parameters.AddWithValue("@endFlag", expParams.EndFlag);
                    Int32 expId = (Int32)ExecuteScalarCmd(cmd, OpenConType);
                    // ExpRef is set here too, so rounds can be attached to an experiment stored
                    // this way.
                    ExpRef = new RecordRefMySql(expParams.StartDate, expId);
                    ResultMessage = "DbMySql.StoreExperiment -> OK";
                }
            }
            catch (Exception ex)
            {
                ExpRef = null;
                String message = String.Format("DbMySql.StoreExperiment -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Check if round is already registered in database.
        /// </summary>
        /// <param name="startDate">Round start date and time.</param>
        /// <returns>True if round already exists.</returns>
        internal override bool CheckRound(DateTime startDate)
        {
            String strCmd;
            try
            {
                // Looks up the round only by its start timestamp; the query does not filter on the
                // current experiment.
                strCmd =   "SELECT round_id as id " +
                            "FROM tab_round " +
                            "WHERE round_start_date = @startDate LIMIT 1;";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@startDate", startDate);
                    Object objId = ExecuteScalarCmd(cmd, OpenConType);
                    if (objId != null)
                    {
                        // Stores the round's primary key for FinalizeRound and the measure-storing
                        // methods.
                        RoundRef = new RecordRefMySql(startDate, (Int32)objId);
                        ResultMessage = "DbMySql.CheckRound -> EXISTS";
                        return true;
                    }
                    else
                    {
                        // Clears any stale round reference when no match is found.
                        RoundRef = null;
                        ResultMessage = String.Format("DbMySql.CheckRound -> Round {0} doesn't exist", startDate);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                RoundRef = null;
                String message = String.Format("DbMySql.CheckRound -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Create an entry for new round of measures.
        /// </summary>
        /// <param name="startDate">Round start date and time.</param>
        /// <param name="order">Round ordinal number.</param>
        /// <param name="protocol">Round protocol.</param>
        internal override void CreateRound(DateTime startDate, Int32 order, String protocol)
        {
            try
            {
                // The new round is linked to the experiment held in ExpRef, so an experiment must
                // be checked or created first.
                Int32 expId = ((RecordRefMySql)ExpRef).PrimaryKey;
                String strCmd = "CALL Round_Create(@expId, @date, @roundOrder, @protocol);";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@expId",      expId);
                    cmd.Parameters.AddWithValue("@date",       startDate);
                    cmd.Parameters.AddWithValue("@roundOrder", order);
                    cmd.Parameters.AddWithValue("@protocol",   protocol);
                    // The procedure must return the new round id as an Int32 scalar.
                    Int32 roundId = (Int32) ExecuteScalarCmd(cmd, OpenConType);
                    // Every later FC and RGB measure is attached to this round until RoundRef
                    // changes.
                    RoundRef = new RecordRefMySql(startDate, roundId);
                    ResultMessage = "DbMySql.CreateRound -> OK";
                }
            }
            catch (Exception ex)
            {
                RoundRef = null;
                String message = String.Format("DbMySql.CreateRound -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Update end date-time and type of ending flag for a round.
        /// </summary>
        /// <param name="stopDate">Round stop date and time.</param>
        /// <param name="ending">Round ending type.</param>
        internal override void FinalizeRound(DateTime stopDate, RoundEndType ending)
        {
            try
            {
                // Needs RoundRef from CheckRound or CreateRound; a missing or non-MySQL reference
                // throws and is wrapped below.
                Int32 roundId = ((RecordRefMySql)RoundRef).PrimaryKey;
                String strCmd = "UPDATE tab_round SET round_stop_date = @stopDate, round_ending = @ending WHERE round_id = @roundId;";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@stopDate", stopDate);
                    cmd.Parameters.AddWithValue("@roundId",  roundId);
                    // As with experiments, the ending type is stored as the enum member name.
                    cmd.Parameters.AddWithValue("@ending",   ending.ToString());
                    ExecuteNonCmd(cmd, OpenConType);
                    ResultMessage = "DbMySql.FinalizeRound -> OK";
                }
            }
            catch (Exception ex)
            {
                // A failed finalize clears RoundRef, so measure-storing calls fail until a round
                // is set again.
                RoundRef = null;
                String message = String.Format("DbMySql.FinalizeRound -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Gets information about tray registered in the database.
        /// </summary>
        /// <param name="barcode">Barcode of tray.</param>
        /// <param name="date">Date of tray registration.</param>
        /// <returns>TrayInfo object.</returns>
        internal override TrayInfo LoadTrayInfo(String barcode, DateTime date)
        {
            // Starts with a null Tray and an empty mapping. An unregistered tray is therefore
            // returned as an object whose IsRegistered is false, not as null.
            TrayInfo  trayInfo = new TrayInfo(barcode);
            try
            {
                String strCmd = "CALL TrayInfo_Load(@trayBarcode, @targetDate)";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@trayBarcode", barcode);
                    cmd.Parameters.AddWithValue("@targetDate",  date);
                    // The connection is opened by hand here because the reader is used directly
                    // instead of the helper methods; the finally block closes it again.
                    if (cmd.Connection.State != System.Data.ConnectionState.Open)
                    {
                        cmd.Connection.Open();
                    }
                    // The procedure returns up to two result sets: the tray id first, then the
                    // area-to-plant mapping rows.
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        // We're interested only in the first result record. Only one tray can have particular period of registration.
                        reader.Read();
                        // GetOrdinal throws if the procedure's first result set has no column
                        // named trayId.
                        Int32 colOrdinal = reader.GetOrdinal("trayId");
                        // A NULL trayId means no tray with this barcode is registered for the
                        // given date.
                        if (!reader.IsDBNull(colOrdinal))
                        {
                            Int32 trayId = reader.GetInt32(colOrdinal);
                            // Setting Tray makes IsRegistered true and supplies the primary key
                            // used later by StoreFcMeasure and StoreRgbMeasure.
                            trayInfo.Tray = new TrayReferenceMySql(trayId, barcode);
                            // next result set should contain assigning areas of plants to given trays ( tab_plant_mapping )
                            if (reader.NextResult())
                            {
                                try
                                {
                                    while (reader.Read())
                                    {
                                        // The id column must hold a boxed Int32 and area a string,
                                        // or the cast throws.
                                        Int32 mapId = (Int32)reader["id"];
                                        String area = (String)reader["area"];
                                        PlantAssignReference plantAssign = new PlantMappingReferenceMySql(mapId, area);
                                        // Dictionary.Add throws ArgumentException if two rows
                                        // share an area name. That failure reaches the outer catch
                                        // and is rethrown as Exception.
                                        trayInfo.PlantsMapping.Add(area, plantAssign);
                                    }
                                }
                                catch
                                {
                                    throw;
                                }
                            }
                            ResultMessage = "DbMySql.LoadTrayInfo -> LOADED";
                        }
                        else
                        {
                            // An unregistered tray is not an error: no exception is thrown and the
                            // partly filled trayInfo is still returned.
                            ResultMessage = String.Format("DbMySql.LoadTrayInfo -> FAIL: Tray {0} is not registered", barcode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reader and command are already disposed by their using blocks before this
                // handler runs.
                String message = String.Format("DbMySql.LoadTrayInfo -> Tray: {0} Exception: {1}", barcode, ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
            finally
            {
                // Closes in Temporary mode on both the success and the failure path. This happens
                // after the reader has been disposed, because the using blocks sit inside the try.
                if (OpenConType == OpenConnectionType.Temporary && DbConnection.State == System.Data.ConnectionState.Open)
                {
                    DbConnection.Close();
                }
            }

            return trayInfo;
        }

        /// <summary>
        /// Stores FluorCam plugin's settings for measurement series. 
        /// </summary>
        /// <param name="protocol">Protocol of FC driver.  (should be same as round protocol)</param>
        /// <param name="elevation">Height above ground where images are captured. (used for computing feature results)</param>
        /// <returns>Reference to the stored record.</returns>
        internal override RecordReference StoreFcSettings(String protocol, short elevation)
        {
            // Stays null only if an exception escapes, and in that case no value is returned.
            RecordReference recRef = null;
            try
            {
                String strCmd = "CALL Fc_StoreSettings(@protocol, @elevation);";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@protocol",  protocol);
                    cmd.Parameters.AddWithValue("@elevation", elevation);
                    // The procedure must return the settings row id as an Int32.
                    Int32 fcSettingId = (Int32)ExecuteScalarCmd(cmd, OpenConType);
                    // The reference is dated with the current local time when it is stored, not
                    // with a measurement time.
                    recRef = new RecordRefMySql(DateTime.Now, fcSettingId);
                    ResultMessage = String.Format("DbMySql.StoreFcSettings -> OK");
                }
            }
            catch (Exception ex)
            {
                String message = String.Format("DbMySql.StoreFcSettings -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
            return recRef;
        }

        /// <summary>
        /// Stores FluorCam measure parameters.
        /// </summary>
        /// <param name="measureDate">Measure date and time.</param>
        /// <param name="endFlag">Type/reason of measurement end.</param>
        /// <param name="tarPath">Path to the TAR archive (filename in the database file system).</param>
        /// <param name="trayInfo">Container for information about registered tray.</param>
        /// <param name="settingRef">Foreign key to a row in the table of FC plugins parameters.</param>
        /// <returns>Reference to the stored record.</returns>
        internal override RecordReference StoreFcMeasure(DateTime measureDate, short endFlag, 
                                                         String tarPath, TrayInfo trayInfo, RecordReference settingRef)
        {
            RecordReference recRef = null;
            // These three casts come before the try. A null RoundRef, Tray or settingRef, or a
            // reference of the wrong type, therefore reaches the caller as a raw
            // NullReferenceException or InvalidCastException, and ResultMessage is not updated.
            Int32 roundId   = ((RecordRefMySql)RoundRef).PrimaryKey;
            // Because Tray is dereferenced here, the handlers below can read trayInfo.Tray.Barcode
            // without it being null.
            Int32 trayId    = ((TrayReferenceMySql)trayInfo.Tray).PrimaryKey;
            Int32 settingId = ((RecordRefMySql)settingRef).PrimaryKey;
            try
            {
                String strCmd = "CALL Fc_StoreMeasure(@roundIdf, @trayIdf, @settingsIdf, @date, @endflag, @tarpath);";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@roundIdf",    roundId);
                    cmd.Parameters.AddWithValue("@trayIdf",     trayId);
                    cmd.Parameters.AddWithValue("@settingsIdf", settingId);
                    cmd.Parameters.AddWithValue("@date",        measureDate);
                    cmd.Parameters.AddWithValue("@endflag",     endFlag);
                    cmd.Parameters.AddWithValue("@tarpath",     tarPath);
                    // If the procedure returns no row, unboxing null throws
                    // NullReferenceException, which the first handler reports as a probably
                    // unregistered tray.
                    Int32 fcMeasureId = (Int32)ExecuteScalarCmd(cmd, OpenConType);
                    recRef = new RecordRefMySql(measureDate, fcMeasureId);
                    ResultMessage = String.Format("DbMySql.StoreFcMeasure -> OK  TrayBarcode: {0}", trayInfo.Tray.Barcode);
                }
            }
            catch (NullReferenceException ex)
            {
                // Handles a null result from the procedure, or any other NullReferenceException
                // raised inside the try.
                String message = String.Format("DbMySql.StoreFcMeasure -> Tray '{0}' is probably not registered. Excp: {1}", trayInfo.Tray.Barcode, ex.Message);
                ResultMessage = message;
                throw new Exception (message);
            }
            catch (Exception ex)
            {
                // Any other failure, for example InvalidCastException from a non-Int32 id, is
                // rethrown with the tray barcode included.
                String message = String.Format("DbMySql.StoreFcMeasure -> Tray '{0}' Exception: {1}", trayInfo.Tray.Barcode, ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
            return recRef;
        }

        /// <summary>
        /// Stores analyses of data (features) extracted from FluorCam measures.
        /// </summary>
        /// <param name="fcRef">Reference to the stored FC measure.</param>
        /// <param name="trayInfo">Container for information about registered tray.</param>
        /// <param name="areaAnalyses">Dictionary of areas. Every area contains dictionary of analyses</param>
        internal override void StoreFcPlantAnalyses(RecordReference fcRef, TrayInfo trayInfo,
                                                    Dictionary<String, Dictionary<String, double>> areaAnalyses)
        {
            // The placeholder @mappignId must match the name StorePlantAnalyses declares, spelled
            // exactly as it stands.
            String strCmd = "CALL Fc_StorePlantAnalyseValue(@measureId, @mappignId, @varName, @varValue);";
            // Reflection gives "StoreFcPlantAnalyses", which is used as the method name in
            // ResultMessage.
            String methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            // All storing and error counting is done by the shared helper; only the procedure call
            // differs from the RGB variant.
            StorePlantAnalyses(strCmd, methodName, fcRef, trayInfo, areaAnalyses);
        }

        /// <summary>
        /// Stores parameters and raw image of RGB measure.
        /// </summary>
        /// <param name="trayInfo">Container for information about registered tray.</param>
        /// <param name="camId">Server side camera identifier.</param>
        /// <param name="measureDate">Measure date and time.</param>
        /// <param name="imgPath">Path to the measured image (filename in the database file system).</param>
        /// <param name="imageBlob">Binary contents of image file.</param>
        /// <returns>Reference to the stored database record.</returns>
        internal override RecordReference StoreRgbMeasure(TrayInfo trayInfo, Int32 camId, DateTime measureDate, String imgPath, Byte[] imageBlob)
        {
            RecordReference recRef = null;
            // As in StoreFcMeasure, these casts run before the try, so their exceptions reach the
            // caller unwrapped.
            Int32 roundId   = ((RecordRefMySql)RoundRef).PrimaryKey;
            Int32 trayId    = ((TrayReferenceMySql)trayInfo.Tray).PrimaryKey;
            try
            {
                String strCmd = "CALL Rgb_StoreMeasure(@roundIdf, @trayIdf, @camIdf, @date, @imgPath, @pictureSize, @picture );";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@roundIdf", roundId);
                    cmd.Parameters.AddWithValue("@trayIdf",  trayId);
                    cmd.Parameters.AddWithValue("@camIdf",   camId);
                    cmd.Parameters.AddWithValue("@date",     measureDate);
                    cmd.Parameters.AddWithValue("@imgpath",  imgPath);
                    // Sends the byte count separately, so a 2048-byte image gives 2048 and a null
                    // blob gives 0.
                    cmd.Parameters.AddWithValue("@pictureSize",  imageBlob == null ? 0 : imageBlob.Length);
                    cmd.Parameters.AddWithValue("@picture", imageBlob);
                    // A null result from the procedure unboxes to NullReferenceException and is
                    // caught by the first handler below.
                    Int32 rgbMeasureId = (Int32) ExecuteScalarCmd(cmd, OpenConType);
                    recRef = new RecordRefMySql(measureDate, rgbMeasureId);
                    ResultMessage = String.Format("DbMySql.StoreRgbMeasure -> OK  TrayBarcode: {0}", trayInfo.Tray.Barcode);
                }
            }
            catch (NullReferenceException ex)
            {
                // Unlike StoreFcMeasure, this case does not rethrow. The method returns null, so
                // callers must check the result before using it, for example before
                // StoreRgbThumbnail.
                ResultMessage = String.Format("DbMySql.StoreRgbMeasure -> Tray '{0}' is probably not registered. Excp: {1}", trayInfo.Tray.Barcode, ex.Message);
            }
            catch (Exception ex)
            {
                // Every other failure is rethrown with the barcode included in the message.
                String message = String.Format("DbMySql.StoreRgbMeasure -> Tray '{0}' Exception: {1}", trayInfo.Tray.Barcode, ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
            return recRef;
        }

        /// <summary>
        /// Stores thumbnail image of RGB measure.
        /// </summary>
        /// <param name="rgbRef">Reference to the stored RGB measure.</param>
        /// <param name="thumbnail">Binary contents of thumbnail image file.</param>
        internal override void StoreRgbThumbnail(RecordReference rgbRef, Byte[] thumbnail)
        {
            try
            {
                // The cast is inside the try, so a null rgbRef, such as the null returned by
                // StoreRgbMeasure, is reported through the wrapped Exception.
                Int32 rgbMeasureId = ((RecordRefMySql)rgbRef).PrimaryKey;
                // A plain INSERT: each call adds a new thumbnail row for the given measure id.
                String strCmd = "INSERT INTO tab_rgb_img_thumbnail (rgbit_idf_measure, rgbit_thumbnail) VALUES ( @measureId, @thumbnail)";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@measureId", rgbMeasureId);
                    cmd.Parameters.AddWithValue("@thumbnail", thumbnail);
                    // The affected-row count is not checked; a failure shows up only as an
                    // exception.
                    ExecuteNonCmd(cmd, OpenConType);
                    ResultMessage = String.Format("DbMySql.StoreRgbThumbnail -> OK");
                }
            }
            catch (Exception ex)
            {
                String message = String.Format("DbMySql.StoreRgbThumbnail -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Stores result of rgb image analysis.
        /// </summary>
        /// <param name="rgbMeasureRef">Reference to the stored RGB measure.</param>
        /// <param name="trayCenter">Coordinates of tray center.</param>
        /// <param name="maskPath">Path to the mask image (filename in the database file system).</param>
        /// <param name="mask">Binary contents of mask image file.</param>
        internal override void StoreRgbAnalyse(RecordReference rgbMeasureRef, Point trayCenter, String maskPath, Byte[] mask)
        {
            // This cast is outside the try, so a null or non-MySQL reference throws without
            // ResultMessage being set.
            Int32 rgbMeasureId = ((RecordRefMySql)rgbMeasureRef).PrimaryKey;
            try
            {
                String strCmd = "CALL Rgb_StoreAnalyse(@measureId, @maskCenterX, @maskCenterY, @maskpath, @mask);";
                using (MySqlCommand cmd = new MySqlCommand(strCmd, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@measureId",   rgbMeasureId);
                    // The tray center is stored as two separate coordinate values taken from
                    // Point.X and Point.Y.
                    cmd.Parameters.AddWithValue("@maskCenterX", trayCenter.X);
                    cmd.Parameters.AddWithValue("@maskCenterY", trayCenter.Y);
                    cmd.Parameters.AddWithValue("@maskpath",    maskPath);
                    cmd.Parameters.AddWithValue("@mask",        mask);
                    // Nothing is returned, and no reference to the analysis row is kept.
                    ExecuteNonCmd(cmd, OpenConType);
                    ResultMessage = String.Format("DbMySql.StoreRgbAnalyse -> OK");
                }
            }
            catch (Exception ex)
            {
                String message = String.Format("DbMySql.StoreRgbAnalyse -> Exception: {0}", ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Stores RGB analyses of data (feature) results.
        /// </summary>
        /// <param name="rgbMeasureRef">Reference to the stored RGB measure.</param>
        /// <param name="trayInfo">Container for information about registered tray.</param>
        /// <param name="areaAnalyses">Dictionary of areas. Every area contains dictionary of analyses</param>
        internal override void StoreRgbPlantAnalyses(RecordReference rgbMeasureRef, TrayInfo trayInfo,
                                                     Dictionary<String, Dictionary<String, double>> areaAnalyses)
        {
            // Uses the same parameter names as the FC procedure, so the shared helper can bind
            // both.
            String strCmd = "CALL Rgb_StorePlantAnalyseValue(@measureId, @mappignId, @varName, @varValue);";
            // Reflection gives "StoreRgbPlantAnalyses" as the method name used in ResultMessage.
            String methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            // The shared helper does all the work, including skipping unmapped areas and counting
            // failures.
            StorePlantAnalyses(strCmd, methodName, rgbMeasureRef, trayInfo, areaAnalyses);
        }

        /// <summary>
        /// Stores FC or RGB plant analyses data.
        /// </summary>
        /// <param name="procedureName">Name of stored procedure used for storing data.</param>
        /// <param name="methodName">Name of calling method.</param>
        /// <param name="measureRef">Reference to the stored FC or RGB measure.</param>
        /// <param name="trayInfo">Container for information about registered tray.</param>
        /// <param name="areaAnalyses">Dictionary of areas. Every area contains dictionary of analyses</param>
        private void StorePlantAnalyses(String procedureName, String methodName, RecordReference measureRef, TrayInfo trayInfo,
                                        Dictionary<String, Dictionary<String, double>> areaAnalyses)
        {
            try
            {
                // Counts areas whose storing failed, not individual values. An area that fails on
                // its third feature adds 1.
                Int32 errCount = 0;
                // The cast is inside the try, so a null or wrong-typed reference becomes a wrapped
                // Exception.
                Int32 measureId = ((RecordRefMySql)measureRef).PrimaryKey;
                // One command is reused for every value. The measure id is bound once, and the
                // other three typed parameters are reassigned on each pass.
                using (MySqlCommand cmd = new MySqlCommand(procedureName, DbConnection))
                {
                    cmd.Parameters.AddWithValue("@measureId",  measureId);
                    cmd.Parameters.Add(   "@mappignId", MySqlDbType.Int32);
                    cmd.Parameters.Add(   "@varName",   MySqlDbType.VarChar);
                    cmd.Parameters.Add(   "@varValue",  MySqlDbType.Double);
                    // Opened directly because the loop calls ExecuteNonQuery itself instead of
                    // going through the helper.
                    if (DbConnection.State != System.Data.ConnectionState.Open)
                    {
                        DbConnection.Open();
                    }
                    foreach (KeyValuePair<String, Dictionary<String, double>> areaMap in areaAnalyses)
                    {
                        // Each area has its own try, so a failure stops only the rest of that
                        // area's features and the loop continues with the next area.
                        try
                        {
                            String area = areaMap.Key;
                            Dictionary<String, double> analyses = areaMap.Value;
                            // Areas without a plant mapping are skipped silently and are not
                            // counted as errors. With areas "A1" and "B2" but only "A1" mapped,
                            // only A1 is stored and errCount stays 0.
                            if (trayInfo.PlantsMapping.ContainsKey(area))   // check if area map assigns plant name to area from analyses data
                            {
                                PlantAssignReference plantAssign = trayInfo.PlantsMapping[area];
                                // The mapping entry must come from LoadTrayInfo of DbMySql, or the
                                // cast throws and counts as one error for this area.
                                Int32 mapId = ((PlantMappingReferenceMySql)plantAssign).PrimaryKey;     // plant assignment PK
                                foreach (KeyValuePair<String, double> data in analyses)
                                {
                                    String name = data.Key;     // feature name
                                    Double value = data.Value;  // analysis result
                                    cmd.Parameters["@mappignId"].Value = mapId;
                                    cmd.Parameters["@varName"].Value = name;
                                    cmd.Parameters["@varValue"].Value = value;
                                    // Values are written one per call. Values from an area stored
                                    // before a failure remain written.
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        catch
                        {
                            // in case of exception related with analyses, it doesn't count as part of experiment. So we don't throw it, just increment counter.
                            ++errCount;
                        }
                    }
                    // Temporary mode closes here, once all areas have been processed.
                    if (OpenConType == OpenConnectionType.Temporary && DbConnection.State == System.Data.ConnectionState.Open)
                    {
                        cmd.Connection.Close();
                    }
                    // Two failed areas, for example, give "2 errors during storing".
                    String resultString = errCount == 0 ? "OK" : String.Format("{0} errors during storing", errCount);
                    ResultMessage = String.Format("DbMySql.{0} -> {1}. TrayBarcode: '{2}' ", methodName, resultString, trayInfo.Tray.Barcode);
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-area handler, such as the measureRef
                // cast or opening the connection.
                String message = String.Format("DbMySql.{0} -> TrayBarcode: '{1}' Exception: {2}", methodName, trayInfo.Tray.Barcode, ex.Message);
                ResultMessage = message;
                throw new Exception(message);
            }
        }

        public override string GetConnectionInfo()
        {
            // Parses the stored connection string again and reports only host, database and user,
            // without the password.
            MySqlConnectionStringBuilder build = new MySqlConnectionStringBuilder(DbConnection.ConnectionString);
            return String.Format("Hostname:{0}  Database:{1} User:{2}", build.Server, build.Database, build.UserID);
        }

    }

    /// <summary>
    /// Test emulation of database support.
    /// </summary>
    public class DbFake: Db
    {
        /// <summary>
        /// Always reports that the experiment is missing, so a run against DbFake always takes the
        /// create path.
        /// </summary>
        internal override bool CheckExperiment(DateTime startDate)
        {
            bool expExists = false;
            Console.WriteLine("DbFake: Experiment exists: {0}", expExists);
            if (! expExists)
            {
                // A plain RecordReference carries no primary key, so these references cannot be
                // passed to DbMySql methods.
                ExpRef = new RecordReference(startDate);
            }
            return expExists;
        }

        internal override void CreateExperiment(ExpParams expParams)
        {
            Console.WriteLine("DbFake: Experiment Created");
            // Only the start date is kept; the other parameters are ignored.
            ExpRef = new RecordReference(expParams.StartDate);
        }

        /// <summary>
        /// Only prints; ExpRef is left as it was.
        /// </summary>
        internal override void FinalizeExperiment(DateTime stopDate, ExpEndType ending)
        {
            Console.WriteLine("DbFake: Experiment Finalized");
        }

        /// <summary>
        /// Unlike DbMySql, this does not set ExpRef.
        /// </summary>
        internal override void StoreExperiment(ExpParams expParams)
        {
            Console.WriteLine("DbFake: Experiment Stored");
        }

        internal override bool CheckRound(DateTime startDate)
        {
            // Fixed at false, so the round is always treated as new and RoundRef is set.
            bool exists = false;
            Console.WriteLine("DbFake: Round exists: {0}", exists);
            if (!exists)
            {
                RoundRef = new RecordReference(startDate);
            }
            return exists;
        }

        internal override void CreateRound(DateTime startDate, Int32 order, String protocol)
        {
            Console.WriteLine("DbFake: Round Created");
            // Replaces RoundRef with a dated reference that has no key.
            RoundRef = new RecordReference(startDate);
        }

        /// <summary>
        /// Only prints; RoundRef is kept.
        /// </summary>
        internal override void FinalizeRound(DateTime stopDate, RoundEndType ending)
        {
            Console.WriteLine("DbFake: Round Finalized");
        }

        internal override TrayInfo LoadTrayInfo(String barcode, DateTime date)
        {
            // Fixed at true, so every barcode counts as registered.
            bool trayExists = true;
            TrayInfo tryInfo = null;
            Console.WriteLine("DbFake: Check tray registration: {0}", trayExists);
            if (trayExists)
            {
                Console.WriteLine("Load tray details");
                TrayReference tray = new TrayReference(barcode);
                Console.WriteLine("Load plant assigns");
                Dictionary<String, PlantAssignReference> plantAssign = new Dictionary<string, PlantAssignReference>();
                // Tray is set, so IsRegistered is true, but the mapping is empty and has no plant
                // assignments.
                tryInfo = new TrayInfo(tray.Barcode, tray, plantAssign);
            }
            return tryInfo;
        }

        internal override RecordReference StoreFcSettings(String protocol, short elevation)
        {
            Console.WriteLine();
            Console.WriteLine("DbFake: Storing FC settings");
            Console.WriteLine(" elevation\t{0}", elevation);
            // Dated with the current time, like the MySQL version, but with no key.
            RecordReference fcSettingRef = new RecordReference(DateTime.Now);
            return fcSettingRef;
        }

        internal override RecordReference StoreFcMeasure(DateTime measureDate, short endFlag, String tarPath, 
                                                         TrayInfo trayInfo, RecordReference settingRef)    
        {
            Console.WriteLine();
            // trayInfo.Tray is dereferenced, so a TrayInfo with no tray throws
            // NullReferenceException here.
            Console.WriteLine("DbFake: Storing FC measure for {0}:", trayInfo.Tray.Barcode);
            Console.WriteLine(" start-date\t{0}", measureDate);
            Console.WriteLine(" end-code\t{0}", endFlag);
            Console.WriteLine(" tarPath\t{0}", tarPath);
            RecordReference fcMeasureRef = new RecordReference(measureDate);
            return fcMeasureRef;
        }

        /// <summary>
        /// Only reports how many areas were passed; no values are read or stored.
        /// </summary>
        internal override void StoreFcPlantAnalyses(RecordReference fcRef, TrayInfo trayInfo,
                                  Dictionary<String, Dictionary<String, double>> analysesData)
        {
            Console.WriteLine();
            Console.WriteLine("DbFake: Storing FC Analyses data for tray: {0}:", trayInfo.Tray.Barcode);
            Console.WriteLine(" areas number:\t{0}", analysesData.Keys.Count);
        }

        /// <summary>
        /// Returns a dated reference and ignores the tray, camera and image data.
        /// </summary>
        internal override RecordReference StoreRgbMeasure(TrayInfo trayInfo, Int32 camId, DateTime measureDate, String imgPath, Byte[] image)
        {
            Console.WriteLine();
            Console.WriteLine("DbFake: Storing RGB measure");
            return new RecordReference(measureDate);
        }

        /// <summary>
        /// Only prints; the thumbnail bytes are ignored.
        /// </summary>
        internal override void StoreRgbThumbnail(RecordReference rgbRef, Byte[] thumbnail)
        {
            Console.WriteLine();
            Console.WriteLine("DbFake: Storing Rgb thumbnail.");
        }

        /// <summary>
        /// Prints the tray center and ignores the mask path and mask bytes.
        /// </summary>
        internal override void StoreRgbAnalyse(RecordReference rgbRef, Point trayCenter, String maskPath, Byte[] mask)
        {
            Console.WriteLine();
            Console.WriteLine("DbFake: Storing Rgb Analyse. mask center: X={0} Y={1}:", trayCenter.X, trayCenter.Y);
        }

        /// <summary>
        /// Like the FC variant, only the area count is printed.
        /// </summary>
        internal override void StoreRgbPlantAnalyses(RecordReference rgbRef, TrayInfo trayInfo,
                                  Dictionary<String, Dictionary<String, double>> analysesData)
        {
            Console.WriteLine();
            Console.WriteLine("DbFake: Storing Rgb Analyses data for tray: {0}:", trayInfo.Tray.Barcode);
            Console.WriteLine(" areas number:\t{0}", analysesData.Keys.Count);
        }

        /// <summary>
        /// A fixed text, since DbFake has no connection.
        /// </summary>
        public override string GetConnectionInfo()
        {
            return "Fake Db connection.";
        }
    }
}
