using Microsoft.Extensions.DependencyInjection;

namespace SMEVService
{
    /// <summary>
    /// Регистрация сервисов приложения.
    /// </summary>
    public static class ServiceProvider
    {
        /// <summary>
        /// Регистрация сервисов.
        /// </summary>
        /// <param name="services">Коллекция сервисов.</param>
        public static void Configure(IServiceCollection services)
        {
            // Всё, что нужно AppService и SmevServiceLifetime, регистрируют хост и Application.
        }
    }
}
