// Заглушка сервера обмена СМЭВ (Smev.Server): сам сервер не входит в этот репозиторий и не
// публикуется в реестре пакетов, а машины, на которых он собирается, не видят СМЭВ. Здесь только
// вызываемые программой члены; запуск и остановка лишь пишут по строке в переданный логер.
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Smev.Server
{
    /// <summary>
    /// Конфигурация СМЭВ (раздел SmevConfig в appsettings.json).
    /// </summary>
    public class SmevConfig
    {
        /// <summary>
        /// Папка логов.
        /// </summary>
        public string LogPath { get; set; }

        /// <summary>
        /// Папка логов ошибок.
        /// </summary>
        public string ErrorsPath { get; set; }
    }

    /// <summary>
    /// Стартер сервера обмена СМЭВ.
    /// </summary>
    public class Starter
    {
        /// <summary>
        /// Логер.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="logger">Логер.</param>
        private Starter(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Создание сервера.
        /// </summary>
        /// <param name="logger">Логер.</param>
        /// <param name="config">Конфигурация СМЭВ.</param>
        /// <returns>Стартер.</returns>
        public static Starter Create(ILogger logger, SmevConfig config)
        {
            return new Starter(logger);
        }

        /// <summary>
        /// Запуск сервера.
        /// </summary>
        public void Start()
        {
            _logger.LogInformation("Сервер обмена СМЭВ запущен.");
        }

        /// <summary>
        /// Остановка сервера.
        /// </summary>
        /// <param name="cancellationToken">Токен отмены.</param>
        public void Stop(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Сервер обмена СМЭВ остановлен.");
        }
    }
}
