using System.ServiceProcess;
using System.Threading;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Smev.Server;

namespace SMEVService
{
    /// <summary>
    /// Служба СМЭВ.
    /// </summary>
    public class SmevServiceLifetime : WindowsServiceLifetime
    {
        /// <summary>
        /// This AppService is created here, not by dependency injection, so the container does not
        /// know about it or dispose it.
        /// </summary>
        private readonly IHostedService _service;

        /// <summary>
        /// Служба СМЭВ.
        /// </summary>
        /// <param name="logger">Логгер.</param>
        /// <param name="environment">Окружение.</param>
        /// <param name="applicationLifetime">Жизнь приложения.</param>
        /// <param name="loggerFactory">Фабрика логгера.</param>
        /// <param name="optionsAccessor">Параметры хоста.</param>
        /// <param name="smevConfig">Конфигурация.</param>
        public SmevServiceLifetime(ILogger<AppService> logger, IHostEnvironment environment, IHostApplicationLifetime applicationLifetime, ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor, IOptions<SmevConfig> smevConfig)
            : base(environment, applicationLifetime, loggerFactory, optionsAccessor) => _service = new AppService(logger, smevConfig);

        /// <summary>
        /// При загрузке.
        /// </summary>
        /// <param name="args">Аргументы.</param>
        protected override void OnStart(string[] args)
        {
            // The server is started synchronously before base.OnStart, so the service reports
            // Running only after startup returns. Startup errors are logged inside AppService and
            // do not stop the service from starting.
            _service.StartAsync(CancellationToken.None).GetAwaiter().GetResult();

            base.OnStart(args);
        }

        /// <summary>
        ///  При остановке.
        /// </summary>
        protected override void OnStop()
        {
            // The server is stopped before base.OnStop begins host shutdown.
            // CancellationToken.None means this waits with no time limit.
            _service.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            base.OnStop();
        }
    }
}
