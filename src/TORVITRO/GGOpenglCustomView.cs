/*
 * Hosts an OpenGL ES surface inside a GGView and exposes its lifecycle as events measured in
 * density-independent units. The native view reports creation, each frame and destruction in
 * pixels. This class divides those sizes by the screen density before raising Created and Drawing.
 * It also owns one GGOpenglGraphics, which exists from creation until destruction and wraps each
 * frame between BeginScene and EndScene.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using OpenTK.Graphics.ES20;
using System;
using System.Drawing;
using TextureParameterName = OpenTK.Graphics.ES20.TextureParameterName;

namespace TORVITRO
{
    public class GGOpenglCustomView : GGView
    {
        private GGOpenglCustomNativeView nativeView;
        private readonly float density;
        /// <summary>
        /// Subscriptions are forwarded straight to the native view, which raises the touch events
        /// itself.
        /// </summary>
        public event Action<GGTouch[]> Touching
        {
            add => nativeView.Touching += value;
            remove => nativeView.Touching -= value;
        }

        public event Action<float, float> Created = null;
        public event Action Destroying = null;
        public event Action<float, float, Graphics> Drawing = null;


        private GGOpenglGraphics graphics = null;

        public GGOpenglCustomView(float width, float height) : base(width, height)
        {
            density = GGDirector.Instance.Density;
            nativeView = new(Context);
            nativeView.InitOpenglView();

            nativeView.Created += NativeView_Created;
            nativeView.Drawing += NativeView_Drawing;
            nativeView.Destroying += NativeView_Destroying;
        }

        protected override View CreateAndroidView() => nativeView;

        private void NativeView_Created(int width, int height)
        {
            // Reused if it already exists; a new one is made only after a prior destroy has
            // cleared it.
            if (graphics == null) graphics = new();
            GGUtils.CallEvent(Created, width / density, height / density);
        }

        private void NativeView_Destroying()
        {
            // Handlers run before the graphics object is disposed, so they can still release
            // resources tied to it.
            GGUtils.CallEvent(Destroying);
            graphics.Dispose();
            graphics = null;
        }

        private void NativeView_Drawing(int width, int height)
        {
            // Each frame resets the viewport to the full surface in pixels and clears it to opaque
            // black before handlers draw.
            GL.Viewport(0, 0, width, height);
            GL.ClearColor(0,0, 0, 1);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            GL.Disable(EnableCap.DepthTest);
            GL.CullFace(CullFaceMode.FrontAndBack);
           
            graphics.BeginScene(width, height, density);
            GGUtils.CallEvent(Drawing, width / density, height / density, graphics);
            graphics.EndScene();
        }

     
        public void RequestRender() => nativeView.RequestRender();
    }

}
