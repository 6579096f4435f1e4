/*
 * Wraps a deferred way to get a platform image object: from a named image or a byte array
 * synchronously, or from a byte-producing function asynchronously. Nothing is loaded until
 * GetImage or GetImageAsync runs, and every call runs the stored getter again.
 */
using Android.Graphics;
using System;
using System.Threading.Tasks;


namespace TORVITRO
{
    public sealed class GGImageSource
    {
        private readonly Func<object> _getter;
        private readonly Func<Task<object>> _getterAsync;

        /// <summary>
        /// True only for the byte-factory constructor; use GetImageAsync then and GetImage
        /// otherwise, because the other getter field is null.
        /// </summary>
        public bool IsAsync => _getterAsync != null;

        /// <summary>
        /// A null string converts to a null source, not to a source for a null name.
        /// </summary>
        public static implicit operator GGImageSource(string name) => name == null ? null : new GGImageSource(name);

        public GGImageSource(string name)
        {
            _getter = () => GGUtils_Shared.GetNamedImage(name);
            _getterAsync = null;
        }

        public GGImageSource(byte[] bytes)
        {
            _getter = () => GGUtils_Shared.GetImage(bytes);
            _getterAsync = null;
        }
        public GGImageSource(Func<byte[]> source, TaskScheduler scheduler = null)
        {
            _getter = null;
            _getterAsync = async () =>
            {
                // The byte factory and decoding run after awaiting the given scheduler, or the
                // default one when none is passed.
                await (scheduler ?? TaskScheduler.Default);
                var result = GGUtils_Shared.GetImage(source());

                return result;
            };
        }

        public object GetImage()
        {
            return _getter();
        }

        public async Task<object> GetImageAsync()
        {
            return await _getterAsync();
        }
    }
}
