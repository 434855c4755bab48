/*
 * Holds a unit identifier with its matricula and email as plain string properties, none validated.
 * The empty constructor leaves all three null.
 */
namespace WebSafetyAnalyser.ODL
{
	/// <summary>
	/// Description of Unit.
	/// </summary>

	public class Unit
	{
		private string unitid;
		private string matricula;
		private string email;

		public string Unitid {
			get {
				return unitid;
			}
			set {
				unitid = value;
			}
		}
	
		public string Matricula {
			get {
				return matricula;
			}
			set {
				matricula = value;
			}
		}
		
		public string Email {
			get {
				return email;
			}
			set {
				email = value;
			}
		}
		
		public Unit()
		{
		}
		
		public Unit(string unitid, string matricula, string email)
		{
			this.unitid = unitid;
			this.matricula = matricula;
			this.email = email;
		}
		
		/// <summary>
		/// Sets only the identifier, so Matricula and Email stay null until assigned.
		/// </summary>
		public Unit(string unitid)
		{
			this.unitid = unitid;
		}
	}
}
