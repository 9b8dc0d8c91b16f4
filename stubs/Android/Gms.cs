// Stand-in for Google Play services (Android.Gms.*): availability (present), tasks, the geofencing client (keeps the
// regions it is given and sends their PendingIntent when the phone enters or leaves one), and Google Maps (the map keeps
// camera, markers, circles and my-location as the app sets them, and shows them on the screen). Also Android.App.PendingIntent.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Maps.Model;

namespace Android.App
{
	[Flags]
	public enum PendingIntentFlags { UpdateCurrent = 0x08000000 }

	// An intent the system sends later on the app's behalf (here: broadcasts).
	public class PendingIntent : Java.Lang.Object
	{
		readonly Context context;
		internal Intent Intent { get; }
		PendingIntent(Context context, Intent intent) { this.context = context; Intent = intent; }
		/// <summary>
		/// requestCode and flags are ignored, and every call makes a new object. On Android, a call
		/// with the same request code and an equal intent gives back a matching PendingIntent, with
		/// UpdateCurrent updating its extras. Here RemoveGeofences only drops regions that were
		/// added with this very object.
		/// </summary>
		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent);

		// Sends a copy of the intent with the given extras to its receiver.
		internal void Send(IDictionary<string, object> extras)
		{
			var intent = new Intent(context, Intent.Component);
			foreach (var e in extras) intent.PutExtra(e.Key, e.Value);
			(context ?? Application.Context).SendBroadcast(intent);
		}
	}
}

namespace Android.Gms.Common
{
	public static class ConnectionResult
	{
		public const int Success = 0, ServiceMissing = 1, ServiceDisabled = 3;
	}

	public class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
		/// <summary>
		/// Play services always count as present and usable in this stub, whatever the context. On
		/// a device the result depends on the services installed there.
		/// </summary>
		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
		public bool IsUserResolvableError(int errorCode) => errorCode >= ConnectionResult.ServiceMissing && errorCode <= ConnectionResult.ServiceDisabled;
		public string GetErrorString(int errorCode) =>
			new[] { "SUCCESS", "SERVICE_MISSING", "SERVICE_VERSION_UPDATE_REQUIRED", "SERVICE_DISABLED" }.ElementAtOrDefault(errorCode) ?? "UNKNOWN_ERROR_CODE";
	}
}

namespace Android.Gms.Common.Apis
{
	// Named by the app only (a static import); it connects nothing itself.
	public abstract class GoogleApiClient : Java.Lang.Object { }
}

namespace Android.Gms.Tasks
{
	// A finished Play-services operation: its result or the exception it failed with.
	public class Task : Java.Lang.Object
	{
		public bool IsSuccessful => Exception == null;
		public Java.Lang.Object Result { get; private set; }
		public Exception Exception { get; private set; }
		/// <summary>
		/// Every task here is already finished when it is returned, so awaiting it resumes at once.
		/// Play-services tasks usually complete later.
		/// </summary>
		internal static Task Done(Java.Lang.Object result) => new Task { Result = result };
		internal static Task Failed(Exception e) => new Task { Exception = e };
		public Java.Lang.Object GetResult(Java.Lang.Class type) => IsSuccessful ? Result : throw Exception;
	}
}

namespace Android.Gms.Extensions
{
	// Awaiting a Play-services task: its result, or the exception it failed with.
	public static class TasksExtensions
	{
		public static System.Runtime.CompilerServices.TaskAwaiter<Java.Lang.Object> GetAwaiter(this Android.Gms.Tasks.Task task) =>
			(task.IsSuccessful ? System.Threading.Tasks.Task.FromResult(task.Result) : System.Threading.Tasks.Task.FromException<Java.Lang.Object>(task.Exception)).GetAwaiter();
	}
}

namespace Android.Gms.Location
{
	public interface IGeofence
	{
		string RequestId { get; }
	}

	public static class Geofence
	{
		public const int GeofenceTransitionEnter = 1, GeofenceTransitionExit = 2;
		public const long NeverExpire = -1;
	}

	public class GeofenceBuilder : Java.Lang.Object
	{
		readonly Region region = new Region();
		public GeofenceBuilder SetRequestId(string requestId) { region.RequestId = requestId; return this; }
		public GeofenceBuilder SetCircularRegion(double latitude, double longitude, float radius)
		{
			region.Latitude = latitude; region.Longitude = longitude; region.Radius = radius; return this;
		}
		public GeofenceBuilder SetExpirationDuration(long durationMillis) { region.Expiration = durationMillis; return this; }
		public GeofenceBuilder SetTransitionTypes(int transitionTypes) { region.Transitions = transitionTypes; return this; }
		public IGeofence Build() => region;

		internal class Region : Java.Lang.Object, IGeofence
		{
			public string RequestId { get; set; }
			public double Latitude, Longitude;
			public float Radius;
			/// <summary>
			/// The expiration is stored but never applied here, so a region stays watched until it
			/// is removed. Play services drops a geofence once its expiration duration has passed.
			/// </summary>
			public long Expiration;
			public int Transitions;
			public bool Contains(double lat, double lon)
			{
				double r = Math.PI / 180, dLat = (lat - Latitude) * r, dLon = (lon - Longitude) * r;
				double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Latitude * r) * Math.Cos(lat * r) * Math.Pow(Math.Sin(dLon / 2), 2);
				return 2 * 6371000 * Math.Asin(Math.Sqrt(a)) <= Radius;
			}
		}
	}

	public class GeofencingRequest : Java.Lang.Object
	{
		public const int InitialTriggerEnter = 1;
		internal int InitialTrigger;
		internal List<IGeofence> Geofences = new List<IGeofence>();

		public class Builder : Java.Lang.Object
		{
			readonly GeofencingRequest request = new GeofencingRequest();
			public Builder SetInitialTrigger(int initialTrigger) { request.InitialTrigger = initialTrigger; return this; }
			public Builder AddGeofences(IList<IGeofence> geofences) { request.Geofences.AddRange(geofences); return this; }
			public GeofencingRequest Build() => request;
		}
	}

	public static class LocationServices
	{
		static readonly GeofencingClient client = new GeofencingClient();
		public static GeofencingClient GetGeofencingClient(Context context) => client;
	}

	public class GeofencingClient : Java.Lang.Object
	{
		internal const string TransitionExtra = "gms.geofence_transition", IdsExtra = "gms.geofence_ids";
		readonly List<(GeofenceBuilder.Region region, PendingIntent intent)> regions = new List<(GeofenceBuilder.Region, PendingIntent)>();

		// The regions being watched (request id -> region), for the host and for events.
		public IReadOnlyList<IGeofence> Regions { get { lock (regions) return regions.Select(r => (IGeofence)r.region).ToList(); } }

		public Tasks.Task AddGeofences(GeofencingRequest request, PendingIntent pendingIntent)
		{
			if (!DeviceSettings.IsGranted(Manifest.Permission.AccessFineLocation))
				return Tasks.Task.Failed(new System.Security.SecurityException("Geofencing needs ACCESS_FINE_LOCATION"));
			var added = request.Geofences.Cast<GeofenceBuilder.Region>().ToList();
			lock (regions)
			{
				regions.RemoveAll(r => added.Any(a => a.RequestId == r.region.RequestId));
				regions.AddRange(added.Select(a => (a, pendingIntent)));
			}
			// With an initial ENTER trigger, the regions the phone is already in are entered at once.
			var here = DeviceSettings.Location;
			if ((request.InitialTrigger & GeofencingRequest.InitialTriggerEnter) != 0)
				Transition(Geofence.GeofenceTransitionEnter, added.Where(a => a.Contains(here[0], here[1])).Select(a => a.RequestId).ToArray());
			return Tasks.Task.Done(null);
		}

		public Tasks.Task RemoveGeofences(PendingIntent pendingIntent)
		{
			lock (regions) regions.RemoveAll(r => r.intent == pendingIntent);
			return Tasks.Task.Done(null);
		}

		// The phone entered or left the regions with these ids: each PendingIntent gets one event with its regions.
		public void Transition(int transition, params string[] requestIds)
		{
			List<(GeofenceBuilder.Region region, PendingIntent intent)> hit;
			lock (regions) hit = regions.Where(r => requestIds.Contains(r.region.RequestId) && (r.region.Transitions & transition) != 0).ToList();
			foreach (var g in hit.GroupBy(h => h.intent))
				g.Key.Send(new Dictionary<string, object> { [TransitionExtra] = transition, [IdsExtra] = string.Join("\n", g.Select(h => h.region.RequestId)) });
		}

		internal IGeofence Find(string requestId)
		{
			lock (regions) return regions.Select(r => r.region).FirstOrDefault(r => r.RequestId == requestId) ?? new GeofenceBuilder.Region { RequestId = requestId };
		}
	}

	public class GeofencingEvent : Java.Lang.Object
	{
		public bool HasError { get; private set; }
		public int GeofenceTransition { get; private set; } = -1;
		public IList<IGeofence> TriggeringGeofences { get; private set; } = new List<IGeofence>();

		public static GeofencingEvent FromIntent(Intent intent)
		{
			if (!intent.HasExtra(GeofencingClient.TransitionExtra)) return new GeofencingEvent { HasError = true };
			var client = LocationServices.GetGeofencingClient(null);
			return new GeofencingEvent
			{
				GeofenceTransition = intent.GetIntExtra(GeofencingClient.TransitionExtra, -1),
				TriggeringGeofences = intent.GetStringExtra(GeofencingClient.IdsExtra).Split('\n').Select(client.Find).ToList()
			};
		}
	}
}

namespace Android.Gms.Maps
{
	public interface IOnMapReadyCallback
	{
		void OnMapReady(GoogleMap googleMap);
	}

	public class GoogleMapOptions : Java.Lang.Object
	{
		internal int MapType = GoogleMap.MapTypeNormal;
		internal bool ZoomControls, Compass;
		public GoogleMapOptions InvokeMapType(int mapType) { MapType = mapType; return this; }
		public GoogleMapOptions InvokeZoomControlsEnabled(bool enabled) { ZoomControls = enabled; return this; }
		public GoogleMapOptions InvokeCompassEnabled(bool enabled) { Compass = enabled; return this; }
	}

	public class CameraUpdate : Java.Lang.Object
	{
		internal CameraPosition Position;
	}

	public static class CameraUpdateFactory
	{
		public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition) => new CameraUpdate { Position = cameraPosition };
	}

	// The map: what the app put on it, as a person would see it.
	public class GoogleMap : Java.Lang.Object
	{
		public const int MapTypeNormal = 1;
		readonly List<Marker> markers = new List<Marker>();
		readonly List<Circle> circles = new List<Circle>();
		internal readonly GoogleMapOptions Options;
		internal GoogleMap(GoogleMapOptions options) { Options = options; }
		public bool MyLocationEnabled { get; set; }
		public CameraPosition CameraPosition { get; private set; }
		/// <summary>
		/// The camera jumps to the new position at once, so CameraPosition already holds the target
		/// when this returns. The real map moves the camera over an animation.
		/// </summary>
		public void AnimateCamera(CameraUpdate update) => CameraPosition = update.Position;
		public void Clear() { markers.Clear(); circles.Clear(); }
		public Marker AddMarker(MarkerOptions options) { var m = new Marker(options.Position); markers.Add(m); return m; }
		public Circle AddCircle(CircleOptions options) { var c = new Circle(options); circles.Add(c); return c; }

		public override string ToString() => string.Join("; ", new[] { CameraPosition == null ? "no camera" : "camera " + CameraPosition }
			.Concat(circles.Select(c => c.ToString())).Concat(markers.Select(m => m.ToString()))
			.Concat(MyLocationEnabled ? new[] { "my location shown" } : new string[0]));
	}

	// The map's view; the map is handed to the app once the fragment is created.
	public class MapFragment : Android.App.Fragment
	{
		GoogleMap map = new GoogleMap(new GoogleMapOptions());
		public static MapFragment NewInstance(GoogleMapOptions options) => new MapFragment { map = new GoogleMap(options) };
		public void GetMapAsync(IOnMapReadyCallback callback) => Device.Post(() => callback.OnMapReady(map));
		public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState) =>
			new MapView(inflater.Context, map);

		class MapView : Android.Views.View
		{
			readonly GoogleMap map;
			public MapView(Context context, GoogleMap map) : base(context) { this.map = map; }
			public override string Describe() => Line("map: " + map);
		}
	}
}

namespace Android.Gms.Maps.Model
{
	public class LatLng : Java.Lang.Object
	{
		public LatLng(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
		public double Latitude { get; }
		public double Longitude { get; }
		public override string ToString() => FormattableString.Invariant($"{Latitude:0.#####},{Longitude:0.#####}");
	}

	public class MarkerOptions : Java.Lang.Object
	{
		internal LatLng Position;
		public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
	}

	public class Marker : Java.Lang.Object
	{
		internal Marker(LatLng position) { Position = position; }
		public LatLng Position { get; }
		public override string ToString() => "marker " + Position;
	}

	public class CircleOptions : Java.Lang.Object
	{
		internal LatLng Center;
		internal double Radius;
		internal int StrokeColor, FillColor;
		internal float StrokeWidth;
		public CircleOptions InvokeCenter(LatLng center) { Center = center; return this; }
		public CircleOptions InvokeRadius(double radius) { Radius = radius; return this; }
		public CircleOptions InvokeStrokeColor(int color) { StrokeColor = color; return this; }
		public CircleOptions InvokeFillColor(int color) { FillColor = color; return this; }
		public CircleOptions InvokeStrokeWidth(float width) { StrokeWidth = width; return this; }
	}

	public class Circle : Java.Lang.Object
	{
		readonly CircleOptions o;
		internal Circle(CircleOptions options) { o = options; }
		public override string ToString() => FormattableString.Invariant($"circle {o.Center} r {o.Radius:0.#} m, fill {new Android.Graphics.Color(o.FillColor)}");
	}

	public class CameraPosition : Java.Lang.Object
	{
		public LatLng Target { get; private set; }
		public float Zoom { get; private set; }
		public float Bearing { get; private set; }
		public float Tilt { get; private set; }
		public static Builder InvokeBuilder() => new Builder();
		public override string ToString() => FormattableString.Invariant($"{Target} zoom {Zoom}");

		public class Builder : Java.Lang.Object
		{
			readonly CameraPosition p = new CameraPosition();
			public Builder Target(LatLng target) { p.Target = target; return this; }
			public Builder Zoom(float zoom) { p.Zoom = zoom; return this; }
			public Builder Bearing(float bearing) { p.Bearing = bearing; return this; }
			public Builder Tilt(float tilt) { p.Tilt = tilt; return this; }
			public CameraPosition Build() => new CameraPosition { Target = p.Target, Zoom = p.Zoom, Bearing = p.Bearing, Tilt = p.Tilt };
		}
	}
}
