/*
 * A touch-driven horizontal timeline that pans and zooms over a UTC window centred on middleTime.
 * It draws depth ranges, colored marker bars with thumbnails, strips for unloaded spans, a time
 * rule and two cursors, and publishes tapped times through TimeChanged. Setting Source runs three
 * loops together: LoadNext2 fills unloaded spans of the window with markers, LoadDepth polls the
 * depth ranges with 20 seconds between attempts, and LoadMarkerImages loads and releases
 * thumbnails near middleTime. SwapMarkers replaces the Markers array as a whole, so Draw and
 * OnTouches each work on the snapshot they read. GetX maps every time to a pixel from middleTime,
 * timeInterval and Size.Width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.IO;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TORVITRO;
using PelraNia;

namespace PelraNia
{
    using Interfaces;

    public class SNTimelineView2 : GGView
    {
        /// <summary>
        /// One marker as a source supplies it: its time span, a Level that picks the bar color, and
        /// an optional thumbnail loader that CreateMarker calls with a width and a height.
        /// </summary>
        public class MarkerSource
        {
            public DateTime Start;
            public DateTime End;
            public int Level;
            public Func<int, int, Task<byte[]>> GetMiniatureAction;
        }
        /// <summary>
        /// Callbacks the view polls for data. Any of them may be null, and each branch in LoadNext,
        /// LoadDepth and CreateMarker that needs a missing callback is skipped.
        /// </summary>
        public class TimelineSource
        {
            public Func<DateTime, DateTime, Task<MarkerSource[]>> LoadBetweenDates;
            /// <summary>
            /// LoadNext passes a gap's end time and 10, and records the span from the earliest
            /// returned Start up to that end.
            /// </summary>
            public Func<DateTime, int, Task<MarkerSource[]>> LoadFromDateToPass;
            /// <summary>
            /// LoadNext passes a gap's start time and 10, and records the span from it to the
            /// latest returned Start.
            /// </summary>
            public Func<DateTime, int, Task<MarkerSource[]>> LoadFromDateToFuture;
            /// <summary>
            /// Fallback thumbnail loader keyed by a marker's start time. It is used only when the
            /// MarkerSource has no GetMiniatureAction.
            /// </summary>
            public Func<DateTime, int, int, Task<byte[]>> LoadImage;
            /// <summary>
            /// LoadDepth sorts the result by Start, and panning limits, tap snapping and the depth
            /// band all rely on that order.
            /// </summary>
            public Func<Task<SNTimeline[]>> LoadDepth;
        }
        /// <summary>
        /// Runtime state of one marker: its UTC span, its color and drawing tools, the pixel
        /// positions from the current frame, the loaded thumbnail and the outcome of loading it.
        /// </summary>
        class Marker
        {
            static readonly Color[] colors = new [] { 
                Color.FromArgb(unchecked((int)0xff5cb85c)),
                Color.FromArgb(unchecked((int)0xff5bc0de)),
                Color.FromArgb(unchecked((int)0xfff0ad4e)),
                Color.FromArgb(unchecked((int)0xffd9534f)),
                };

            internal Func<Task<byte[]>> event_GetMiniature100;

            public Marker(
                        DateTime e_StartTime,
                        DateTime e_EndTime,
                        int e_Level,
                        Func<Task<byte[]>> e_GetMiniature100)
            {
                GGDebug.Assert(e_StartTime.Kind == DateTimeKind.Utc);
                event_GetMiniature100 = e_GetMiniature100;
                StartTime = e_StartTime;
                EndTime = e_EndTime;
                // Level indexes the color table. 0 to 3 each pick a color, a negative level skips
                // nothing and gets the first, and a level past the end gets Color's default value.
                Color = colors.Skip(e_Level).FirstOrDefault();
                // Placeholder until StartAsync replaces it with the decoded image's full pixel
                // size, which DrawImage then scales into the 55 pixel box.
                SrcRectF = new RectangleF(0, 0, 1, 1);
                Pen1 = new Pen(Color, 2);
                Pen5 = new Pen(Color, 5);
                Brush = new SolidBrush(Color);
            }

            /// <summary>
            /// Written by StartAsync and disposed by ReleaseImage; null while not loaded or after
            /// release.
            /// </summary>
            internal Image image;
            public DateTime StartTime { get; private set; }
            public DateTime EndTime { get; private set; }
            public RectangleF SrcRectF { get; internal set; }
            public Color Color { get; private set; }
            public Pen Pen1 { get; private set; }
            public Pen Pen5 { get; private set; }
            public Brush Brush { get; private set; }
            public float X { get; set; }
            public float X2 { get; set; }

            /// <summary>
            /// lastAccessTime holds the frame, as an imageNow value, in which the thumbnail was
            /// last laid out, and lastImageX holds its x. OnTouches hit-tests taps only against
            /// markers stamped with the current imageNow.
            /// </summary>
            public float lastImageX;
            public int lastAccessTime;

            /// <summary>
            /// Set after a null result or an exception. canretry is set only for an HTTP Gone error
            /// and lets StartAsync try the marker again, oldest retry time first. A failed marker
            /// without canretry is not requested again.
            /// </summary>
            internal bool failed = false;
            internal DateTime? canretry = null;

            public Image GetImage(int now, float imageX)
            {
                lastAccessTime = now;
                lastImageX = imageX;
                return image;
            }

            /// <summary>
            /// Returns true only when an image was disposed, which lets StartAsync stop after a
            /// single release.
            /// </summary>
            internal bool ReleaseImage()
            {
                if (image != null) {
                    image.Dispose();
                    image = null;
                    return true;
                }
                else
                    return false;
            }


        }

        /// <summary>
        /// Size requested from thumbnail loaders; the decoded image is scaled down to 55 pixels
        /// when drawn.
        /// </summary>
        const int MINIATURE_SIZE = 128;

        /// <summary>
        /// Write-only. Each assignment restarts loading from scratch through SetSource, and null
        /// only clears the markers.
        /// </summary>
        public TimelineSource Source {
            set {
                SetSource(value);
            }
        }

        /// <summary>
        /// Gives the local offset for a UTC instant; DrawRuleTimes uses it to label ticks and dates
        /// in local time.
        /// </summary>
        Func<DateTime, TimeSpan> getUtcOffset;
        /// <summary>
        /// Span of time that the full width covers; pinch zoom keeps it between 2 minutes and 24
        /// hours.
        /// </summary>
        TimeSpan timeInterval = TimeSpan.FromMinutes(30);
        DateTime _middleTime;
        /// <summary>
        /// Centre of the visible window and anchor of all layout. The setter asserts UTC because
        /// every comparison in the view is made against UTC times.
        /// </summary>
        DateTime middleTime {
            get {
                return _middleTime;
            }
            set {
                _middleTime = value;
                GGDebug.Assert(_middleTime.Kind == DateTimeKind.Utc);
            }
        }
        /// <summary>
        /// Time last sent by a tap, drawn as the thin red line. Any change to PlayingTime clears
        /// it.
        /// </summary>
        DateTime? tapTime;
        /// <summary>
        /// With the default 30 minute interval and middleTime at 12:00, the window runs from 11:45
        /// to 12:15.
        /// </summary>
        DateTime WindowStartTime {
            get {
                return middleTime - timeInterval.Multiply(0.5);
            }
        }
        DateTime WindowEndTime {
            get {
                return middleTime + timeInterval.Multiply(0.5);
            }
        }
        /// <summary>
        /// Kept sorted by StartTime. Readers copy the reference once, so a swap made by a loader in
        /// the middle of a frame does not affect them.
        /// </summary>
        Marker[] Markers = new Marker[0];
        readonly SolidBrush LightGrayBrush = new SolidBrush(Color.FromArgb(unchecked((int)0xffdedede)));
        readonly SolidBrush DarkGrayBrush = new SolidBrush(Constants.menu_color_transparent);
        readonly SolidBrush RedDebugBrush = new SolidBrush(Color.FromArgb(255, Color.DarkRed));
        readonly SolidBrush NoImageBrush = new SolidBrush(Color.Black);
        readonly Pen NoImageRedPen = new Pen(Color.Red, 2);
        readonly Pen NoImageOrangePen = new Pen(Color.Orange, 2);
        readonly SolidBrush TextBrush = new SolidBrush(Color.White);
        readonly Font TextFont = new Font("?", 15);
        readonly Pen RulePen = new Pen(Color.White, 1);

        DateTime _playingTime;

        /// <summary>
        /// Frame counter advanced by DrawEventImages2 on each frame that has markers. It starts at
        /// 1, so the default 0 in lastAccessTime never matches.
        /// </summary>
        int imageNow = 1;

        /// <summary>
        /// SendTime pushes each snapped tap time here.
        /// </summary>
        readonly Subject<DateTime> _timeChanged = new Subject<DateTime>();
        static TaskScheduler miniatureLoadReleaseScheduler = new AKTaskScheduler(1, "timeline.miniatureLoadReleaseScheduler", System.Threading.ThreadPriority.Normal);

        /// <summary>
        /// One step of thumbnail management, called in a loop by LoadMarkerImages. It loads at most
        /// one thumbnail near middleTime and then releases at most one far from it. Candidates are
        /// the markers without an image at index offsets 0, ±1 … ±9 around middleTime's position,
        /// nearest first. Offset 0 is listed twice because i = 0 gives the same index for both
        /// signs. Each call rebuilds this neighbourhood from the current middleTime.
        /// </summary>
        async Task StartAsync( List<Marker> newMarkers)
        {
            var markers = Markers;

            var now = middleTime;
            // The bounds check below discards any offset that falls outside the array, whatever
            // index is returned here.
            var markerIndex = GGUtils.BinaryIndexOf(markers, it => it.StartTime, now);

            newMarkers.Clear();
            for (var i = 0; i < 10; i++) {
                for (var j = -1; j <= 1; j += 2) {
                    var n = markerIndex + i * j;
                    if (0 <= n && n < markers.Length) {
                        if (markers[n].image == null)
                            newMarkers.Add(markers[n]);
                    }
                }
            }
            // Markers never tried, or marked retryable, qualify. OrderBy is stable and puts
            // untried markers first under DateTime.MinValue, so the nearest untried marker wins;
            // retryable ones follow in order of canretry. canretry.Value cannot throw here,
            // because the filter keeps failed markers only when canretry has a value.
            var marker = newMarkers
                         .Where(it => !it.failed || (it.failed && it.canretry.HasValue))
                         .OrderBy(it => it.failed ? it.canretry.Value : DateTime.MinValue)
                         .FirstOrDefault();
            if (marker != null) {
                byte[] imageBytes;
                try {
                    using (GGDebug.Measure("marker.event_GetMiniature100")) {
                        imageBytes = await marker.event_GetMiniature100();
                    }
                    // A null result counts as a failure but leaves canretry as it was, so a
                    // retryable marker stays retryable.
                    if (imageBytes != null) {
                        using (var ms = new MemoryStream(imageBytes)) {

                            var image = Image.FromStream(ms);
                            marker.SrcRectF = new RectangleF(0, 0, image.Width, image.Height);
                            marker.image = image;
                            marker.failed = false;
                            marker.canretry = null;
                        }
                    }
                    else {
                        marker.failed = true;
                    }
                }
                catch (Exception ex) {
                    marker.failed = true;
                    GGDebug.LogException(ex);
                    var reqestexs = GGUtils.FindException<SNRequestException>(ex);
                    // A retry is granted only when an SNRequestException with status Gone is found
                    // in the exception. Any other error leaves the marker failed without retry,
                    // and it is drawn with a red cross instead of an orange one.
                    marker.canretry = null;
                    if(reqestexs != null) {
                        if (reqestexs.StatusCode == System.Net.HttpStatusCode.Gone)
                            marker.canretry = DateTime.Now.ToUniversalTime();
                    }
                }
            }
            // At most one image is released per call. The first loop returns after freeing one
            // marker 16 or more places before middleTime's index; otherwise the second loop frees
            // at most one 15 or more places after it. Markers within that band keep their images,
            // which leaves a margin beyond the 9-place load band.
            for( var i =0; i<markerIndex-15; i++ ) {
                var m = markers[i];
                if (m.ReleaseImage())
                    return;
            }
            for (var i = markerIndex + 15; i < markers.Length; i++) {
                var m = markers[i];
                if (m.ReleaseImage())
                    break;
            }

        }
        /// <summary>
        /// Stored as UTC and drawn as the thick red line. Any change also clears tapTime's line.
        /// </summary>
        public DateTime PlayingTime
        {
            get { return _playingTime; }
            set {
                if (_playingTime != value) {
                    _playingTime = value.ToUniversalTime();
                    tapTime = null;
                }
            }
        }
        public IObservable<DateTime> TimeChanged { get { return _timeChanged; } }
        /// <summary>
        /// The start time is converted to UTC. Cancellation of viewCts is registered with the
        /// view's disposables, and every loader token is derived from viewCts through NewCts.
        /// </summary>
        public SNTimelineView2(float width, float height, DateTime middleTime, Func<DateTime, TimeSpan> getUtcOffset) : base(width, height)
        {
            this.middleTime = middleTime.ToUniversalTime();
            this.getUtcOffset = getUtcOffset;
            Disposables.Add(Disposable.Create(viewCts.Cancel));
            SizeChanged += SNTimelineView2_SizeChanged;
            var gesture = new GGGesture();
            gesture.Touching += OnTouches;
            Gestures.Add(gesture);
        }

        /// <summary>
        /// Time spans already requested from the source. LoadNext fills the gaps it reports between
        /// two times, and DrawLoadEvents paints those gaps red.
        /// </summary>
        GGRanges<DateTime> markersRanges = new GGRanges<DateTime>();
        void SNTimelineView2_SizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Depth ranges sorted by Start, refreshed by LoadDepth and null until the first successful
        /// load. Once set, they clamp panning and snap taps.
        /// </summary>
        SNTimeline[] depth = null;
        bool depthIsLive = false;
        readonly CancellationTokenSource viewCts = new CancellationTokenSource();
        CancellationTokenSource sourceCts;

        /// <summary>
        /// Clears the loaded spans and the markers, then runs the marker loader, the depth poller
        /// and the thumbnail loop together on a fresh token. Because the method is async void, the
        /// setter returns at the first await, and exceptions reaching here are logged, not thrown.
        /// </summary>
        async void SetSource(TimelineSource source)
        {
            try {
                markersRanges.Clear();
                Markers = new Marker[0];
                var token = GGUtils.NewCts(ref sourceCts, viewCts.Token).Token;

                if (source != null) {
                    await Task.WhenAll(
                                  LoadNext2( source, token ),
                                  LoadDepth( source, token ),
                                  LoadMarkerImages(token)
                              );
                }
            }
            catch (Exception ex) {
                GGDebug.LogException(ex);
            }
            GGDebug.Trace("SetSource completed");
        }

        private async Task LoadMarkerImages(CancellationToken token)
        {
            await miniatureLoadReleaseScheduler;

            // StartAsync clears and refills this list on every call.
            var newMarkers = new List<Marker>();
            while (!token.IsCancellationRequested) {
                try {
                    // Paces the loop; when no candidate remains, StartAsync only scans and
                    // releases, so the delay sets how often that happens.
                    await Task.Delay(5);
                    await StartAsync(newMarkers);
                }
                catch (Exception ex) {
                    GGDebug.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Each successful result replaces depth with a copy sorted by Start. A failure is logged
        /// and keeps the previous depth.
        /// </summary>
        async Task LoadDepth(TimelineSource source, CancellationToken token)
        {
            if (source.LoadDepth != null) {
                while (!token.IsCancellationRequested) {
                    try {
                        depth = (await source.LoadDepth()).OrderBy(it => it.Start).ToArray();

                        // The result is already stored even if cancellation arrived during the
                        // call; this check only ends the loop sooner.
                        if (token.IsCancellationRequested)
                            break;
                    }
                    catch (Exception ex) {
                        GGDebug.LogException(ex);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(20));

                }
            }
        }

        /// <summary>
        /// Picks the thumbnail loader: the marker's own GetMiniatureAction first, then the source's
        /// LoadImage keyed by the start time, and otherwise a loader that yields null, which
        /// StartAsync turns into a failed marker with a red cross.
        /// </summary>
        static Marker CreateMarker(MarkerSource info, TimelineSource source)
        {
            Func<Task<byte[]>> get_MiniatureAction = () => Task.FromResult<byte[]>(null);
            if (info.GetMiniatureAction != null)
                get_MiniatureAction = () => info.GetMiniatureAction(MINIATURE_SIZE, MINIATURE_SIZE);
            else if (source.LoadImage != null)
                get_MiniatureAction = () => source.LoadImage( info.Start , MINIATURE_SIZE, MINIATURE_SIZE);
            return new Marker(info.Start, info.End, info.Level, get_MiniatureAction);
        }

        /// <summary>
        /// Runs LoadNext every 10 ms until cancelled. One newMarkers list is shared across passes,
        /// so each pass adds to all markers found so far. A failed pass goes to the handler given
        /// to GGUtils.TryAsync, which waits 5 seconds.
        /// </summary>
        async Task LoadNext2(TimelineSource source, CancellationToken token)
        {
            await miniatureLoadReleaseScheduler;

            var newMarkers = new List<Marker>();
            while (!token.IsCancellationRequested) {
                await Task.Delay(10);

                await GGUtils.TryAsync(() => LoadNext( source, token , newMarkers) , 
                             async ex => {
                                // ignore
                                await Task.Delay(5000);
                             });
            }
        }
        /// <summary>
        /// One filling pass in four phases: forward from mid to now with LoadFromDateToFuture,
        /// backward from mid to start with LoadFromDateToPass, then both directions again with
        /// LoadBetweenDates in slices of at most 30 minutes. Each phase walks the unloaded gaps in
        /// its direction and stops after the first gap that returns markers, which are added to
        /// newMarkers and published through SwapMarkers.
        /// </summary>
        async Task LoadNext(TimelineSource source, CancellationToken token, List<Marker> newMarkers)
        {
            // Example: a window of 11:45 to 12:15, middleTime 12:00 and a clock of 12:07:23
            // truncated to 12:07:15 give now = 12:07:15, mid = 12:00 and start = 11:45. Nothing
            // past the current clock is requested.
            var now = GGUtils.Min(WindowEndTime, SNUtils.Truncate(DateTime.Now.ToUniversalTime(), TimeSpan.FromSeconds(15)));
            var mid = GGUtils.Min(middleTime, now);
            var start = GGUtils.Min(WindowStartTime, mid);

            // Skipped when middleTime is at or after the clock, because mid then equals now.
            if ( mid != now && source.LoadFromDateToFuture != null ) {
                foreach (var gap in markersRanges.GetGaps( mid , now )) {
                    var time = gap.Start;
                    MarkerSource[] array = await source.LoadFromDateToFuture(time, 10);

                    if (token.IsCancellationRequested)
                        return;
                    // An empty answer marks the whole gap as loaded, so that gap is not requested
                    // again.
                    if (array.Length == 0)
                        markersRanges.Add(gap);
                    else {
                        // Only the span up to the latest returned Start is recorded. If every
                        // returned Start equals the gap start, nothing is recorded and the next
                        // pass requests the same gap.
                        var last = array.Max(it => it.Start);
                        if (time.CompareTo(last) < 0)
                            markersRanges.Add(time, last);
                        foreach (var info in array) {
                            newMarkers.Add(CreateMarker(info, source));
                        }
                        SwapMarkers(newMarkers);
                        break;
                    }
                }
            }

            if (start != mid && source.LoadFromDateToPass != null) {
                // Gaps are walked from the latest one backwards, so the markers nearest mid arrive
                // first.
                foreach (var gap in markersRanges.GetGaps(start ,mid).Reverse()) {
                    var time = gap.End;
                    MarkerSource[] array = await source.LoadFromDateToPass(time, 10);
                    if (token.IsCancellationRequested)
                        return;
                    if (array.Length == 0)
                        markersRanges.Add( gap );
                    else {
                        var first = array.Min(it => it.Start);
                        // Records from the earliest returned Start up to the gap end, even when
                        // that Start lies before the gap.
                        markersRanges.Add(first, time);
                        foreach (var info in array) {
                            newMarkers.Add(CreateMarker(info, source));
                        }
                        SwapMarkers(newMarkers);
                        break;
                    }
                }
            }

            if( mid != now && source.LoadBetweenDates != null) {
                foreach( var gap in markersRanges.GetGaps( mid, now) ) {
                    var sliceStart = gap.Start;
                    // A gap of 12:00 to 12:50 is requested as 12:00 to 12:30. The slice is marked
                    // loaded whether or not it held markers.
                    var sliceEnd = GGUtils.Min(gap.End, gap.Start.AddMinutes(30));
                    MarkerSource[] array = await source.LoadBetweenDates(sliceStart, sliceEnd);
                    if (token.IsCancellationRequested)
                        return;
                    markersRanges.Add(sliceStart, sliceEnd);
                    if (array.Length != 0) {
                        foreach (var info in array) {
                            newMarkers.Add(CreateMarker(info, source));
                        }
                        SwapMarkers(newMarkers);
                        break;
                    }
                }

            }
            if (start != mid && source.LoadBetweenDates != null) {
                foreach (var gap in markersRanges.GetGaps(start, mid).Reverse()) {
                    var sliceEnd = gap.End;
                    // Mirror of the forward slicing: a gap of 11:00 to 11:50 is requested as 11:20
                    // to 11:50 first, then worked back toward start on later passes.
                    var sliceStart = GGUtils.Max(gap.Start , sliceEnd.AddMinutes(-30));
                    MarkerSource[] array = await source.LoadBetweenDates(sliceStart, sliceEnd);
                    if (token.IsCancellationRequested)
                        return;
                    markersRanges.Add(sliceStart, sliceEnd);
                    if (array.Length != 0) {
                        foreach (var info in array) {
                            newMarkers.Add(CreateMarker(info,source));
                        }
                        SwapMarkers(newMarkers);
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Sorts the accumulated markers by StartTime with a stable OrderBy and lets
        /// GGUtils.SortedDistinct collapse neighbours that share StartTime and Color. It then
        /// writes the result back into newMarkers, so the next batch is merged with it.
        /// </summary>
        void SwapMarkers(List<Marker> newMarkers)
        {
            using (GGDebug.Measure("timeline.SwapMarkers")) {
                GGDebug.Assert(newMarkers.All(it => it != null), "markers has null");
                var markers = GGUtils.SortedDistinct(
                    newMarkers.OrderBy(it => it.StartTime),
                    (m0, m1) => m0.StartTime == m1.StartTime && m0.Color == m1.Color)
                    .ToList().ToArray();

                newMarkers.Clear();
                newMarkers.AddRange(markers);

                // The array is replaced rather than edited, so Draw, OnTouches and StartAsync keep
                // working on whichever array they read.
                Markers = markers;
            }
        }

        /// <summary>
        /// Paints one frame in layers: background, depth band with marker bars, red gap strips,
        /// time rule, thumbnails, and finally the tap and playing lines. It first refreshes every
        /// marker's X and X2 from the current window; thumbnail layout and tap hit testing read
        /// these values later. Nothing is drawn while this view or its parent is hidden.
        /// </summary>
        public void Draw(float width, float height, Graphics g)
        {
            if (!Visible || SuperView == null || !SuperView.Visible)
                return;
            var now = DateTime.Now.ToUniversalTime();
            var markers = Markers;
            UpdateMarkers(markers);
            g.FillRectangle(DarkGrayBrush, 0, 0, Size.Width, Size.Height);

            g.Flush();
            DrawDepthAndMarkers(g, markers, now);

            DrawLoadEvents(g);
            g.Flush();

            DrawRuleTimes(g);

            g.Flush();
            DrawEventImages2( g, markers );

            if (tapTime.HasValue) {
                var markerX = GetX(tapTime.Value);
                g.DrawLine(new Pen(Color.Red, 1), markerX, 62, markerX, Size.Height);
            }

            {
                // Both cursor lines start at y 62, below the thumbnail row.
                var markerX = GetX(PlayingTime.ToUniversalTime());
                g.DrawLine(new Pen(Color.Red, 2), markerX, 62, markerX, Size.Height);
            }
        }

        /// <summary>
        /// Lays out 55 pixel thumbnails in 65 pixel slots. It starts at the marker nearest the
        /// centre and pushes the rest outward so none overlap: a slot to the right never starts
        /// before the previous one ends, and a slot to the left never starts after the previous
        /// one's start minus 65. Each side stops once a slot leaves the view.
        /// </summary>
        private void DrawEventImages2( Graphics g, Marker[] markers)
        {
            if (markers.Length == 0)
                return;

            // Marks a new frame; DrawMarkerImage stamps each laid-out marker with this value for
            // OnTouches.
            imageNow++;

            var middleX = Size.Width / 2;
            var rightOrLeftIndex = GGUtils.BinaryIndexOf(markers, it => it.X, middleX);
            float maximagerightX, minimagerightX;
            {
                var leftMarkerIndex = rightOrLeftIndex - 1;
                // When the left neighbour's slot would cover the centre, the right slot is shifted
                // in proportion to its distance from the centre, so slots slide smoothly while
                // panning. Example: centre 300, left X 280, right X 320 give rightD 20, markerD
                // 40, percent 0.5 and leftD 345 - 320 = 25, so the right slot starts at 332.5 and
                // the left one at most at 267.5.
                if( 0 <= leftMarkerIndex && rightOrLeftIndex < markers.Length && markers[leftMarkerIndex].X + 55 + 10 > middleX) {
                    // interpolate
                    var rightD = markers[rightOrLeftIndex].X - middleX;
                    var markerD = Math.Max(markers[rightOrLeftIndex].X - markers[leftMarkerIndex].X, 1);
                    float percent = rightD / markerD;
                    var leftD = (markers[leftMarkerIndex].X +55 + 10) - markers[rightOrLeftIndex].X;
                    maximagerightX = markers[rightOrLeftIndex].X + leftD * percent;
                    minimagerightX = maximagerightX - 55 - 10;
                }
                else {
                    // Past the last marker, the last one anchors the layout; the right loop then
                    // draws only it and the left loop draws the rest.
                    if (rightOrLeftIndex >= markers.Length)
                        rightOrLeftIndex = markers.Length - 1;
                    maximagerightX = markers[rightOrLeftIndex].X;
                    minimagerightX = markers[rightOrLeftIndex].X-55-10;
                }
            }
            for (var i = rightOrLeftIndex; i < markers.Length; i++) {
                var m = markers[i];

                var x = m.X;
                if (x < maximagerightX) {
                    x = maximagerightX;
                }
                maximagerightX = x + 55 + 10;
                DrawMarkerImage(g, m, x, 5,60, 75, 55);

                // The check comes after drawing, so the slot crossing the right edge is still
                // drawn in part. The -55 limit on the left side does the same for the left edge.
                if (maximagerightX > Size.Width) {
                    break;
                }

            }
            for (var i = rightOrLeftIndex - 1; i >= 0; i--) {
                var m = markers[i];
                var x = m.X;

                if (x > minimagerightX) {
                    x = minimagerightX;
                }
                minimagerightX = x - 55 - 10;
                DrawMarkerImage(g, m, x, 5,60,75,55);
                if (minimagerightX < -55) {
                    break;
                }

            }
        }

        /// <summary>
        /// Draws one thumbnail box with its top at y1 and size sz, plus a line from (x, y2 - 1) to
        /// the marker's own X at y3 + 1 that links it to its bar. A marker still loading draws
        /// nothing, but GetImage still stamps it, so a tap on its empty slot still selects it. A
        /// failed marker gets a black box crossed in orange when a retry is pending, or in red when
        /// it is not.
        /// </summary>
        private void DrawMarkerImage(Graphics g, Marker marker, float x , float y1,float y2,float y3, float sz)
        {
            var image = marker.GetImage(imageNow, x);
            if( image != null || marker.failed ) {
                g.DrawLine(marker.Pen1, x, y2 - 1, marker.X, y3 + 1);
                g.DrawLine(marker.Pen1, x - 2, y1, x - 2 + sz, y1);
                g.DrawLine(marker.Pen1, x - 2, y1 + sz, x - 2 + sz, y1 + sz);
                g.DrawLine(marker.Pen1, x - 2, y1, x - 2, y1 + sz);
                g.DrawLine(marker.Pen1, x - 2 + sz, y1, x - 2 + sz, y1 + sz);
            }

            if ( image != null) {
                // Scales the whole source image into the box, which starts at x - 2 like the
                // frame.
                g.DrawImage(image
                                   , new RectangleF(x - 2, y1 , sz, sz)
                                   , marker.SrcRectF, GraphicsUnit.Pixel);
            }
            else if (marker.failed) {

                var pen = marker.canretry.HasValue ? NoImageOrangePen : NoImageRedPen;
                g.FillRectangle(NoImageBrush, new RectangleF(x - 2, y1 , sz, sz ));

                g.DrawLine(pen, x - 2 + 10, y1 + 10, x - 2 - 10 + sz, y1 + sz - 10);
                g.DrawLine(pen, x - 2 - 10 + sz, y1 + 10, x - 2 + 10, y1 + sz - 10);
            }

        }

        /// <summary>
        /// Fills the band from y 75 to 92 gray and paints each depth range that meets the window in
        /// light gray. It then draws marker bars 12 pixels high from X - 1 to X2 + 1, clipped to
        /// the view.
        /// </summary>
        private void DrawDepthAndMarkers(Graphics g,Marker[] markers, DateTime now)
        {
            if (depth != null && depth.Length > 0) {

                g.FillRectangle(new SolidBrush(Color.Gray), 0, 75, Size.Width, 17);

                var startTime = WindowStartTime;
                // The search runs on End, so a range that began before the window but ends inside
                // it is still drawn, with its left edge clamped to 0.
                var startIndex = GGUtils.BinaryIndexOf(depth, it => it.End.Ticks, startTime.Ticks);
                var width = Size.Width;
                for (; startIndex < depth.Length; startIndex++) {
                    var level = depth[startIndex];
                    var left = Math.Max(0, GetX(level.Start));
                    if (left > width)
                        break;
                    float right;
                    // When depthIsLive is set, the last range stretches to the current time;
                    // otherwise each range ends at its End.
                    if (startIndex + 1 == depth.Length && depthIsLive)
                        right = Math.Min(width, GetX(now));
                    else
                        right = Math.Min(width, GetX(level.End));
                    g.FillRectangle(LightGrayBrush, left, 75, right - left , 17);
                }
            }
            else {
                g.FillRectangle(new SolidBrush(Color.Gray), 0, 75, Size.Width, 17);
            }

            g.Flush();
            if (markers.Length == 0)
                return;
            float maxright = Size.Width;
            var firstVisibleIndex = GGUtils.BinaryIndexOf(markers, it => it.X, 0f);
            // Starting five markers before the first visible one picks up bars whose X2 still
            // reaches into view. Bars ending left of 0 are skipped, and the loop stops at the
            // first bar starting past the right edge.
            var drawFromIndex = GGUtils.Max(0, firstVisibleIndex - 5);
            for (var i = drawFromIndex; i < markers.Length; i++) {
                var m = markers[i];
                float barLeft = m.X - 1;
                float barRight = m.X2+1;

                if (barRight < 0)
                    continue;
                if (barLeft > maxright)
                    break;
                if (barLeft < 0)
                    barLeft = 0;
                if (barRight > maxright)
                    barRight = maxright;
                g.FillRectangle(m.Brush, barLeft, 75, barRight - barLeft, 12);
                
            }
        }

        /// <summary>
        /// Paints a 2 pixel red strip at y 75 over each part of the window not yet recorded in
        /// markersRanges, that is, what LoadNext has still to fetch.
        /// </summary>
        void DrawLoadEvents( Graphics g )
        {
            var gaps = markersRanges.GetGaps(WindowStartTime, WindowEndTime);
            foreach( var gap in gaps ) {
                var x1 = GetX(gap.Start);
                var x2 = GetX(gap.End);
                g.FillRectangle(RedDebugBrush, x1, 75, x2 - x1, 2);
            }
        }


        /// <summary>
        /// Draws the rule in the strip from y 93 to 110. Major ticks run full height and carry a
        /// local HH:mm label; minor ticks reach 101.5. A major tick at local midnight shows the
        /// date instead, and other labels within 50 pixels of the left edge are skipped to leave
        /// room for the date drawn at x 2.
        /// </summary>
        void DrawRuleTimes(Graphics g)
        {
            g.FillRectangle(DarkGrayBrush, 0, 93, Size.Width, 17);
            var times = GetRuleTimes();
            var firstDayStringX = float.MaxValue;
            foreach (var time in times) {
                var x = GetX(time.Item1);
                g.DrawLine(RulePen, x, 93, x, time.Item2 ? 110 : 101.5f);
                if (time.Item2) {
                    // Item1 is UTC, so the offset starts at zero and is shifted to the offset
                    // getUtcOffset gives for that instant.
                    var loctime = new DateTimeOffset(time.Item1).ToOffset(getUtcOffset(time.Item1));
                    var loctimeString = loctime.ToString("HH:mm");
                    if (loctimeString == "00:00") {
                        loctimeString = SNUtils.ToEventDateString(loctime);
                        g.DrawString(loctimeString, TextFont, TextBrush, x + 2, 93);
                        firstDayStringX = x;
                    }
                    else if (x > 50) {
                        g.DrawString(loctimeString, TextFont, TextBrush, x + 2, 93);
                    }

                }
            }
            // The leading date is drawn unless a midnight label already sits within 50 pixels of
            // the left edge, and only when the next UTC day boundary lies more than 5 pixels in.
            if (firstDayStringX > 50 && GetX(SNUtils.Truncate(WindowStartTime.AddDays(1), TimeSpan.FromDays(1))) > 5) {
                var text = SNUtils.ToEventDateString(WindowStartTime, getUtcOffset);
                g.DrawString(text, TextFont, TextBrush, 2, 93);

            }
        }



        /// <summary>
        /// scrollBuffer keeps the last five one-finger deltas, which set the fling speed. The touch
        /// fields record where and when a possible tap began.
        /// </summary>
        CancellationTokenSource scrollingCancellation;
        readonly Queue<float> scrollBuffer = new Queue<float>();
        bool isTouchEvent = false;
        PointF touchStartPosition = PointF.Empty;
        DateTime touchEventTime = DateTime.Now.ToUniversalTime();
        /// <summary>
        /// Handles each gesture update: one moving finger pans, two fingers zoom, and a single down
        /// and up is either a tap that sends a time or the end of a drag that starts a kinetic
        /// scroll. Every call first passes scrollingCancellation, the source behind
        /// StartKineticScroll's token, to GGUtils.DeleteCts.
        /// </summary>
        public void OnTouches(GGTouch[] touches)
        {
            var now = DateTime.Now.ToUniversalTime();
            var markers = this.Markers;
            GGDebug.Assert(
                Size.Width > 1 && Size.Height > 1
            , "Size:" + Size.ToString() );
            GGUtils.DeleteCts(ref scrollingCancellation);
            if (touches.Length == 1 && !touches[0].IsUp && !touches[0].IsDown) {
                scrollBuffer.Enqueue(touches[0].X - touches[0].PrevX);
                if (scrollBuffer.Count > 5)
                    scrollBuffer.Dequeue();
                var diff = touches[0].X - touches[0].PrevX;
                // Pixels convert to time in proportion to the width: with width 600 and a 30
                // minute interval, dragging right by 60 pixels moves middleTime 3 minutes into the
                // past.
                var percent = diff / Size.Width;
                middleTime -= timeInterval.Multiply(percent);

                // The centre may not pass the current time, nor move before the first depth range
                // once depth is known.
                if (middleTime > now)
                    middleTime = now;
                if (depth != null && depth.Length > 0 && middleTime < depth[0].Start)
                    middleTime = depth[0].Start;
            }
            else if (touches.Length == 2) {
                // A pinch rules out a tap, so the later release counts as the end of a drag.
                isTouchEvent = false;
                // Ratio of the old finger distance to the new one. Spreading the fingers gives
                // less than 1 and shrinks the interval, which zooms in. Ratios under 0.1, or
                // non-finite ones such as when the fingers meet, are only traced.
                var percent = Math.Abs(touches[0].PrevX - touches[1].PrevX) / Math.Abs(touches[0].X - touches[1].X);

                if (Math.Abs(percent) < 0.1 || !float.IsFinite(percent))
                    GGDebug.Trace("percent:" + percent);
                else
                    timeInterval = timeInterval.Multiply(percent);

                if (timeInterval < TimeSpan.FromMinutes(2))
                    timeInterval = TimeSpan.FromMinutes(2);
                if (timeInterval > TimeSpan.FromHours(24))
                    timeInterval = TimeSpan.FromHours(24);
            }


            if ((touches.Length == 1 && touches[0].IsDown)) {
                isTouchEvent = true;
                touchEventTime = now;
                touchStartPosition = new PointF(touches[0].X, touches[0].Y);
            }

            if ((touches.Length == 1 && touches[0].IsUp)) {
                var dist = Math.Abs(touchStartPosition.X - touches[0].X) + Math.Abs(touchStartPosition.Y - touches[0].Y);
                // A tap must be released within 0.3 seconds of the down and within 15 pixels of
                // it, counting horizontal plus vertical movement.
                var isQuickTouch = touchEventTime + TimeSpan.FromSeconds(0.3) > now;
                var isTouchMovementSmall = dist < 15;
                if (isTouchEvent && isQuickTouch && isTouchMovementSmall) {

                    // Taps above y 60 fall in the thumbnail row. They select the first thumbnail
                    // laid out in the last frame whose 60 pixel span contains the tap and send its
                    // start plus Constants.event_start_timespan; a tap between thumbnails sends
                    // nothing.
                    if (touches[0].Y < 60) {
                        var lastMarkers = markers .Where(it => it.lastAccessTime == imageNow).ToArray();
                        var tapX = touches[0].X;
                        foreach (var m in lastMarkers) {

                            float WIDTH = 60;
                            if (m.lastImageX < tapX && tapX < m.lastImageX + WIDTH) {
                                SendTime(m.StartTime.Add(Constants.event_start_timespan));
                            
                                break;
                            }

                        }

                    }
                    else {
                        // Below the row, x maps linearly into the window: x 150 of 600 in a window
                        // of 11:45 to 12:15 gives 11:52:30.
                        var time = WindowStartTime + timeInterval.Multiply(touches[0].X / Size.Width);
                        
                        SendTime(time);

                    }
                }
                else {
                    // A release that is not a tap flings with the mean of the buffered deltas.
                    if (scrollBuffer.Count > 0) {
                        var diff = scrollBuffer.Sum() / scrollBuffer.Count;

                        StartKineticScroll(diff, GGUtils.NewCts(ref scrollingCancellation).Token);
                    }
                }

                scrollBuffer.Clear();
            }
        }

        /// <summary>
        /// Snaps a time onto the depth ranges before publishing it. A time past the last range
        /// becomes live, ten seconds after now; a time before the first range becomes the first
        /// start; a time inside a range stays; a time in a hole between ranges moves forward to the
        /// next range's start. Without depth, the time goes out unchanged.
        /// </summary>
        void SendTime(DateTime time)
        {
            if( depth != null && depth.Length != 0) {
                if( depth.Last().End < time ) {
                    time = DateTime.UtcNow.AddSeconds(10);
                    GGDebug.Trace("fix tap time to live, " + depth.Last().End.ToString());
                }
                else if ( time < depth[0].Start ) {
                    time = depth[0].Start;
                    GGDebug.Trace("fix tap time to start, " + depth[0].Start.ToString());
                }
                else {
                    var timeLineIndex = GGUtils.BinaryIndexOf(depth, it => it.Start.Ticks, time.Ticks);
                    var timeLineIndexMinus = timeLineIndex - 1;
                    // Empty branch: the time lies inside the preceding range and is kept.
                    if (0 <= timeLineIndexMinus && time < depth[timeLineIndexMinus].End) {

                    }
                    else {
                        GGDebug.Assert(timeLineIndex < depth.Length);
                        if (timeLineIndex < depth.Length) {
                            time = depth[timeLineIndex].Start;
                            GGDebug.Trace("fix tap time, " + depth[timeLineIndex].Start.ToString() + " -> " + depth[timeLineIndex].End.ToString());
                        }
                    }
                }
            }
            _timeChanged.OnNext(time);
            tapTime = time;
        }

        /// <summary>
        /// Picks the finest tick step whose major spacing exceeds 80 pixels, testing 30 seconds, 1,
        /// 5, 10 and 30 minutes and 1 hour in that order, and lists each tick inside the window
        /// with a major flag. Example: width 600 and a 30 minute interval give 10 pixels per 30
        /// seconds and 20 per minute, but 100 per 5 minutes, so ticks fall every minute and every
        /// fifth one is major.
        /// </summary>
        Tuple<DateTime, bool>[] GetRuleTimes()
        {
            var windowStartTime = WindowStartTime;
            var windowEndTime = WindowEndTime;
            var array = new List<Tuple<DateTime, bool>>();

            var visibleX = GetX(middleTime) + 80;
            if (GetX(middleTime.AddSeconds(30)) > visibleX ) {
                // seconds
                var iter = SNUtils.Truncate(windowStartTime, TimeSpan.FromSeconds(30));
                while (iter < windowEndTime) {
                    // A truncated start can fall before the window, so ticks before it are skipped
                    // here and in each branch below.
                    if (iter >= windowStartTime)
                        array.Add(Tuple.Create(iter, iter.Second == 0));
                    iter += TimeSpan.FromSeconds(30);
                }
            }
            else if (GetX(middleTime.AddMinutes(1)) > visibleX) {
                // minute
                var iter = SNUtils.Truncate(windowStartTime, TimeSpan.FromMinutes(1));
                while (iter < windowEndTime) {
                    if (iter >= windowStartTime)
                        array.Add(Tuple.Create(iter, true));
                    iter += TimeSpan.FromMinutes(1);
                }
            }
            else if (GetX(middleTime.AddMinutes(5)) > visibleX) {
                // 5 minute
                var iter = SNUtils.Truncate(windowStartTime, TimeSpan.FromMinutes(1));
                while (iter < windowEndTime) {
                    if (iter >= windowStartTime)
                        array.Add(Tuple.Create(iter, iter.Minute / 5 * 5 == iter.Minute));
                    iter += TimeSpan.FromMinutes(1);
                }
            }
            else if (GetX(middleTime.AddMinutes(10)) > visibleX) {
                // 10 minute
                var iter = SNUtils.Truncate(windowStartTime, TimeSpan.FromMinutes(5));
                while (iter < windowEndTime) {
                    if (iter >= windowStartTime)
                        array.Add(Tuple.Create(iter, iter.Minute / 10 * 10 == iter.Minute));
                    iter += TimeSpan.FromMinutes(5);
                }
            }
            else if (GetX(middleTime.AddMinutes(30)) > visibleX) {
                // 30 minute
                var iter = SNUtils.Truncate(windowStartTime, TimeSpan.FromMinutes(10));
                while (iter < windowEndTime) {
                    if (iter >= windowStartTime)
                        array.Add(Tuple.Create(iter, iter.Minute / 30 * 30 == iter.Minute));
                    iter += TimeSpan.FromMinutes(10);
                }
            }
            else if (GetX(middleTime.AddHours(1)) > visibleX) {
                // hour
                var iter = SNUtils.Truncate(windowStartTime, TimeSpan.FromMinutes(30));
                while (iter < windowEndTime) {
                    if (iter >= windowStartTime)
                        array.Add(Tuple.Create(iter, iter.Minute == 0));
                    iter += TimeSpan.FromMinutes(30);
                }
            }
            else {
                // hour
                var iter = SNUtils.Truncate(windowStartTime, TimeSpan.FromHours(1));
                while (iter < windowEndTime) {
                    if (iter >= windowStartTime)
                        array.Add(Tuple.Create(iter, iter.Hour % 2 == 0));
                    iter += TimeSpan.FromHours(1);
                }
            }
            return array.ToArray();
        }

        /// <summary>
        /// Recomputed every frame because panning and zooming move every marker.
        /// </summary>
        void UpdateMarkers(Marker[] markers)
        {
            for (var i = 0; i < markers.Length; i++) {
                    markers[i].X = GetX(markers[i].StartTime);
                    markers[i].X2 = GetX(markers[i].EndTime);
            }
        }

        /// <summary>
        /// Linear map: the window start lands at 0 and the window end at Size.Width. Example: with
        /// a 30 minute interval and width 600, a time 10 minutes after the window start gives 10 /
        /// 30 × 600 = 200. Times outside the window give negative values or values beyond the
        /// width.
        /// </summary>
        float GetX(DateTime time)
        {
            float x = (float)((time - WindowStartTime).TotalSeconds / timeInterval.TotalSeconds);
            return x * Size.Width;
        }

        /// <summary>
        /// Keeps panning after a fling. Each step moves middleTime by diff pixels with the same
        /// clamps as a drag, then decays diff by 3 percent, until it falls below 2 pixels or the
        /// token is cancelled. Example: a mean delta of 20 pixels stops after 76 steps, since 20 ×
        /// 0.97^76 ≈ 1.98.
        /// </summary>
        async void StartKineticScroll(float diff, CancellationToken token)
        {
            try {

                while (!token.IsCancellationRequested) {

                    GGDebug.Assert(Size.Width > 0, "Size.Width:" + Size.Width.ToString());
                    GGDebug.Assert(!double.IsNaN(diff), "diff is NaN");

                    var now = DateTime.Now.ToUniversalTime();

                    var percent = diff / Size.Width;
                    middleTime -= timeInterval.Multiply(percent);

                    if (middleTime > now)
                        middleTime = now;
                    if (depth != null && depth.Length > 0 && middleTime < depth[0].Start)
                        middleTime = depth[0].Start;
                    await Task.Delay(1);
                    diff *= 0.97f;
                    if (Math.Abs(diff) < 2)
                        break;
                }
            }
            catch (Exception ex) {
                GGDebug.LogException(ex);
            }
        }
    }

}
