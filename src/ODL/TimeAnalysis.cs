/*
 * Pairs a unit identifier string with a DateTime behind plain get/set properties. The empty
 * constructor leaves Unitid null and Date at DateTime.MinValue.
 */
using System;

namespace WebSafetyAnalyser.ODL
{
	/// <summary>
	/// Description of TimeAnalysis.
	/// </summary>
	public class TimeAnalysis
	{	
		private string unitid;
		private DateTime date;

		public string Unitid {
			get {
				return unitid;
			}
			set {
				unitid = value;
			}
		}
	
		public DateTime Date {
			get {
				return date;
			}
			set {
				date = value;
			}
		}
		
		public TimeAnalysis()
		{
		}
		
		public TimeAnalysis(string unitid, DateTime date)
		{
			this.unitid = unitid;
			this.date = date;
		}
	}
}
