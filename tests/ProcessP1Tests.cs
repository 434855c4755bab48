/*
 * Checks one P1 run against seeded radar settings and current positions. It expects one posted
 * event for each position at or above its unit's configured speed. It also expects one summary row
 * per unit holding that unit's highest speed, whether its radar is on or off.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WebSafetyAnalyser.Tests
{
	public class ProcessP1Tests
	{
		[Fact]
		public void PostsEachPositionAtOrOverTheRadarSpeedThenRefreshesTheSummary()
		{
			// 1001 and 1002 have radar on at 80 and 100; 1003 has it off; 1004, read first, has it on
			// with no speed set, which fails for that unit alone.
			Stands.MySql("gcm", "delete from gcm_config; delete from gcm_radar_config;"
			             + "insert into gcm_config values (4, NULL), (1, 80), (2, 100), (3, 50);"
			             + "insert into gcm_radar_config values (1004, 4, 1), (1001, 1, 1), (1002, 2, 1), (1003, 3, 0);");
			// With a limit of 80, the 79 is not posted while 80 and 81 are; 1003's 60 never posts
			// because its radar is off, but it still reaches the summary.
			Stands.SqlServer("delete from rota; insert into rota values (1001, 79), (1001, 80), (1001, 81), (1002, 99), (1002, 100), (1002, 120), (1003, 60)");
			string events = Path.Combine(Stands.Root, "run", "events.txt");
			File.Delete(events);

			Stands.Run(SRSyncProcess.Process.P1, sync => sync.start(SRSyncProcess.Process.P1, 2));

			string[] posted = File.ReadAllLines(events);
			Assert.All(posted, line => Assert.StartsWith("reasonID=20&dthora=", line));
			// Cutting each line just after "&" before "unit=" drops the timestamp, which varies
			// per run; sorting removes any dependence on post order.
			Assert.Equal(new[] { "unit=1001&velo=80", "unit=1001&velo=81", "unit=1002&velo=100", "unit=1002&velo=120" },
			             posted.Select(line => line.Substring(line.IndexOf("&unit=") + 1)).OrderBy(line => line).ToArray());
			Assert.Equal(new[] { "1001|81", "1002|120", "1003|60" }, Stands.SqlServer("select UnitID, velocidade from resumo order by UnitID"));
		}
	}
}
