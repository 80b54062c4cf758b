/*
 * Runs a loop in a hosted background service. On each pass it opens a SQL Server connection, calls
 * the configured stored procedure with two in-out result parameters, logs the outcome and then
 * waits the configured interval. Settings are copied into fields once, in the constructor, so
 * later changes to the options object are not seen. Errors from opening the connection or running
 * the procedure are caught and logged, and the loop goes on.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Data;
using System.Data.SqlClient;


namespace ObreTia.Draravo.SQLReplicationService
{
    // the idea behind this service is to execute a stored procedure at a given interval on a given server 
    public class Worker : BackgroundService
    {
        private readonly IServiceProvider _services;

        private readonly ILogger<Worker> _logger;

        /// <summary>
        /// The 60-second default applies only when the single-argument constructor is used, which
        /// also leaves the connection string and procedure name empty; the other constructor
        /// overwrites all three from settings.
        /// </summary>
        private int _timerIntervalSeconds = 60;

        private string _dbConnectionString = string.Empty;
        private string _replicationProcName = string.Empty;

        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }
        
        public Worker(ILogger<Worker> logger, IOptions<AppSettings> settings, IServiceProvider services)
        {
            _logger = logger;
            _services = services;

            // read settings from appsettings.json files
            _timerIntervalSeconds = settings.Value.ScanIntervalSeconds;
            _dbConnectionString = settings.Value.DBConnectionString;
            _replicationProcName = settings.Value.ReplicationProcName;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Worker running at: {time}", DateTimeOffset.Now);
                }

                using (SqlConnection conn = new SqlConnection(_dbConnectionString))
                {
                    //check connection to db
                    if (conn.State == System.Data.ConnectionState.Closed)
                    {
                        // try to connect to DB
                        try
                        {
                            // If Open throws, the failure is logged and execution still goes on to
                            // the command below, whose own exception is then caught and logged by
                            // the second handler.
                            conn.Open();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogCritical(ex, $"Could not connect to Server: {conn.DataSource} Database: { conn.Database}");
                        }
                    }

                    try
                    {
                        SqlCommand cmd = conn.CreateCommand();

                        cmd.CommandText = _replicationProcName;
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;

                        cmd.Parameters.Clear();
                        // Parameters are read back by index later, so @ResultID must stay first
                        // and @ResultMsg second.
                        cmd.Parameters.Add("@ResultID", System.Data.SqlDbType.Int).Value = 0;
                        cmd.Parameters.Add("@ResultMsg", System.Data.SqlDbType.NVarChar, 4000).Value = string.Empty;
                        // The chained assignment marks both parameters InputOutput, which lets the
                        // procedure pass back a result code and a message of up to 4000
                        // characters.
                        cmd.Parameters[0].Direction = cmd.Parameters[1].Direction = ParameterDirection.InputOutput;
                        cmd.ExecuteNonQuery();

                        int? result = 0;
                        string resultMsg = "Not set";

                        if (cmd.Parameters.Count > 0)
                            result = (int)cmd.Parameters[0].Value;

                        if (cmd.Parameters.Count > 1)
                            resultMsg = cmd.Parameters[1].Value.ToString();

                        // log if any error occurred
                        if ((!result.HasValue || result.Value < 0))
                        {
                            _logger.LogError($"Result ID #: {result} - Result Message: {resultMsg}");
                        } else
                        {
                            _logger.LogInformation($"Executed Replication Procedure: {cmd.CommandText} Record Count:{result} Result Message: {resultMsg}");
                        }

                    }
                    catch (Exception ex)
                    {
                        _logger.LogCritical(ex, $"Could not execute Procedure: {_replicationProcName}");
                    }
                }

                // Seconds become milliseconds, so 15 waits 15000 ms; cancelling stoppingToken
                // makes Delay throw OperationCanceledException, which ends the loop without
                // waiting out the interval.
                await Task.Delay(_timerIntervalSeconds * 1000, stoppingToken);
            }
        }

        // runs when the service is stopped
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Logs before delegating, since the base StopAsync cancels stoppingToken and waits for
            // ExecuteAsync to finish.
            _logger.LogInformation("Stopping TLIMS SQL Replication Service");

            await base.StopAsync(cancellationToken);
        }

        // runs when the service is disposed
        public override void Dispose()
        {
            _logger.LogInformation("Disposing TLIMS SQL Replication Service");
            base.Dispose();
        }

    }
}
