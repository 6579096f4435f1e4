/*
 * Plays a video source in a view by running concurrent loops: one reads packets, one decodes and
 * copies frames into reusable buffers, one picks the frames whose presentation time has come, and
 * an optional one plays audio. Buffers move between an "available" queue and a "queued" queue for
 * images and for samples, and each pool holds a fixed number of buffers. While audio plays, it
 * sets a shared clock that the drawing loop follows in place of wall time. The chosen frame is
 * swapped into currentFrame under a lock and RequestRender is raised. Draw later uploads that
 * frame to the shader and renders it with a zoom and pan that are clamped so the image still
 * covers the view.
 */
using OpenTK;
using OpenTK.Graphics.ES30;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TORVITRO
{
    public class GGVideoView2 : GGView
    {
        /// <summary>
        /// Each pipeline loop awaits one of these schedulers at its start, so reading, copying,
        /// drawing and audio each run on their own scheduler and not on the caller's thread.
        /// </summary>
        static readonly TaskScheduler connectScheduler = new AKTaskScheduler(5, "connectScheduler", ThreadPriority.Normal);
        static readonly TaskScheduler decodingScheduler = new AKTaskScheduler(5, "decodingScheduler", ThreadPriority.Normal);
        static readonly TaskScheduler copyScheduler = new AKTaskScheduler(1, "copyScheduler", ThreadPriority.Lowest);
        static readonly TaskScheduler drawingScheduler = new AKTaskScheduler(1, "drawingScheduler", ThreadPriority.Normal);
        static readonly TaskScheduler audioScheduler = new AKTaskScheduler(1, "audioScheduler", ThreadPriority.Normal);

        /// <summary>
        /// Size of each buffer pool, for images and for audio samples; the copy loop only fills a
        /// buffer taken from an available queue, so decoded output can run at most this many frames
        /// ahead of drawing or audio.
        /// </summary>
        const int BUFFER_FRAMES_SIZE = 10;

        /// <summary>
        /// Set by the drawing loop to the timestamp of the last frame it rendered, and reset to
        /// zero by each ConnectPlay.
        /// </summary>
        public TimeSpan PTS { get; private set; }
        public TimeSpan PlayingPTS { get { return PTS; } }
        /// <summary>
        /// Set by the copy loop to the PTS of the first decoded frame of either stream.
        /// </summary>
        TimeSpan startPts = TimeSpan.Zero;
        ffFrame currentFrame = null;
        ffShader shader = null;

        SizeF shift = new SizeF();
        float scale = 1.0f;

        /// <summary>
        /// Set under the frame lock in RenderFrame and cleared in OnRender after upload, so the
        /// shader receives each new frame's pixels only once.
        /// </summary>
        bool currentFrameDirty = false;

        public class ConnectPlayResult
        {
            public int Width { get; private set; }
            public int Height { get; private set; }
            public Task PlayTask { get; private set; }
            public bool HasAudioStream { get; private set; }

            public ConnectPlayResult(int w, int h, bool hasAudio, Task playTask)
            {
                Width = w;
                Height = h;
                HasAudioStream = hasAudio;
                PlayTask = playTask;
            }
        }

        public GGVideoView2(float width, float height) : base(width, height)
        {
        }

        /// <summary>
        /// Makes one attempt, and on failure logs it and retries exactly once, but only if the
        /// deadline has not passed and the token is not canceled. If no retry happens, task still
        /// holds the first failed task, so the final await rethrows the first error. Example: with
        /// reconnect = 5 s, a failure after 2 s is retried, while a failure after 6 s rethrows.
        /// Errors from the retry propagate to the caller.
        /// </summary>
        public async Task<ConnectPlayResult> ConnectReconnectPlay(string path, TimeSpan reconnect, DateTime startTime, CancellationToken token)
        {
            var task = (Task<ConnectPlayResult>)null;
            // The deadline is fixed before the first attempt, so the time spent in that attempt
            // counts against it.
            var reconnectTime = DateTime.Now.Add(reconnect);

            try
            {
                task = ConnectPlay(path, startTime, token);
                return await task;
            }
            catch (Exception ex)
            {
                GGDebug.LogException(ex);
                if (reconnectTime > DateTime.Now && !token.IsCancellationRequested)
                    task = ConnectPlay(path, startTime, token);
            }

            return await task;
        }
        /// <summary>
        /// Opens the source on the connect scheduler and returns its size, whether it has audio
        /// (frequency above zero) and the Play task, which is already running. The caller awaits
        /// PlayTask to learn when playback ends. startTime is only asserted.
        /// </summary>
        public async Task<ConnectPlayResult> ConnectPlay(string path, DateTime startTime, CancellationToken token)
        {
            GGDebug.Assert(startTime.Year > 2000);
            PTS = TimeSpan.Zero;
            startPts = TimeSpan.Zero;

            GGDebug.Trace(path);
            var videoSource = await ffVideoSource.FromUriAsync(path, connectScheduler, token);
            // If cancellation arrives while the source is opening, this throws
            // OperationCanceledException before playback starts.
            token.ThrowIfCancellationRequested();
            return new ConnectPlayResult(videoSource.VideoWidth, videoSource.VideoHeight,
                            videoSource.GetAudioFrequency() > 0, Play(videoSource, token));
        }

        /// <summary>
        /// Builds the buffer pools, starts the loops under one linked token and waits for the first
        /// loop to finish. An end caused by end of file, by the quoted packet message or by
        /// cancellation is swallowed; any other error is rethrown. In every case the remaining
        /// loops are then stopped and cleaned up in the background.
        /// </summary>
        async Task Play(ffVideoSource videoSource, CancellationToken ct)
        {
            var availableSamples = new ConcurrentQueue<ffFrame>();
            var queuedSamples = new ConcurrentQueue<ffFrame>();
            while (availableSamples.Count < BUFFER_FRAMES_SIZE)
                availableSamples.Enqueue(new ffFrame());
            var availableImages = new ConcurrentQueue<ffFrame>();
            var queuedImages = new ConcurrentQueue<ffFrame>();
            while (availableImages.Count < BUFFER_FRAMES_SIZE)
                availableImages.Enqueue(new ffFrame());

            // The linked source lets Play stop every loop once one of them ends, while the
            // caller's token can still cancel them all.
            var tasksCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = tasksCancellation.Token;

            // Null until audio plays. The audio loop writes a time here and the drawing loop uses
            // it as its "now".
            var syncAudioTime = new StrongBox<DateTime?>();

            var decodingTask = DecodingTask(videoSource, token);
            var copyTask = CopyTask(videoSource, availableImages, queuedImages, availableSamples, queuedSamples, token);
            var drawingTask = DrawingTask(availableImages, queuedImages, syncAudioTime, token);
            // The audio loop starts only when the source reports a positive frequency; the null
            // entry is filtered out on the next line.
            var audioTask = (videoSource.GetAudioFrequency() > 0 ? AudioTask(videoSource, availableSamples, queuedSamples, syncAudioTime, token) : null);
            var tasks = new[] { decodingTask, copyTask, drawingTask, audioTask }.Where(it => it != null).ToArray();
            GGDebug.Trace("AAAAAAAAAAAAAAAAAAAAAAAAAA");
            try
            {
                // WhenAny yields the first loop to finish, and awaiting that loop rethrows its
                // exception. A normal finish of any loop also ends playback.
                await await Task.WhenAny(tasks);
            }
            catch (Exception ex)
            {
                var msg = ex.ExtractMessage();
                if (!msg.Contains("End of file") && !msg.Contains("packet.data == 0000000123") && !(ex is OperationCanceledException))
                {
                    throw;
                }
            }
            finally
            {
                GGDebug.Trace("BBBBBBBBBBBBBBBBBBBBBBBBBB");
                tasksCancellation.Cancel();
                // Disposal waits until every loop has stopped, because the loops still use the
                // source and the buffers. DoNotThrow keeps a failing loop from skipping this
                // cleanup, which disposes the source and every buffer left in the four queues.
                tasks.Select(task => task.DoNotThrow()).WhenAll().ContinueWith(task =>
                {
                    videoSource.Dispose();

                    ffFrame frame;
                    while (availableImages.TryDequeue(out frame))
                        frame.Dispose();
                    while (queuedImages.TryDequeue(out frame))
                        frame.Dispose();

                    while (availableSamples.TryDequeue(out frame))
                        frame.Dispose();
                    while (queuedSamples.TryDequeue(out frame))
                        frame.Dispose();
                    GGDebug.LogException(task.Exception);
                    GGDebug.Trace("CCCCCCCCCCCCCCCCCCCCCCCCCC");
                }).DoNotAwait();
            }
        }
        /// <summary>
        /// Reads from the source in a loop. Each pass gets a fresh token from NewCts and starts two
        /// watchdogs on the UI scheduler, which log a timeout if that token is still not canceled
        /// after 300 ms or after 5 s. Any read error is logged and ends the loop, and through
        /// WhenAny it ends Play.
        /// </summary>
        async Task DecodingTask(ffVideoSource videoSource, CancellationToken token)
        {
            await decodingScheduler;
            CancellationTokenSource readTimeoutCancellation = null;
            while (!token.IsCancellationRequested)
            {
                var timeoutToken = GGUtils.NewCts(ref readTimeoutCancellation).Token;
                GGUtils.Async(async () =>
                {
                    await GGDirector.UIScheduler;
                    await Task.Delay(300);
                    if (!timeoutToken.IsCancellationRequested)
                        GGDebug.LogException(new Exception("#### READ FRAME TIMEOUT 300 ####"));
                }).DoNotAwait();
                GGUtils.Async(async () =>
                {
                    await GGDirector.UIScheduler;
                    await Task.Delay(5000);
                    if (!timeoutToken.IsCancellationRequested)
                        GGDebug.LogException(new Exception("#### READ FRAME TIMEOUT 5000 ####"));
                }).DoNotAwait();
                try
                {
                    videoSource.ReadFrame();
                }
                catch (Exception ex)
                {
                    // When the error message contains "0123" and packets are still waiting to be
                    // decoded, the loop polls every 50 ms until HasPacketsToDecode reports false
                    // or cancellation arrives. Only then does it return, which ends playback.
                    if (ex.Message.Contains("0123") && !token.IsCancellationRequested && videoSource.HasPacketsToDecode())
                    {
                        while (!token.IsCancellationRequested && videoSource.HasPacketsToDecode())
                        {
                            await Task.Delay(50);
                        }
                    }
                    GGDebug.LogException(ex);
                    break;
                }
                GGUtils.DeleteCts(ref readTimeoutCancellation);
            }
            GGDebug.Trace("finished $$$$$$$$$$$$$$$$$$$$$$$$$$$$$$");
        }

        /// <summary>
        /// On every pass, takes one empty image buffer and, if DecodeFrame succeeds, copies the
        /// frame into it, stamps its presentation time and queues it. Otherwise the buffer goes
        /// back to the pool. Audio samples follow the same steps. Each pass sleeps for 1 ms.
        /// </summary>
        async Task CopyTask(ffVideoSource videoSource, ConcurrentQueue<ffFrame> availableImages, ConcurrentQueue<ffFrame> queuedImages, ConcurrentQueue<ffFrame> availableSamples, ConcurrentQueue<ffFrame> queuedSamples, CancellationToken token)
        {
            await copyScheduler;
            int idleCounter = 0;
            DateTime startTime = DateTime.Now;
            // Wall-clock origin, set from the first frame of either stream as now minus its PTS;
            // every later frame is shown at origin + PTS. Example: a first frame with PTS 2.0 s
            // copied at 10:00:00.000 gives an origin of 09:59:58.000, so a frame with PTS 2.5 s is
            // due at 10:00:00.500.
            DateTime? ptsFrame = null;

            while (!token.IsCancellationRequested)
            {
                Thread.Sleep(1);
                idleCounter++;
                ffFrame frame = null;
                if (availableImages.TryDequeue(out frame))
                {
                    if (videoSource.DecodeFrame())
                    {
                        videoSource.CopyFrame(frame);
                        if (ptsFrame == null)
                        {
                            ptsFrame = DateTime.Now - frame.PTS;
                            startPts = frame.PTS;
                        }
                        frame.PresentationTime = ptsFrame.Value + frame.PTS;

                        queuedImages.Enqueue(frame);

                        idleCounter = 0;
                        startTime = DateTime.Now;
                    }
                    else
                    {
                        // Returning the unused buffer keeps the pool at its full size when nothing
                        // was decoded.
                        availableImages.Enqueue(frame);
                    }
                }
                if (availableSamples.TryDequeue(out frame))
                {
                    if (videoSource.DecodeAudioFrame())
                    {
                        videoSource.CopyAudioFrame(frame);
                        if (ptsFrame == null)
                        {
                            GGDebug.Trace("first pts(audio):" + frame.PTS);
                            ptsFrame = DateTime.Now - frame.PTS;
                            startPts = frame.PTS;
                        }
                        frame.PresentationTime = ptsFrame.Value + frame.PTS;
                        queuedSamples.Enqueue(frame);
                    }
                    else
                    {
                        availableSamples.Enqueue(frame);
                    }
                }
            }

            GGDebug.Trace("finished $$$$$$$$$$$$$$$$$$$$$$$$$$$$$$");
        }
        /// <summary>
        /// Every millisecond, takes the queued frames whose presentation time has passed, measured
        /// against the audio clock when one is set, with 3 given to DequeueWhile as its limit. Only
        /// the first of them is rendered, and all are returned to the pool, so frames that fell
        /// behind are dropped and drawing catches up.
        /// </summary>
        async Task DrawingTask(ConcurrentQueue<ffFrame> availableImages, ConcurrentQueue<ffFrame> queuedImages, StrongBox<DateTime?> syncAudioTime, CancellationToken token)
        {
            await drawingScheduler;

            while(!token.IsCancellationRequested)
            {
                Thread.Sleep(1);
                var now = syncAudioTime.Value ?? DateTime.Now;
                var frames = queuedImages.DequeueWhile(it => it.PresentationTime < now, 3);

                if (frames.Length >= 2)
                    GGDebug.Trace("TTTTTTTTTTTTTTTTT frames.Length:" + frames.Length);
                
                var firstFrame = frames.FirstOrDefault();
                if (firstFrame != null)
                {
                    PTS = firstFrame.PTS;
                    // RenderFrame swaps contents, so the buffer returned next holds the previously
                    // displayed pixels until CopyFrame overwrites it.
                    RenderFrame(firstFrame);
                }
                frames.ToList().ForEach(availableImages.Enqueue);
            
            }

            GGDebug.Trace("finished $$$$$$$$$$$$$$$$$$$$$$$$$$$$$$");
        }

        /// <summary>
        /// Plays samples at the source frequency. Each pass frees processed buffers and, when the
        /// renderer can take more, queues the next sample and moves the audio clock forward.
        /// Unsupported formats are logged and the buffer is still recycled. If the audio library is
        /// missing, the clock is cleared so drawing falls back to wall time, and the loop idles
        /// until canceled, because returning would end playback through WhenAny.
        /// </summary>
        async Task AudioTask(ffVideoSource videoSource, ConcurrentQueue<ffFrame> availableSamples, ConcurrentQueue<ffFrame> queuedSamples, StrongBox<DateTime?> syncAudioTime, CancellationToken token)
        {
            await audioScheduler;
            try
            {
                using (var audioRenderer = new ffAudioRenderer(videoSource.GetAudioFrequency()))
                {
                    while (!token.IsCancellationRequested)
                    {
                        Thread.Sleep(1);
                        audioRenderer.UnqueueProcessed();
                        if (!audioRenderer.CanQueue)
                            continue;

                        ffFrame frame = null;
                        if (queuedSamples.TryDequeue(out frame))
                        {
                            // The clock is this sample's presentation time plus 120 ms, so drawing
                            // shows frames stamped up to 120 ms later than the sample just queued.
                            syncAudioTime.Value = frame.PresentationTime.AddMilliseconds(120);

                            var plane = frame.GetPlane(0);
                            try
                            {
                                // The byte count is the plane width times its bytes per pixel.
                                audioRenderer.Queue(plane.Bytes, plane.Width * plane.BytesPerPixel, frame.Type);
                            }
                            catch (NotSupportedException ex)
                            {
                                GGDebug.LogException(ex);
                            }
                            availableSamples.Enqueue(frame);
                            plane = null;
                        }
                        frame = null;
                    }
                }
            }
            catch (DllNotFoundException)
            {
                syncAudioTime.Value = null;
                while (!token.IsCancellationRequested)
                {
                    Thread.Sleep(1);
                }
            }
            GGDebug.Trace("finished $$$$$$$$$$$$$$$$$$$$$$$$$$$$$$");
        }

        public SizeF Shift { get { return shift; } set { shift = value; } }
        public float Scale { get { return scale; } set { scale = value; } }
        public event Action RequestRender;

        /// <summary>
        /// Creates currentFrame on first use, then swaps the given buffer's contents into it under
        /// the same lock that Draw holds. This way OnRender never reads a half-swapped frame. Then
        /// asks for a redraw.
        /// </summary>
        void RenderFrame(ffFrame frame)
        {
            if (currentFrame == null)
                currentFrame = new ffFrame();
            lock (currentFrame)
            {
                this.currentFrame.Swap(frame);
                this.currentFrameDirty = true;
            }
            RequestRender.CallEvent();
        }

        /// <summary>
        /// Shrinks one axis to keep the video's aspect ratio inside the viewport. Example:
        /// 1920x1080 video (0.5625) in an 800x800 view (1.0) gives invAspect 0.5625 &lt; 1, so M22
        /// = 0.5625 and bars appear above and below. 1080x1920 video gives invAspect 1.78 and
        /// ratioAspect 0.5625, so M11 = 0.5625. Equal aspects leave the identity.
        /// </summary>
        Matrix4 GetOrthoMatrix(ffFrame frame, Size viewport)
        {
            Matrix4 mat = Matrix4.Identity;
            float videoAspect = (float)frame.Height / (float)frame.Width;
            float viewportAspect = (float)viewport.Height / (float)viewport.Width;
            float ratioAspect = viewportAspect / videoAspect;
            float invAspect = videoAspect / viewportAspect;

            {
                if (invAspect < 1.0f)
                    mat.M22 = invAspect;
                else if (ratioAspect < 1.0f)
                    mat.M11 = ratioAspect;
            }
            return mat;
        }

        /// <summary>
        /// Runs from Draw with the frame lock held. Returns on an empty frame, recreates the shader
        /// when the frame type changes, builds the zoom and pan matrix, uploads the pixels only
        /// when dirty, and then draws.
        /// </summary>
        protected void OnRender()
        {
            using (GGDebug.Measure("video.init"))
            {
                if (currentFrame.IsEmpty)
                    return;

                if (shader == null)
                {
                    shader = new ffShader(currentFrame.Type);
                }

                if (shader.frameType != currentFrame.Type)
                {
                    shader.Dispose();
                    shader = new ffShader(currentFrame.Type);
                }
            }

            Matrix4 modelView;
            using (GGDebug.Measure("video.matrix"))
            {
                var ortho = GetOrthoMatrix(currentFrame, Size.ToSize());
                // Converts the pixel shift to device units, where the view spans 2. Y is negated
                // here and again on the conversion back.
                float shiftX = shift.Width / this.Size.Width * 2.0f;
                float shiftY = -shift.Height / this.Size.Height * 2.0f;

                // Keeps the zoom between 1 and twice the larger frame-to-view size ratio, and
                // writes it back so Scale reports the clamped value. Example: a 1920-wide frame in
                // a 960-wide view allows a zoom of up to 4.
                scale = GGUtils.Max(GGUtils.Min(scale, Math.Max(currentFrame.Width / this.Size.Width * 2.0f, currentFrame.Height / this.Size.Height * 2.0f)), 1.0f);
                Matrix4 transform = ortho * Matrix4.Scale(scale, scale, 0f);
                var topRight = Vector3.TransformPosition(new Vector3(1, 1, 0), transform);
                var bottomLeft = Vector3.TransformPosition(new Vector3(-1, -1, 0), transform);
                // How far the zoomed image extends past the [-1, 1] span on each axis. The shift
                // is clamped to half of that so the image edges never move into the view; when the
                // image does not exceed the span, the shift becomes 0. Example: a span of 3 units
                // gives a diff of 1 and a shift range of [-0.5, 0.5].
                var diffTransformedX = topRight.X - bottomLeft.X - 2.0f;
                var diffTransformedY = topRight.Y - bottomLeft.Y - 2.0f;

                var minShiftX = -(diffTransformedX) / 2;
                var maxShiftX = (diffTransformedX) / 2;
                var minShiftY = -(diffTransformedY) / 2;
                var maxShiftY = (diffTransformedY) / 2;
                shiftX = (minShiftX < maxShiftX ? shiftX.Clamp(minShiftX, maxShiftX) : 0.0f);
                shiftY = (minShiftY < maxShiftY ? shiftY.Clamp(minShiftY, maxShiftY) : 0.0f);
                // The clamped shift is written back in pixels so Shift reflects the limit.
                shift = new SizeF(shiftX / 2 * Size.Width, -shiftY / 2 * Size.Height);
                // OpenTK multiplies row vectors, so a vertex gets the aspect fit, then the zoom,
                // then the shift, which is the same order used to measure the limits above.
                modelView = ortho * Matrix4.Scale(scale, scale, 0.0f) * Matrix4.CreateTranslation(shiftX, shiftY, 0.0f);
            }

            using (GGDebug.Measure("video.dirty"))
            {
                if (currentFrameDirty)
                {
                    shader.SetFrame(currentFrame);
                    currentFrameDirty = false;
                }
            }

            using (GGDebug.Measure("video.render"))
            {
                shader.RenderFrame(modelView);
            }
        }

        /// <summary>
        /// Skips drawing when there is no frame, and holds the frame lock across OnRender so a swap
        /// from the drawing loop waits until rendering finishes.
        /// </summary>
        public void Draw(float width, float height, Graphics g)
        {
            if (currentFrame != null && !currentFrame.IsEmpty)
            {
                lock (currentFrame)
                {
                    using (GGDebug.Measure("videoView.Draw"))
                    {
                        OnRender();
                    }
                }
            }
        }

        /// <summary>
        /// After this, RenderFrame creates a new frame on its next call and OnRender a new shader,
        /// once a frame is present again.
        /// </summary>
        internal void Release()
        {
            if (currentFrame != null)
                currentFrame.Dispose();
            currentFrame = null;
            if (shader != null)
                shader.Dispose();
            shader = null;
        }
    }
}
