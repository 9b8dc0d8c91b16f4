// Stand-in for Android's notification service: the channels an app creates are kept; notifications built with
// Notification.Builder hold their fields (the app posts none).
using System.Collections.Generic;

namespace Android.App
{
	public enum NotificationImportance { High = 4 }

	public enum NotificationVisibility { Public = 1 }

	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
		public string Id { get; }
		public string Name { get; }
		public NotificationImportance Importance { get; }
		public bool Vibrates { get; private set; }
		public void EnableVibration(bool vibration) => Vibrates = vibration;
		public NotificationVisibility LockscreenVisibility { get; set; }
	}

	public class NotificationManager : Java.Lang.Object
	{
		internal static readonly NotificationManager Instance = new NotificationManager();
		public Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();
		/// <summary>
		/// A channel with an id already stored replaces the old object whole here, while Android
		/// keeps the existing channel's settings such as importance and vibration.
		/// </summary>
		public void CreateNotificationChannel(NotificationChannel channel) { lock (Channels) Channels[channel.Id] = channel; }
	}

	public class Notification : Java.Lang.Object
	{
		public string Title, Text, ChannelId;

		public class Builder : Java.Lang.Object
		{
			readonly Notification n = new Notification();
			public Builder(Content.Context context, string channelId) { n.ChannelId = channelId; }
			public Builder SetContentTitle(string title) { n.Title = title; return this; }
			public Builder SetContentText(string text) { n.Text = text; return this; }
			public Builder SetChannelId(string channelId) { n.ChannelId = channelId; return this; }
		}
	}
}
