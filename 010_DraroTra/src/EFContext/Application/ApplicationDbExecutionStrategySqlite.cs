/*
 * Tells Entity Framework's retrying execution strategy which SQLite failures are worth retrying.
 * An SQLiteException whose code is busy, locked, interrupted, I/O error, full or can't-open is
 * retried within the given count and delay; any other exception fails at once.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;

namespace DraroTra.EFContext.Application
{
    public class ApplicationDbExecutionStrategySqlite : System.Data.Entity.Infrastructure.DbExecutionStrategy
    {
        private readonly List<int> _errorCodesToRetrySqlite = new List<int>
        {
            Convert.ToInt32(SQLiteErrorCode.Busy),
            Convert.ToInt32(SQLiteErrorCode.Locked),
            Convert.ToInt32(SQLiteErrorCode.Interrupt),
            Convert.ToInt32(SQLiteErrorCode.IoErr),
            Convert.ToInt32(SQLiteErrorCode.Full),
            Convert.ToInt32(SQLiteErrorCode.CantOpen),
        };


        public ApplicationDbExecutionStrategySqlite(int maxRetryCount, TimeSpan maxDelay)
            : base(maxRetryCount, maxDelay)
        {
        }

        protected override bool ShouldRetryOn(Exception exception)
        {
            var sqliteEx = exception as SQLiteException;
            if (sqliteEx != null)
            {
                // Only the exception's top-level ErrorCode is checked, so a busy database
                // (SQLiteErrorCode.Busy) leads to another attempt.
                if (_errorCodesToRetrySqlite.Contains(sqliteEx.ErrorCode))
                    return true;

                return false;
            }

            return false;
        }
    }
}
