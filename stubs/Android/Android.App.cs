// Stand-in for Android.App of Xamarin.Android: activities and the application with their lifecycle, framework fragments, dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1 }

	public class Application : ContextWrapper
	{
		readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();
		public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
		// The running application (the app's own Application class).
		public static Context Context { get; internal set; }
		public override Context ApplicationContext => this;
		public virtual void OnCreate() { }
		public virtual void OnTerminate() { }
		public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Add(callback);
		public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Remove(callback);
		internal static void Dispatch(Action<IActivityLifecycleCallbacks> call)
		{
			if (Context is Application app) foreach (var c in app.callbacks.ToArray()) call(c);
		}

		public interface IActivityLifecycleCallbacks
		{
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityDestroyed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityStarted(Activity activity);
			void OnActivityStopped(Activity activity);
		}
	}

	public class Activity : ContextWrapper
	{
		FragmentManager fragmentManager;
		internal readonly List<FragmentManager> Managers = new List<FragmentManager>();
		internal Activity Caller;
		internal int RequestCode = -1;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal bool Started, Resumed;

		public Intent Intent { get; set; }
		public bool IsFinishing { get; private set; }
		public Window Window { get; } = new Window();
		// The window's root: the content set by SetContentView goes in here.
		internal ViewGroup ContentView { get; private set; }
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);
		public View CurrentFocus => Device.Focused != null && ContentView.Find(v => v == Device.Focused) != null ? Device.Focused : null;
		public FragmentManager FragmentManager => fragmentManager ??= new FragmentManager(this);

		public void SetContentView(int layoutResId)
		{
			ContentView = new ViewGroup(this);
			LayoutInflater.Inflate(layoutResId, ContentView, true);
		}

		public T FindViewById<T>(int id) where T : View => ContentView?.FindViewById<T>(id);

		public void RunOnUiThread(Action action)
		{
			if (Device.IsUiThread) action(); else Device.Post(action);
		}

		public override void StartActivity(Intent intent) => Device.Post(() => Device.Launch(intent, this, -1));
		public void StartActivityForResult(Intent intent, int requestCode) => Device.Post(() => Device.Launch(intent, this, requestCode));

		public void Finish()
		{
			if (IsFinishing) return;
			IsFinishing = true;
			Device.Post(() => Device.Remove(this, true));
		}

		protected virtual void OnCreate(Bundle savedInstanceState) => Application.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
		protected virtual void OnStart() => Application.Dispatch(c => c.OnActivityStarted(this));
		protected virtual void OnResume() => Application.Dispatch(c => c.OnActivityResumed(this));
		protected virtual void OnPause() => Application.Dispatch(c => c.OnActivityPaused(this));
		protected virtual void OnStop() => Application.Dispatch(c => c.OnActivityStopped(this));
		protected virtual void OnDestroy() => Application.Dispatch(c => c.OnActivityDestroyed(this));
		protected virtual void OnSaveInstanceState(Bundle outState) => Application.Dispatch(c => c.OnActivitySaveInstanceState(this, outState));
		protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults) { }

		public virtual void OnBackPressed()
		{
			if (fragmentManager != null && fragmentManager.BackStackEntryCount > 0) fragmentManager.PopBackStackImmediate();
			else Finish();
		}

		/// <summary>
		/// The Bundle is always null on this path, while Android passes a recreated activity the
		/// state it saved in OnSaveInstanceState.
		/// </summary>
		internal void PerformCreate() => OnCreate(null);

		internal void PerformResume()
		{
			if (!Started)
			{
				OnStart();
				Started = true;
				foreach (var m in Managers.ToArray()) m.DispatchState(Fragment.StartedState);
			}
			OnResume();
			Resumed = true;
			foreach (var m in Managers.ToArray()) m.DispatchState(Fragment.ResumedState);
		}

		internal void PerformPause()
		{
			foreach (var m in Managers) m.DispatchState(Fragment.StartedState);
			OnPause();
			Resumed = false;
		}

		internal void PerformStop()
		{
			// The Bundle filled here is dropped once the call returns, so nothing saved in it
			// reaches a later OnCreate, while Android keeps it for recreating the activity.
			OnSaveInstanceState(new Bundle());
			foreach (var m in Managers) m.DispatchState(Fragment.ViewState);
			OnStop();
			Started = false;
		}

		internal void PerformDestroy()
		{
			foreach (var m in Managers) m.DispatchState(Fragment.NoState);
			OnDestroy();
		}

		internal void DeliverResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
	}

	public class Service : ContextWrapper
	{
		public virtual void OnCreate() { }
	}

	public class ActivityManager : Java.Lang.Object
	{
		// Services here run only for the call that starts them (a push, a geofence job): none stays running.
		public IList<RunningServiceInfo> GetRunningServices(int maxNum) => new List<RunningServiceInfo>();

		public class RunningServiceInfo : Java.Lang.Object
		{
			public ComponentName Service { get; set; }
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public bool Exported { get; set; }
		public Android.Content.PM.LaunchMode LaunchMode { get; set; }
		public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public bool UsesCleartextTraffic { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public bool Exported { get; set; }
		public string Name { get; set; }
		public string Permission { get; set; }
	}

	// ---- Framework fragments (AndroidX fragments build on these) ----
	public class Fragment : Java.Lang.Object
	{
		internal const int NoState = 0, CreatedState = 1, ViewState = 2, StartedState = 3, ResumedState = 4;
		internal int State, ContainerId;
		Activity host;
		FragmentManager manager;

		public Activity Activity => host;
		public Context Context => host;
		public FragmentManager FragmentManager => manager;
		internal View View { get; private set; }
		public Bundle Arguments { get; set; }
		internal string Tag { get; private set; }
		public Android.Content.Res.Resources Resources => (host ?? throw new InvalidOperationException("Fragment " + GetType().Name + " not attached to a context.")).Resources;
		public LayoutInflater LayoutInflater => LayoutInflater.From(host);
		public string GetString(int resId) => Resources.GetString(resId);
		public void StartActivity(Intent intent) => host.StartActivity(intent);

		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnResume() { }
		public virtual void OnDestroyView() { }

		internal void Attach(FragmentManager m, int containerId, string tag)
		{
			manager = m; host = m.Host; ContainerId = containerId; Tag = tag ?? Tag;
		}

		// Brings the fragment up or down to `target`, calling its lifecycle in Android's order.
		internal void MoveTo(int target)
		{
			// Only OnCreate is called on the way to created, with a null Bundle, while Android's
			// framework Fragment also gets OnAttach first.
			if (State < CreatedState && target >= CreatedState) { OnCreate(null); State = CreatedState; }
			if (State < ViewState && target >= ViewState)
			{
				var container = ContainerId == 0 ? null : host.FindViewById<ViewGroup>(ContainerId)
					?? throw new InvalidOperationException("No view found for id " + Android.App.Device.IdName(ContainerId) + " for fragment " + GetType().Name);
				View = OnCreateView(LayoutInflater, container, null);
				State = ViewState;
				if (View != null) container?.AddView(View);
			}
			// No OnStart is called on reaching started, and neither OnPause nor OnStop on the way
			// down, unlike Android.
			if (State < StartedState && target >= StartedState) State = StartedState;
			if (State < ResumedState && target >= ResumedState) { State = ResumedState; OnResume(); }
			if (State >= ResumedState && target < ResumedState) State = StartedState;
			if (State >= StartedState && target < StartedState) State = ViewState;
			if (State >= ViewState && target < ViewState)
			{
				OnDestroyView();
				View?.Parent?.RemoveView(View);
				View = null;
				State = CreatedState;
			}
			// Leaving created calls neither OnDestroy nor OnDetach, which Android calls before the
			// fragment is dropped.
			if (State >= CreatedState && target < CreatedState) { State = NoState; host = null; manager = null; }
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		internal readonly Activity Host;
		internal readonly List<Fragment> Added = new List<Fragment>();
		readonly List<List<(Fragment fragment, bool added)>> backStack = new List<List<(Fragment, bool)>>();
		readonly Queue<Action> pending = new Queue<Action>();
		int hostState = Fragment.CreatedState;

		internal FragmentManager(Activity host) { Host = host; host.Managers.Add(this); }
		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
		public int BackStackEntryCount => backStack.Count;
		public Fragment FindFragmentById(int id) => Added.LastOrDefault(f => f.ContainerId == id);
		public Fragment FindFragmentByTag(string tag) => Added.LastOrDefault(f => f.Tag == tag);

		public void PopBackStack() => Enqueue(() => Pop());
		public bool PopBackStackImmediate() { ExecutePending(); return Pop(); }

		internal void Enqueue(Action action)
		{
			pending.Enqueue(action);
			Device.Post(ExecutePending);
		}

		internal void ExecutePending()
		{
			while (pending.Count > 0) pending.Dequeue()();
		}

		int Target => Math.Max(hostState, Fragment.ViewState);

		internal void DispatchState(int state)
		{
			if (state >= Fragment.StartedState) ExecutePending();
			hostState = state;
			foreach (var f in Added.ToArray()) f.MoveTo(state == Fragment.NoState ? state : Target);
		}

		// Runs a committed transaction: removals and additions, remembered when it goes on the back stack.
		internal void Run(List<(string op, int container, Fragment fragment, string tag)> ops, bool toBackStack)
		{
			var record = new List<(Fragment, bool)>();
			foreach (var (op, container, fragment, tag) in ops)
			{
				if (op != "add")
					foreach (var old in Added.Where(f => op == "remove" ? f == fragment : f.ContainerId == container && f != fragment).ToArray())
					{
						Added.Remove(old);
						old.MoveTo(toBackStack ? Fragment.CreatedState : Fragment.NoState);
						record.Add((old, false));
					}
				// Adding a fragment that is already added is skipped silently here, while Android
				// throws IllegalStateException.
				if (op == "remove" || Added.Contains(fragment)) continue;
				// A fragment still held by another activity's manager (one being finished) leaves it first.
				if (fragment.FragmentManager is FragmentManager other && other != this) { other.Added.Remove(fragment); fragment.MoveTo(Fragment.NoState); }
				fragment.Attach(this, container, tag);
				Added.Add(fragment);
				fragment.MoveTo(Target);
				record.Add((fragment, true));
			}
			if (toBackStack) backStack.Add(record);
		}

		bool Pop()
		{
			if (backStack.Count == 0) return false;
			var record = backStack[backStack.Count - 1];
			backStack.RemoveAt(backStack.Count - 1);
			foreach (var (f, added) in Enumerable.Reverse(record))
			{
				if (added) { Added.Remove(f); f.MoveTo(Fragment.NoState); }
				else { Added.Add(f); f.Attach(this, f.ContainerId, null); f.MoveTo(Target); }
			}
			return true;
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		public const int TransitFragmentOpen = 4097, TransitFragmentFade = 4099;
		readonly FragmentManager manager;
		readonly List<(string, int, Fragment, string)> ops = new List<(string, int, Fragment, string)>();
		bool toBackStack;
		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) { ops.Add(("add", containerViewId, fragment, tag)); return this; }
		public FragmentTransaction Replace(int containerViewId, Fragment fragment) { ops.Add(("replace", containerViewId, fragment, null)); return this; }
		/// <summary>
		/// The name is ignored, so entries can only be popped from the top, while Android keeps it
		/// for popping back to a named entry.
		/// </summary>
		public FragmentTransaction AddToBackStack(string name) { toBackStack = true; return this; }
		// Transitions are animations; the device shows the end state.
		public FragmentTransaction SetTransition(int transit) => this;
		public int Commit()
		{
			// A second Commit on the same transaction queues its operations again here, while
			// Android throws IllegalStateException for it.
			manager.Enqueue(() => manager.Run(ops, toBackStack));
			return toBackStack ? manager.BackStackEntryCount : -1;
		}
	}

	// ---- Dialogs ----
	public class Dialog : Java.Lang.Object
	{
		public Dialog(Context context) { Owner = context; }
		internal Context Owner { get; }
		internal bool Cancelable { get; private set; } = true;
		bool showing;
		internal virtual View Content => null;
		public void SetCancelable(bool flag) => Cancelable = flag;

		public void Show() => OnUi(() =>
		{
			if (showing) return;
			showing = true;
			Device.Dialogs.Add(this);
		});

		public void Dismiss() => OnUi(() =>
		{
			showing = false;
			Device.Dialogs.Remove(this);
		});

		public void Cancel() => Dismiss();

		static void OnUi(Action action)
		{
			if (Device.IsUiThread) action(); else Device.Post(action);
		}

		internal virtual void Print(StringBuilder screen)
		{
			screen.AppendLine("-- dialog --");
			Content?.Print(screen, 1, null);
		}

		internal virtual void Press(string button) => throw new InvalidOperationException("this dialog has no buttons");
	}

	public class AlertDialog : Dialog
	{
		readonly (string text, EventHandler<DialogClickEventArgs> handler)[] buttons = new (string, EventHandler<DialogClickEventArgs>)[3];
		string title, message;
		View view;

		protected internal AlertDialog(Context context) : base(context) { }
		internal override View Content => view;
		public void SetTitle(string text) => title = text;
		public void SetMessage(string text) => message = text;
		public void SetView(View v) => view = v;
		// Positive, negative and neutral buttons (DialogButtonType -1, -2, -3).
		public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => buttons[0] = (text, handler);
		public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => buttons[1] = (text, handler);

		internal override void Print(StringBuilder screen)
		{
			screen.AppendLine("-- dialog" + (title != null ? ": " + title : "") + " --");
			if (!string.IsNullOrEmpty(message)) screen.AppendLine("  " + message.Replace("\n", "\n  "));
			view?.Print(screen, 1, null);
			var shown = buttons.Where(b => b.text != null).Select(b => "[" + b.text + "]").ToArray();
			if (shown.Length > 0) screen.AppendLine("  buttons: " + string.Join(" ", shown));
		}

		internal override void Press(string button)
		{
			var present = Enumerable.Range(0, 3).Where(i => buttons[i].text != null).ToList();
			int index = present.FirstOrDefault(i => string.Equals(buttons[i].text, button, StringComparison.OrdinalIgnoreCase), -1);
			if (index < 0 && int.TryParse(button, out var n) && n >= 0 && n < present.Count) index = present[n];
			if (index < 0) throw new InvalidOperationException("no button " + button + " in the dialog");
			Dismiss();
			buttons[index].handler?.Invoke(this, new DialogClickEventArgs(-1 - index));
		}

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog dialog;
			public Builder(Context context) { dialog = new AlertDialog(context); }
			public Builder SetTitle(string title) { dialog.title = title; return this; }
			public Builder SetTitle(int titleId) { dialog.title = dialog.Owner.GetString(titleId); return this; }
			public Builder SetMessage(string message) { dialog.message = message; return this; }
			public Builder SetView(View view) { dialog.view = view; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.buttons[0] = (text, handler); return this; }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.buttons[1] = (text, handler); return this; }
			/// <summary>
			/// Each call returns the same dialog, so later Builder calls still change it, while
			/// Android builds a new AlertDialog on each Create.
			/// </summary>
			public AlertDialog Create() => dialog;
			public AlertDialog Show() { dialog.Show(); return dialog; }
		}
	}
}

namespace Android.Content
{
	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}
}
