/*
 * Exposes one shared InternalLog instance to the data layer; Init forwards a logger to it.
 */
using Microsoft.Extensions.Logging;
using Sellerix.Logger;

namespace Sellerix.DAL.Repositories.Core;

public static class InternalLog
{
    internal static readonly Logger.InternalLog Log = new();

    public static void Init(Logger.ILog logger)
    {
        Log.Init(logger);
    }
}
