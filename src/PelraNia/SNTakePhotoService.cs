/*
 * Launches the system camera capture activity when some installed app can handle it, tagged with
 * request code REQUEST_IMAGE_CAPTURE. The returned task is already completed with an empty array.
 */
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Provider;

using TORVITRO;

namespace PelraNia
{
    internal class SNTakePhotoService
    {
        private const int REQUEST_IMAGE_CAPTURE = 972;

        public static Task<byte[]> TakePhoto()
        {
            Activity activity = GGDirector.Instance.Activity;
            var intent = new Intent(MediaStore.ActionImageCapture);
            if (intent.ResolveActivity(activity.PackageManager) != null)
            {
                activity.StartActivityForResult(intent, REQUEST_IMAGE_CAPTURE);
                
            }
            return Task.FromResult(new byte[0]);
        }
    }
}
