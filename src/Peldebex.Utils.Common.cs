/*
 * Hands out console loggers named after the given type, all from one factory built once for the
 * process.
 */
using Microsoft.Extensions.Logging;
using System;

namespace PELDEBEX.Utils.Common
{
    public static class AppLogger
    {
        private static readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());

        public static ILogger CreateLogger(Type type) { return _loggerFactory.CreateLogger(type); }
    }
}
