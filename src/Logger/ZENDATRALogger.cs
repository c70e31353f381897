using System.Globalization;

namespace MelveVo.Plugin.Marketplace.Cdon.Logger;

/// <summary>
/// Writes the plugin's debug messages to a text file under the application's App_Data/Logs folder
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    protected readonly bool _enabled;

    #endregion

    #region Ctor

    /// <param name="enabled">Whether messages are written</param>
    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the full path of the debug log file
    /// </summary>
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "App_Data", "Logs", "CdonMarketplace_debug.log");

    #endregion

    #region Methods

    /// <summary>
    /// Appends a time-stamped message to the debug log file
    /// </summary>
    /// <param name="message">Message</param>
    public virtual async Task LogMessageAsync(string message)
    {
        if (!_enabled)
            return;

        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            await File.AppendAllTextAsync(FilePath,
                $"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} UTC {message}{Environment.NewLine}");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    #endregion
}
