/*
 * Holds one position record for a unit in thirteen public fields that callers read and write
 * directly, with no checks on any value. The parameterless constructor leaves every field at its
 * default: a null string, zero numbers and DateTime.MinValue.
 */
using System;

namespace WebSafetyAnalyser.ODL
{
	/// <summary>
	/// Description of Position.
	/// </summary>
	public class Position
	{
		public string unitid;
		public DateTime data;
		public Double latitude;
		public Double longitude;
		public int velocidade;
		public int rumo;
		public int altitude;
		public int satelites;
		public int inputs;
		public int outputs;
		public int custominput_1;
		public int custominput_2;
		public int razaosmsid;
		
		public Position()
		{
		}
		
		/// <summary>
		/// Copies each argument into the field of the same name, in declaration order, without
		/// validating any of them.
		/// </summary>
		public Position(string unitid, DateTime data, Double latitude, Double longitude, int velocidade, int rumo, int altitude, int satelites, int inputs, int outputs, int custominput_1, int custominput_2, int razaosmsid)
		{
			this.unitid = unitid;
			this.data = data;
			this.latitude = latitude;
			this.longitude = longitude;
			this.velocidade = velocidade;
			this.rumo = rumo;
			this.altitude = altitude;
			this.satelites = satelites;
			this.inputs = inputs;
			this.outputs = outputs;
			this.custominput_1 = custominput_1;
			this.custominput_2 = custominput_2;
			this.razaosmsid = razaosmsid;
		}
	}
}
