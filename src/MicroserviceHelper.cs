using Microsoft.Extensions.Hosting.WindowsServices;

namespace SMEVService
{
    /// <summary>
    /// Помощник режима службы.
    /// </summary>
    public static class MicroserviceHelper
    {
        /// <summary>
        /// Запущен ли процесс диспетчером служб Windows.
        /// </summary>
        /// <returns>Признак работы в режиме службы.</returns>
        public static bool IsMicroservice()
        {
            return WindowsServiceHelpers.IsWindowsService();
        }
    }
}
