/*
 * Sends messages from the NuGet client library to a Microsoft.Extensions.Logging logger, so NuGet
 * output lands in the application's log. Every NuGet level goes through LogInternal to one of the
 * named methods; Verbose, Minimal and summary messages all become Information entries.
 */
using Microsoft.Extensions.Logging;
using NuGet.Common;
using System.Threading.Tasks;
using LogLevel = NuGet.Common.LogLevel;

namespace NugetUpdate;

public class NugetLogger : NuGet.Common.ILogger
{
    /// <summary>
    /// The injected logger is the only state, and each call is forwarded to it synchronously.
    /// </summary>
    private ILogger<NugetLogger> logger;

    public NugetLogger(ILogger<NugetLogger> logger) =>
        this.logger = logger;

    public void LogDebug(string data) =>
        logger.LogDebug(data);

    /// <summary>
    /// Verbose is written at Information rather than Debug, so it appears wherever information
    /// entries appear.
    /// </summary>
    public void LogVerbose(string data) =>
        logger.LogInformation(data);

    public void LogInformation(string data) =>
        logger.LogInformation(data);

    public void LogMinimal(string data) =>
        logger.LogInformation(data);

    public void LogWarning(string data) =>
        logger.LogWarning(data);

    public void LogError(string data) =>
        logger.LogError(data);

    public void LogInformationSummary(string data) =>
        logger.LogInformation(data);

    public void Log(LogLevel level, string data) =>
        LogInternal(level, data);

    /// <summary>
    /// Logs synchronously and returns an already completed task, so awaiting it never yields.
    /// </summary>
    public Task LogAsync(LogLevel level, string data)
    {
        LogInternal(level, data);
        return Task.CompletedTask;
    }

    public void Log(ILogMessage message) =>
        LogInternal(message.Level, message.Message);

    public Task LogAsync(ILogMessage message)
    {
        LogInternal(message.Level, message.Message);
        return Task.CompletedTask;
    }

    private void LogInternal(LogLevel level, string data)
    {
        switch (level)
        {
            case LogLevel.Debug:
                LogDebug(data);
                break;
            case LogLevel.Verbose:
                LogVerbose(data);
                break;
            case LogLevel.Information:
                LogInformation(data);
                break;
            case LogLevel.Minimal:
                LogMinimal(data);
                break;
            case LogLevel.Warning:
                LogWarning(data);
                break;
            case LogLevel.Error:
                LogError(data);
                break;
            // NuGet levels not listed above are still logged at Information instead of being
            // dropped.
            default:
                LogInformation(data);
                break;
        }
    }
}
