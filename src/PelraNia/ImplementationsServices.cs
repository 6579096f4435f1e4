/*
 * Implements IServices for the app by passing cache, SVG rendering and device-identity calls
 * straight to TORVITRO.GGFile, SNUtils and SNMobileDevice. The constructor also changes
 * process-wide System.Net.ServicePointManager settings and builds one task scheduler that the
 * instance keeps for its lifetime.
 */
namespace PelraNia {
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using PelraNia.Implementations;

    public class ImplementationsServices : IServices {

        public ImplementationsServices() {
            var limit = System.Net.ServicePointManager.DefaultConnectionLimit;
            var s = limit.ToString();
            // Sets the DNS refresh timeout to 5000 milliseconds for every connection in the
            // process, not only this service's connections.
            System.Net.ServicePointManager.DnsRefreshTimeout = 5000;
            // The handler is added to a process-wide callback, so it affects every TLS connection.
            // It accepts a server certificate only when the platform reported no SSL policy
            // errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };
            this.scheduler = new AKTaskScheduler(2, "PelraNia.Implementations", ThreadPriority.Normal);
        }

        AKTaskScheduler scheduler;

        public byte[] GetFromCache(string objectName) {
            return TORVITRO.GGFile.GetFromCache(objectName);
        }

        public void PutToCache(string objectName, byte[] bytes) {
            TORVITRO.GGFile.PutToCache(objectName, bytes);
        }

        public byte[] RenderSvg(byte[] bytes, string svg) {
            return SNUtils.RenderSvg(bytes, svg);
        }

        public string GetDeviceId() {
            return SNMobileDevice.DeviceId;
        }

        public string GetDeviceModelName() {
            return SNMobileDevice.DeviceModelName;
        }

        public Task<String> GetDevicePushNotificationId() {
            return SNMobileDevice.DevicePushNotificationId();
        }

        /// <summary>
        /// Returns the one scheduler built in the constructor, so every caller shares the same
        /// instance whatever count it passes.
        /// </summary>
        public TaskScheduler NewTaskScheduler(int count) {
            return scheduler;
        }
    }
}
