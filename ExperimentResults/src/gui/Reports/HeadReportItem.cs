/*
 * Top-level report node. It outputs its headline and a blank line, then each sub-item rendered
 * from level 0 followed by a blank line, so sub-item headlines are not indented and their children
 * start one indent in.
 */
using System.Collections.Generic;

namespace ExperimentResults.Reports
{
	public class HeadReportItem : ReportItem
	{
		#region Constructor

		public HeadReportItem(string headline, IEnumerable<ReportItem> subItems)
			: base(headline, subItems)
		{ }
		#endregion

		#region Public methods

		public List<string> GetStringReport()
		{
			var result = new List<string>();
			result.Add(Headline);
			result.Add(string.Empty);

			foreach (var subItem in _SubItems)
			{
				var lower = subItem.GetStringReport(0);
				result.AddRange(lower);
				result.Add(string.Empty);
			}

			return result;
		} 
	
		#endregion
	}
}
