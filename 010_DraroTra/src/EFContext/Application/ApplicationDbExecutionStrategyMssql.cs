using System;
using System.Data.Entity.Infrastructure;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DraroTra.EFContext.Application
{
    /// <summary>
    /// Execution strategy for SQL Server that decides per failure whether the base class retries,
    /// up to maxRetryCount with delays capped at maxDelay.
    /// </summary>
    public class ApplicationDbExecutionStrategyMssql : DbExecutionStrategy
    {
        /// <summary>
        /// Only these SqlError numbers are retried. Any other SQL Server error fails at once.
        /// </summary>
        readonly List<int> _errorCodesToRetryMssql = new List<int>
        {
            1205, // Deadlock
            -2, // Timeout
            53, // Connection failure
            121, 
            -1, 
            2,
            10060, 
            10061, 
            233,
        };

        public ApplicationDbExecutionStrategyMssql(int maxRetryCount, TimeSpan maxDelay)
            : base(maxRetryCount, maxDelay)
        {
        }

        protected override bool ShouldRetryOn(Exception exception)
        {
            var sqlException = exception as SqlException;
            if (sqlException != null)
            {
                // One SqlException can carry several errors, and a single listed number among them
                // is enough to retry.
                foreach (SqlError err in sqlException.Errors)
                {
                    if (_errorCodesToRetryMssql.Contains(err.Number))
                        return true;
                }

                return false; // do not retry on SQL exceptions in general, if these are not retry error codes specified above
            }

            // Of non-SQL exceptions, only TimeoutException is retried.
            return (exception is TimeoutException); // in Mssql, it seems Entity Framework throws a non-SqlException(because this exception is not defined anywhere) TimeoutException.
        }
    }
}
