/*
 * Holds decoded video and audio frames in unmanaged plane buffers, demuxes a media source through
 * the ff bindings into per-stream packet queues, and wraps OpenAL calls for sounds played from one
 * buffer by several sources. ffVideoSource is built by FromUriAsync, which runs Connect to open
 * the input, pick the streams and create decoders. After that, one caller loops on ReadFrame to
 * fill the video and audio queues while another drains them with DecodeFrame or DecodeAudioFrame
 * and then CopyFrame into an ffFrame. The two queues are shared between these callers and guarded
 * by locking the lists themselves. An ffFrame owns its plane memory until SetPlanesCount shrinks
 * it or Dispose runs, and Swap moves that ownership to another frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;
using Android.Media;
using System.Drawing;

/// <summary>
/// A frame is described by Type, Width, Height and PTS, which a SetFrameInfo overload sets, and its
/// pixel or sample bytes sit in a list of planes. The Copy methods size the planes from Width and
/// Height, so SetFrameInfo has to run first unless the Copy method sets the size itself.
/// </summary>
public sealed class ffFrame : IDisposable
{
	public enum Types
	{
		Empty,
		YUVn,
		YUVp,
		YUV420v,
		AudioSigned16,
	}
	/// <summary>
	/// Each plane owns an unmanaged block. Shrinking the list through SetPlanesCount frees the
	/// blocks it drops. Swap exchanges the whole list with another frame.
	/// </summary>
	List<Plane> planes = new List<Plane>();

	public Types Type { get; private set; }

	/// <summary>
	/// Plane memory comes from AllocHGlobal and is returned only by Delete. Size is the allocated
	/// capacity in bytes, which can be larger than Width * Height * BytesPerPixel after the plane
	/// is reused for a smaller image.
	/// </summary>
	public class Plane
	{
		public IntPtr Bytes { get; private set; }
		public int Size { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int BytesPerPixel { get; private set; }

		/// <summary>
		/// Reallocates only when the new image needs more bytes than the block already holds. For
		/// example, after a 1920x1080x1 image (2073600 bytes), a 640x480 image reuses the same
		/// block, and Size stays 2073600 while Width and Height change.
		/// </summary>
		internal void Alloc(int width, int height, int bytesPerPixel)
		{
			int newSize = width * height * bytesPerPixel;
			if (Bytes == IntPtr.Zero)
			{
				Bytes = Marshal.AllocHGlobal(newSize);
				Size = newSize;
			}
			else if (newSize > Size)
			{
				Delete();
				Bytes = Marshal.AllocHGlobal(newSize);
				Size = newSize;
			}
			Width = width;
			Height = height;
			BytesPerPixel = bytesPerPixel;
		}

		/// <summary>
		/// Frees the block if there is one and zeroes every field, so a later Alloc starts fresh
		/// and a second Delete does nothing.
		/// </summary>
		internal void Delete()
		{
			if (Bytes != IntPtr.Zero) Marshal.FreeHGlobal(Bytes);
			Bytes = IntPtr.Zero;
			Size = 0;
			Width = 0;
			Height = 0;
			BytesPerPixel = 0;
		}

		/// <summary>
		/// Copies Height rows of Width * BytesPerPixel bytes from a source whose rows are stride
		/// bytes apart, and packs them tightly in the plane. When stride equals the row size, one
		/// memcpy covers the whole image. Otherwise each row is copied on its own and the padding
		/// is skipped. For example, Width 100 with 2 bytes per pixel gives 200-byte rows, and with
		/// a stride of 256 the 56 trailing bytes of each source row are left out.
		/// </summary>
		internal void FillFrom(IntPtr bytes, int stride)
		{
			int lineSize = Width * BytesPerPixel;
			TORVITRO.GGDebug.Assert(stride >= lineSize, "stride is too small");
			if (stride < lineSize) throw new ArgumentException("stride");
			if (lineSize == stride)
			{
				// copy all
				ff.memcpy(Bytes, bytes, lineSize * Height);
			}
			else
			{
				// line by line
				for (int y = 0; y < Height; y++)
				{
					ff.memcpy(Bytes + y * lineSize, bytes + y * stride, lineSize);
				}
			}
		}
	}

	public ff.AVPixelFormat avPixFormat { get; private set; }
	public int Width { get; private set; }
	public int Height { get; private set; }
	public DateTime PresentationTime { get; set; }
	public TimeSpan PTS { get; set; }
	/// <summary>
	/// A frame counts as empty when it has no planes, whatever Type, Width or Height still say.
	/// </summary>
	public bool IsEmpty { get { return GetPlanesCount() == 0; } }

	/// <summary>
	/// Frees all plane memory by shrinking the list to zero. The frame stays usable, and a later
	/// Copy call allocates again.
	/// </summary>
	public void Dispose()
	{
		SetPlanesCount(0);
	}

	public Plane GetPlane(int i)
	{
		return planes[i];
	}

	public int GetPlanesCount()
	{
		return planes.Count;
	}

	/// <summary>
	/// Grows the list with unallocated planes or frees and removes planes from the end, so planes
	/// kept at lower indexes keep their memory for reuse by Alloc.
	/// </summary>
	public void SetPlanesCount(int count)
	{
		for (int i = planes.Count; i < count; i++) planes.Add(new Plane());
		while (planes.Count > count)
		{
			int i = planes.Count - 1;
			planes[i].Delete();
			planes.RemoveAt(i);
		}
	}

	/// <summary>
	/// Maps a raw format code to a frame type. The two codes marked '420v' and '420f' both give
	/// YUV420v, three ff formats give YUVp, and any other code throws. Only this overload also
	/// stores avPixFormat.
	/// </summary>
	[Obsolete]
	public void SetFrameInfo(int width, int height, uint pixelFormat, TimeSpan pts)
	{
		var avPixFormat = (ff.AVPixelFormat)pixelFormat;
		this.avPixFormat = avPixFormat;
		if (pixelFormat == 875704438u /* '420v' */) Type = Types.YUV420v;
		else if (pixelFormat == 875704422u /* '420f' */) Type = Types.YUV420v;
		else if (avPixFormat == ff.AVPixelFormat.AV_PIX_FMT_YUV420P) Type = Types.YUVp;
		else if (avPixFormat == ff.AVPixelFormat.AV_PIX_FMT_YUVJ420P) Type = Types.YUVp;
		else if (avPixFormat == ff.AVPixelFormat.AV_PIX_FMT_YUVA420P) Type = Types.YUVp;
		else throw new Exception("Unknown pixel format " + pixelFormat.ToString());
		SetFrameInfoInternal(width, height, pts);
	}

	/// <summary>
	/// Accepts the three planar 4:2:0 ff formats as YUVp and throws NotSupportedException for any
	/// other format, leaving Type unchanged.
	/// </summary>
	public void SetFrameInfo(int width, int height, TimeSpan pts, ff.AVPixelFormat avformat)
	{
		if (avformat == ff.AVPixelFormat.AV_PIX_FMT_YUV420P) Type = Types.YUVp;
		else if (avformat == ff.AVPixelFormat.AV_PIX_FMT_YUVJ420P) Type = Types.YUVp;
		else if (avformat == ff.AVPixelFormat.AV_PIX_FMT_YUVA420P) Type = Types.YUVp;
		else throw new NotSupportedException("Not supported pixel format: " + avformat.ToString());
		SetFrameInfoInternal(width, height, pts);
	}

	/// <summary>
	/// Width and Height are stored as given even for audio. Only signed 16-bit samples are
	/// accepted.
	/// </summary>
	public void SetFrameInfo(int width, int height, TimeSpan pts, ff.AVSampleFormat sampleFormat)
	{
		if (sampleFormat == ff.AVSampleFormat.AV_SAMPLE_FMT_S16) Type = Types.AudioSigned16;
		else throw new Exception("Unknown sample format " + sampleFormat.ToString());
		SetFrameInfoInternal(width, height, pts);
	}

	/// <summary>
	/// Sets any type without checks, which lets the caller prepare a frame for a Copy method that
	/// asserts a specific Type.
	/// </summary>
	public void SetFrameInfo(int width, int height, TimeSpan pts, Types type)
	{
		Type = type;
		SetFrameInfoInternal(width, height, pts);
	}

	private void SetFrameInfoInternal(int width, int height, TimeSpan pts)
	{
		Width = width;
		Height = height;
		PTS = pts;
	}

	/// <summary>
	/// Exchanges Type, size, both time stamps and the plane list with the other frame, so plane
	/// memory changes owner without copying. Swapping a frame with itself returns at once.
	/// </summary>
	public void Swap(ffFrame other)
	{
		if (this == other) return;
		var aType = Type;
		Type = other.Type;
		other.Type = aType;
		var aWidth = Width;
		Width = other.Width;
		other.Width = aWidth;
		var aHeight = Height;
		Height = other.Height;
		other.Height = aHeight;
		var aPresentationTime = PresentationTime;
		PresentationTime = other.PresentationTime;
		other.PresentationTime = aPresentationTime;
		var aPTS = PTS;
		PTS = other.PTS;
		other.PTS = aPTS;
		var aPlanes = planes;
		planes = other.planes;
		other.planes = aPlanes;
	}

	/// <summary>
	/// Needs Width and Height set beforehand. It fills one full-size luma plane and two chroma
	/// planes of half width and half height, each copied row by row using the AVFrame's own line
	/// sizes.
	/// </summary>
	public void CopyYUVpFrom(ff.AVFrame frame)
	{
		TORVITRO.GGDebug.Assert(Type == Types.YUVp);
		SetPlanesCount(3);
		planes[0].Alloc(Width, Height, 1);
		planes[0].FillFrom(frame.data, frame.linesize);
		// Integer halving rounds down. For example, 1280x720 gives 640x360 chroma planes, and an
		// odd width of 1281 also gives 640.
		planes[1].Alloc(Width / 2, Height / 2, 1);
		planes[1].FillFrom(frame.data1, frame.linesize1);
		planes[2].Alloc(Width / 2, Height / 2, 1);
		planes[2].FillFrom(frame.data2, frame.linesize2);
	}

	/// <summary>
	/// Lays the frame out as a full-size luma plane and one interleaved chroma plane of half width
	/// with 2 bytes per pixel, so each chroma row holds Width bytes. The size comes from the
	/// frame's own Width and Height, set earlier through SetFrameInfo.
	/// </summary>
	public void CopyYUV420vFrom(int width, int height, int stride, IntPtr bytes0, IntPtr bytes1)
	{
		TORVITRO.GGDebug.Assert(Type == Types.YUV420v);
		SetPlanesCount(2);
		planes[0].Alloc(Width, Height, 1);
		// Source rows of both planes are stride bytes apart. For chroma, Width equals the
		// interleaved row size.
		planes[0].FillFrom(bytes0, stride);
		planes[1].Alloc(Width / 2, Height / 2, 2);
		planes[1].FillFrom(bytes1, stride);
	}

    /// <summary>
    /// Sets the size itself. Luma rows are the given stride apart, and chroma rows half of it.
    /// </summary>
    public void CopyYUVpFrom(int width, int height, int stride, IntPtr bytes0, IntPtr bytes1, IntPtr bytes2)
    {
		// Unlike the AVFrame overload, this one writes Width and Height before the planes are
		// sized, so a SetFrameInfo call is needed only to set Type.
		TORVITRO.GGDebug.Assert(Type == Types.YUVp);
		Width = width;
		Height = height;
		SetPlanesCount(3);
		planes[0].Alloc(Width, Height, 1);
		planes[0].FillFrom(bytes0, stride);
		planes[1].Alloc(Width / 2, Height / 2, 1);
		planes[1].FillFrom(bytes1, stride /2);
		planes[2].Alloc(Width / 2, Height / 2, 1);
		planes[2].FillFrom(bytes2, stride /2);
	}

	/// <summary>
	/// Converts a tiled semi-planar buffer into a packed YUV420v frame and sets Type itself. The
	/// luma tiles take stride * sliceHeight bytes, and the interleaved chroma tiles follow them in
	/// the same buffer of bytesSize bytes.
	/// </summary>
	public void CopyFromYUV420PackedSemiPlanar64x32(int width, int height, int stride, int sliceHeight, IntPtr bytes0, int bytesSize)
	{
		Type = ffFrame.Types.YUV420v;
		Width = width;
		Height = height;
		SetPlanesCount(2);
		planes[0].Alloc(Width, Height, 1);
		FillFrom64x32Tile2m8ka(Width, Height, stride, sliceHeight, planes[0].Bytes, bytes0);
		// The chroma region starts right after the luma slice. For example, with a stride of 1280
		// and a sliceHeight of 736, it begins 942080 bytes in.
		IntPtr bytes1 = TORVITRO.GGUtils_Shared.Add(bytes0, stride * sliceHeight);
		// The chroma slice height is whatever rows remain in the buffer, rounded down to a whole
		// tile height of 32. For example, with bytesSize / stride equal to 1110 and a sliceHeight
		// of 736, 374 rows remain and 352 are used.
		int sliceHeight1 = (bytesSize / stride - sliceHeight);
		sliceHeight1 = sliceHeight1 / 32 * 32;
		planes[1].Alloc(Width / 2, Height / 2, 2);
		// The chroma plane is read as Width bytes per row, each row holding interleaved pairs, and
		// as Height / 2 rows. It is written into the 2-byte-per-pixel plane allocated just above.
		FillFrom64x32Tile2m8ka(Width, Height / 2, stride, sliceHeight1, planes[1].Bytes, bytes1);
	}
	/// <summary>
	/// Copies a tiled source into a tightly packed destination of width bytes per row, in 64-byte
	/// pieces. A tile is 64 bytes wide and 32 rows tall, so it holds 0x800 (2048) bytes stored row
	/// after row. The source stride and slice height must be whole multiples of the tile size, and
	/// width must be a multiple of 64, as the x_in_tile assert requires.
	/// </summary>
	private void FillFrom64x32Tile2m8ka(int width, int height, int stride, int sliceHeight, IntPtr destination, IntPtr source)
	{
		TORVITRO.GGDebug.Assert(width <= stride);
		TORVITRO.GGDebug.Assert(height <= sliceHeight);
		TORVITRO.GGDebug.Assert(stride % 64 == 0);
		TORVITRO.GGDebug.Assert(sliceHeight % 32 == 0);

		// Maps a tile's place inside a group of eight (four columns in each of two tile rows) to
		// its storage order within that group.
		var tile2m8ka_xlist_ref = new [] { 0, 1, 6, 7, 2, 3, 4, 5 };

		// stride_h is the number of tile columns and sliceHeight_h the number of tile rows. Tile
		// rows are stored in pairs, so an odd row count leaves a last unpaired row that is handled
		// on its own below.
		var stride_h = stride / 64;
		var sliceHeight_h = sliceHeight / 32;
		var height_alignIsOdd = (sliceHeight_h % 2 == 1);
		var height_lastRowIndex = sliceHeight_h - 1;

		var bytesSize = stride * sliceHeight;
		var tilesCount = bytesSize / 64 / 32;

		// i is the destination offset of each 64-byte piece, and it stops at the last full piece
		// of the width * height area.
		for (int i = 0, ii = width * height - 64; i <= ii; i += 64)
		{
			// m is the byte column and y_h the pixel row of this piece. x_h and y_h_h are the tile
			// column and tile row, and x_in_tile and y_in_tile give the position inside the tile.
			int m = i % width;
			int y_h = i / width;
			int x_h = m / 64;
			int y_h_h = y_h / 32;

			int x_in_tile = m % 64;
			int y_in_tile = y_h % 32;
			int x_h_h = x_h / 4;
			int y_h_pair = y_h_h / 2;
			// Index 0..3 for the top tile row of a pair and 4..7 for the bottom row, taken from
			// the tile column modulo 4. For example, tile column 1 in an odd tile row gives 5.
			int tile_index = y_h_h % 2 * 4 + x_h % 4;

			int pos_x;

			int tile;

			// The unpaired last tile row has no partner row, so its tiles are numbered in plain
			// order, four per column group, without the remapping table.
			if (y_h_h == height_lastRowIndex && height_alignIsOdd)
            {
				// last row, and aligned height is not an even number
				pos_x = stride_h * 2 * y_h_pair + x_h_h * 4;
				tile = pos_x + tile_index;
			}
			else
			{
				// A pair of tile rows occupies stride_h * 2 tiles, and each group of four tile
				// columns takes eight tiles within it. For example, with width 128, the piece at i
				// = 64 is tile column 1, giving index 1, mapped to 1 at byte offset 2048. The
				// piece at i = 4096 (row 32) is index 4, mapped to tile 2 at byte offset 4096.
				pos_x = stride_h * 2 * y_h_pair + x_h_h * 8;
				tile = pos_x + tile2m8ka_xlist_ref[tile_index];
			}

			// The source byte offset is the start of the tile (2048 bytes each), plus 64 bytes for
			// each row inside the tile, plus the column inside the tile, which is always zero
			// here.
			int int_offset = tile * 0x800 + y_in_tile * 64 + x_in_tile;
			TORVITRO.GGDebug.Assert(x_in_tile == 0);
			TORVITRO.GGDebug.Assert(pos_x < tilesCount);
			TORVITRO.GGDebug.Assert(int_offset < bytesSize);
			ff.memcpy(TORVITRO.GGUtils_Shared.Add(destination, i), TORVITRO.GGUtils_Shared.Add(source, int_offset), 64);
		}
	}
}

/// <summary>
/// Connect must succeed before the read and decode methods are used, because they rely on the
/// format context and on decoder being set. FromUriAsync is the only way to build an instance.
/// </summary>
public class ffVideoSource : IDisposable
{
	private ff.AVStream[] streams;
	private nint pFormatContext = IntPtr.Zero;
	ff.AVCodecContext codecContext;
	ff.AVCodecContext audioCodecContext;
	/// <summary>
	/// Packets are unmanaged AVPacket blocks from NewPacket. A queued packet belongs to its list
	/// until a Decode method removes it and frees it, or Dispose frees it.
	/// </summary>
	public readonly List<IntPtr> pPackets = new List<IntPtr>();
	public readonly List<IntPtr> pAudioPackets = new List<IntPtr>();
	int videoStreamIndex = -1;
	int audioStreamIndex = -1;
	/// <summary>
	/// ReadFrame starts trimming a queue once it grows past these limits.
	/// </summary>
	const int PACKETS_MAX_LENGTH = 250;
	const int PACKETS_AUDIO_MAX_LENGTH = 250;
	TORVITRO.ffDecoder decoder;
	TORVITRO.ffAudioDecoder audioDecoder;

    static TORVITRO.GGSettings _settings = new TORVITRO.GGSettings(nameof(ffVideoSource));
    /// <summary>
    /// Saved in the settings under the property name. The default comes from a platform check when
    /// nothing is stored, and it is read only when Connect chooses the video decoder.
    /// </summary>
    public static bool UseHardwareDecoder
    {
        get { return _settings.GetBool(nameof(UseHardwareDecoder), TORVITRO.GGUtils_Shared.Platform(true, false)); }
        set { _settings.PutBool(nameof(UseHardwareDecoder), value); }
    }

    public int VideoWidth { get; private set; }
	public int VideoHeight { get; private set; }

	/// <summary>
	/// Shows the video queue fill and a marker for the software decoder. For example, "p:12/250;
	/// SW".
	/// </summary>
	public string StatusInfo { get => "p:" + pPackets.Count + "/" + PACKETS_MAX_LENGTH + (decoder is TORVITRO.ffSoftwareDecoder ? "; SW" : ""); }

	private ffVideoSource() { }
	/// <summary>
	/// Runs Connect on the given scheduler. Cancellation is checked only once, before Connect, and
	/// any failure disposes the half-built source before the exception is rethrown.
	/// </summary>
	public static async System.Threading.Tasks.Task <ffVideoSource> FromUriAsync(string uri, System.Threading.Tasks.TaskScheduler scheduler, System.Threading.CancellationToken ct)
	{
		await TORVITRO.GGUtils.GetAwaiter(scheduler);
		var ret = new ffVideoSource();
		try
		{
			ct.ThrowIfCancellationRequested();
			ret.Connect(uri);
			return ret;
		}
		catch
		{
			ret.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Opens the input, reads the stream info, chooses one video and one optional audio stream,
	/// then opens their codecs and creates the decoders. A missing or unusable video stream throws,
	/// while every audio problem is only traced and leaves audioDecoder null.
	/// </summary>
	void Connect(string path)
	{
		TORVITRO.GGDebug.Trace(path);

		if (path == null) throw new ArgumentNullException(nameof(path));

		// These setup calls run on every Connect, before the format context is allocated and
		// opened.
		ff.av_register_all();
		ff.avformat_network_init();
		pFormatContext = ff.avformat_alloc_context();
		ff.AVFormatContext formatContext;
		int res;
		using (TORVITRO.GGDebug.MeasureOne("avformat_open_input", 0d))
		{
			// avformat_open_input 
			res = ff.avformat_open_input(ref pFormatContext, path, IntPtr.Zero, 0);
		}
		if (res != 0) throw new Exception($"Couldn't open source ({res}, {ff.av_strerror_helper(res)})");

		// av_find_stream_info
		res = -1;
		int[] durations = new[] { 5000 };
		foreach (var duration_ms in durations)
		{
			using (TORVITRO.GGDebug.MeasureOne("av_find_stream_info", 0d))
			{
				if ((res = ff.avformat_find_stream_info(pFormatContext, IntPtr.Zero)) >= 0)
				{
					TORVITRO.GGDebug.Trace("duration_ms:" + duration_ms);
					break;
				}
			}
		}
		TORVITRO.GGDebug.Assert(res == 0, "av_find_stream_info err:" + res);
		if (res < 0) throw new Exception("Couldn't find stream information");

		// AVFormatContext.streams
		formatContext = GetFormatContext(pFormatContext);
		// The context holds a native array of nb_streams stream pointers. It is copied into
		// managed memory so that each stream and its codec context can be marshalled by index.
		nint[] streamPointers = new nint[formatContext.nb_streams];
		Marshal.Copy(formatContext.streams, streamPointers, 0, streamPointers.Length);
		streams = new ff.AVStream[formatContext.nb_streams];
		ff.AVCodecContext[] codecContexts = new ff.AVCodecContext[formatContext.nb_streams];
		for (int i = 0; i < streams.Length; i++)
		{
            streams[i] = ff.ToAVStream(streamPointers[i]);
            codecContexts[i] = ff.ToAVCodecContext(streams[i].codec);
            // When several streams share a type, the loop keeps the one with the highest index.
            if (codecContexts[i].codec_type == 0 /* AVMEDIA_TYPE_VIDEO */)
            {
                videoStreamIndex = i;
            }
            else if (codecContexts[i].codec_type == 1 /* AVMEDIA_TYPE_AUDIO */)
            {
                audioStreamIndex = i;
            }
		}
		if (videoStreamIndex == -1)
		{
			throw new Exception("Video stream not found");
		}
		codecContext = codecContexts[videoStreamIndex];
        if (codecContext.width <= 0 || codecContext.height <= 0)
        {
			throw new Exception($"Incorrect video frame size ({codecContext.width} x {codecContext.height})");
        }
		var codecPtr = ff.avcodec_find_decoder(codecContext.codec_id);
		if (codecPtr == IntPtr.Zero)
		{
			throw new Exception("Codec not found");
		}
		// Open codec
		var optionsDictionary = IntPtr.Zero;
		// The codec is opened on the stream's native codec pointer, not on the marshalled copy
		// held in codecContext, so the decoders and the Dispose cleanup use that same pointer.
		if (ff.avcodec_open2(streams[videoStreamIndex].codec, codecPtr, ref optionsDictionary) < 0)
		{
			throw new Exception("Could not open codec");
		}
		VideoWidth = codecContext.width;
		VideoHeight = codecContext.height;

        TORVITRO.GGDebug.Trace(VideoWidth + "x" + VideoHeight);
		
		// When the setting is on, a hardware decoder is tried through SafeCall. The software
		// decoder is created whenever decoder is still null afterwards, both when the setting is
		// off and when that attempt leaves it unset.
		if (UseHardwareDecoder) TORVITRO.GGUtils.SafeCall(() => decoder = new TORVITRO.ffHardwareDecoder(streams[videoStreamIndex].codec));
		if (decoder == null) decoder = new TORVITRO.ffSoftwareDecoder(streams[videoStreamIndex].codec);
        TORVITRO.GGDebug.Trace(decoder);

		// AUDIO
		if (audioStreamIndex >= 0)
		{
			audioCodecContext = codecContexts[audioStreamIndex];
			// Audio is used only when its codec context reports a positive bit rate and its
			// decoder can be found and opened. In every other case audioDecoder stays null, and
			// ReadFrame then drops audio packets.
			if (audioCodecContext.bit_rate > 0)
			{
				var audioCodecPtr = ff.avcodec_find_decoder(audioCodecContext.codec_id);
				if (audioCodecPtr != IntPtr.Zero)
				{
					var audioOptionsDictionary = IntPtr.Zero;
					if (ff.avcodec_open2(streams[audioStreamIndex].codec, audioCodecPtr, ref audioOptionsDictionary) >= 0)
					{
						audioDecoder = new TORVITRO.ffAudioDecoder(streams[audioStreamIndex].codec);
					}
					else
					{
						TORVITRO.GGDebug.Trace("Could not open AUDIO codec");
					}
				}
				else
				{
					TORVITRO.GGDebug.Trace("AUDIO codec not found");
				}
			}
			else
			{
				TORVITRO.GGDebug.Trace("AUDIO bit_rate is invalid");
			}
		}
		else
		{
			TORVITRO.GGDebug.Trace("AUDIO stream not found");
        }
    }

	/// <summary>
	/// Order: decoders, then the codecs of all streams, then the input, then queued packets under
	/// their locks. Fields are reset, so a second call does nothing more.
	/// </summary>
	public void Dispose()
	{
		TORVITRO.GGDebug.Trace();
		if (decoder != null) decoder.Dispose();
		decoder = null;
		if (audioDecoder != null) audioDecoder.Dispose();
		audioDecoder = null;
        // close the codec
        if (streams != null)
        {
			foreach (var stream in streams)
            {
				if (stream.codec != IntPtr.Zero) ff.avcodec_close(stream.codec);
            }
        }

       // close the video Source
        if (pFormatContext != IntPtr.Zero)
        {
            ff.avformat_close_input(ref pFormatContext);
        }
        pFormatContext = IntPtr.Zero;

        // Other threads may be dequeuing at this point, so each list is freed under the same lock
        // that ReadFrame and the Decode methods take.
        lock (pPackets)
		{
			pPackets.ForEach(DeletePacket);
			pPackets.Clear();
		}
		lock (pAudioPackets)
		{
			pAudioPackets.ForEach(DeletePacket);
			pAudioPackets.Clear();
		}
		streams = null;
	}

	/// <summary>
	/// These helpers marshal the context structure between native memory and a managed copy.
	/// Changes to the copy reach native memory only through PutFormatContext.
	/// </summary>
	static ff.AVFormatContext GetFormatContext(nint ptr) =>
		Marshal.PtrToStructure<ff.AVFormatContext>(ptr);
	static void PutFormatContext(nint ptr, ff.AVFormatContext data) =>
		Marshal.StructureToPtr(data, ptr, false);

	/// <summary>
	/// Reserves the size of the marshalled AVPacket plus 16 more bytes. Every block from here must
	/// go through DeletePacket exactly once.
	/// </summary>
	static IntPtr NewPacket() =>
		Marshal.AllocHGlobal(Marshal.SizeOf<ff.AVPacket>() + 16);
	/// <summary>
	/// Frees the packet's own data first and then the block that holds the packet structure,
	/// because the first call still reads that block.
	/// </summary>
	static void DeletePacket(IntPtr p)
	{
		ff.av_free_packet(p);
		Marshal.FreeHGlobal(p);
	}

	/// <summary>
	/// Returns false only for the -11 result. Any other read error throws, and the packet is always
	/// freed on failure. Video packets are queued, audio packets are queued only when an audio
	/// decoder exists, and all others are freed.
	/// </summary>
	public bool ReadFrame()
	{
		var packet = NewPacket();
		int packetReadResult = ff.av_read_frame(pFormatContext, packet);
		TORVITRO.GGDebug.Assert(packetReadResult == 0 || packetReadResult == -11 || packetReadResult == -541478725 /* AVERROR_EOF */, "av_read_frame, err:" + packetReadResult + ", " + ff.av_strerror_helper(packetReadResult));
		if (packetReadResult < 0)
		{
			DeletePacket(packet);
			if (packetReadResult == -11)
			{
				TORVITRO.GGDebug.Trace("av_read_frame, err:" + packetReadResult + ", " + ff.av_strerror_helper(packetReadResult));
				return false;
			}
			throw new Exception($"av_read_frame failed. ({packetReadResult}, {ff.av_strerror_helper(packetReadResult)})");
		}

		var pkt = ff.ToAVPacket(packet);
		if (TORVITRO.GGUtils_Shared.ToHexString(pkt.data, 5, "") == "0000000123")
		{
			DeletePacket(packet);
			TORVITRO.GGDebug.Trace("packet.data == 0000000123");
			throw new Exception("packet.data == 0000000123");
		}
		TORVITRO.GGDebug.Assert(pkt.buf != IntPtr.Zero, "packet.buf");
		TORVITRO.GGDebug.Assert(pkt.data != IntPtr.Zero, "packet.data");
		TORVITRO.GGDebug.Assert(pkt.dts >= 0, "packet.dts");
		TORVITRO.GGDebug.Assert(pkt.flags == 0 /* None */ || pkt.flags == 1 /*AVPKT_FLAG_KEY*/, "packet.flags");
		TORVITRO.GGDebug.Assert(pkt.pts >= 0, "packet.pts");
		TORVITRO.GGDebug.Assert(0 < pkt.size, "packet.size:" + pkt.size);
		TORVITRO.GGDebug.Assert(pkt.stream_index >= 0, "packet.stream_index");

		// Video packets are always queued. Once the queue goes past its limit, packets are dropped
		// in front of key-frame packets until the scan ends.
		if (videoStreamIndex == pkt.stream_index)
		{
			lock (pPackets)
			{
				pPackets.Add(packet);

				// filtering
				if (pPackets.Count > PACKETS_MAX_LENGTH)
				{
					TORVITRO.GGDebug.Trace("filtering start with pPackets.Count = " + pPackets.Count);
					// A single pass over the list. When the packet at ii is a key frame, the
					// packet just before it at i is freed and removed, which shifts the rest of
					// the list left before both indexes move on. The first packet is the only one
					// that can be removed on the first step.
					for (int i = 0, ii = 1; ii < pPackets.Count; i++, ii++)
					{
						var p2ptr = pPackets[ii];
						var p2 = ff.ToAVPacket(p2ptr);
						if (p2.flags == 1 /*AVPKT_FLAG_KEY*/)
						{
							DeletePacket(pPackets[i]);
							pPackets.RemoveAt(i);
						}
					}
					TORVITRO.GGDebug.Trace("filtering finished with pPackets.Count = " + pPackets.Count);
				}
			}
		}
		else if (audioStreamIndex == pkt.stream_index)
		{
			if (audioDecoder != null)
			{
				lock (pAudioPackets)
				{
					pAudioPackets.Add(packet);

					// filtering
					if (pAudioPackets.Count > PACKETS_AUDIO_MAX_LENGTH)
					{
						TORVITRO.GGDebug.Trace("filtering start with pAudioPackets.Count = " + pAudioPackets.Count);
						// Trims from the newest end down to 200 packets. For example, the 251st
						// packet triggers this loop, which frees the 51 most recently queued
						// packets, including the one just added.
						while (pAudioPackets.Count > PACKETS_AUDIO_MAX_LENGTH - 50)
						{
							DeletePacket(pAudioPackets.Last());
							pAudioPackets.RemoveAt(pAudioPackets.Count - 1);
						}
						TORVITRO.GGDebug.Trace("filtering finished with pAudioPackets.Count = " + pAudioPackets.Count);
					}
				}
			}
			else
			{
				DeletePacket(packet);
			}
		}
		else
		{
			DeletePacket(packet);
		}

		return true;
	}

	/// <summary>
	/// Takes the oldest video packet under the lock and decodes it outside the lock, so ReadFrame
	/// can keep queueing meanwhile. The packet is freed whatever the decode result, and an empty
	/// queue returns false.
	/// </summary>
	public bool DecodeFrame()
	{
		IntPtr packet;
		lock (pPackets)
		{
			if (pPackets.Count == 0) return false;
			packet = pPackets[0];
			pPackets.RemoveAt(0);
		}
		// Call CopyFrame only after a successful decode, to move the decoder's current picture
		// into an ffFrame.
		var success = decoder.DecodePacket(packet);
		DeletePacket(packet);
		return success;
	}

	public void CopyFrame(ffFrame frame)
	{
		decoder.CopyFrame(frame);
	}

	/// <summary>
	/// Returns 0 when no audio decoder exists, so callers can tell there is no audio track.
	/// </summary>
	public int GetAudioFrequency()
	{
		return audioDecoder != null ? audioDecoder.Frequency : 0;
	}

	public bool DecodeAudioFrame()
	{
		if (audioDecoder == null) return false;
		IntPtr packet;
		lock (pAudioPackets)
		{
			if (pAudioPackets.Count == 0) return false;
			packet = pAudioPackets[0];
			pAudioPackets.RemoveAt(0);
		}
		var success = audioDecoder.DecodePacket(packet);
		DeletePacket(packet);
		return success;
	}

	public void CopyAudioFrame(ffFrame frame)
	{
		if (audioDecoder == null) return;
		audioDecoder.CopyFrame(frame);
	}

	/// <summary>
	/// Each queue is checked under its own lock, one after the other, so the answer may already be
	/// out of date when the caller reads it.
	/// </summary>
	public bool HasPacketsToDecode()
    {
		lock (pPackets)
		{
			if (pPackets.Count > 0) return true;
		}
		lock (pAudioPackets)
		{
			if (pAudioPackets.Count > 0) return true;
		}
		return false;
	}
}

namespace DD
{
	/// <summary>
	/// Calls the OpenAL library directly through P/Invoke while using OpenTK enums for formats,
	/// parameters and states. The helpers below wrap the array-based entry points so that a single
	/// handle goes in and out.
	/// </summary>
	static class AL
    {
		[DllImport("libopenal.so", EntryPoint = "alGenSources", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void GenSources(int n, [Out] [MarshalAs(UnmanagedType.LPArray)] int[] sources);

		[DllImport("libopenal.so", EntryPoint = "alDeleteSources", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void DeleteSources(int n, [In][MarshalAs(UnmanagedType.LPArray)] int[] sources);

		[DllImport("libopenal.so", EntryPoint = "alSourcePlay", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void SourcePlay(int source);

		[DllImport("libopenal.so", EntryPoint = "alSourceStop", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void SourceStop(int source);

		[DllImport("libopenal.so", EntryPoint = "alSourceQueueBuffers", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void SourceQueueBuffers(int source,int n,[In, MarshalAs(UnmanagedType.LPArray)] int[] buffers);

		[DllImport("libopenal.so", EntryPoint = "alSourceUnqueueBuffers")]
		public static extern void SourceUnqueueBuffers(int source,int n, [Out, MarshalAs(UnmanagedType.LPArray)] int[] buffers);

		[DllImport("libopenal.so", EntryPoint = "alGetSourcei", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern void alGetSourcei(int handle,int param,[Out,MarshalAs(UnmanagedType.LPArray)] int[] value);

		[DllImport("libopenal.so", EntryPoint = "alSourcei", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern void alSourcei(int pHandle,int param,int value);

		[DllImport("libopenal.so", EntryPoint = "alSourcef", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern void alSourcef(int pHandle,int param,float value);

		[DllImport("libopenal.so", EntryPoint = "alBufferData", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void BufferData(int handle,OpenTK.Audio.OpenAL.ALFormat format,byte[] data, int length , int freq);

		[DllImport("libopenal.so", EntryPoint = "alBufferData", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void BufferData(int handle,OpenTK.Audio.OpenAL.ALFormat format,System.IntPtr data, int length , int freq);

		[DllImport("libopenal.so", EntryPoint = "alGenBuffers", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void GenBuffers(int n, [Out, MarshalAs(UnmanagedType.LPArray)] int[] buffers);

		[DllImport("libopenal.so", EntryPoint = "alDeleteBuffers", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern void DeleteBuffers(int n,[In, MarshalAs(UnmanagedType.LPArray)] int[] buffers);

		[DllImport("libopenal.so", EntryPoint = "alGetError", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern OpenTK.Audio.OpenAL.ALError GetError();

		/// <summary>
		/// A one-element array receives the generated handle, and the same pattern is used for
		/// buffers.
		/// </summary>
		public static int GenSource()
		{
			int[] sources = new int[1];
			GenSources(1,sources);
			return sources[0];
		}

		public static void DeleteSource(int source)
		{
			int[] sources = new[] {source};
			DeleteSources(1, sources);
		}

		public static void SourceQueueBuffer(int source, int buffer)
		{
			SourceQueueBuffers(source, 1, new int[] {buffer});
		}

		public static int SourceUnqueueBuffer(int source)
		{
			int[] buffers = new int[1];
			SourceUnqueueBuffers(source, 1, buffers);
			return buffers[0];
		}

        /// <summary>
        /// alGetSourcei writes through a pointer, so a one-element array stands in for the out
        /// value.
        /// </summary>
        public static void GetSource(int source, OpenTK.Audio.OpenAL.ALGetSourcei param , out int value)
		{
			int[] v = new int[1];
			alGetSourcei (source, (int)param, v);
			value = v [0];
		}

		public static OpenTK.Audio.OpenAL.ALSourceState GetSourceState(int handle)
		{
			var val = new int[1];
			alGetSourcei(handle, (int)OpenTK.Audio.OpenAL.ALGetSourcei.SourceState, val);
			return (OpenTK.Audio.OpenAL.ALSourceState)val[0];
		}

		/// <summary>
		/// OpenAL has no boolean setter, so the flag is passed to alSourcei as 1 or 0.
		/// </summary>
		public static void Source(int handle, OpenTK.Audio.OpenAL.ALSourceb param, bool value)
		{
			alSourcei(handle,(int)param,value?1:0);
		}

		public static void Source(int handle, OpenTK.Audio.OpenAL.ALSourcei param, int value)
		{
			alSourcei(handle, (int)param, value);
		}
		
		public static void Source(int handle, OpenTK.Audio.OpenAL.ALSourcef param, float value)
		{
			alSourcef(handle,(int)param,value);
		}

        public static int GenBuffer()
		{
			int[] buffers = new int[1];
			GenBuffers(1,buffers);
			return buffers[0];
		}

		public static void DeleteBuffer(int handle)
		{
			int[] buffers = new[] {handle};
			DeleteBuffers(1,buffers);
		}

		/// <summary>
		/// Only formats the enum value into a message, so every error code reads as unknown.
		/// </summary>
		public static string GetErrorString(OpenTK.Audio.OpenAL.ALError err)
		{
			return "Unknown error (" + err + ")";
		}
	}

	/// <summary>
	/// One shared sound buffer is played through several sources, so the same sound can play again
	/// before the previous playback has ended.
	/// </summary>
	internal class DDSound : IDisposable
	{
		readonly DDSoundBuffer buffer;
		readonly DDSoundSource[] sources;
		public float Duration { get { return buffer.Duration; } }

		/// <summary>
		/// count sets how many sources are created. A count of zero makes Play throw
		/// DivideByZeroException.
		/// </summary>
		internal DDSound(string name, int count = 1)
		{
			sources = new DDSoundSource[count];
			buffer = DDSoundBuffer.LoadFromResource(name);
			for (int i = 0; i < sources.Length; i++)
			{
				sources[i] = new DDSoundSource(buffer);
			}
		}

		/// <summary>
		/// Builds the shared buffer from raw sample bytes instead of a named resource, then
		/// attaches count sources to it.
		/// </summary>
		internal DDSound(byte[] data, int sampleRate, OpenTK.Audio.OpenAL.ALFormat format, int count = 1)
		{
			sources = new DDSoundSource[count];
			buffer = new DDSoundBuffer(data, sampleRate, format);
			for (int i = 0; i < sources.Length; i++)
			{
				sources[i] = new DDSoundSource(buffer);
			}
		}

		/// <summary>
		/// Releases the buffer first and then every source.
		/// </summary>
		public void Dispose()
		{
			buffer.Dispose();
			for (int i = 0; i < sources.Length; i++)
			{
				sources[i].Dispose();
			}
		}

		/// <summary>
		/// Play advances this index before it plays, so the first call uses source 1. With three
		/// sources the order is 1, 2, 0, 1, and with one source it is always 0.
		/// </summary>
		int currentIndex = 0;
		internal void Play()
		{
			currentIndex = (currentIndex + 1) % sources.Length;
			sources[currentIndex].Play();
		}

		internal void Stop()
		{
			foreach (var source in sources) source.Stop();
		}
	}
}
