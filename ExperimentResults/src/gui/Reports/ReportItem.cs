/*
 * Tree of report lines: each item has a headline and child items, and GetStringReport flattens the
 * tree depth first into indented strings.
 */
using System.Collections.Generic;

namespace ExperimentResults.Reports
{
	public class ReportItem
	{
		#region Fields
		/// <summary>
		/// Two spaces per level, so level 3 is indented by six spaces.
		/// </summary>
		private static readonly string INDENTATION_CHAR = "  ";
		protected List<ReportItem> _SubItems;
		#endregion

		#region Constructors

		public ReportItem()
		{
			Headline = string.Empty;
			_SubItems = new List<ReportItem>();
		}

		public ReportItem(string headline)
			: this()
		{
			Headline = headline;
		}

		public ReportItem(string header, IEnumerable<ReportItem> subItems)
			: this(header)
		{
			_SubItems.AddRange(subItems);
		}

		/// <summary>
		/// Each message becomes a leaf child with no sub-items of its own.
		/// </summary>
		public ReportItem(string header, List<string> messages)
			: this(header)
		{
			foreach (var msg in messages)
			{
				var subItem = new ReportItem(msg);
				_SubItems.Add(subItem);
			}
		}

		#endregion

		#region Public properties

		public string Headline { get; set; }

		public int SubItemsCount { get { return _SubItems.Count; } }

		#endregion

		#region Public methods

		public void AddSubItem(ReportItem subItem)
		{
			_SubItems.Add(subItem);
		}

		public void AddSubItems(IEnumerable<ReportItem> subItems)
		{
			_SubItems.AddRange(subItems);
		}

		/// <summary>
		/// Emits this headline indented by level, then each child's lines one level deeper. For
		/// example, A at level 0 with child C, which has child G, gives "A", "  C", "    G" and
		/// then an empty line after C's block, because C is at level 1 and has children.
		/// </summary>
		public List<string> GetStringReport(int level)
		{
			var result = new List<string>();
			string indentation = string.Empty;

			for (int l = 0; l < level; l++)
			{
				indentation += INDENTATION_CHAR;
			}

			result.Add(indentation + Headline);

			foreach (var subItem in _SubItems)
			{
				var lower = subItem.GetStringReport(level + 1);
				result.AddRange(lower);
			}

			// Items at other levels, and level-1 items without children, get no trailing blank
			// line.
			if (_SubItems.Count > 0 && level == 1)
			{
				result.Add(string.Empty); // add an empty line into the main results for user reporting
			}

			return result;
		}
		#endregion
	}
}
