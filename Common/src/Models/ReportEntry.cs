using System;

namespace Common.Models
{
	/// <summary>
	/// One tracked event of a report; Data is the XmlUtils.Serialize text of the report type's data
	/// struct, such as UserReportData.
	/// </summary>
	public class ReportEntry
	{
		public DateTime Date { get; set; }
		public string Data { get; set; }
	}
}
