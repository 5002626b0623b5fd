/*
 * Provides a read-side EF Core context base that adds logging and raw SQL execution. When the
 * logger has Debug enabled, EF's log output and each raw SQL string go to it. When
 * CommandInterceptorSettings allow it, a CommandInterceptor is registered and asked to log its
 * diagnostics as the context is disposed. Subclasses turn a name-to-value dictionary into provider
 * parameters through CreateParameters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using Sellerix.DAL.IRepositories.Core;
using Sellerix.DAL.Repositories.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.DAL.Repositories.Core.DbHelper
{
    public abstract class ReadOnlyBaseEntityContext : DbContext, IEFDbContext, IReadOnlyBaseDbContext
    {
        protected readonly ILogger<ReadOnlyBaseEntityContext> Logger;

        /// <summary>
        /// Null unless the logger had Debug enabled at construction, which is why every call goes
        /// through Log?.Invoke.
        /// </summary>
        public Action<string> Log { get; }

        private CommandInterceptor? _commandInterceptor;

        protected abstract object[] CreateParameters(Dictionary<string, object> dictionary);

        /// <summary>
        /// Leaves Logger null, so OnConfiguring adds neither logging nor the interceptor.
        /// </summary>
        protected ReadOnlyBaseEntityContext() { }

        protected ReadOnlyBaseEntityContext(DbContextOptions options, ILogger<ReadOnlyBaseEntityContext> logger) : base(options)
        {
            Logger = logger;
            if(Logger?.IsEnabled(LogLevel.Debug)??false)
                Log = delegate (string s) { Logger.LogDebug(s); };
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (Logger != null && Logger.IsEnabled(LogLevel.Debug))
                optionsBuilder.LogTo(delegate (string s) { Log?.Invoke(s); }, LogLevel.Debug);

            // The interceptor logs through Logger, so it is only registered for a context that has one.
            if (Logger != null && CommandInterceptorSettings.IsEnable(Logger))
                optionsBuilder.AddInterceptors(_commandInterceptor = new CommandInterceptor(GetType().Name, Logger));
        }

        public override void Dispose()
        {
            // The interceptor's diagnostics are written before the base context is disposed.
            _commandInterceptor?.LogDiagnosticString();
            base.Dispose();
        }

        public override ValueTask DisposeAsync()
        {
            _commandInterceptor?.LogDiagnosticString();
            return base.DisposeAsync();
        }

        public int ExecuteSql(string sql, params object[] parameters)
        {
            Log?.Invoke(sql);
            // Parameter values travel separately from the SQL text, and the provider binds them to
            // the placeholders in sql.
            return Database.ExecuteSqlRaw(sql, parameters);
        }

        public Task<int> ExecuteSqlAsync(string sql, CancellationToken cancellationToken, params object[] parameters)
        {
            Log?.Invoke(sql);
            return Database.ExecuteSqlRawAsync(sql, parameters, cancellationToken);
        }

        public int ExecuteSql(string sql, Dictionary<string, object> dictionary)
        {
            // A null or empty dictionary runs the SQL with no parameters, and CreateParameters is
            // never called.
            if (dictionary == null || dictionary.Count <= 0)
                return ExecuteSql(sql);

            var parameters = CreateParameters(dictionary);
            return ExecuteSql(sql, parameters);
        }

        public Task<int> ExecuteSqlAsync(string sql, Dictionary<string, object> dictionary, CancellationToken cancellationToken)
        {
            if (dictionary == null || dictionary.Count <= 0)
                return ExecuteSqlAsync(sql, cancellationToken);

            var parameters = CreateParameters(dictionary);
            return ExecuteSqlAsync(sql, cancellationToken, parameters);
        }

        /// <summary>
        /// Reads the change tracker only; no query is sent to the database.
        /// </summary>
        public IEnumerable<EntityEntry<TEntry>> Added<TEntry>() where TEntry : class =>
            ChangeTracker.Entries<TEntry>().Where(e => e.State == EntityState.Added);

        /// <summary>
        /// Setting the state through Entry also starts tracking an entity the context was not yet
        /// tracking.
        /// </summary>
        public void ChangeState<TEntry>(TEntry entry, EntityState state) where TEntry : class =>
            Entry(entry).State = state;
    }
}
