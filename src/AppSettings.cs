/*
 * Holds the settings read from configuration: the database connection string, the stored procedure
 * name and the pause between runs in seconds.
 */
namespace ObreTia.Draravo.SQLReplicationService
{
    public class AppSettings
    {
        public string DBConnectionString
        {
            get
            {
                return dBConnectionString;
            }

            set
            {
                dBConnectionString = value;
            }
        }
        public string ReplicationProcName
        {
            get
            {
                return replicationProcName;
            }

            set
            {
                replicationProcName = value;
            }
        }
        public int ScanIntervalSeconds
        {
            get
            {
                return scanIntervalSeconds;
            }

            set
            {
                scanIntervalSeconds = value;
            }
        }

        /// <summary>
        /// Fields start as empty strings and 15 seconds, so a property that is never set keeps
        /// these values.
        /// </summary>
        private string dBConnectionString = string.Empty;
        private string replicationProcName = string.Empty;
        private int scanIntervalSeconds = 15;

    }
}
