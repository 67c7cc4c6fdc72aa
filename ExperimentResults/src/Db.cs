/*
 * Declares the contract for a results store. It has internal abstract methods that check, create,
 * store and finalize experiments and rounds, and that store fc and rgb measures, settings,
 * thumbnails, masks and per-plant analyses. Derived stores expose the current experiment and round
 * references through ExpRef and RoundRef, and report status through ResultMessage, which is
 * cleared each time it is read.
 */
using ExperimentResults;
using System;
using System.Collections.Generic;

namespace ExperimentResults
{
	public abstract class Db
	{
		#region Fields and Enumerations

		/// <summary>
		/// Passed to FinalizeRound to say how a round ended.
		/// </summary>
		public enum RoundEndType
		{
			Unknown,
			Ok,
			Interrupted
		};

		/// <summary>
		/// Passed to FinalizeExperiment to say how an experiment ended.
		/// </summary>
		public enum ExpEndType
		{
			Unknown,
			Ok,
			UserTerminate,
			Error
		};

		/// <summary>
		/// An empty string means no message is pending.
		/// </summary>
		private string _ResultMessage = string.Empty;

		#endregion

		#region Abstract methods

		internal abstract bool CheckExperiment(DateTime startDate);

		internal abstract void CreateExperiment(ExpParams expParams);

		internal abstract void FinalizeExperiment(DateTime stopDate, Db.ExpEndType ending);

		internal abstract void StoreExperiment(ExpParams expParams);

		internal abstract bool CheckRound(DateTime startDate);

		internal abstract void CreateRound(DateTime startDate, int order, string protocol);

		internal abstract void FinalizeRound(DateTime stopDate, RoundEndType ending);

		internal abstract TrayInfo LoadTrayInfo(string barcode, DateTime date);

		internal abstract RecordReference StoreFcSettings(string protocol, short elevation);

		internal abstract RecordReference StoreFcMeasure(DateTime measureDate, short endFlag, string tarPath, TrayInfo trayInfo, RecordReference settingRef);

		/// <summary>
		/// analysesData has the same shape that ResultFolder.LoadAreasData builds: an area name
		/// mapped to that area's key/value pairs.
		/// </summary>
		internal abstract void StoreFcPlantAnalyses(RecordReference fcRef, TrayInfo trayInfo, Dictionary<string, Dictionary<string, double>> analysesData);

		/// <summary>
		/// Returns a RecordReference, the same type that the rgbRef parameters of the next three
		/// methods take.
		/// </summary>
		internal abstract RecordReference StoreRgbMeasure(TrayInfo trayInfo, int camId, DateTime measureDate, string imgPath, byte[] image);

		internal abstract void StoreRgbThumbnail(RecordReference rgbRef, byte[] thumbnail);

		internal abstract void StoreRgbAnalyse(RecordReference rgbRef, Point trayCenter, string maskPath, byte[] mask);

		internal abstract void StoreRgbPlantAnalyses(RecordReference rgbRef, TrayInfo trayInfo, Dictionary<string, Dictionary<string, double>> analysesData);

		#endregion

		#region Public methods

		/// <summary>
		/// Without an override this falls back to ToString, so derived stores override it to give
		/// readable connection details.
		/// </summary>
		public virtual string GetConnectionInfo()
		{
			return ToString();
		}

		#endregion

		#region Protected constructor

		protected Db()
		{ }

		#endregion

		#region Public properties

		public string ResultMessage
		{
			// Reading clears the message, so a second read without a new set returns an empty
			// string.
			get
			{
				var result = _ResultMessage;
				_ResultMessage = string.Empty;
				return result;
			}

			protected set
			{
				_ResultMessage = value;
			}
		}

		public RecordReference ExpRef { get; protected set; }
		public RecordReference RoundRef { get; protected set; }

		#endregion Public properties
	}
}
