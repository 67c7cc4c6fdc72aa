/*
 * When the folder exists, loads an rgb analysis: its areas values, the tray center from center.txt
 * and the raw mask.png bytes. If the folder is missing, all three stay null; if a file is missing,
 * the constructor throws.
 */
using System.Collections.Generic;
using System.IO;

namespace ExperimentResults
{
	public class RgbAnalFolder : ResultFolder
	{
		#region Constructor

		/// <param name="folder">this.Folder has to be: .../analyses/rgb/ds.tsp1/0_tsp1_bwnr--bwnv--CE2000_1-0-0-0-0</param>
		public RgbAnalFolder(string folder)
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
			TrayCenter = GetCenterFromFile(Path.Combine(Folder, "center.txt"));
			Mask = File.ReadAllBytes(Path.Combine(Folder, "mask.png"));
		}

		#endregion

		#region Public properties
		public Dictionary<string, Dictionary<string, double>> AreasData { get; protected set; }
		public Point TrayCenter { get; protected set; }
		public byte[] Mask { get; protected set; }
		#endregion
	}
}
