// Заглушка пакета Serilog.Sinks.EventLog, которого нет в реестре пакетов: только вызываемое
// расширение EventLog. Приёмник пишет события через System.Diagnostics.EventLog; журнал событий
// есть только в Windows, в других системах приёмник ничего не пишет.
using System;
using System.Diagnostics;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Serilog
{
    /// <summary>
    /// Расширения настройки логирования для журнала событий Windows.
    /// </summary>
    public static class EventLogLoggerConfigurationExtensions
    {
        /// <summary>
        /// Запись событий в журнал событий Windows.
        /// </summary>
        /// <param name="loggerConfiguration">Настройка приёмников.</param>
        /// <param name="source">Источник событий.</param>
        /// <param name="manageEventSource">Создавать источник, если его нет.</param>
        /// <param name="outputTemplate">Шаблон вывода.</param>
        /// <returns>Настройка логирования.</returns>
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration loggerConfiguration, string source,
            bool manageEventSource, string outputTemplate)
        {
            if (manageEventSource && OperatingSystem.IsWindows() && !System.Diagnostics.EventLog.SourceExists(source))
            {
                System.Diagnostics.EventLog.CreateEventSource(source, "Application");
            }

            return loggerConfiguration.Sink(new EventLogSink(source, new MessageTemplateTextFormatter(outputTemplate)));
        }

        /// <summary>
        /// Приёмник журнала событий Windows.
        /// </summary>
        private class EventLogSink : ILogEventSink
        {
            /// <summary>
            /// Источник событий.
            /// </summary>
            private readonly string _source;

            /// <summary>
            /// Форматер событий.
            /// </summary>
            private readonly MessageTemplateTextFormatter _formatter;

            /// <summary>
            /// .ctor.
            /// </summary>
            /// <param name="source">Источник событий.</param>
            /// <param name="formatter">Форматер событий.</param>
            public EventLogSink(string source, MessageTemplateTextFormatter formatter)
            {
                _source = source;
                _formatter = formatter;
            }

            /// <summary>
            /// Запись события.
            /// </summary>
            /// <param name="logEvent">Событие.</param>
            public void Emit(LogEvent logEvent)
            {
                if (!OperatingSystem.IsWindows())
                {
                    return;
                }

                StringWriter writer = new StringWriter();
                _formatter.Format(logEvent, writer);
                EventLogEntryType type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
                    : logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
                System.Diagnostics.EventLog.WriteEntry(_source, writer.ToString(), type);
            }
        }
    }
}
