using System;

namespace ExperimentResults
{
	/// <summary>
	/// Immutable experiment description handed to Db for creating or storing an experiment.
	/// </summary>
	public class ExpParams
	{
		#region Constructor

		/// <summary>
		/// Use this constructor when you want to start a new experiment.
		/// </summary>
		public ExpParams(string experimentName, string notes, string responsible, string protocol, DateTime startDate)
		{
			ExeprimentName = experimentName;
			Notes = notes;
			ResponsiblePerson = responsible;
			Protocol = protocol;
			StartDate = startDate;
		}

		/// <summary>
		/// Use this constructor when you have to store an existing experiment.
		/// </summary>
		public ExpParams(string experimentName, string notes, string responsible, string protocol, DateTime startDate, DateTime stopDate, string endFlag)
			: this(experimentName, notes, responsible, protocol, startDate)
		{
			// With the shorter constructor these stay at their defaults, DateTime.MinValue and
			// null.
			StopDate = stopDate;
			EndFlag = endFlag;
		}

		#endregion

		#region Public properties

		public string ExeprimentName { get; private set; }
		public string Notes { get; private set; }
		public string ResponsiblePerson { get; private set; }
		public string Protocol { get; private set; }
		public DateTime StartDate { get; private set; }
		public DateTime StopDate { get; private set; }
		public string EndFlag { get; private set; }

		#endregion
	}
}
