/*
 * Hosts the SMEV Starter inside the .NET generic host. StartAsync runs Work on the thread pool;
 * Work creates a Starter from the bound SmevConfig and starts it, and StopAsync later stops that
 * same Starter. The starter field is the state the two paths share: Work writes it and StopAsync
 * reads it. Errors from creating or starting the Starter are only logged, so the start task still
 * completes normally and StopAsync can await it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Smev.Server;

namespace SMEVService
{
    /// <summary>
    /// Приложение.
    /// </summary>
    public partial class AppService : IHostedService, IDisposable
    {
        /// <summary>
        /// Логер.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Конфигурация СМЭВ.
        /// </summary>
        private readonly IOptions<SmevConfig> _smevConfig;

        /// <summary>
        /// Задача выполнения.
        /// </summary>
        private Task _executingTask;

        /// <summary>
        /// Кэнсл токен.
        /// </summary>
        private readonly CancellationTokenSource _stoppingCts =
            new CancellationTokenSource();

        /// <summary>
        /// Стартер.
        /// </summary>
        Starter starter;

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="logger">Логер.</param>
        /// <param name="smevConfig">Конфигурация СМЭВ.</param>
        public AppService(ILogger<AppService> logger, IOptions<SmevConfig> smevConfig)
        {
            _logger = logger;
            _logger.LogDebug("Инициализировался {AppService}", this);
            _smevConfig = smevConfig;
        }

        /// <summary>
        /// Запуск обработки.
        /// </summary>
        private void Work()
        {
            try
            {
                // If Create or Start throws, the exception is logged below and not rethrown. After
                // a Create failure, starter stays null and StopAsync skips calling Stop.
                starter = Starter.Create(_logger, _smevConfig.Value);

                starter.Start();
                _logger.LogDebug("{AppService} запущен", this);
            }
            catch (Exception ex)
            {
                _logger.LogError($"{ex}");
            }
        }

        /// <summary>
        /// Запуск обработки.
        /// </summary>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns>Задача запуска.</returns>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The Task.Run task is returned, so the host waits until Starter.Start returns before
            // startup counts as complete, and a slow Start delays host startup.
            _executingTask = Task.Run(Work);
            return _executingTask;
        }

        /// <summary>
        /// Остановка обработки.
        /// </summary>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns>Задача остановки.</returns>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_executingTask == null)
            {
                return;
            }

            try
            {
                _stoppingCts.Cancel();

                if (starter != null)
                {
                    _logger.LogDebug("{AppService} остановлен", this);
                    // Stop receives a token that the Cancel call above has already cancelled.
                    starter.Stop(_stoppingCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Служба остановлена");
            }
            finally
            {
                // Waits for the start task or for the host's stop token, whichever comes first.
                // WhenAny does not throw when the delay is cancelled, so shutdown is bounded by
                // the host's stop timeout even if Work is still running.
                await Task.WhenAny(_executingTask, 
                           Task.Delay(Timeout.Infinite, cancellationToken));
            }
        }

        /// <summary>
        /// Освобождение ресурсов.
        /// </summary>
        public void Dispose()
        {
            _stoppingCts.Cancel();
        }
    }
}
