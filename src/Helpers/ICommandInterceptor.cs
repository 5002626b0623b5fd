/*
 * Public contract for reading an interceptor's query count as a ready-made message plus a
 * severity, in either of two log-level types.
 */
using System;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Sellerix.Logger;
using Sellerix.DAL.Repositories.Core.DbHelper;

namespace Sellerix.DAL.Repositories.Core.Helpers
{
    public interface ICommandInterceptor
    {
        [Obsolete("Please use method with 'Microsoft.Extensions.Logging' parameter")]
        string GetQueryCountDiagnosticString(out Sellerix.Logger.LogLevel logLevel);
        string GetQueryCountDiagnosticString(out Microsoft.Extensions.Logging.LogLevel logLevel);
    }
}
