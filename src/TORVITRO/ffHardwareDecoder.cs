/*
 * Decodes H.264 packets from an FFmpeg codec context using Android MediaCodec. The constructor
 * reads the width, the height and the AVC configuration record in extradata, takes out exactly one
 * SPS and one PPS, gives each a start code, passes them as csd-0 and csd-1, picks a decoder and
 * starts it with no output surface. DecodePacket walks the packet's length-prefixed NAL units and
 * feeds each unit into a codec input buffer, with a start code in place of the length.
 * TryGetOutputFrame copies a decoded picture into the shared frame under a lock, and CopyFrame
 * hands that frame to the caller under the same lock. Disposal stops and releases the codec once.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Reactive.Disposables;
using Android.Media;

namespace TORVITRO;

public unsafe class ffHardwareDecoder : ffDecoder
{
    /// <summary>
    /// MediaCodec timeouts are in microseconds: 10*1000 is 10 000 µs, so each dequeue waits at most
    /// 10 ms.
    /// </summary>
    const Int64 timeoutUs = 10*1000;

    readonly MediaCodec
        decoder = null;

    /// <summary>
    /// Written by TryGetOutputFrame and read by CopyFrame, possibly on different threads, so both
    /// lock on this object.
    /// </summary>
    readonly ffFrame
        frame = new();

    bool
        disposed = false;

    /// <summary>
    /// Annex B start code written in front of each NAL unit, in place of its 4-byte length.
    /// </summary>
    readonly Byte[]
        prefix0001 = { 0, 0, 0, 1 };

    /// <summary>
    /// Reused for every dequeue; each DequeueOutputBuffer call overwrites its fields.
    /// </summary>
    MediaCodec.BufferInfo
        outputBufferInfo = new();

    /// <summary>
    /// Starts at -1 so the first frame with a timestamp of 0 or more is accepted. After that a
    /// frame must be strictly later than the one before to be copied.
    /// </summary>
    Int64
        lastPresentationTime = -1;

    public ffHardwareDecoder(IntPtr pCodecContext)
    {
        /// AVCDecoderConfigurationRecord
        /// 
        /// Extra data for MediaCodec:
        /// 
        /// By convention, this value must start with the four magic bytes 0x00 0x00 0x00 0x01, followed by the parameter sets (sps, pps). Since API level 23, the same data may also be contained in the "csd-0" and "csd-1" MediaFormat parameters for a MediaCodec configured for video/avc.
        /// The extradata passed in the codec parameters to libavcodec is the AVCDecoderConfigurationRecord without the size or magic header.
        /// 
        /// extradata[] = 1 64 00 16 ff e1 00 10 67 64 00 16 ac 54 41 44 2d 68 01 40 16 f0 0b 50 16 a1 01 00 08 68 ee 3c 80
        /// extradata[] = 1
        /// extradata[] = 64
        /// extradata[] = 00
        /// extradata[] = 16
        /// extradata[] = ff
        /// extradata[] = e1 00 10
        /// extradata[] = 67 64 00 16 ac 54 41 44 2d 68 01 40 16 f0 0b 50 16 a1 01 00 08 68 ee 3c 80

        #region Disposables による後始末
        this.Disposables.Add(Disposable.Create(OnDispose));
        #endregion

        // Copies the native struct to read its fields; extradata is still a pointer into native
        // memory.
        var codecContext = Marshal.PtrToStructure<ff.AVCodecContext>(pCodecContext);

        Int32
            width  = codecContext.width,
            height = codecContext.height;

        GGDebug.Trace($"{width}x{height}", $"extradata[] = {codecContext.extradata.ToHexString(codecContext.extradata_size, ", ")}");

        var buffer = new Byte[codecContext.extradata_size];
        Marshal.Copy(codecContext.extradata, buffer, 0, buffer.Length);

        var stream = new MemoryStream(buffer);
        var reader = new BinaryReader(stream);

        Byte variable;

        // The record's first byte, its version, must be 1, or construction throws.
        variable = reader.ReadByte();
        if (variable != 1)
            throw new Exception($"extradata[0] != 1");

        // Moves past the next four header bytes in a single read; DecodePacket always takes NAL
        // lengths as 4 bytes and does not consult them.
        Int32 profileLevelAndLengthSize = reader.ReadInt32();

        // Only the low five bits count SPS entries, and exactly one is accepted.
        var sequenceParameterSetCount = reader.ReadByte() & 0x1F;
        if (sequenceParameterSetCount != 1)
            throw new Exception($"extradata[5] & 0x1f != 1");

        // The SPS length is two bytes, high byte first. The high byte is skipped and only the low
        // byte is used, so the bytes 00 10 give a length of 16, and only up to 255 can be read.
        reader.ReadByte();

        var sequenceParameterSetLength = reader.ReadByte();
        // BinaryReader.ReadBytes returns fewer bytes when the data runs out, so a cut-off record
        // yields a short SPS and does not throw.
        var sequenceParameterSetNALUnit = reader.ReadBytes(sequenceParameterSetLength); // sps

        // The PPS count byte must also be exactly 1.
        variable = reader.ReadByte();
        if (variable != 1)
            throw new Exception($"extradata[x+0] != 1");

        reader.ReadByte(); // dummy (8 bits)
        var pictureParameterSetLength = reader.ReadByte();
        var pictureParameterSetNALUnit = reader.ReadBytes(pictureParameterSetLength);

        // MediaCodec expects start codes in csd buffers: a 16-byte SPS becomes a 20-byte csd-0.
        sequenceParameterSetNALUnit = new Byte[] { 0, 0, 0, 1 }.Concat(sequenceParameterSetNALUnit).ToArray();
        pictureParameterSetNALUnit  = new Byte[] { 0, 0, 0, 1 }.Concat(pictureParameterSetNALUnit).ToArray();

        var format = MediaFormat.CreateVideoFormat(MediaFormat.MimetypeVideoAvc, width, height);

        format.SetByteBuffer("csd-0", Java.Nio.ByteBuffer.Wrap(sequenceParameterSetNALUnit));
        format.SetByteBuffer("csd-1", Java.Nio.ByteBuffer.Wrap(pictureParameterSetNALUnit));

        // Names in the list sort by their position; any name not in the list gets IndexOf -1 and
        // sorts ahead of all of them. OrderBy is stable, so unlisted decoders keep their
        // MediaCodecList order and the first of them wins.
        var codecsOrder = new[] { "*", "OMX.Nvidia.h264.decode", "OMX.TI.DUCATI1.VIDEO.DECODER", "OMX.Intel.VideoDecoder.AVC", "VAVideoDecoder", "OMX.google.h264.decoder" }.ToList();

        var selectCodec = Enumerable.Range(0, MediaCodecList.CodecCount).
                            Select(it => MediaCodecList.GetCodecInfoAt(it)).
                            Where(it => !it.IsEncoder).
                            Where(it => it.GetSupportedTypes().Contains(MediaFormat.MimetypeVideoAvc)).
                            OrderBy(it => codecsOrder.IndexOf(it.Name)).
                            FirstOrDefault();

        // When no listed AVC decoder is found, the platform picks one by MIME type.
        decoder = selectCodec == null ? MediaCodec.CreateDecoderByType(MediaFormat.MimetypeVideoAvc) : MediaCodec.CreateByCodecName(selectCodec.Name);
        // No surface is given, so decoded pictures land in ByteBuffers that TryGetOutputFrame
        // copies out.
        decoder.Configure(format, null, null, MediaCodecConfigFlags.None);

        decoder.Start();
    }

    /// <summary>
    /// Returns true only when at least one new picture was copied into the frame during this call.
    /// </summary>
    public override bool DecodePacket(IntPtr pPacket)
    {
        var found = false;
        var packet = pPacket.ToAVPacket();
        for (Int32 offset = 0; offset < packet.size;)
        {
            var type = (packet.data + offset).ReadByte();
            // A leading byte of 1 is taken as an embedded configuration record; it is measured and
            // skipped rather than sent to the codec.
            if (type == 1)
            {
                if (packet.size - offset < 8)
                    break;

                // Byte 7 of the record is the low byte of the SPS length; bytes 0 to 6 are the
                // header and the high length byte.
                var spsUnitLength = (packet.data + offset + 7).ReadByte();
                if (packet.size - offset <= 7 + 1 + spsUnitLength + 2)
                    break;

                // The low byte of the PPS length sits after the SPS, the count byte and the high
                // length byte.
                var ppsUnitLength = (packet.data + offset + 7 + 1 + spsUnitLength + 2).ReadByte();
                // Record size is 11 + SPS + PPS: with a 20-byte SPS and a 4-byte PPS, 35 bytes are
                // skipped.
                var h264HeaderLength = 8 + spsUnitLength + 2 + 1 + ppsUnitLength;
                if (h264HeaderLength > packet.size - offset)
                    break;

                GGDebug.Trace("flag:1", h264HeaderLength, (packet.data + offset).ToHexString(h264HeaderLength," "));

                offset += h264HeaderLength;
                continue;
            }

            if (packet.size - offset < 4)
                break;

            // Reads a 4-byte big-endian length: 00 00 01 2C gives 300, so the unit spans 304
            // bytes.
            var chunkSize = (packet.data + offset).ReadInt32BigEndian();
            // A length with the top bit set reads as negative. That, or a length past the end of
            // the packet, ends the walk, and the rest of the packet is not decoded.
            if (chunkSize < 0 || chunkSize > packet.size - offset - 4)
                break;

            // Empty units are skipped and not sent to the decoder.
            if (chunkSize > 0) // size only first prefix[4], check it if you need!!!
                this.PutInputBuffer(ref found, packet.data + offset + 4, chunkSize, packet.pts);

            offset += (4 + chunkSize);

            GGDebug.Assert(offset <= packet.size, "offset great than packet size");
        }

        if (!found)
            this.TryGetOutputFrame(ref found);

        return found;
    }

    /// <summary>
    /// Does not return until an input buffer is obtained. It tries 10 times with 2 ms pauses, then
    /// loops with no limit. Every failed try drains output, because a full codec frees input
    /// buffers only after output buffers are released.
    /// </summary>
    void PutInputBuffer(ref bool found, IntPtr data, Int32 chunkSize, Int64 packetPts)
    {
        var inputBufferIndex = this.decoder.DequeueInputBuffer(timeoutUs);

        for (Int32 i = 0; i < 10 && inputBufferIndex < 0; i++)
        {
            Thread.Sleep(2);
            inputBufferIndex = this.decoder.DequeueInputBuffer(timeoutUs);
            if (inputBufferIndex < 0)
            {
                if (!found)
                    this.TryGetOutputFrame(ref found);
            }
        }

        while (inputBufferIndex < 0)
        {
            Thread.Sleep(2);

            if (found)
                GGDebug.Trace("inputBufferIndex - frame already found !!!!!!!!!!!!!!!!!!!!!!");

            this.TryGetOutputFrame(ref found);
            inputBufferIndex = this.decoder.DequeueInputBuffer(timeoutUs);
        }

        var inputBuffer = GGUtils.SafeCall<Java.Nio.ByteBuffer>(null, () => this.decoder.GetInputBuffer(inputBufferIndex),
                                                                      () => this.decoder.GetInputBuffers()[inputBufferIndex]);

        // The unit is dropped, but the buffer is still queued empty so its index goes back to the
        // codec.
        if (inputBuffer.Capacity() < 4 + chunkSize)
        {
            // Packet pts is multiplied by 1000 into microseconds and divided by 1000 again on
            // output, so a pts of 40 goes in as 40 000 µs and comes back as 40 ms.
            this.decoder.QueueInputBuffer(inputBufferIndex, 0, 0, packetPts * 1000, MediaCodecBufferFlags.None);
            return;
        }

        inputBuffer.Clear();
        inputBuffer.Position(0);
        // The limit covers the start code plus the payload: a 300-byte unit uses 304 bytes.
        inputBuffer.Limit(4 + chunkSize);

        var pInputBuffer = inputBuffer.GetDirectBufferAddress();
        pInputBuffer.WriteBytes(this.prefix0001);
        // The payload is copied straight into the buffer's native memory, after the start code.
        ff.memcpy(pInputBuffer + 4, data, chunkSize);

        this.decoder.QueueInputBuffer(inputBufferIndex, 0, chunkSize + 4, packetPts * 1000, MediaCodecBufferFlags.None);
    }

    /// <summary>
    /// One dequeue, waiting up to 10 ms. It sets found only when a strictly later picture is copied
    /// and never clears it.
    /// </summary>
    void TryGetOutputFrame(ref Boolean found)
    {
        var outputBufferIndex = -1;
        try
        {
            outputBufferIndex = this.decoder.DequeueOutputBuffer(this.outputBufferInfo, timeoutUs);

            GGDebug.Assert(this.outputBufferInfo.Offset == 0, "offset:" + this.outputBufferInfo.Offset);

            // Codec-config output holds no picture, so it is released unread.
            if (this.outputBufferInfo.Flags == MediaCodecBufferFlags.CodecConfig)
            {
                if (outputBufferIndex < 0)
                    GGDebug.Trace(this.outputBufferInfo.Flags, (MediaCodecInfoState)outputBufferIndex);
                else
                {
                    GGDebug.Trace(this.outputBufferInfo.Flags, outputBufferIndex);

                    this.decoder.ReleaseOutputBuffer(outputBufferIndex, false);
                }
            }
            else
            {
                GGDebug.Assert(this.outputBufferInfo.Flags == MediaCodecBufferFlags.None ||
                               this.outputBufferInfo.Flags == MediaCodecBufferFlags.KeyFrame, "flags:" + this.outputBufferInfo.Flags);

                // Negative indexes are status codes, not buffers, so each returns without a
                // release.
                var state = (MediaCodecInfoState)outputBufferIndex;
                if (state == MediaCodecInfoState.TryAgainLater) // -1
                    return;

                if (state == MediaCodecInfoState.OutputBuffersChanged) // -3
                {
                    GGDebug.Trace(state);
                    return;
                }

                if (state == MediaCodecInfoState.OutputFormatChanged) // -2 
                {
                    GGDebug.Trace(state, this.decoder.OutputFormat, this.decoder.OutputFormat);
                    return;
                }

                var outputBuffer = GGUtils.SafeCall<Java.Nio.ByteBuffer>(null, () => this.decoder.GetOutputBuffer(outputBufferIndex),
                                                                             () => this.decoder.GetOutputBuffers()[outputBufferIndex]);

                // Equal or earlier timestamps are not copied. The buffer is still released, and
                // the timestamp is still recorded below.
                if (this.lastPresentationTime < this.outputBufferInfo.PresentationTimeUs)
                {
                    lock (this.frame)
                    {
                        // The colour format reported by the codec picks the layout used to copy
                        // out the pixels.
                        var colorFormat = this.decoder.OutputFormat.GetInteger("color-format");
                        if (colorFormat == 2141391875)
                        {
                            int width     = this.decoder.OutputFormat.GetInteger("width");
                            int height    = this.decoder.OutputFormat.GetInteger("height");
                            int stride    = this.decoder.OutputFormat.GetInteger("stride");
                            int sliceHight = this.decoder.OutputFormat.GetInteger("slice-height");

                            var pOutputBuffer = outputBuffer.GetDirectBufferAddress();
                            var limit = outputBuffer.Limit();

                            // Integer division: 33 366 µs becomes 33 ms.
                            this.frame.PTS = TimeSpan.FromMilliseconds(this.outputBufferInfo.PresentationTimeUs / 1000);
                            this.frame.CopyFromYUV420PackedSemiPlanar64x32(width, height, stride, sliceHight, pOutputBuffer, limit);
                        }
                        else if (colorFormat == 19) // OMX_COLOR_FormatYUV420Planar
                        {
                            int    width  = this.decoder.OutputFormat.GetInteger("width");
                            int    height = this.decoder.OutputFormat.GetInteger("height");
                            int    stride = this.decoder.OutputFormat.GetInteger("stride");
                            IntPtr pSrc   = outputBuffer.GetDirectBufferAddress();

                            // Planar layout with rows stride bytes apart: for 640x480 and stride
                            // 640, the Y plane is 307 200 bytes and U and V are 76 800 bytes each.
                            var ysz = stride * height;
                            // The U and V planes are each taken as a quarter of the Y plane, at
                            // stride times height over 4.
                            var uvsz = ysz / 4;

                            var pU = pSrc + ysz;
                            // U starts right after Y and V right after U: at 640x480 with stride
                            // 640, pU is pSrc+307 200 and pV is pSrc+384 000.
                            var pV = pU + uvsz;

                            this.frame.SetFrameInfo(width, height, TimeSpan.FromMilliseconds(this.outputBufferInfo.PresentationTimeUs / 1000), ff.AVPixelFormat.AV_PIX_FMT_YUV420P);
                            this.frame.CopyYUVpFrom(width,height,stride, pSrc, pU, pV);
                        }
                        else if (colorFormat == 21)//OMX_COLOR_FormatYUV420SemiPlanar
                        {
                            int    width  = this.decoder.OutputFormat.GetInteger("width");
                            int    height = this.decoder.OutputFormat.GetInteger("height");
                            int    stride = this.decoder.OutputFormat.GetInteger("stride");
                            IntPtr pSrc   = outputBuffer.GetDirectBufferAddress();
                            var plane1 = pSrc + (stride * height) ; // Offset via full stride for plane 0

                            this.frame.SetFrameInfo(width, height, TimeSpan.FromMilliseconds(this.outputBufferInfo.PresentationTimeUs / 1000), ffFrame.Types.YUV420v);
                            // Plane 1 holds interleaved chroma starting at stride times height.
                            this.frame.CopyYUV420vFrom(width,height,stride, pSrc, plane1);
                        }
                        else
                        {
                            GGDebug.Assert(false, "Unknown frame colorFormat: " + colorFormat + "(0x" + colorFormat.ToString("x") + ")");
                        }
                    }
                    found = true;
                }
                else
                {
                    GGDebug.Trace($"presentation time:{this.lastPresentationTime}<{this.outputBufferInfo.PresentationTimeUs}");
                }
                // Updated for accepted and dropped frames alike, so the next frame is compared
                // with this one.
                this.lastPresentationTime = this.outputBufferInfo.PresentationTimeUs;

                // Released without rendering, since there is no surface; the pixels are already in
                // the frame.
                this.decoder.ReleaseOutputBuffer(outputBufferIndex, false);
            }
        }
        catch (Exception ex)
        {
            GGDebug.LogException(ex);
            // A buffer dequeued before the failure still goes back to the codec.
            if (outputBufferIndex >= 0)
                GGUtils.SafeCall(() => this.decoder.ReleaseOutputBuffer(outputBufferIndex, false));
        }
    }
    /// <summary>
    /// Holds the same lock as TryGetOutputFrame, so Swap never runs while a picture is being
    /// written.
    /// </summary>
    public override void CopyFrame(ffFrame target)
    {
        lock (this.frame)
            this.frame.Swap(target);
    }

    void OnDispose()
    {
        // The flag makes repeated disposal do nothing.
        if (this.disposed)
            return;
        this.disposed = true;

        // Stops the codec before releasing it.
        GGUtils.SafeCall(() => { this.decoder.Stop(); this.decoder.Release(); this.decoder.Dispose(); });

        this.frame.Dispose();
    }
}
