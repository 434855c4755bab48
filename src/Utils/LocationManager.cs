/*
 * Holds twelve settings strings that load() copies from appSettings, exposed through read-only
 * properties. Every property returns null until load() has run, and a key missing from the config
 * also stays null. The test helpers build the SQL Server connection from the SR-prefixed group and
 * the MySQL connection from ServiceName, User and Pass, naming the MySQL database per call.
 */
using System.Configuration;

namespace WebSafetyAnalyser.Utils
{
	/// <summary>
	/// Servidores, bases de dados, utilizadores, URL e pastas dos processos, lidos das appSettings
	/// do App.config com estes mesmos nomes.
	/// </summary>
	public class LocationManager
	{
		private string srServiceName;
		private string srDB;
		private string srUser;
		private string srPass;
		private string serviceName;
		private string db;
		private string dbGCM;
		private string user;
		private string pass;
		private string url;
		private string kmlPath;
		private string xmlPath;

		public string SRServiceName {
			get {
				return srServiceName;
			}
		}

		public string SRDB {
			get {
				return srDB;
			}
		}

		public string SRUser {
			get {
				return srUser;
			}
		}

		public string SRPass {
			get {
				return srPass;
			}
		}

		public string ServiceName {
			get {
				return serviceName;
			}
		}

		public string DB {
			get {
				return db;
			}
		}

		public string DBGCM {
			get {
				return dbGCM;
			}
		}

		public string User {
			get {
				return user;
			}
		}

		public string Pass {
			get {
				return pass;
			}
		}

		public string URL {
			get {
				return url;
			}
		}

		public string KmlPath {
			get {
				return kmlPath;
			}
		}

		public string XmlPath {
			get {
				return xmlPath;
			}
		}

		/// <summary>
		/// Each call overwrites all twelve fields from the current AppSettings, so call it once
		/// before reading any property; a fresh instance is needed per caller, as the tests do.
		/// </summary>
		public void load()
		{
			srServiceName = ConfigurationManager.AppSettings["SRServiceName"];
			srDB = ConfigurationManager.AppSettings["SRDB"];
			srUser = ConfigurationManager.AppSettings["SRUser"];
			srPass = ConfigurationManager.AppSettings["SRPass"];
			serviceName = ConfigurationManager.AppSettings["ServiceName"];
			db = ConfigurationManager.AppSettings["DB"];
			dbGCM = ConfigurationManager.AppSettings["DBGCM"];
			user = ConfigurationManager.AppSettings["User"];
			pass = ConfigurationManager.AppSettings["Pass"];
			url = ConfigurationManager.AppSettings["URL"];
			kmlPath = ConfigurationManager.AppSettings["KmlPath"];
			xmlPath = ConfigurationManager.AppSettings["XmlPath"];
		}
	}
}
