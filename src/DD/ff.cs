/*
 * Binds the FFmpeg libraries by their shared-object names and keeps the older decode calls working
 * on top of the send/receive API. Native structs are read by copying them out with
 * Marshal.PtrToStructure at fixed byte offsets, so each offset must match the layout of the
 * library that is loaded. A player allocates frames and packets, reads packets with av_read_frame,
 * and decodes them through avcodec_decode_video2 or avcodec_decode_audio4. It then releases the
 * codec context that ToAVStream made with avcodec_close.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// FFmpeg 5.1 (libavformat 59, libavcodec 59, libavutil 57, libswscale 6). The calls of the older
/// API that the players use keep their names here and do the 5.1 work.
/// </summary>
public static unsafe class ff
{
	const string avformat = "libavformat.so.59";
	const string avcodec = "libavcodec.so.59";
	const string avutil = "libavutil.so.57";
	const string swscale = "libswscale.so.6";

	/// <summary>
	/// Return code that means the decoder wants more input, or must hand out frames first.
	/// </summary>
	const int AVERROR_EAGAIN = -11;

	public enum AVPixelFormat
	{
		AV_PIX_FMT_YUV420P = 0,
		AV_PIX_FMT_RGB24 = 2,
		AV_PIX_FMT_YUVJ420P = 12,
		AV_PIX_FMT_RGBA = 26,
		AV_PIX_FMT_YUVA420P = 33,
		AV_PIX_FMT_RGB565LE = 37,
	}

	public enum AVSampleFormat
	{
		AV_SAMPLE_FMT_S16 = 1,
	}

	/// <summary>
	/// Only the fields in use are declared; the rest of the native struct is never read through
	/// this type.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct AVFormatContext
	{
		[FieldOffset(44)] public uint nb_streams;
		[FieldOffset(48)] public IntPtr streams;
	}

	/// <summary>
	/// 5.x streams have no codec context, only codecpar: ToAVStream makes the context from it,
	/// and avcodec_close frees it.
	/// </summary>
	public struct AVStream
	{
		public IntPtr codec;
	}

	[StructLayout(LayoutKind.Explicit)]
	public struct AVCodecContext
	{
		[FieldOffset(12)] public int codec_type;
		[FieldOffset(24)] public int codec_id;
		[FieldOffset(56)] public long bit_rate;
		[FieldOffset(88)] public IntPtr extradata;
		[FieldOffset(96)] public int extradata_size;
		[FieldOffset(116)] public int width;
		[FieldOffset(120)] public int height;
		[FieldOffset(352)] public int sample_rate;
	}

	/// <summary>
	/// The whole of 5.1's size, as packets are allocated by it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 104)]
	public struct AVPacket
	{
		public IntPtr buf;
		public long pts;
		public long dts;
		public IntPtr data;
		public int size;
		public int stream_index;
		public int flags;
	}

	[StructLayout(LayoutKind.Explicit)]
	public struct AVFrame
	{
		[FieldOffset(0)] public IntPtr data;
		[FieldOffset(8)] public IntPtr data1;
		[FieldOffset(16)] public IntPtr data2;
		[FieldOffset(64)] public int linesize;
		[FieldOffset(68)] public int linesize1;
		[FieldOffset(72)] public int linesize2;
		[FieldOffset(104)] public int width;
		[FieldOffset(108)] public int height;
		[FieldOffset(112)] public int nb_samples;
		/// <summary>
		/// The same native field serves as the pixel format for video frames and, through
		/// _audio_format below, as the sample format for audio frames.
		/// </summary>
		[FieldOffset(116)] public AVPixelFormat format;
		/// <summary>format of an audio frame</summary>
		[FieldOffset(116)] public AVSampleFormat _audio_format;
	}

	#region libavformat

	/// <summary>Formats register themselves since 4.0.</summary>
	public static void av_register_all() { }

	[DllImport(avformat)] public static extern int avformat_network_init();
	[DllImport(avformat)] public static extern IntPtr avformat_alloc_context();
	[DllImport(avformat)] public static extern int avformat_open_input(ref IntPtr ps, string url, IntPtr fmt, IntPtr options);
	[DllImport(avformat)] public static extern int avformat_find_stream_info(IntPtr ic, IntPtr options);
	[DllImport(avformat)] public static extern void avformat_close_input(ref IntPtr s);
	[DllImport(avformat)] public static extern int av_read_frame(IntPtr s, IntPtr pkt);

	#endregion

	#region libavcodec

	[DllImport(avcodec)] public static extern IntPtr avcodec_find_decoder(int id);
	[DllImport(avcodec)] public static extern int avcodec_open2(IntPtr avctx, IntPtr codec, ref IntPtr options);
	[DllImport(avcodec)] static extern IntPtr avcodec_alloc_context3(IntPtr codec);
	[DllImport(avcodec)] static extern void avcodec_free_context(ref IntPtr avctx);
	[DllImport(avcodec)] static extern int avcodec_parameters_to_context(IntPtr avctx, IntPtr par);
	[DllImport(avcodec)] static extern int avcodec_send_packet(IntPtr avctx, IntPtr pkt);
	[DllImport(avcodec)] static extern int avcodec_receive_frame(IntPtr avctx, IntPtr frame);
	[DllImport(avcodec)] static extern void av_packet_unref(IntPtr pkt);

	/// <summary>
	/// Frees the context that ToAVStream made.
	/// </summary>
	public static int avcodec_close(IntPtr avctx)
	{
		// The context is freed through a copy of the caller's pointer, so the caller's variable
		// still holds the old address and must not be used again.
		avcodec_free_context(ref avctx);
		return 0;
	}

	public static int avcodec_decode_video2(IntPtr avctx, IntPtr frame, ref int gotPicture, IntPtr pkt) =>
		Decode(avctx, frame, ref gotPicture, pkt);

	public static int avcodec_decode_audio4(IntPtr avctx, IntPtr frame, ref int gotFrame, IntPtr pkt) =>
		Decode(avctx, frame, ref gotFrame, pkt);

	/// <summary>
	/// Sends the packet and takes at most one frame out, so the decoder holds back no more than
	/// its own delay.
	/// </summary>
	static int Decode(IntPtr avctx, IntPtr frame, ref int gotFrame, IntPtr pkt)
	{
		gotFrame = 0;
		int ret = avcodec_send_packet(avctx, pkt);
		// A send that returns EAGAIN does not stop the call; any other error is returned at once
		// with gotFrame left at 0.
		if (ret < 0 && ret != AVERROR_EAGAIN) return ret;
		ret = avcodec_receive_frame(avctx, frame);
		if (ret >= 0) gotFrame = 1;
		// EAGAIN from receiving means no frame yet and becomes 0, so callers see success with
		// gotFrame 0; a decoded frame returns its non-negative code with gotFrame 1.
		return ret == AVERROR_EAGAIN ? 0 : ret;
	}

	public static void av_free_packet(IntPtr pkt) => av_packet_unref(pkt);

	#endregion

	#region libavutil

	[DllImport(avutil)] public static extern IntPtr av_frame_alloc();
	[DllImport(avutil)] public static extern void av_frame_free(ref IntPtr frame);
	[DllImport(avutil)] public static extern int av_get_bytes_per_sample(AVSampleFormat sample_fmt);
	[DllImport(avutil)] static extern int av_strerror(int errnum, byte* errbuf, IntPtr errbuf_size);

	public static string av_strerror_helper(int err)
	{
		// The message is written null-terminated into 256 stack bytes and copied out as an ANSI
		// string before the buffer goes away.
		var buffer = stackalloc byte[256];
		av_strerror(err, buffer, 256);
		return Marshal.PtrToStringAnsi((IntPtr)buffer);
	}

	#endregion

	#region libswscale

	[DllImport(swscale)]
	public static extern IntPtr sws_getContext(int srcW, int srcH, AVPixelFormat srcFormat, int dstW, int dstH, AVPixelFormat dstFormat,
		int flags, IntPtr srcFilter, IntPtr dstFilter, IntPtr param);
	[DllImport(swscale)]
	public static extern int sws_scale(IntPtr c, IntPtr[] srcSlice, int[] srcStride, int srcSliceY, int srcSliceH, IntPtr[] dst, int[] dstStride);

	#endregion

	/// <summary>
	/// The arguments keep memcpy's destination-first order; count serves both as the byte count and
	/// as the destination size given to MemoryCopy.
	/// </summary>
	public static void memcpy(IntPtr dst, IntPtr src, int count) =>
		Buffer.MemoryCopy((void*)src, (void*)dst, count, count);

	/// <summary>
	/// Each of these copies the native struct into a managed value, so later native changes are not
	/// seen until it is read again.
	/// </summary>
	public static AVPacket ToAVPacket(this IntPtr p) => Marshal.PtrToStructure<AVPacket>(p);
	public static AVFrame ToAVFrame(IntPtr p) => Marshal.PtrToStructure<AVFrame>(p);
	public static AVCodecContext ToAVCodecContext(IntPtr p) => Marshal.PtrToStructure<AVCodecContext>(p);

	/// <summary>
	/// Makes the stream's codec context from its codecpar (at 208 in 5.1's AVStream).
	/// </summary>
	public static AVStream ToAVStream(IntPtr p)
	{
		// Every call allocates a new context, so each call needs its own avcodec_close.
		var codec = avcodec_alloc_context3(IntPtr.Zero);
		avcodec_parameters_to_context(codec, Marshal.ReadIntPtr(p, 208));
		return new AVStream { codec = codec };
	}
}
