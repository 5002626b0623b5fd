/*
 * Reads the command interceptor's settings from appSettings: an enable flag, a slow-query duration
 * in milliseconds, and a query-count threshold. Each public getter passes a key and a parser to a
 * shared generic reader. That reader returns the type's default (false or 0) when the key is
 * absent or empty. If reading or parsing throws, it logs at the highest severity and then returns
 * the same default. The enable flag is read once and cached, while both thresholds are read again
 * on every call.
 */
using System;
using System.Configuration;
using Microsoft.Extensions.Logging;
using Sellerix.Logger;

namespace Sellerix.DAL.Repositories.Core.Helpers
{
    internal static class CommandInterceptorSettings
    {
        // declare let's think that the model will not change in the thread at runtime
        private static bool? _isEnable;

        [Obsolete("Please use method with 'logger' parameter")]
        public static bool IsEnable()
        {
            if (!_isEnable.HasValue)
            {
                var val = GetFromAppSettingsBool("DAL.CommandInterceptor.Enable");
                _isEnable = val;
                return val;
            }

            return _isEnable.Value;
        }
        public static bool IsEnable(ILogger logger)
        {
            if (!_isEnable.HasValue)
            {
                var val = GetFromAppSettingsBool("DAL.CommandInterceptor.Enable", logger);
                _isEnable = val;
                return val;
            }

            return _isEnable.Value;
        }

        [Obsolete("Please use method with 'logger' parameter")]
        public static int SqlMinDurationThresholdInMs()
        {
            return GetFromAppSettingsInt("DAL.CommandInterceptor.MinDurationThresholdInMs");
        }
        public static int SqlMinDurationThresholdInMs(ILogger logger)
        {
            return GetFromAppSettingsInt("DAL.CommandInterceptor.MinDurationThresholdInMs", logger);
        }

        [Obsolete("Please use method with 'logger' parameter")]
        public static int SqlMinCountThreshold()
        {
            return GetFromAppSettingsInt("DAL.CommandInterceptor.MinCountThreshold");
        }
        public static int SqlMinCountThreshold(ILogger logger)
        {
            return GetFromAppSettingsInt("DAL.CommandInterceptor.MinCountThreshold", logger);
        }

        #region help

        [Obsolete("Please use method with 'logger' parameter")]
        private static bool GetFromAppSettingsBool(string key)
        {
            // bool.Parse accepts only "True" or "False" in any letter case, with surrounding
            // whitespace allowed. Values such as "1" or "yes" throw and fall back to false.
            return GetFromAppSettings(key, bool.Parse);
        }
        private static bool GetFromAppSettingsBool(string key, ILogger logger)
        {
            return GetFromAppSettings(key, bool.Parse, logger);
        }

        [Obsolete("Please use method with 'logger' parameter")]
        private static int GetFromAppSettingsInt(string key)
        {
            return GetFromAppSettings(key, int.Parse);
        }
        private static int GetFromAppSettingsInt(string key, ILogger logger)
        {
            // A value such as "250ms" makes int.Parse throw, which is logged and yields 0.
            return GetFromAppSettings(key, int.Parse, logger);
        }

        [Obsolete("Please use method with 'logger' parameter")]
        private static T GetFromAppSettings<T>(string key, Func<string, T> parse)
        {
            string val;
            try
            {
                val = ConfigurationManager.AppSettings[key];
            }
            catch (Exception e)
            {
                InternalLog.Log.ByLevel(Sellerix.Logger.LogLevel.Fatal, $"CommandInterceptorSettings not set by key={key}. Exception: {e}");
                return default;
            }

            // Missing and blank keys are not logged; they simply give the default, so an unset
            // threshold becomes 0.
            if (string.IsNullOrEmpty(val))
            {
                return default;
            }

            try
            {
                // The parser runs in its own try block, so a parse failure is reported with a
                // different message from a read failure.
                return parse.Invoke(val);
            }
            catch (Exception e)
            {
                InternalLog.Log.ByLevel(Sellerix.Logger.LogLevel.Fatal, $"CommandInterceptorSettings cannot parse value by key={key}. Exception: {e}");
                return default;
            }
        }
        private static T GetFromAppSettings<T>(string key, Func<string, T> parse, ILogger logger)
        {
            string val;
            try
            {
                val = ConfigurationManager.AppSettings[key];
            }
            catch (Exception e)
            {
                // Checking that Critical is enabled first means the message with the exception
                // text is only built when it will be written.
                if (logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Critical))
                {
                    logger.LogCritical($"CommandInterceptorSettings not set by key={key}. Exception: {e}");
                }
                return default;
            }

            if (string.IsNullOrEmpty(val))
            {
                return default;
            }

            try
            {
                return parse.Invoke(val);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Critical))
                {
                    logger.LogCritical($"CommandInterceptorSettings cannot parse value by key={key}. Exception: {e}");
                }
                return default;
            }
        }

        #endregion
    }
}
