/*
 * Builds a Serilog file logger and exposes it through Microsoft.Extensions.Logging at Trace level.
 * It then runs the tray form frMain with that service provider. The form gets its loggers from the
 * provider, so the provider must outlive the message loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Windows.Forms;

namespace ecl4.connect
{
    internal static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.File(@"c:\temp\logs\util_.log", outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext} {Properties:j}: {Message:lj} {NewLine}{Exception}", rollingInterval: RollingInterval.Day)
                .CreateLogger();

            // The provider is disposed only after Application.Run returns, when the main form
            // closes, so loggers stay usable for the form's whole lifetime.
            using (var serviceProvider = new ServiceCollection()
                .AddLogging(config => config.ClearProviders().AddSerilog(logger).SetMinimumLevel(LogLevel.Trace))
                .BuildServiceProvider())
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new frMain(serviceProvider));
            }
        }
    }
}
