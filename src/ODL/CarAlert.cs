/*
 * Plain data holder with seven public fields, each copied unchanged from the constructor argument
 * of the same name. It does no validation and sets no defaults.
 */
namespace WebSafetyAnalyser.ODL
{
	/// <summary>
	/// Description of CarAlert.
	/// </summary>
	public class CarAlert
	{
		public int carid;
		public int alertid;
		public int internalid;
		public string emails;
		public int repeats;
		public int timebetwrep;
		public string unitid;
		
		public CarAlert(int carid, int alertid, int internalid, string emails, int repeats, int timebetwrep, string unitid)
		{
			this.carid = carid;
			this.alertid = alertid;
			this.internalid = internalid;
			this.emails = emails;
			this.repeats = repeats;
			this.timebetwrep = timebetwrep;
			this.unitid = unitid;
		}
	}
}
