/*
 * Drives the forced P3 export against seeded cars, owners and position history, then inspects two
 * outputs. The first is the KML files written per unit into a folder named for the export day. The
 * second is the mails saved as files in the local SMTP mailbox folder. Helpers seed both databases
 * and clear the outputs, format position rows, run FP3 once, and decode each mail's base64 parts
 * per recipient. They also list zip entries and load a KML with its namespace bound to a prefix.
 * One test covers a normal export; the other covers test mode and the repeated-position filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace WebSafetyAnalyser.Tests
{
	public class ProcessP3Tests
	{
		/// <summary>
		/// Run date of every export: the first test expects only positions from the previous day,
		/// so unit 1001's point two days back at 1,1 is left out of its track.
		/// </summary>
		private static readonly DateTime exportDate = new DateTime(2026, 12, 13, 6, 0, 0);
		private static readonly string kmlDir = Path.Combine(Path.GetFullPath(Stands.Settings().KmlPath), "20261213");
		private static readonly string mailDir = Path.Combine(Stands.Root, "run", "mail", "new");

		/// <summary>
		/// owner1 has AA-00-01 (unit 1001) and BB-00-02 (1002, no positions); owner2 has CC-00-03 (1003).
		/// </summary>
		private static void Seed(string positions)
		{
			// Deletes before inserting so each test starts from the same rows; car 12 gets no
			// positions at all, which the first test expects to see named in its owner's mail
			// body.
			Stands.MySql("websafety", "delete from unit; delete from car; delete from person; delete from person2car; delete from fos_user_user;"
			             + "insert into unit values (1, '1001', 1001), (2, '1002', 1002), (3, '1003', 1003);"
			             + "insert into car values (11, 1, 'AA-00-01'), (12, 2, 'BB-00-02'), (13, 3, 'CC-00-03');"
			             + "insert into fos_user_user values (1, 'owner1@tracking.example'), (2, 'owner2@tracking.example');"
			             + "insert into person values (1, 1), (2, 2);"
			             + "insert into person2car values (1, 11), (1, 12), (2, 13);");
			Stands.SqlServer("delete from RotaHistorico; insert into RotaHistorico (UnitID, data, latitude, longitude, velocidade, rumo, altitude, satelites, inputs, outputs, customInput_1, customInput_2, razaoSMSID) values " + positions);
			// The KML folder is removed so the file listing sees only this run's output, while the
			// mail folder is kept and only emptied; CreateDirectory does nothing when it already
			// exists.
			if (Directory.Exists(kmlDir)) {
				Directory.Delete(kmlDir, true);
			}
			Directory.CreateDirectory(mailDir);
			foreach (string file in Directory.GetFiles(mailDir)) {
				File.Delete(file);
			}
		}

		private static string Position(int unit, string data, double latitude, double longitude)
		{
			// InvariantCulture keeps "." as the decimal mark so coordinates cannot turn into extra
			// comma-separated SQL values; 50 fills the speed column and the eight zeros fill the
			// rest of the thirteen listed columns.
			return String.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, '{1}', {2}, {3}, 50, 0, 0, 0, 0, 0, 0, 0, 0)", unit, data, latitude, longitude);
		}

		private static void RunFP3(bool testMode, bool ignoreRepeatedPositions)
		{
			// Timeout 1, the export date, test mode, mail sending always on, then the
			// repeated-position flag, in the same order Program passes them for P3 and FP3.
			Stands.Run(SRSyncProcess.Process.FP3, sync => sync.start(SRSyncProcess.Process.FP3, 1, exportDate, testMode, true, ignoreRepeatedPositions));
		}

		/// <summary>
		/// Each mail in the SMTP server's mailbox by its recipient, with its base64 parts decoded.
		/// </summary>
		private static Dictionary<string, List<byte[]>> Mails()
		{
			// Keys on the first To: header, so two mails to one address would make ToDictionary
			// throw. The pattern skips a part's remaining headers up to the blank line and
			// captures its encoded block. Parts stay in mail order, so below index 0 is the body
			// text and 1 the zip.
			return Directory.GetFiles(mailDir).Select(File.ReadAllText).ToDictionary(
				text => Regex.Match(text, @"^To: (\S+)", RegexOptions.Multiline).Groups[1].Value,
				text => Regex.Matches(text, @"transfer-encoding: base64\r?\n(?:.+\r?\n)*?\r?\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase)
					.Cast<Match>().Select(m => Convert.FromBase64String(m.Groups[1].Value)).ToList());
		}

		private static string[] ZipEntries(byte[] zip)
		{
			using (ZipArchive archive = new ZipArchive(new MemoryStream(zip))) {
				return archive.Entries.Select(e => e.Name).ToArray();
			}
		}

		private static XmlDocument Kml(string unit, out XmlNamespaceManager ns)
		{
			XmlDocument kml = new XmlDocument();
			kml.Load(Path.Combine(kmlDir, unit + ".kml"));
			ns = new XmlNamespaceManager(kml.NameTable);
			ns.AddNamespace("k", "http://www.opengis.net/kml/2.2");
			return kml;
		}

		[Fact]
		public void FP3WritesOneKmlPerVehicleAndMailsEachOwnerAndTheAdmin()
		{
			// Positions are seeded out of time order, so the coordinates check also proves the
			// export sorts them by time.
			Seed(String.Join(", ", Position(1001, "2026-12-12 09:30:00", 38.72, -9.12), Position(1001, "2026-12-12 08:00:00", 38.7, -9.1),
			                 Position(1001, "2026-12-12 08:30:00", 38.71, -9.11), Position(1001, "2026-12-11 08:00:00", 1, 1),
			                 Position(1003, "2026-12-12 20:00:00", 41.1, -8.6)));

			RunFP3(false, false);

			Assert.Equal(new[] { "1001.kml", "1003.kml" }, Directory.GetFiles(kmlDir, "*.kml").Select(Path.GetFileName).OrderBy(f => f));
			XmlNamespaceManager ns;
			XmlDocument kml = Kml("1001", out ns);
			// KML writes each point as longitude,latitude,altitude, hence -9.1 before 38.7.
			Assert.Equal("-9.1,38.7,0 -9.11,38.71,0 -9.12,38.72,0 ", kml.SelectSingleNode("//k:LineString/k:coordinates", ns).InnerText);
			// 09:30 is more than 60 minutes after 08:00, which opened the first time folder.
			Assert.Equal(new[] { 2, 1 }, kml.SelectNodes("//k:Folder[k:name='Detalhe de posições']/k:Folder", ns).Cast<XmlNode>()
			             .Select(folder => folder.SelectNodes("k:Placemark", ns).Count));

			Dictionary<string, List<byte[]>> mails = Mails();
			// The admin gets the summary mail, and each owner gets exactly one mail with a zip
			// holding only their own units' KML files.
			Assert.Equal(new[] { "admin@tracking.example", "owner1@tracking.example", "owner2@tracking.example" }, mails.Keys.OrderBy(k => k));
			Assert.Contains("BB-00-02", Encoding.UTF8.GetString(mails["owner1@tracking.example"][0]));
			Assert.Equal(new[] { "1001.kml" }, ZipEntries(mails["owner1@tracking.example"][1]));
			// Owner2's only car has positions, so the no-positions notice must be absent from that
			// body.
			Assert.DoesNotContain("Não existem posições", Encoding.UTF8.GetString(mails["owner2@tracking.example"][0]));
			Assert.Equal(new[] { "1003.kml" }, ZipEntries(mails["owner2@tracking.example"][1]));
			Assert.Contains("Resumo da actividade", Encoding.UTF8.GetString(mails["admin@tracking.example"][0]));
		}

		[Fact]
		public void TestModeMailsOnlyTheTestAddressAndTheFilterDropsOnlyARepeatOfThePositionBefore()
		{
			// The 20:10 point repeats 20:00 and is dropped. The 20:30 point equals 20:00 but not
			// the 20:20 point right before it, so it stays, leaving three coordinates.
			Seed(String.Join(", ", Position(1003, "2026-12-12 20:00:00", 41.1, -8.6), Position(1003, "2026-12-12 20:10:00", 41.1, -8.6),
			                 Position(1003, "2026-12-12 20:20:00", 41.2, -8.7), Position(1003, "2026-12-12 20:30:00", 41.1, -8.6)));
			// Gives car 13 a second owner; with test mode on, the assertions expect mail only for
			// this owner and the admin, and none for owner2.
			Stands.MySql("websafety", "insert into fos_user_user values (3, 'tester@tracking.example'); insert into person values (3, 3); insert into person2car values (3, 13);");

			RunFP3(true, true);

			XmlNamespaceManager ns;
			Assert.Equal("-8.6,41.1,0 -8.7,41.2,0 -8.6,41.1,0 ", Kml("1003", out ns).SelectSingleNode("//k:LineString/k:coordinates", ns).InnerText);
			Dictionary<string, List<byte[]>> mails = Mails();
			Assert.Equal(new[] { "admin@tracking.example", "tester@tracking.example" }, mails.Keys.OrderBy(k => k));
			Assert.Equal(new[] { "1003.kml" }, ZipEntries(mails["tester@tracking.example"][1]));
		}
	}
}
