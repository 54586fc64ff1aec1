/*
 * The app's one Serilog logger, built on first use. It writes a daily file under
 * %LOCALAPPDATA%\Peltato\logs; the file sink creates the folder.
 */
using System.IO;
using Serilog;

namespace Peltato.App.Logging;

public static class PeltatoLog
{
    public static ILogger Log { get; } = new LoggerConfiguration()
        .MinimumLevel.Debug()
        .WriteTo.File(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peltato", "logs", "peltato-.log"),
            rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 14)
        .CreateLogger();
}
