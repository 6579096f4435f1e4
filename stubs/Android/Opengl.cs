// A plain stand-in for the Android platform: Android.Opengl's GLSurfaceView and Javax.Microedition.Khronos, over the system's EGL (surfaceless, GLES2).
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Android.Content;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;

namespace Javax.Microedition.Khronos.Egl
{
	public class EGLDisplay : Java.Lang.Object { internal readonly IntPtr Handle; internal EGLDisplay(IntPtr h) { Handle = h; } }
	public class EGLConfig : Java.Lang.Object { internal readonly IntPtr Handle; internal EGLConfig(IntPtr h) { Handle = h; } }
	public class EGLContext : Java.Lang.Object { internal readonly IntPtr Handle; internal EGLContext(IntPtr h) { Handle = h; } }

	public static class EGL10
	{
		public const int EglNone = 0x3038;
		public static readonly EGLContext EglNoContext = new EGLContext(IntPtr.Zero);
	}

	public interface IEGL10
	{
		EGLContext EglCreateContext(EGLDisplay display, EGLConfig config, EGLContext shareContext, int[] attribList);
		bool EglDestroyContext(EGLDisplay display, EGLContext context);
		int EglGetError();
	}

	/// <summary>The calls into libEGL.so.1.</summary>
	sealed class Egl : IEGL10
	{
		const string Lib = "libEGL.so.1";
		[DllImport(Lib)] internal static extern IntPtr eglGetPlatformDisplay(uint platform, IntPtr nativeDisplay, IntPtr attribs);
		[DllImport(Lib)] internal static extern IntPtr eglGetDisplay(IntPtr nativeDisplay);
		[DllImport(Lib)] internal static extern bool eglInitialize(IntPtr dpy, out int major, out int minor);
		[DllImport(Lib)] internal static extern bool eglBindAPI(uint api);
		[DllImport(Lib)] internal static extern bool eglChooseConfig(IntPtr dpy, int[] attribs, IntPtr[] configs, int size, out int count);
		[DllImport(Lib)] internal static extern IntPtr eglCreateContext(IntPtr dpy, IntPtr config, IntPtr share, int[] attribs);
		[DllImport(Lib)] internal static extern bool eglDestroyContext(IntPtr dpy, IntPtr ctx);
		[DllImport(Lib)] internal static extern IntPtr eglCreatePbufferSurface(IntPtr dpy, IntPtr config, int[] attribs);
		[DllImport(Lib)] internal static extern bool eglDestroySurface(IntPtr dpy, IntPtr surface);
		[DllImport(Lib)] internal static extern bool eglMakeCurrent(IntPtr dpy, IntPtr draw, IntPtr read, IntPtr ctx);
		[DllImport(Lib)] internal static extern IntPtr eglGetCurrentContext();
		[DllImport(Lib)] internal static extern IntPtr eglGetProcAddress(string name);
		[DllImport(Lib)] internal static extern int eglGetError();
		[DllImport(Lib)] internal static extern bool eglTerminate(IntPtr dpy);

		public EGLContext EglCreateContext(EGLDisplay display, EGLConfig config, EGLContext shareContext, int[] attribList) =>
			new EGLContext(eglCreateContext(display.Handle, config.Handle, shareContext?.Handle ?? IntPtr.Zero, attribList));
		public bool EglDestroyContext(EGLDisplay display, EGLContext context) => eglDestroyContext(display.Handle, context.Handle);
		public int EglGetError() => eglGetError();
	}
}

namespace Javax.Microedition.Khronos.Opengles
{
	public interface IGL10 { }
	sealed class GL10 : IGL10 { }
}

namespace Android.Opengl
{
	public enum Rendermode { WhenDirty = 0, Continuously = 1 }

	/// <summary>
	/// Runs the renderer on its own thread with a real GLES2 context (the system's EGL, surfaceless
	/// platform, a pbuffer of the view's size; run with EGL_PLATFORM=surfaceless). The surface is
	/// made once the view has a size; frames are drawn on RequestRender (or continuously).
	/// Without EGL the renderer is never called.
	/// </summary>
	public class GLSurfaceView : Android.Views.View
	{
		IRenderer renderer;
		IEGLContextFactory factory;
		Thread thread;
		readonly AutoResetEvent wake = new AutoResetEvent(false);
		readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
		volatile int width, height;
		volatile bool renderRequested, quit;

		public GLSurfaceView(Context context) : base(context) { }

		public bool PreserveEGLContextOnPause { get; set; }
		public Rendermode RenderMode { get; set; } = Rendermode.Continuously;
		/// <summary>Set when EGL could not give a context; the message says why.</summary>
		public string EglFailure { get; private set; }
		/// <summary>Frames drawn so far.</summary>
		public int FrameCount { get; private set; }

		/// <summary>
		/// The sizes are ignored in this stub, and Run picks the same config whatever is passed,
		/// whereas Android's GLSurfaceView chooses an EGL config that matches these channel, depth
		/// and stencil sizes.
		/// </summary>
		public void SetEGLConfigChooser(int red, int green, int blue, int alpha, int depth, int stencil) { }
		/// <summary>
		/// Ignored in this stub; Android uses this version to create its default context. Here Run
		/// asks for the same context whether or not this is called.
		/// </summary>
		public void SetEGLContextClientVersion(int version) { }
		public void SetEGLContextFactory(IEGLContextFactory factory) => this.factory = factory;

		/// <summary>
		/// Each call starts a new render thread, and nothing stops the previous one, while Android
		/// throws IllegalStateException when setRenderer is called a second time.
		/// </summary>
		public void SetRenderer(IRenderer renderer)
		{
			this.renderer = renderer;
			Start();
		}

		void Start()
		{
			quit = false;
			thread = new Thread(Run) { IsBackground = true, Name = "GLThread" };
			thread.Start();
		}

		/// <summary>Removed from its parent: the context goes (through the factory); added again: a new one comes.</summary>
		internal override void OnDetached() { quit = true; wake.Set(); }
		internal override void OnAttached() { if (renderer != null && thread != null && !thread.IsAlive) Start(); else quit = false; }

		/// <summary>Draws the last GL frame into the host's rendering of the screen.</summary>
		protected override void OnDraw(Android.Graphics.Canvas canvas)
		{
			var frame = CaptureFrame();
			if (frame != null) { canvas.DrawBitmap(frame, 0, 0, Width, Height); frame.Recycle(); }
		}

		public void RequestRender() { renderRequested = true; wake.Set(); }

		/// <summary>Runs an action on the render thread with the context current.</summary>
		public void QueueEvent(Action action) { queue.Enqueue(action); wake.Set(); }

		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);
			width = w; height = h; renderRequested = true; wake.Set();
		}

		void Run()
		{
			IntPtr dpy = IntPtr.Zero, surface = IntPtr.Zero;
			EGLDisplay display = null; EGLConfig config = null; EGLContext context = null;
			var egl = new Egl(); var gl = new GL10();
			int surfW = 0, surfH = 0;
			bool created = false;
			try
			{
				while (!quit)
				{
					wake.WaitOne(RenderMode == Rendermode.Continuously ? 16 : Timeout.Infinite);
					if (quit || width <= 0 || height <= 0) continue;
					if (context == null)
					{
						dpy = Egl.eglGetPlatformDisplay(0x31DD, IntPtr.Zero, IntPtr.Zero);
						if (dpy == IntPtr.Zero) dpy = Egl.eglGetDisplay(IntPtr.Zero);
						if (dpy == IntPtr.Zero || !Egl.eglInitialize(dpy, out _, out _)) throw new InvalidOperationException("eglInitialize failed: 0x" + Egl.eglGetError().ToString("X"));
						Egl.eglBindAPI(0x30A0);
						var configs = new IntPtr[1];
						if (!Egl.eglChooseConfig(dpy, new[] { 0x3033, 0x0001, 0x3040, 0x0004, 0x3024, 8, 0x3023, 8, 0x3022, 8, 0x3021, 8, 0x3038 }, configs, 1, out var n) || n < 1)
							throw new InvalidOperationException("eglChooseConfig failed: 0x" + Egl.eglGetError().ToString("X"));
						display = new EGLDisplay(dpy); config = new EGLConfig(configs[0]);
						context = factory != null ? factory.CreateContext(egl, display, config) : egl.EglCreateContext(display, config, EGL10.EglNoContext, new[] { 0x3098, 2, 0x3038 });
						if (context == null || context.Handle == IntPtr.Zero) throw new InvalidOperationException("eglCreateContext failed: 0x" + Egl.eglGetError().ToString("X"));
						surfW = surfH = 0;
					}
					if (surfW != width || surfH != height)
					{
						if (surface != IntPtr.Zero) { Egl.eglMakeCurrent(dpy, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero); Egl.eglDestroySurface(dpy, surface); }
						surfW = width; surfH = height;
						surface = Egl.eglCreatePbufferSurface(dpy, config.Handle, new[] { 0x3057, surfW, 0x3056, surfH, 0x3038 });
						if (surface == IntPtr.Zero || !Egl.eglMakeCurrent(dpy, surface, surface, context.Handle)) throw new InvalidOperationException("eglMakeCurrent failed: 0x" + Egl.eglGetError().ToString("X"));
						GlBinding.MakeCurrent(context.Handle);
						if (!created) { created = true; renderer?.OnSurfaceCreated(gl, config); }
						renderer?.OnSurfaceChanged(gl, surfW, surfH);
						renderRequested = true;
					}
					while (queue.TryDequeue(out var action)) action();
					if (renderRequested || RenderMode == Rendermode.Continuously)
					{
						renderRequested = false;
						renderer?.OnDrawFrame(gl);
						GlBinding.Finish();
						FrameCount++;
					}
				}
				if (context != null) { if (factory != null) factory.DestroyContext(egl, display, context); else egl.EglDestroyContext(display, context); }
			}
			catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is InvalidOperationException)
			{
				EglFailure = e.Message;
				Android.Util.Log.Debug("GLSurfaceView", "no GL: " + e.Message);
			}
			finally
			{
				if (dpy != IntPtr.Zero)
				{
					Egl.eglMakeCurrent(dpy, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
					if (surface != IntPtr.Zero) Egl.eglDestroySurface(dpy, surface);
				}
			}
		}

		/// <summary>Reads the last frame back (RGBA, top row first) on the render thread; null without GL.</summary>
		public Android.Graphics.Bitmap CaptureFrame()
		{
			if (EglFailure != null || FrameCount == 0 || quit) return null;
			Android.Graphics.Bitmap result = null;
			using var done = new ManualResetEventSlim();
			QueueEvent(() => { try { result = GlBinding.ReadPixels(width, height); } finally { done.Set(); } });
			return done.Wait(TimeSpan.FromSeconds(10)) ? result : null;
		}

		public interface IRenderer
		{
			void OnSurfaceCreated(IGL10 gl, EGLConfig config);
			void OnSurfaceChanged(IGL10 gl, int width, int height);
			void OnDrawFrame(IGL10 gl);
		}

		public interface IEGLContextFactory
		{
			EGLContext CreateContext(IEGL10 egl, EGLDisplay display, EGLConfig eglConfig);
			void DestroyContext(IEGL10 egl, EGLDisplay display, EGLContext context);
		}
	}

	/// <summary>Hands the current EGL context to the GL bindings, so the app's GL calls reach the driver.</summary>
	static class GlBinding
	{
		static OpenTK.Graphics.GraphicsContext tk;

		internal static void MakeCurrent(IntPtr context)
		{
			if (tk != null) return;
			tk = new OpenTK.Graphics.GraphicsContext(new OpenTK.ContextHandle(context), name => Egl.eglGetProcAddress(name), () => new OpenTK.ContextHandle(Egl.eglGetCurrentContext()));
		}

		internal static void Finish() => OpenTK.Graphics.ES20.GL.Finish();

		internal static Android.Graphics.Bitmap ReadPixels(int w, int h)
		{
			var bitmap = Android.Graphics.Bitmap.CreateBitmap(w, h, Android.Graphics.Bitmap.Config.Argb8888);
			var rows = new byte[w * h * 4];
			OpenTK.Graphics.ES20.GL.ReadPixels(0, 0, w, h, OpenTK.Graphics.ES20.PixelFormat.Rgba, OpenTK.Graphics.ES20.PixelType.UnsignedByte, rows);
			var ptr = bitmap.Sk.GetPixels();
			for (int y = 0; y < h; y++) Marshal.Copy(rows, (h - 1 - y) * w * 4, ptr + y * bitmap.Sk.RowBytes, w * 4);
			return bitmap;
		}
	}
}
