/*
 * Hosts an OpenGL ES 2 surface that reports surface creation, context loss, frames and touches
 * through events. The view is its own renderer and context factory, and InitOpenglView must run
 * once before use to wire them. Rendering happens only on request. OnSurfaceCreated resets the
 * stored size so the following OnSurfaceChanged always raises Created, and DestroyContext raises
 * Destroying before the context goes away. Touches are converted to density-independent units, and
 * each pointer is matched to the nearest point of the previous event.
 */
using System;
using Android.Content;
using Android.Opengl;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;
using Android.OS;
using Android.Views;
using System.Linq;
using System.Drawing;

namespace TORVITRO
{
    class GGOpenglCustomNativeView : GLSurfaceView, GLSurfaceView.IRenderer, GLSurfaceView.IEGLContextFactory
    {
        int width = -1;
        int height = -1;
        bool isSurfaceCreated = false;
        EGLContext eglContext = null;

        PointF[] prevPointers = null;

        public GGOpenglCustomNativeView(Context context) : base(context)
        {
        }
        
        public void InitOpenglView()
        {
            // On x86 devices an RGBA 8-8-8-8 config with a 16-bit depth buffer and no stencil is
            // requested; elsewhere the default chooser is used.
            if (Build.CpuAbi == "x86")
                SetEGLConfigChooser(8, 8, 8, 8, 16, 0);
            this.SetPadding(0, 0, 0, 0);
            SetEGLContextFactory(this);
            SetEGLContextClientVersion(2);
            PreserveEGLContextOnPause = true;
            SetRenderer(this);
            // With WhenDirty, OnDrawFrame runs only after a render request or a surface change, so
            // Drawing is not raised continuously.
            RenderMode = Rendermode.WhenDirty;
        }
        
        public event Action<int, int> Created = null;
        public event Action Destroying = null;
        public event Action<int, int> Drawing = null;
        public event Action<GGTouch[]> Touching = null;

        public void OnDrawFrame(IGL10 notUsed)
        {
            GGUtils.CallEvent(Drawing, width, height);
        }

        public void OnSurfaceChanged(IGL10 notUsed, int width, int height)
        {
            GGDebug.Trace(width + "x" + height);
            // A repeat of the same dimensions without a new surface is ignored. After creation the
            // stored size is -1, so Created is raised and the flag is cleared.
            if (!isSurfaceCreated && (this.width == width) && (this.height == height))
            {
                GGDebug.Trace("Surface changed but not changed");
            }
            else
            {
                this.width = width;
                this.height = height;

                GGUtils.CallEvent(Created, width, height);

                isSurfaceCreated = false;
            }
        }

        public void OnSurfaceCreated(IGL10 notUsed, EGLConfig config)
        {
            GGDebug.Trace();
            isSurfaceCreated = true;

            width = -1;
            height = -1;
        }

        public EGLContext CreateContext(IEGL10 egl, EGLDisplay display, EGLConfig eglConfig)
        {
            GGDebug.Trace();
            int[] attribList = { 12440, 2, EGL10.EglNone };
            return eglContext = egl.EglCreateContext(display, eglConfig, EGL10.EglNoContext, attribList);
        }

        public void DestroyContext(IEGL10 egl, EGLDisplay display, EGLContext context)
        {
            GGDebug.Trace();
            // Destroying is raised while the context still exists, so handlers can free GL objects
            // before it is destroyed.
            GGUtils.CallEvent(Destroying);
            if (!egl.EglDestroyContext(display, context))
            {
                GGDebug.Assert(false, "EglDestroyContext(): " + egl.EglGetError());
            }
        }
        
        public override bool OnTouchEvent(MotionEvent e)
        {
            // Without a subscriber the touch is left unconsumed.
            if (Touching == null)
                return false;
            
            GGUtils.SafeCall(() =>
                {
                    float density = GGDirector.Instance.Density;
                    var pointers = new GGTouch[e.PointerCount];
                    for (int i = 0; i < pointers.Length; i++)
                    {
                        var touch = new GGTouch();
                        touch.Id = e.GetPointerId(i);
                        touch.X = e.GetX(i) / density;
                        touch.Y = e.GetY(i) / density;
                        pointers[i] = touch;
                    }

                    // Only the pointer that caused the action is marked down or up; the others
                    // keep both flags false.
                    pointers[e.ActionIndex].IsDown = e.ActionMasked == MotionEventActions.Down || e.ActionMasked == MotionEventActions.PointerDown;
                    pointers[e.ActionIndex].IsUp = e.ActionMasked == MotionEventActions.Up || e.ActionMasked == MotionEventActions.PointerUp;
                    for (int i = 0; i < pointers.Length;i++)
                    {
                        var touch = pointers[i];
                        if (touch.IsDown || prevPointers.IsNullOrEmpty())
                        {
                            touch.PrevX = touch.X;
                            touch.PrevY = touch.Y;
                        }
                        else
                        {
                            // Pointers are matched by position, not by Id: with previous points
                            // (0,0) and (100,0), a touch at (90,5) gets PrevX 100 and PrevY 0.
                            var nearestPrevPointer = prevPointers.OrderBy(it => GGUtils.SqrDist(it.X, it.Y, touch.X, touch.Y)).First();
                            touch.PrevX = nearestPrevPointer.X;
                            touch.PrevY = nearestPrevPointer.Y;
                        }
                    }
                
                    prevPointers = pointers.Select(it => new PointF(it.X, it.Y)).ToArray();

                    Touching?.Invoke(pointers);
                });
        
            return true;
        }
    }
}
