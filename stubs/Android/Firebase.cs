// Stand-in for Firebase Cloud Messaging: the app's installation token (kept in the app's data, as Firebase keeps it),
// the messaging service base class, and the host side that delivers a push message or a new token to the app's service.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Android.App;

namespace Firebase.Installations
{
	public class InstallationTokenResult : Java.Lang.Object
	{
		public InstallationTokenResult(string token) { Token = token; }
		public string Token { get; }
		public override string ToString() => Token;
	}
}

namespace Firebase.Messaging
{
	public class FirebaseMessaging : Java.Lang.Object
	{
		public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();
		static Android.Content.ISharedPreferences Store => Android.Content.FilePreferences.Open("com.google.firebase.messaging");

		// The token of this installation, made on first use.
		public Android.Gms.Tasks.Task GetToken()
		{
			lock (Instance)
			{
				var token = Store.GetString("token", null) ?? NewToken();
				return Android.Gms.Tasks.Task.Done(new Installations.InstallationTokenResult(token));
			}
		}

		internal static string NewToken()
		{
			lock (Instance)
			{
				string Random(int n) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(n)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
				var token = Random(8) + ":APA91b" + Random(96);
				var e = Store.Edit();
				e.PutString("token", token);
				e.Commit();
				return token;
			}
		}
	}

	public class RemoteMessage : Java.Lang.Object
	{
		readonly Notification notification;
		internal RemoteMessage(string from, string title, string body) { From = from; notification = new Notification(title, body); }
		public string From { get; }
		public Notification GetNotification() => notification;

		public class Notification : Java.Lang.Object
		{
			internal Notification(string title, string body) { Title = title; Body = body; }
			public string Title { get; }
			public string Body { get; }
		}
	}

	public abstract class FirebaseMessagingService : Service
	{
		public virtual void OnMessageReceived(RemoteMessage message) { }
		public virtual void OnNewToken(string token) { }
	}

	// What Google Play services does on the phone: start the app's messaging service and hand it a message or a new token.
	// Runs the service on a worker thread, as Firebase does, and waits for it.
	public static class FirebaseHost
	{
		public static void Deliver(string title, string body) => Run(s => s.OnMessageReceived(new RemoteMessage("cloud", title, body)));

		public static void RefreshToken()
		{
			var token = FirebaseMessaging.NewToken();
			Run(s => s.OnNewToken(token));
		}

		static void Run(Action<FirebaseMessagingService> work)
		{
			var type = Application.Context.GetType().Assembly.GetTypes()
				.FirstOrDefault(t => !t.IsAbstract && typeof(FirebaseMessagingService).IsAssignableFrom(t))
				?? throw new InvalidOperationException("the app has no messaging service");
			Exception error = null;
			var thread = new Thread(() =>
			{
				try
				{
					var service = (FirebaseMessagingService)Activator.CreateInstance(type);
					service.OnCreate();
					work(service);
				}
				catch (Exception e) { error = e; }
			}) { Name = "Firebase-Messaging" };
			thread.Start();
			thread.Join();
			if (error != null) throw error;
		}
	}
}
