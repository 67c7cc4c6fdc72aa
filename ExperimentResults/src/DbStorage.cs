using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace ExperimentResults
{
    /// <summary>
    /// Writes the parsed experiment folders through a Db backend. The Db implementation holds the
    /// current experiment and round references as state, so the calls must run in order: experiment
    /// first, then round, then each tray.
    /// </summary>
    public class DbStorage
    {
        /// <summary>
        /// Only the measure from this camera id gets an RGB analysis stored. Other cameras are
        /// stored as raw measures only.
        /// </summary>
        public const int RGB_CAM_ANALYSE_ID = 2;
        private Db Db;
        #region thubmbnail
        /// <summary>
        /// Returns JPEG bytes of a 448x336 thumbnail at quality 80. Image.FromFile throws when the
        /// file is missing or is not an image.
        /// </summary>
        private static byte[] CreateThumbnail(string file)
        {
            byte[] thumbnail = null;

            using Image bigImage = Image.FromFile(file);
            using Image smallImage = bigImage.GetThumbnailImage(448, 336, null, IntPtr.Zero);
            if (smallImage != null)
            {
                // This is null when no JPEG encoder is registered, and Save then throws.
                ImageCodecInfo imageEncoder = GetEncoderInfo("image/jpeg");
                using var param = new EncoderParameters(1);
                var quailty = new EncoderParameter(Encoder.Quality, 80L);
                param.Param[0] = quailty;
                // The image is encoded in memory so the bytes can go straight into the database
                // column.
                using (var mem = new MemoryStream())
                {
                    smallImage.Save(mem, imageEncoder, param);
                    thumbnail = mem.ToArray();
                }
            }
            return thumbnail;
        }

        /// <summary>
        /// Matches the MIME string exactly and case-sensitively; returns null when nothing matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
        #endregion
        public DbStorage(Db db)
        {
            this.Db = db;
        }
        /// <summary>
        /// The start date is the experiment's identity. On a hit CheckExperiment sets the current
        /// experiment reference, and on a miss CreateExperiment sets it, so FinalizeExperiment
        /// always has a target. Enum.Parse runs after any creation, so an unknown EndFlag leaves a
        /// created but unfinalized experiment.
        /// </summary>
        public void SynchronizeExperiment(Experiment exp)
        {
            if (!Db.CheckExperiment(exp.StartDate))
            {
                // This prints the "doesn't exist" message from the check before CreateExperiment
                // overwrites ResultMessage.
                Console.WriteLine(Db.ResultMessage);
                ExpParams arg = new ExpParams(exp.Name, exp.Description, exp.Responsible, exp.Protocol, exp.StartDate);
                this.Db.CreateExperiment(arg);
            }
            Console.WriteLine(Db.ResultMessage);
            var end_type = (Db.ExpEndType)Enum.Parse(typeof(Db.ExpEndType), exp.EndFlag);
            Db.FinalizeExperiment(exp.StopDate, end_type);
            Console.WriteLine(Db.ResultMessage);
        }
        public bool CheckExperiment(Experiment exp)
        {
            return Db.CheckExperiment(exp.StartDate);
        }
        public void StoreExperiment(Experiment exp)
        {
            Db.ExpEndType end_type = (Db.ExpEndType)Enum.Parse(typeof(Db.ExpEndType), exp.EndFlag);
            ExpParams arg = new ExpParams(exp.Name, exp.Description, exp.Responsible, exp.Protocol, exp.StartDate, exp.StopDate, exp.EndFlag);
            Db.StoreExperiment(arg);
        }

        /// <summary>
        /// Same pattern as experiments, keyed by round start date. CreateRound needs the experiment
        /// reference, so SynchronizeExperiment must run first.
        /// </summary>
        public void SynchronizeRound(Round round)
        {
            if (!Db.CheckRound(round.StartDate))
            {
                Console.WriteLine(Db.ResultMessage);
                Db.CreateRound(round.StartDate, round.Order, round.Protocol);
            }
            Console.WriteLine(Db.ResultMessage);
            var end_type = (Db.RoundEndType)Enum.Parse(typeof(Db.RoundEndType), round.EndFlag);
            Db.FinalizeRound(round.StopDate, end_type);
            Console.WriteLine(Db.ResultMessage);
        }
        public bool CheckRound(Round round)
        {
            return Db.CheckRound(round.StartDate);
        }
        /// <summary>
        /// Unlike SynchronizeRound, this never checks for an existing round. Here the flag is
        /// parsed before any write, so a bad flag stops before the round is created.
        /// </summary>
        public void StoreRound(Round round)
        {
            Db.RoundEndType end_type = (Db.RoundEndType)Enum.Parse(typeof(Db.RoundEndType), round.EndFlag);
            Db.CreateRound(round.StartDate, round.Order, round.Protocol);
            Db.FinalizeRound(round.StopDate, end_type);
        }
        /// <summary>
        /// Each folder kind is synchronised inside its own try, so one failure is recorded in
        /// errors and the remaining folders still run. The method throws for an unregistered tray
        /// and when LoadTrayInfo or AnalysesFolder construction throws. The registration is looked
        /// up at DateTime.Now, which is sync time, not measurement time.
        /// </summary>
        public void SynchronizeTray(Tray tray, ref List<string> errors)
        {
            TrayInfo trayInfo = Db.LoadTrayInfo(tray.Barcode, DateTime.Now);
            Console.WriteLine(Db.ResultMessage);
            if (trayInfo.IsRegistered)
            {
                // This stays null when the FC folder is absent or its sync failed. The FC analyses
                // are then skipped, because they need the stored measure id.
                RecordReference fcRefMeasure = null;
                try
                {
                    FcFolder fcFolder = new FcFolder(tray.FcDir);
                    if (fcFolder.Exists)
                    {
                        fcRefMeasure = SynchronizeFcFolder(trayInfo, fcFolder);
                    }
                }
                catch(Exception ex)
                {
                    errors.Add(string.Format("FcDir -> synchro excp: {0}", ex.Message));
                }

                // Only cameras that synchronised successfully get an entry. If camera
                // RGB_CAM_ANALYSE_ID failed, the RGB analysis is skipped.
                var dicRgbMeasureRefs = new Dictionary<int, RecordReference>();
                try
                {
                    RgbsFolder rgbsFolder = new RgbsFolder(tray.RgbsDir);
                    if (rgbsFolder.Exists)
                    {
                        foreach (KeyValuePair<int, RgbFolder> camRes in rgbsFolder.CamResults)
                        {
                            int camId = camRes.Key;
                            RgbFolder rgbFolder = camRes.Value;
                            // This per-camera try keeps one bad image from stopping the other
                            // cameras. The outer catch covers only building and enumerating
                            // RgbsFolder.
                            try
                            {
                                RecordReference rgbMeasRef = SynchronizeRgbFolder(trayInfo, camId, rgbFolder);
                                dicRgbMeasureRefs.Add(camId, rgbMeasRef);
                            }
                            catch (Exception ex)
                            {
                                errors.Add(string.Format("RgbCamId:{0} RgbDir  -> synchro excp: {1}", camId, ex.Message));
                            } 
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(string.Format("RgbsDir  -> synchro excp: {0}", ex.Message));
                }

                try
                {
                    ScFolder scFolder = new ScFolder(tray.ScDir);
                }
                catch (Exception ex)
                {
                    errors.Add(string.Format("ScDir -> synchro excp: {0}", ex.Message));
                }

                // This is not wrapped in a try. An exception here leaves SynchronizeTray, and the
                // errors gathered so far reach the caller only through the list.
                AnalysesFolder analysesFolder = new AnalysesFolder(tray.AnalyseDir);
                if (analysesFolder.Exists)
                {
                    // synchronisation de IrAnalFolder
                    try
                    {
                        IrAnalFolder irAnalyseFolder = new IrAnalFolder(analysesFolder.IrDir);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(string.Format("IrAnalyseDir -> synchro excp: {0}", ex.Message));
                    }
                    // synchronisation de FcAnalFolder
                    try
                    {
                        if (fcRefMeasure != null)
                        {
                            FcAnalFolder fcAnalyseFolderReader = new FcAnalFolder(analysesFolder.FcDir);
                            if (fcAnalyseFolderReader.Exists)
                            {
                                SynchronizeFcAnalyseFolder(trayInfo, fcRefMeasure, fcAnalyseFolderReader);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(string.Format("FcAnalyseDir -> synchro excp: {0}", ex.Message));
                    }
                    // synchronisation de RgbAnalFolder
                    try
                    {
                        if (dicRgbMeasureRefs.ContainsKey(RGB_CAM_ANALYSE_ID))
                        {
                            RgbAnalFolder rgbAnalyseFolderReader = new RgbAnalFolder(analysesFolder.RgbDir);
                            if (rgbAnalyseFolderReader.Exists)
                            {
                                SynchronizeRgbAnalyseFolder(trayInfo, dicRgbMeasureRefs[RGB_CAM_ANALYSE_ID], rgbAnalyseFolderReader);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(string.Format("RgbAnalyseDir -> synchro excp: {0}", ex.Message));
                    }

                    try
                    {
                        HsAnalFolder hsAnalyseFolder = new HsAnalFolder(analysesFolder.HsDir);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(string.Format("HsAnalyseDir -> synchro excp: {0}", ex.Message));
                    }
                }
                
            }
            else
            {
                throw new ApplicationSpecificException("Tray is not registered. Barcode: " + tray.Barcode);
            }
        }

        /// <summary>
        /// Settings are stored first because the measure row takes the settings id. The tar path is
        /// passed empty.
        /// </summary>
        private RecordReference SynchronizeFcFolder(TrayInfo trayInfo, FcFolder fcFolder)
        {
            RecordReference fcRefSettings = Db.StoreFcSettings(fcFolder.Protocol, fcFolder.Elevation);
            Console.WriteLine(Db.ResultMessage);
            RecordReference fcRefMeasure = Db.StoreFcMeasure(
                fcFolder.StartDate, 
                fcFolder.EndFlag, 
                string.Empty, 
                trayInfo, 
                fcRefSettings
            );
            Console.WriteLine(Db.ResultMessage);
            return fcRefMeasure;
        }

        private void SynchronizeFcAnalyseFolder(
            TrayInfo trayInfo,
            RecordReference fcRefMeasure, 
            FcAnalFolder fcAnalyseFolder)
        {
            Db.StoreFcPlantAnalyses(
                fcRefMeasure,
                trayInfo,
                fcAnalyseFolder.AreasData
            );
            Console.WriteLine(Db.ResultMessage);
        }

        /// <summary>
        /// The thumbnail is built before any write, so an unreadable image throws before a measure
        /// row exists. The image path argument is empty; the image travels only as a blob.
        /// </summary>
        private RecordReference SynchronizeRgbFolder(
            TrayInfo trayInfo, 
            int camId,
            RgbFolder rgbFolder)
        {
            string msgBlobLink = string.Empty;
            byte[] thumbnail = CreateThumbnail(rgbFolder.ImagePath);
            RecordReference rgbMeasRef = Db.StoreRgbMeasure(
                trayInfo,
                camId, 
                rgbFolder.StartDate, 
                msgBlobLink, 
                rgbFolder.Image
            );
            Console.WriteLine(Db.ResultMessage);
            // The thumbnail row is keyed by the measure id, so it can only follow StoreRgbMeasure.
            Db.StoreRgbThumbnail(rgbMeasRef, thumbnail);
            Console.WriteLine(Db.ResultMessage);
            return rgbMeasRef;
        }

        /// <summary>
        /// The analyse record and the per-plant values share the same measure id.
        /// </summary>
        private void SynchronizeRgbAnalyseFolder(
            TrayInfo trayInfo,
            RecordReference rgbMeasRef,
            RgbAnalFolder rgbAnalyseFolder)
        {
            string msgBlobLink = string.Empty;
            Db.StoreRgbAnalyse(
                rgbMeasRef, 
                rgbAnalyseFolder.TrayCenter, 
                msgBlobLink, 
                rgbAnalyseFolder.Mask
            );
            Console.WriteLine(Db.ResultMessage);
            Db.StoreRgbPlantAnalyses(
                rgbMeasRef, trayInfo, 
                rgbAnalyseFolder.AreasData
            );
            Console.WriteLine(Db.ResultMessage);
        }

    }
}
