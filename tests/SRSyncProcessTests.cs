using System;
using System.IO;
using System.Threading;
using Xunit;

namespace WebSafetyAnalyser.Tests
{
	public class SRSyncProcessTests
	{
		[Fact]
		public void P2LoadsTheAlertDataAndCreatesTimeAnalysis()
		{
			Stands.MySql("websafety", "delete from unit; delete from car; delete from caralerts; drop table if exists time_analysis;"
			             + "insert into unit values (1, '1001', 1001), (2, '1002', 1002);"
			             + "insert into car values (11, 1, 'AA-00-01'), (12, 2, 'BB-00-02');"
			             + "insert into caralerts values (11, 1, 1, 'a@tracking.example', 1, 5, 1), (12, 1, 2, 'b@tracking.example', 0, 0, 0);");
			Stands.SqlServer("delete from RotaHistorico; insert into RotaHistorico values (1001, '2026-12-12 08:00:00', 38.7, -9.1, 50, 90, 12.0, 7, 1, 0, 3, 4, 5)");

			Stands.Run(SRSyncProcess.Process.P2, sync => sync.startP2(SRSyncProcess.Process.P2, 1, new DateTime(2026, 12, 1), false, false, false));

			Assert.Equal("time_analysis", Stands.MySql("websafety", "show tables like 'time_analysis'"));
		}

		[Fact]
		public void StartRefusesARunningScheduleAndStopAndStopAllEndThem()
		{
			SRSyncProcess sync = new SRSyncProcess();
			DateTime future = DateTime.Now.AddYears(1);

			Assert.True(sync.startP4(SRSyncProcess.Process.P4, 1, future, 0));
			Assert.False(sync.startP4(SRSyncProcess.Process.P4, 1, future, 0));
			Assert.True(sync.stop(SRSyncProcess.Process.P4));
			Assert.False(sync.stop(SRSyncProcess.Process.P4));

			Assert.True(sync.startP4(SRSyncProcess.Process.P4, 1, future, 0));
			Assert.True(sync.start(SRSyncProcess.Process.P3, 1, future, false, false, false));
			// Under Mono, an Abort that lands while a schedule is still loading its settings ends
			// the whole process; here both schedules are waiting, as stopAll meets them in use.
			Thread.Sleep(500);
			sync.stopAll();
			Assert.True(sync.startP4(SRSyncProcess.Process.P4, 1, future, 0));
			Assert.True(sync.stop(SRSyncProcess.Process.P4));
		}

		[Fact]
		public void ALoopWithNoHandlerKeepsTheTimeoutSetBeforeStartAndARestartAfterStopRunsAlone()
		{
			// One radar unit with one position over its speed: each P1 run posts one event.
			Stands.MySql("gcm", "delete from gcm_config; delete from gcm_radar_config; insert into gcm_config values (1, 80); insert into gcm_radar_config values (1001, 1, 1);");
			Stands.SqlServer("delete from rota; insert into rota values (1001, 90)");
			string events = Path.Combine(Stands.Root, "run", "events.txt");
			File.Delete(events);
			Func<int> runs = () => File.Exists(events) ? File.ReadAllLines(events).Length : 0;
			SRSyncProcess sync = new SRSyncProcess();
			// Longer than 5 s, so a stop that gave up waiting would leave the sleeping loop behind.
			sync.TimeoutP1 = 7;

			Assert.True(sync.start(SRSyncProcess.Process.P1));
			for (int i = 0; i < 600 && runs() == 0; i++) {
				Thread.Sleep(100);
			}
			Thread.Sleep(500);
			Assert.Equal(1, runs());

			Assert.True(sync.stop(SRSyncProcess.Process.P1));
			Assert.True(sync.start(SRSyncProcess.Process.P1));
			// The restarted loop runs at once and again 7 s on, and no other loop runs beside it.
			Thread.Sleep(9000);
			Assert.Equal(3, runs());
			sync.stopAll();
		}
	}
}
