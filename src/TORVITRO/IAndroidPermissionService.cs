/*
 * Asynchronous contract for requesting location, external-storage write and post-notification
 * permissions. Each request yields a bool.
 */
using System.Threading.Tasks;

namespace TORVITRO
{
    public interface IAndroidPermissionService
    {
        Task<bool> RequestLocationPermissionAsync();
        Task<bool> RequestWriteExternalStoragePermissionAsync();
        Task<bool> RequestPostNotificationsPermissionAsync();
    }
}
