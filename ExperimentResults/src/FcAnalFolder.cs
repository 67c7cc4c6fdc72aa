/*
 * Holds the per-area values of one fc analysis folder, loaded from its areas subdirectory only
 * when the folder exists; otherwise AreasData stays null.
 */
using System.Collections.Generic;
using System.IO;

namespace ExperimentResults
{
	public class FcAnalFolder : ResultFolder
	{
		#region Constructor

		/// <param name="folder">this.Folder has to be: .../analyses/fc/ds.ts0/ts0_curr</param>
		public FcAnalFolder(string folder)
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
			AreasData = LoadAreasData(Path.Combine(Folder, "areas"));
		}

		#endregion

		#region Public properties

		public Dictionary<string, Dictionary<string, double>> AreasData { get; protected set; }

		#endregion
	}
}
