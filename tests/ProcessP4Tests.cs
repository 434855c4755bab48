/*
 * Checks the forced P4 archive end to end. It seeds position history and runs FP4 with a ten-day
 * look-back. It then expects one XML file per unit and day for rows up to the cutoff, each column
 * held in a short attribute, and those rows gone from the table. A second run a day later must
 * extend an existing day file rather than replace it. Finally runImport must restore an archived
 * file's rows exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using WebSafetyAnalyser.Processes;
using Xunit;

namespace WebSafetyAnalyser.Tests
{
	public class ProcessP4Tests
	{
		[Fact]
		public void FP4ArchivesEachUnitAndDayUpToTheCutoffAndImportBringsAFileBack()
		{
			// 2026-12-13 less 10 days: the cutoff is 2026-12-03 00:00:00.
			Stands.SqlServer("delete from RotaHistorico; insert into RotaHistorico values "
			                 + "(1001, '2026-12-01 08:00:00', 38.7, -9.1, 50, 90, 12, 7, 1, 0, 3, 4, 5), (1001, '2026-12-02 09:00:00', 38.8, -9.2, 60, 91, 13, 8, 0, 1, 0, 0, 0), "
			                 + "(1002, '2026-12-02 10:00:00', 41.1, -8.6, 70, 0, 100, 9, 0, 0, 0, 0, 0), (1002, '2026-12-03 00:00:00', 41.2, -8.7, 71, 0, 100, 9, 0, 0, 0, 0, 0), "
			                 + "(1002, '2026-12-03 00:00:01', 41.3, -8.8, 72, 0, 100, 9, 0, 0, 0, 0, 0), (1001, '2026-12-05 10:00:00', 38.9, -9.3, 80, 0, 0, 0, 0, 0, 0, 0, 0)");
			// Captures the first day's rows before archiving; comparing them after the import
			// proves the round trip keeps every column.
			const string firstDay = "select * from RotaHistorico where UnitID = 1001 and data < '2026-12-02'";
			List<string> archived = Stands.SqlServer(firstDay);
			string xmlPath = Path.GetFullPath(Stands.Settings().XmlPath);
			if (Directory.Exists(xmlPath)) {
				Directory.Delete(xmlPath, true);
			}

			// The 14:30 time of day does not shift the cutoff, which is midnight; the row stamped
			// exactly at midnight is archived, the one a second later is not.
			Stands.Run(SRSyncProcess.Process.FP4, sync => sync.startP4(SRSyncProcess.Process.FP4, 1, new DateTime(2026, 12, 13, 14, 30, 0), 10));

			// One folder per unit id, day-stamped file names inside; the backslash replace makes
			// the relative paths compare the same on Windows.
			Assert.Equal(new[] { "1001/20261201.xml", "1001/20261202.xml", "1002/20261202.xml", "1002/20261203.xml" },
			             Directory.GetFiles(xmlPath, "*.xml", SearchOption.AllDirectories).Select(f => f.Substring(xmlPath.Length + 1).Replace('\\', '/')).OrderBy(f => f));
			XmlDocument file = new XmlDocument();
			file.Load(Path.Combine(xmlPath, "1001", "20261201.xml"));
			XmlElement p = (XmlElement)file.SelectSingleNode("/ps/p");
			Assert.Equal("u=1001 d=20261201080000 la=38.7 lo=-9.1 v=50 r=90 a=12 s=7 i=1 o=0 c1=3 c2=4 rid=5",
			             String.Join(" ", p.Attributes.Cast<XmlAttribute>().Select(a => a.Name + "=" + a.Value)));
			// The row just after the cutoff stays.
			Assert.Equal(new[] { "1001|80", "1002|72" }, Stands.SqlServer("select UnitID, velocidade from RotaHistorico order by UnitID"));

			// A day on, the rest of 2026-12-03 joins the midnight row in its file.
			Stands.Run(SRSyncProcess.Process.FP4, sync => sync.startP4(SRSyncProcess.Process.FP4, 1, new DateTime(2026, 12, 14), 10));
			// Reloading the same XmlDocument replaces its content, so only the 1002 day file is
			// checked here.
			file.Load(Path.Combine(xmlPath, "1002", "20261203.xml"));
			Assert.Equal(new[] { "71", "72" }, file.SelectNodes("/ps/p/@v").Cast<XmlNode>().Select(v => v.Value));

			new ProcessP4().runImport(Path.Combine(xmlPath, "1001", "20261201.xml"));

			Assert.Equal(archived, Stands.SqlServer(firstDay));
		}
	}
}
