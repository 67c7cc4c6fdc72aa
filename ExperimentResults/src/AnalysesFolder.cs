/*
 * Wraps an analyses directory path and records whether it exists; the ir, fc, rgb and hs
 * properties only combine paths and never check that those subdirectories exist.
 */
using System.IO;

namespace ExperimentResults
{
	public class AnalysesFolder : ResultFolder
	{
		#region Constructor

		/// <param name="folder">this.Folder has to be: .../analyses</param>
		public AnalysesFolder(string folder)
		{
			Folder = folder;
			Exists = Directory.Exists(Folder);
		}

		#endregion

		public string IrDir
		{ get { return Path.Combine(Folder, "ir"); } }

		public string FcDir
		{ get { return Path.Combine(Folder, "fc"); } }

		public string RgbDir
		{ get { return Path.Combine(Folder, "rgb"); } }

		public string HsDir
		{ get { return Path.Combine(Folder, "hs"); } }
	}
}
