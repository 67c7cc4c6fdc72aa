/*
 * Reads a scale folder when it exists: its start timestamp and an integer weight per area from
 * weight.txt. If the folder is missing, AreaWeights stays null and StartDate stays
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ExperimentResults
{
    public class ScFolder : ResultFolder
    {
        #region Constructors

        /// <param name="folder">this.Folder has to be: .../measures/scale</param>
        public ScFolder(string folder)
        {
            Folder = folder;
            Exists = Directory.Exists(Folder);

            if (Exists)
            {
                Load();
            }
        }

		#endregion

		#region Private methods

		private void Load()
		{
			var startDateString = File.ReadAllText(Path.Combine(Folder, "start-date.txt"));
			StartDate = DateTime.Parse(startDateString, CultureInfo.InvariantCulture);

			// Non-integer weights such as 12.5 are skipped rather than rounded, so those areas are
			// absent from the map.
			AreaWeights = ParseKeyIntValueFromFile(Path.Combine(Folder, "weight.txt"));
		}
		#endregion

		#region Public properties

		public DateTime StartDate { get; protected set; }

		/// <summary>
		/// Weight of a single tray on the scale [g]
		/// </summary>
		public Dictionary<string, int> AreaWeights { get; protected set; }
        
        #endregion
    }
}
