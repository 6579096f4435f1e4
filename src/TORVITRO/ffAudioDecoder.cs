/*
 * Decodes compressed audio packets with ffmpeg into one reusable frame and copies the samples out.
 * The constructor reads the codec context as a struct and allocates the frame. It registers the
 * frame with the base class's disposables, so Dispose frees it. Callers pass packets to
 * DecodePacket until it returns true, then call CopyFrame. CopyFrame packs the decoded samples
 * into one plane of an ffFrame stamped with the packet's pts.
 */
using System;

namespace TORVITRO
{
    /// <summary>
    /// ffmpegで音声をデコードする
    /// </summary>
    public class ffAudioDecoder : ffDecoder
    {
        private readonly ff.AVCodecContext codecContext;
        private IntPtr pCodecContext;

        private readonly ffUniquePtr<IntPtr> uFrame;

        /// <summary>
        /// 周波数
        /// </summary>
        public int Frequency { get { return this.codecContext.sample_rate; } }

        /// <summary>
        /// ffmpegで音声をデコードする
        /// </summary>
        /// <param name="pCodecContext"></param>
        public ffAudioDecoder(IntPtr pCodecContext)
        {
            this.pCodecContext = pCodecContext;

            // 構造体として読む
            this.codecContext = ff.ToAVCodecContext(pCodecContext);

            var frame = ff.av_frame_alloc();
            // A failed allocation throws here rather than leaving a zero frame pointer.
            if (frame == IntPtr.Zero) throw new Exception("Allocating an AVFrame structure failed");
            this.uFrame = new ffUniquePtr<IntPtr>(frame, (it) => ff.av_frame_free(ref it));
            this.Disposables.Add(this.uFrame);
        }

        /// <summary>
        /// This is only updated when a frame is produced, so CopyFrame uses the pts of the packet
        /// that completed the latest frame.
        /// </summary>
        private long packetPts;
        /// <summary>
        /// 取得したパケットからフレームを取得を試みます
        /// </summary>
        /// <param name="pPacket"></param>
        /// <returns></returns>
        public override bool DecodePacket(IntPtr pPacket)
        {
            var got_frame = 0;
            int ret = ff.avcodec_decode_audio4(this.pCodecContext, this.uFrame.Value, ref got_frame, pPacket);
            if (ret >= 0 && got_frame == 1)
            {
                // 構造体として読み込む
                var packet = ff.ToAVPacket(pPacket);
                // フレームへパケットのptsを記録
                this.packetPts = packet.pts;
            }
            // Decode errors are not thrown; the result depends only on got_frame.
            return got_frame == 1;
        }

        /// <summary>
        /// FFFrameへ格納する
        /// </summary>
        /// <param name="frame"></param>
        public override void CopyFrame(ffFrame frame)
        {
            // 構造体として読む
            var avFrame = ff.ToAVFrame(this.uFrame.Value);

            var bytes_per_sample = ff.av_get_bytes_per_sample(avFrame._audio_format);

            // フレームへ情報を格納
            frame.SetPlanesCount(1);
            // The packet pts is taken directly as milliseconds, with no time-base conversion.
            frame.SetFrameInfo(avFrame.nb_samples, 1, TimeSpan.FromMilliseconds(this.packetPts), avFrame._audio_format);

            var plane = frame.GetPlane(0);

            // The plane is sized from the frame's sample count, a height of 1 and the per-sample
            // byte width of its format.
            plane.Alloc(avFrame.nb_samples, 1, bytes_per_sample);
            plane.FillFrom(avFrame.data, avFrame.linesize);
        }
    }
}
