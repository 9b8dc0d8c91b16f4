/*
 * Shows a Google map of a position passed in the starting Intent, marks it with a circle, and lets
 * two buttons move the camera between that position and the device's last known location. OnCreate
 * reads the coordinates, prepares the map fragment and wires the buttons. The map itself arrives
 * asynchronously in OnMapReady, and _map stays null until then.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Gms.Maps;
using Android.Locations;
using Android.Gms.Maps.Model;
using Android.Graphics;


namespace DominaCloud
{
	[Activity(Label = "MapActivity", Exported = false)]
	public class MapActivity : Activity, IOnMapReadyCallback
	{
		LatLng plantPosition;
		private GoogleMap _map;
		MapFragment _mapFragment;
		LocationManager locationManager;
		int defaultzoom = 16;


		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			SetContentView(Resource.Layout.layout_map);

			locationManager = (LocationManager)GetSystemService(Context.LocationService);

			// Missing extras default to 0, so an Intent without them centres the map at latitude
			// 0, longitude 0.
			float lat = Intent.GetFloatExtra("lat", 0);
			float lon = Intent.GetFloatExtra("lon", 0);

			plantPosition = new LatLng(lat, lon);

			InitMapFragment();


			SetupPlantPosButton();
			SetupMyPosButton();
		}

		protected override void OnResume()
		{
			base.OnResume();

		}

		private void InitMapFragment()
		{
			// A fragment tagged "map" may already exist, for example after the activity is
			// recreated; it is then reused instead of a second one being added.
			_mapFragment = FragmentManager.FindFragmentByTag("map") as MapFragment;
			if (_mapFragment == null)
			{
				GoogleMapOptions mapOptions = new GoogleMapOptions()
												.InvokeMapType(GoogleMap.MapTypeNormal)
												.InvokeZoomControlsEnabled(true)
												.InvokeCompassEnabled(true);

				FragmentTransaction fragTx = FragmentManager.BeginTransaction();

				_mapFragment = MapFragment.NewInstance(mapOptions);
				fragTx.Add(Resource.Id.map, _mapFragment, "map");
				fragTx.Commit();
			}

			// The map is delivered to OnMapReady through the IOnMapReadyCallback this activity
			// implements.
			_mapFragment.GetMapAsync(this);

		}

		private void goToMyPosition()
		{
			try
			{
				Criteria criteriaForLocationService = new Criteria();

				string bestProvider = locationManager.GetBestProvider(criteriaForLocationService, true);

				// This is null when no fix is cached; the next line then throws and the catch
				// leaves the map unchanged.
				Android.Locations.Location myPos = locationManager.GetLastKnownLocation(bestProvider);

				CameraPosition.Builder builder = CameraPosition.InvokeBuilder();
				builder.Target(new LatLng(myPos.Latitude, myPos.Longitude));
				builder.Zoom(defaultzoom);
				builder.Bearing(0);
				builder.Tilt(0);
				CameraPosition cameraPosition = builder.Build();
				_map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(cameraPosition));


				MarkerOptions mMarker = new MarkerOptions();
				mMarker.SetPosition(new LatLng(myPos.Latitude, myPos.Longitude));

				// Clear also removes the plant circle, which is why drawCircle runs again after
				// the user's marker is added.
				_map.Clear();
				_map.AddMarker(mMarker);


				drawCircle(plantPosition);

			}
			catch
			{
				// se non ï¿½ stato possibile reperire la posizione, non fare nulla
				System.Console.WriteLine("Error retrieving user position");
			}

		}

		private void goToPlantPosition()
		{

			CameraPosition.Builder builder = CameraPosition.InvokeBuilder();
			builder.Target(plantPosition);
			builder.Zoom(defaultzoom);
			builder.Bearing(0);
			builder.Tilt(0);
			CameraPosition cameraPosition = builder.Build();
			_map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(cameraPosition));
		}

		private void drawCircle(LatLng point)
		{
			CircleOptions circleOptions = new CircleOptions();

			circleOptions.InvokeCenter(point);
			// The radius is in metres, so the circle is 400 m across.
			circleOptions.InvokeRadius(200);
			circleOptions.InvokeStrokeColor(Color.Black.ToArgb());
			// Alpha 100 of 255 gives a semi-transparent blue fill.
			circleOptions.InvokeFillColor(Color.Argb(100, 0, 0, 255));
			circleOptions.InvokeStrokeWidth(2);

			_map.AddCircle(circleOptions);
		}

		private void SetupPlantPosButton()
		{
			var button = FindViewById<Button>(Resource.Id.buttonMapxMap2);

			button.Click += (sender, e) =>
			{
				goToPlantPosition();
			};
		}


		public void OnMapReady(GoogleMap map)
		{
			// Guardar la referencia a GoogleMap.
			_map = map;

			drawCircle(plantPosition);
			goToPlantPosition();

			// Turns on the map's own location layer and its my-location button.
			_map.MyLocationEnabled = true;
		}

		private void SetupMyPosButton()
		{
			var button = FindViewById<Button>(Resource.Id.buttonMapMap1);

			button.Click += (sender, e) =>
			{
				goToMyPosition();
			};
		}


	}
}
