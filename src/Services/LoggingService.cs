using Serilog;
using Serilog.Core;

namespace DersProgrami.Services
{
    /// <summary>
    /// The program's log (logs/uygulama.log in the data folder), written through Serilog; the
    /// Operations card reads it back as audit lines.
    /// </summary>
    public static class LoggingService
    {
        private static readonly Lazy<Logger> Logger = new(() => new LoggerConfiguration()
            .WriteTo.File(LogFilePath, shared: true)
            .CreateLogger());

        public static string LogFilePath => DataService.Instance.GetDataPath(Path.Combine("logs", "uygulama.log"));

        public static void Info(string messageTemplate, params object[] args)
        {
            Logger.Value.Information(messageTemplate, args);
        }
    }
}
