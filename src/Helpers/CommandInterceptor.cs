/*
 * Times each database command that Entity Framework Core runs through this interceptor, counts how
 * many finished, and logs any command slower than a configured threshold along with its SQL text.
 * Each executing hook starts a Stopwatch keyed by the command id. The matching executed or failed
 * hook removes that Stopwatch, checks the elapsed time and increments the count, so the start and
 * end of a command must share one id. The running count is turned into a message and a severity on
 * demand, using thresholds read from app settings through CommandInterceptorSettings.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Sellerix.Logger;
using Sellerix.DAL.Repositories.Core.DbHelper;

namespace Sellerix.DAL.Repositories.Core.Helpers
{
    /// <summary>
    /// The count belongs to the instance and is only ever incremented here. It therefore covers
    /// every command this interceptor has seen since it was built.
    /// </summary>
    internal class CommandInterceptor : DbCommandInterceptor, ICommandInterceptor
    {
        /// <summary>
        /// Keyed by command id so that overlapping commands, including async ones on other threads,
        /// each keep their own timer. An entry lives from an executing hook until the matching
        /// created, executed or failed hook removes it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Stopwatch> _stopwatches = new();

        /// <summary>
        /// Number of commands that reached OnExecuted, failures included.
        /// GetQueryCountDiagnosticString grades this value.
        /// </summary>
        private int _queryCount;
        private readonly string _contextName;
        private readonly ILogger _logger;

        /// <summary>
        /// Builds an interceptor with no logger, so slow-query logging and LogDiagnosticString
        /// write nothing.
        /// </summary>
        public CommandInterceptor(string contextName) : this(contextName, null)
        {

        }
        /// <summary>
        /// The logger may be null through the single-argument constructor. The slow-query check and
        /// LogDiagnosticString tolerate that, but the settings lookup does not.
        /// </summary>
        public CommandInterceptor(string contextName, ILogger<ReadOnlyBaseEntityContext> logger)
        {
            _contextName = contextName;
            _logger = logger;
        }

        [Obsolete("Please use method with 'Microsoft.Extensions.Logging' parameter")]
        public string GetQueryCountDiagnosticString(out Sellerix.Logger.LogLevel logLevel)
        {
            // Read once, so both comparisons and the message use the same value even if other
            // commands finish in the meantime.
            var count = _queryCount;

            // Same banding as the newer overload, but the settings are read without a logger and
            // the lowest band is Info rather than Debug.
            if (count < CommandInterceptorSettings.SqlMinCountThreshold())
            {
                logLevel = Sellerix.Logger.LogLevel.Info;
                return $"CommandInterceptor.[{_contextName}] - run queries count: {count}";
            }
            else if (count < CommandInterceptorSettings.SqlMinCountThreshold() * 2)
            {
                logLevel = Sellerix.Logger.LogLevel.Warning;
                return $"CommandInterceptor.[{_contextName}] - run queries count: {count}. Warning query limit!";
            }
            else
            {
                logLevel = Sellerix.Logger.LogLevel.Error;
                return $"CommandInterceptor.[{_contextName}] - run queries count: {count}. Dangerous query limit!!!";
            }
        }

        public string GetQueryCountDiagnosticString(out Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            var count = _queryCount;

            // With threshold T, a count below T is Debug, below 2T is Warning, and anything else
            // is Error. For T = 10, a count of 9 gives Debug, 15 gives Warning and 20 gives Error.
            // A missing or unparsable setting yields T = 0, which puts every count in Error.
            if (count < CommandInterceptorSettings.SqlMinCountThreshold(_logger))
            {
                logLevel = Microsoft.Extensions.Logging.LogLevel.Debug;
                return $"CommandInterceptor.[{_contextName}] - run queries count: {count}";
            }
            else if (count < CommandInterceptorSettings.SqlMinCountThreshold(_logger) * 2)
            {
                logLevel = Microsoft.Extensions.Logging.LogLevel.Warning;
                return $"CommandInterceptor.[{_contextName}] - run queries count: {count}. Warning query limit!";
            }
            else
            {
                logLevel = Microsoft.Extensions.Logging.LogLevel.Error;
                return $"CommandInterceptor.[{_contextName}] - run queries count: {count}. Dangerous query limit!!!";
            }
        }

        [Obsolete("Please use method 'LogDiagnosticString' instead")]
        public void Log()
        {
            // Writes through the shared InternalLog instance instead of the injected logger.
            var message = GetQueryCountDiagnosticString(out Sellerix.Logger.LogLevel logLevel);
            InternalLog.Log.ByLevel(logLevel, message);
        }

        public void LogDiagnosticString()
        {
            var message = GetQueryCountDiagnosticString(out Microsoft.Extensions.Logging.LogLevel logLevel);
            // Skips building the log entry when there is no logger or that level is disabled.
            if (_logger != null && _logger.IsEnabled(logLevel))
            {
                _logger.Log(logLevel, message);
            }
        }

        #region Interceptors

        /// <summary>
        /// Command creation also opens a timer, which CommandCreated drops without counting, so an
        /// executed query counts once, for its execution.
        /// </summary>
        public override InterceptionResult<DbCommand> CommandCreating(CommandCorrelatedEventData eventData, InterceptionResult<DbCommand> result)
        {
            OnExecuting(eventData.CommandId);
            return base.CommandCreating(eventData, result);
        }

        public override DbCommand CommandCreated(CommandEndEventData eventData, DbCommand result)
        {
            // Discarding the creation timer frees the id for the executing hook that follows.
            // Otherwise TryAdd would keep the creation-time timer, and the measured duration would
            // include the gap between creation and execution.
            _stopwatches.TryRemove(eventData.CommandId, out _);
            return base.CommandCreated(eventData, result);
        }

        public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command,
            CommandEventData eventData, InterceptionResult<DbDataReader> result)
        {
            // Each sync and async executing hook pairs with an executed hook of the same kind. All
            // of them pass only the command id, so reader, scalar and non-query commands are timed
            // and counted alike.
            OnExecuting(eventData.CommandId);
            return base.ReaderExecuting(command, eventData, result);
        }

        public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
        {
            OnExecuted(command, eventData.CommandId);
            return base.ReaderExecuted(command, eventData, result);
        }


        public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
        {
            OnExecuting(eventData.CommandId);
            return base.ScalarExecuting(command, eventData, result);
        }

        public override object ScalarExecuted(DbCommand command, CommandExecutedEventData eventData, object result)
        {
            OnExecuted(command, eventData.CommandId);
            return base.ScalarExecuted(command, eventData, result);
        }

        public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
        {
            OnExecuting(eventData.CommandId);
            return base.NonQueryExecuting(command, eventData, result);
        }

        public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result)
        {
            OnExecuted(command, eventData.CommandId);
            return base.NonQueryExecuted(command, eventData, result);
        }


        public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command,
            CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = new CancellationToken())
        {
            OnExecuting(eventData.CommandId);
            return base.ReaderExecutingAsync(command, eventData, result, cancellationToken);
        }

        public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = new CancellationToken())
        {
            OnExecuted(command, eventData.CommandId);
            return base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
        }

        public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = new CancellationToken())
        {
            OnExecuting(eventData.CommandId);
            return base.ScalarExecutingAsync(command, eventData, result, cancellationToken);
        }

        public override ValueTask<object> ScalarExecutedAsync(DbCommand command, CommandExecutedEventData eventData, object result, CancellationToken cancellationToken = new CancellationToken())
        {
            OnExecuted(command, eventData.CommandId);
            return base.ScalarExecutedAsync(command, eventData, result, cancellationToken);
        }

        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = new CancellationToken())
        {
            OnExecuting(eventData.CommandId);
            return base.NonQueryExecutingAsync(command, eventData, result, cancellationToken);
        }

        public override ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData, int result, CancellationToken cancellationToken = new CancellationToken())
        {
            OnExecuted(command, eventData.CommandId);
            return base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
        }

        public override void CommandFailed(DbCommand command, CommandErrorEventData eventData)
        {
            // A failing command is timed and counted like a successful one, so a slow failure
            // still logs its SQL.
            OnExecuted(command, eventData.CommandId);
        }

        public override Task CommandFailedAsync(DbCommand command, CommandErrorEventData eventData,
            CancellationToken cancellationToken = new CancellationToken())
        {
            OnExecuted(command, eventData.CommandId);
            return base.CommandFailedAsync(command, eventData, cancellationToken);
        }

        #endregion

        private void OnExecuting(Guid id)
        {
            // If a timer already exists for this id, TryAdd keeps it and drops the new one, so the
            // earlier start time wins.
            var stopwatch = new Stopwatch();

            stopwatch.Start();

            _stopwatches.TryAdd(id, stopwatch);
        }

        /// <param name="command">Выполненная команда</param>
        private void OnExecuted(IDbCommand command, Guid id)
        {
            // Removing the timer ends its tracking, so each started timer is reported at most
            // once.
            _stopwatches.TryRemove(id, out var stopwatch);

            stopwatch.Stop();

            var durationInMs = stopwatch.ElapsedMilliseconds;

            // The comparison is strict. With a threshold of 500, a 500 ms command is not logged
            // but a 501 ms one is. An unset threshold reads as 0, which logs any command taking 1
            // ms or more. The threshold is re-read from app settings for every command.
            if (durationInMs > CommandInterceptorSettings.SqlMinDurationThresholdInMs(_logger) &&
                _logger != null &&
                _logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Error))
            {
                // Если длительность запроса превышает порог, то пишем в лог ошибок
                _logger.LogError($@"CommandInterceptor.[{_contextName}].{command.CommandType}. Log slow query: duration={durationInMs}
{command.CommandText}");
            }

            // Counted after the slow-query check, whether or not anything was logged.
            _queryCount++;
        }
    }
}
