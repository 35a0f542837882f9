using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Smev.Server;
using Xunit;

namespace SMEVService.Tests
{
    /// <summary>
    /// Проверки AppService в процессе тестов.
    /// </summary>
    public class AppServiceTests
    {
        /// <summary>
        /// Ошибка создания сервера пишется в лог и не прерывает запуск и остановку.
        /// </summary>
        [Fact]
        public async Task ServerFailureIsLoggedAndNotRethrown()
        {
            RecordingLogger logger = new RecordingLogger();
            AppService service = new AppService(logger, new ThrowingOptions());

            await service.StartAsync(CancellationToken.None);
            Assert.Contains(LogLevel.Error, logger.Levels);
            await service.StopAsync(CancellationToken.None);
        }

        /// <summary>
        /// Конфигурация, чтение которой падает.
        /// </summary>
        private class ThrowingOptions : IOptions<SmevConfig>
        {
            public SmevConfig Value => throw new InvalidOperationException("Нет конфигурации.");
        }

        /// <summary>
        /// Логер, запоминающий уровни записей.
        /// </summary>
        private class RecordingLogger : ILogger<AppService>
        {
            public List<LogLevel> Levels { get; } = new List<LogLevel>();

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                Func<TState, Exception, string> formatter) => Levels.Add(logLevel);
        }
    }
}
