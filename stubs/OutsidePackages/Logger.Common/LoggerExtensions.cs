/*
 * Small replacement for the outside package Logger.Common, which cannot be had: logs a message
 * with an object serialized to JSON, at debug level.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Logger.Common
{
    /// <summary>
    ///     Logging helpers
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        ///     Log a message and the data serialized to JSON at debug level
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="message">Message</param>
        /// <param name="data">Data to dump</param>
        public static void Dump(this ILogger logger, string message, object data)
        {
            logger.LogDebug("{Message} {Data}", message, JsonSerializer.Serialize(data));
        }
    }
}
