using System;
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
	}
}
