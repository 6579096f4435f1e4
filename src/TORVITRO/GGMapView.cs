/*
 * Wraps the Google Maps MapView in a GGView, showing a set of markers and reporting selection and
 * info-window clicks. Map setup is asynchronous: after a location-permission request, the native
 * map arrives through a callback. Every map operation awaits googleMapTask, so calls made before
 * the map is ready wait for it rather than fail. A dictionary from native marker id to MarkerInfo
 * translates map events back into the caller's marker objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Locations;
using Java.Lang;

namespace TORVITRO
{
    class GGMapView : GGView
    {
        public MarkerInfo[] Markers { get; private set; }

        public event Action<MarkerInfo> MarkerClicked;
        public event Action<MarkerInfo> SelectedMarkerChanged;
        public MarkerInfo SelectedMarker
        {
            get => _selectedMarker;
            private set => GGUtils.Setter(ref _selectedMarker, value, SelectedMarkerChanged);
        }

        private MarkerInfo _selectedMarker = null;


        /// <summary>
        /// Keyed by the native marker Id, rebuilt on each SetMarkers call.
        /// </summary>
        private Dictionary<string, MarkerInfo> markers = [];

        private Android.Gms.Maps.MapView mapView;
        /// <summary>
        /// Completed once when the map is ready; googleMapTask is what callers await.
        /// </summary>
        private TaskCompletionSource<Android.Gms.Maps.GoogleMap> googleMapTaskCompletion;
        private Task<Android.Gms.Maps.GoogleMap> googleMapTask;
        private Android.Locations.Location myLocation;

        public GGMapView() : base(100, 100)
        {
            googleMapTaskCompletion = new();
            googleMapTask = googleMapTaskCompletion.Task;
            mapView = new Android.Gms.Maps.MapView(Context);
            // The MapView needs OnCreate before it can load a map; no saved state is passed.
            mapView.OnCreate(null);
            // Runs without being awaited, so the constructor returns before permission is granted
            // or the map is loaded.
            GGUtils.AsyncVoid(LoadMapAsync);
        }

        protected override global::Android.Views.View CreateAndroidView() => mapView;

        private async Task LoadMapAsync() {
            // Permission is requested before the map loads, so enabling the my-location layer
            // later has a chance to work.
            await GGDirector.Instance.PermissionService.RequestLocationPermissionAsync();

            var callback = new MapReadyCallback();
            callback.MapReadyAction += Callback_MapReadyAction;
            
            mapView.GetMapAsync(callback);
        }

        void Callback_MapReadyAction(Android.Gms.Maps.GoogleMap map)
        {
            // Releases everything already waiting on the original task; afterwards the task is
            // replaced by an already-completed one holding the same map.
            if (googleMapTaskCompletion != null) googleMapTaskCompletion.TrySetResult(map);
            googleMapTaskCompletion = null;
            googleMapTask = Task.FromResult<Android.Gms.Maps.GoogleMap>(map);

            map.MarkerClick += Map_MarkerClick;
            map.MapClick += Map_MapClick;
            map.InfoWindowClick += Map_InfoWindowClick;

            map.MyLocationEnabled = true;
            map.MyLocationChange += Map_MyLocationChange;

            // The my-location dot is shown, but the built-in button is hidden; MoveToMyLocation
            // offers the same jump in code.
            map.UiSettings.MyLocationButtonEnabled = false;
        }

        protected override void OnIsDisplayChanged()
        {
            base.OnIsDisplayChanged();
            // Keeps the native map's lifecycle in step with whether this view is displayed.
            if (IsDisplay) mapView.OnResume();
            else mapView.OnPause();
            
        }

        private void Map_InfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            if (e.Marker != null && markers.TryGetValue(e.Marker.Id, out var it)) GGUtils.CallEvent(MarkerClicked, it);
        }
        private void Map_MapClick(object sender, GoogleMap.MapClickEventArgs e) => SelectedMarker = null;
        private void Map_MyLocationChange(object sender, GoogleMap.MyLocationChangeEventArgs e) => myLocation = e.Location;
        private void Map_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)
        {
            // A click on a marker that is not in the dictionary clears the selection instead of
            // keeping the old one.
            SelectedMarker = e.Marker != null && markers.TryGetValue(e.Marker.Id, out var it) ? it : null;
            // Not handled here, so the map still performs its default marker behaviour.
            e.Handled = false;
        }


        public void SetMarkers(MarkerInfo[] markersInfos) => GGUtils.AsyncVoid(async () =>
        {
            // Selection and Markers are updated at once, before the map is ready, while the native
            // markers are rebuilt only after the await.
            SelectedMarker = null;
            Markers = markersInfos;

            var map = await googleMapTask;
            map.Clear();
            markers.Clear();

            foreach (var it in markersInfos)
            {
                var mo = new MarkerOptions().SetTitle(it.Title).SetSnippet(it.Snippet).SetPosition(new LatLng(it.Latitude, it.Longtitude));
                if (it.Draw != null)
                {
                    GGAndroidGraphics g = null;
                    global::Android.Graphics.Bitmap bmp = null;
                    // The factory builds its bitmap and graphics only on the first call and
                    // returns the same graphics on later calls. If Draw never calls it, bmp stays
                    // null and the marker keeps the default icon.
                    it.Draw(sz =>
                    {
                        if (g != null) return g;

                        // The requested size is in points; multiplying by density gives pixels.
                        // For example, 20x20 at density 3 gives a 60x60 bitmap.
                        var density = GGDirector.Instance.Density;


                        bmp = global::Android.Graphics.Bitmap.CreateBitmap((int)(sz.Width * density), (int)(sz.Height * density), global::Android.Graphics.Bitmap.Config.Argb8888);
                        g = new GGAndroidGraphics(new global::Android.Graphics.Canvas(bmp));
                        return g;
                    });
                    if (bmp != null)
                    {
                        // The bitmap's Recycle is added to the view's Disposables so it can be
                        // released with the view.
                        GGUtils.Add(Disposables, bmp.Recycle);
                        // Anchoring at the centre places the middle of the custom icon on the
                        // coordinate.
                        mo = mo.SetIcon(BitmapDescriptorFactory.FromBitmap(bmp)).Anchor(0.5f, 0.5f);
                    }
                }
                var mk = map.AddMarker(mo);
                markers[mk.Id] = it;
            }

            if (markersInfos.Length != 0)
            {
                // Bounds start at the first marker and grow to include each of the others; the
                // camera then fits them all with 50 of padding.
                var bounds = new LatLngBounds(markersInfos.First().GetLatLng(), markersInfos.First().GetLatLng());
                foreach (var it in markersInfos.Skip(1))
                {
                    bounds = bounds.Including(it.GetLatLng());
                }
                map.AnimateCamera(CameraUpdateFactory.NewLatLngBounds(bounds, 50));
            }
        });

        public class MarkerInfo
        {
            public object UserData = null;

            public double Latitude = 0.0;
            public double Longtitude = 0.0;

            public string Title = "";
            public string Snippet = null;
            public Action<Func<Size, Graphics>> Draw = null;

            internal LatLng GetLatLng() => new LatLng(Latitude, Longtitude);
        }


        public void MoveToMyLocation()
        {
            GGUtils.AsyncVoid(async () =>
            {

                // Checked before awaiting the map; with no location fix received yet, nothing
                // happens.
                if (myLocation == null) return;

                var map = await googleMapTask;
                map.AnimateCamera(CameraUpdateFactory.NewLatLng(new LatLng(myLocation.Latitude, myLocation.Longitude)));
            });
        }

        internal void MoveTo(double latitude, double longitude)
        {
            GGUtils.AsyncVoid(async () =>
            {
                var map = await googleMapTask;
                map.AnimateCamera(CameraUpdateFactory.NewLatLng(new LatLng(latitude, longitude)));
            });
        }

        class MapReadyCallback : Java.Lang.Object, IOnMapReadyCallback
        {
            public event Action<GoogleMap> MapReadyAction;
            public void OnMapReady(GoogleMap googleMap)
            {
                GGDebug.Trace();
                GGUtils.CallEvent(MapReadyAction, googleMap);
            }
        }

    }

}
