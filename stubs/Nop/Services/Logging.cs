// Stand-in for nopCommerce's system log service (nopCommerce is not available here).
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>Writes the system log to the Log table.</summary>
    public class DefaultLogger(IRepository<Log> logRepository) : ILogger
    {
        protected virtual async Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "") =>
            await logRepository.InsertAsync(new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                CreatedOnUtc = DateTime.UtcNow
            });

        public virtual Task ErrorAsync(string message, Exception exception = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty);
    }
}
