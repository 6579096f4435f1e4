using System.Threading.Tasks;

namespace PelraNia.Implementations {
    /// <summary>
    /// Device services that each phone platform supplies to the shared core.
    /// </summary>
    public interface IServices {
        /// <summary>
        /// Attempts to fetch data from application cache
        /// </summary>
        /// <returns>
        /// Array of bytes or null if fetch failed.
        /// </returns>
        byte[] GetFromCache(string objectName);

        /// <summary>
        /// Stores data in application cache
        /// </summary>
        void PutToCache(string objectName, byte[] bytes);

        /// <summary>
        /// Render SVG image to PNG bytes
        /// </summary>
        byte[] RenderSvg(byte[] bytes, string svg);

        /// <summary>
        /// Returns unique device identifier
        /// </summary>
        string GetDeviceId();

        /// <summary>
        /// Returns device model name
        /// </summary>
        string GetDeviceModelName();

        /// <summary>
        /// Returns PushNotification identifier
        /// </summary>
        Task<string> GetDevicePushNotificationId();

        /// <summary>
        /// Returns UI bound concurrency scheduler
        /// </summary>
        System.Threading.Tasks.TaskScheduler NewTaskScheduler(int count);
    }
}
