using System.Diagnostics;
using System.Text.RegularExpressions;
using MySqlConnector;
using Xunit;

namespace ObreTia.Draravo.SQLReplicationService.Tests
{
    // Runs the service as it is started, with src/appsettings.json, against the stand-in in stubs/.
    public class WorkerTests
    {
        // Starts the service, waits for its third run to begin or its third error, stops it with
        // SIGTERM and returns its log. A setting that starts with "--" is passed as it is.
        private static string Run(params string[] settings)
        {
            // Each setting becomes an --AppSettings: override of the section Program binds, and
            // later arguments win for a repeated key, so Run("ScanIntervalSeconds=5") passes 1
            // then 5 and the service uses 5.
            var start = new ProcessStartInfo("dotnet", [typeof(Worker).Assembly.Location, .. settings.Prepend("ScanIntervalSeconds=1").Select(s => s.StartsWith("--") ? s : "--AppSettings:" + s)])
            {
                // Four levels up from the test output folder, then src, so the child's content
                // root is src and its appsettings.json is loaded.
                WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "../../../../src"),
                RedirectStandardOutput = true
            };
            using var service = Process.Start(start)!;
            var log = "";
            // Output lines arrive on another thread, so appends are serialized; the final null
            // Data adds an empty line.
            service.OutputDataReceived += (_, line) => { lock (start) log += line.Data + "\n"; };
            service.BeginOutputReadLine();
            // Waits at most 300 × 100 ms, about 30 seconds, and counts run starts and failures
            // together, so two runs and one error also end the wait.
            for (var i = 0; i < 300 && Regex.Matches(log, "Worker running|fail:").Count < 3; i++)
                Thread.Sleep(100);
            // kill sends SIGTERM by default, so the host shuts down gracefully; Process.Kill would
            // send SIGKILL and skip the stopping and disposing logs.
            Process.Start("kill", service.Id.ToString()).WaitForExit();
            service.WaitForExit();
            return log;
        }

        private static void MariaDb(string sql)
        {
            using var conn = new MySqlConnection("Server=127.0.0.1;Database=replication;User ID=replication;Password=replication");
            conn.Open();
            new MySqlCommand(sql, conn).ExecuteNonQuery();
        }

        [Fact]
        public void RunsTheProcedureEachIntervalAndLogsItsResult()
        {
            MariaDb("DELETE FROM ReplicatedRows");
            // The log must show a run reporting 3 records and, anywhere later, one reporting 0.
            Assert.Matches("info: .*\n +Executed Replication Procedure: ReplicateRows Record Count:3 Result Message: 3 rows replicated\n(.|\n)*Record Count:0 ", Run());
        }

        [Fact]
        public void LogsAResultIdBelowZeroAsAnError()
        {
            MariaDb("CREATE OR REPLACE PROCEDURE FailingRun(INOUT ResultID INT, INOUT ResultMsg VARCHAR(4000)) SELECT -1, 'source offline' INTO ResultID, ResultMsg");
            Assert.Matches("fail: .*\n +Result ID #: -1 - Result Message: source offline\n", Run("ReplicationProcName=FailingRun"));
            // The procedure also runs when Information logging is off.
            Assert.Matches("fail: .*\n +Result ID #: -1 ", Run("ReplicationProcName=FailingRun", "--Logging:LogLevel:Default=Warning"));
        }

        [Theory]
        [InlineData("DBConnectionString=Server=127.0.0.1,1;Connect Timeout=1", "Could not connect to Server: 127.0.0.1,1 ")]
        [InlineData("ReplicationProcName=NoSuchProcedure", "Could not execute Procedure: NoSuchProcedure\n.*PROCEDURE replication.NoSuchProcedure does not exist")]
        public void LogsAFailedConnectionOrProcedureAsCriticalAndGoesOn(string setting, string message)
        {
            // At least two matches show the service kept running after a critical error instead of
            // stopping.
            Assert.True(Regex.Matches(Run(setting), "crit: .*\n +" + message).Count >= 2);
        }

        [Fact]
        public void LogsStoppingThenDisposingOnSigterm()
        {
            Assert.Matches("Stopping TLIMS SQL Replication Service\n(.|\n)*Disposing TLIMS SQL Replication Service", Run());
        }
    }
}
