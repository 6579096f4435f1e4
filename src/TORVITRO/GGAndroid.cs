/*
 * Loads named bitmaps once and keeps them in a process-wide cache, and frees the bitmaps that
 * image views in a view tree hold. GetNamedBitmap looks in the cache first. On a miss it reads
 * bytes from resources or, failing that, from a file, then decodes them and stores the result.
 * CleanupImages walks the tree through EnumerateSubViews and recycles only bitmaps the cache does
 * not hold, so cached images stay usable for later lookups.
 */
using Android.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORVITRO
{
    public static class GGAndroid
    {
        /// <summary>
        /// Shared by all callers and never emptied here. A name whose bytes were not found is
        /// stored with a null value, so later calls return null without reading again.
        /// </summary>
        private static Dictionary<string, Bitmap> _imagesCache = new Dictionary<string, Bitmap>();
        private static Dictionary<string, Bitmap> ImagesCache
        {
            get { return _imagesCache; }
        }

        public static Android.Graphics.Bitmap GetNamedBitmap(string name)
        {
            Android.Graphics.Bitmap result = null;
            try
            {
                if (ImagesCache.ContainsKey(name))
                {
                    result = ImagesCache[name];
                }
                else
                {
                    var content = Resources.ResourcesExtentions.GetBytes(name) ?? GGFile.GetBytes(name);

                    if (content != null)
                    {
                        result = Android.Graphics.BitmapFactory.DecodeByteArray(content, 0, content.Length);
                    }

                    ImagesCache[name] = result;
                }
            }
            catch (Exception e)
            {
                GGDebug.LogException(e);
            }

            return result;
        }

        public static void CleanupImages(Android.Views.ViewGroup vg)
        {
            GGDebug.Validate();
            foreach (var imageView in EnumerateSubViews<Android.Widget.ImageView>(vg))
            {
                var bmp = imageView.GetBitmap();
                // Cached bitmaps are skipped because later GetNamedBitmap calls hand out the same
                // instance; recycling one would leave that cache entry unusable.
                if (bmp != null && !ImagesCache.ContainsValue(bmp))
                {
                    imageView.SetImageBitmap(null);
                    GGDebug.Assert(imageView.GetBitmap() == null);
                    GGDebug.Assert(!bmp.IsRecycled);
                    bmp.Recycle();
                    GGDebug.Assert(bmp.IsRecycled);
                }
            }
        }

        public static System.Collections.Generic.IEnumerable<T> EnumerateSubViews<T>(Android.Views.ViewGroup parent) where T : class
        {
            var parents = new System.Collections.Generic.Queue<Android.Views.ViewGroup>();
            parents.Enqueue(parent);
            // The walk is breadth-first and ends once the queue is empty. A child that matches T
            // is yielded and not searched further, while other view groups are queued for later.
            while (parents.FirstOrDefault() != null)
            {
                var p = parents.Dequeue();
                for (int i = 0; i < p.ChildCount; i++)
                {
                    var view = p.GetChildAt(i);
                    if (view is T child)
                    {
                        yield return child;
                    }
                    else if (view is Android.Views.ViewGroup group)
                        parents.Enqueue(group);
                }
            }
        }
    }
}
