/*
 * When the folder exists, loads an ir analysis result: the areas values, the X/Y center from
 * center.txt and the mask.png bytes. A missing folder leaves these null, and a missing file inside
 * an existing folder throws from the constructor.
 */
using System.Collections.Generic;
using System.IO;

namespace ExperimentResults
{
	public class IrAnalFolder : ResultFolder
	{
		#region Constructor

		/// <param name="folder">this.Folder has to be: .../analyses/ir/ds.ts0</param>
		public IrAnalFolder(string folder)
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
			Center = GetCenterFromFile(Path.Combine(Folder, "center.txt"));
			Mask = File.ReadAllBytes(Path.Combine(Folder, "mask.png"));
		}
		#endregion

		#region Public properties

		public Dictionary<string, Dictionary<string, double>> AreasData { get; protected set; }
		public Point Center { get; protected set; }
		public byte[] Mask { get; protected set; }

		#endregion
	}
}
