/*
 * Decodes compressed video packets with FFmpeg into a single AVFrame that is reused for every
 * packet, then copies the picture into an ffFrame. DecodePacket must report a finished picture
 * before CopyFrame reads it, and the presentation timestamp of the packet that finished it is kept
 * for that copy. The AVFrame is freed through the base class's Disposables. A static helper
 * converts a three-plane frame to RGB with swscale, using a conversion context that the caller
 * keeps.
 */
using System;

namespace TORVITRO
{
    public class ffSoftwareDecoder : ffDecoder
    {
        IntPtr pCodecContext;
        IntPtr pFrame;
        Int64 packetPts;

        public ffSoftwareDecoder(IntPtr pCodecContext)
        {
            // Registering OnDispose here makes disposing the decoder free the AVFrame. The codec
            // context passed in is never freed by this class.
            Disposables.Add(
                System.Reactive.Disposables.Disposable.Create(OnDispose));

            this.pCodecContext = pCodecContext;

            pFrame = ff.av_frame_alloc();
            if (pFrame == IntPtr.Zero)
                throw new Exception("Allocating an AVFrame structure failed");
        }

        void OnDispose()
        {
            // The null reset below makes repeated disposal harmless.
            if (pFrame != IntPtr.Zero)
                ff.av_frame_free(ref pFrame);

            pFrame = IntPtr.Zero;
        }

        public override bool DecodePacket(IntPtr pPacket)
        {
            int gotPicture = 0;

            var ret = ff.avcodec_decode_video2(pCodecContext, pFrame, ref gotPicture, pPacket);

            // The pts is recorded only when a picture is finished, so CopyFrame stamps the frame
            // with the packet that completed it.
            if (gotPicture == 1)
            {
                var packet = ff.ToAVPacket(pPacket);
                packetPts = packet.pts;
            }

            return gotPicture == 1;
        }

        public static void ConvertFrame(ffFrame frame,
            int width0,
            int height0,
            int stride0,
            IntPtr ptr0,
            int format0,
            ref IntPtr pSwsContext)
        {

            ff.AVPixelFormat format;
            // 565 selects RGB565LE and 24 selects RGB24. Any other value, such as 32, gives RGBA.
            if (format0 == 565)
                format = ff.AVPixelFormat.AV_PIX_FMT_RGB565LE;
            else if (format0 == 24)
                format = ff.AVPixelFormat.AV_PIX_FMT_RGB24;
            else
                format = ff.AVPixelFormat.AV_PIX_FMT_RGBA;

            // The context is created on the first call with that call's sizes and formats, and
            // later calls reuse it as is. The caller owns it through the ref parameter.
            if (pSwsContext == IntPtr.Zero)
            {
                pSwsContext = ff.sws_getContext(
                    frame.Width, frame.Height, frame.avPixFormat,
                    width0, height0, format,
                    1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }


            if (pSwsContext == IntPtr.Zero)
                throw new Exception("Cannot initialize the conversion context!");

            // Only frames with three planes are converted. For any other frame the call returns
            // without writing to ptr0.
            if (frame.GetPlanesCount() == 3)
            {
                ffFrame.Plane coPixels = frame.GetPlane(0);
                ffFrame.Plane cbPixels = frame.GetPlane(1);
                ffFrame.Plane crPixels = frame.GetPlane(2);

                ff.sws_scale(pSwsContext,
                    new IntPtr[] { coPixels.Bytes, cbPixels.Bytes, crPixels.Bytes, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero },
                    new int[] { coPixels.Width / coPixels.BytesPerPixel, cbPixels.Width / cbPixels.BytesPerPixel, crPixels.Width / crPixels.BytesPerPixel, 0, 0, 0 },
                    0, frame.Height,
                    new IntPtr[] { ptr0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero },
                    new int[] { stride0, 0, 0, 0, 0, 0 });

            }

        }

        public override void CopyFrame(ffFrame frame)
        {
            var pic = ff.ToAVFrame(pFrame);
            // The packet pts is used as a count of milliseconds.
            frame.SetFrameInfo(pic.width, pic.height, TimeSpan.FromMilliseconds(packetPts), pic.format);
            frame.CopyYUVpFrom(pic);
        }
    }
}
