// Stand-in for the Android device itself: the UI thread, the activity stack, the screen a person sees and the touch commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.Views;

namespace Android.App
{
	/// <summary>
	/// Device simulates one device session. Start resets the shared state and reads resource ids by
	/// reflection from Android.Resource and the app's top-level Resource class. It then starts a
	/// background "main" thread that runs Loop, and launches the application and its first activity
	/// on that thread. Commands from Run or Execute are split by Words and carried out by Command
	/// through Ui, which posts the action, waits up to 60 seconds and rethrows the action's
	/// exception. Settle then waits until no posted work is pending and nothing new was posted for
	/// 150 ms, capped at 10 seconds, so Screen prints a settled state. Start and Stop raise
	/// generation and empty the queue, so a Loop left from an earlier start returns when it next
	/// wakes.
	/// </summary>
	public static class Device
	{
		static readonly object gate = new object();
		static readonly Queue<Action> queue = new Queue<Action>();
		static int pending, generation;
		static long posts;
		static Thread thread;
		static readonly List<Activity> stack = new List<Activity>();
		internal static readonly List<Dialog> Dialogs = new List<Dialog>();
		static readonly List<string> notes = new List<string>();
		static string external;
		static (Activity caller, int code) externalResult;
		static readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>();
		static readonly Dictionary<string, Dictionary<int, string>> names = new Dictionary<string, Dictionary<int, string>>();

		public static string ResDir => Path.Combine(AppContext.BaseDirectory, "Resources");
		public static string PackageName { get; private set; }
		public static bool IsUiThread => Thread.CurrentThread == thread;
		public static Activity CurrentActivity => stack.LastOrDefault(a => !a.IsFinishing) ?? stack.LastOrDefault();
		internal static View Focused { get; set; }

		// Starts the application and its launcher activity on a fresh device.
		public static void Start<TApp, TActivity>() where TApp : Application where TActivity : Activity
		{
			Stop();
			lock (gate) { generation++; queue.Clear(); pending = 0; }
			stack.Clear(); Dialogs.Clear(); notes.Clear(); external = null; Focused = null;
			Android.Content.Res.Resources.System = new Android.Content.Res.Resources();
			LoadResources(typeof(TApp).Assembly);
			// The app's data folder exists from installation on.
			Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
			thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			thread.Start(generation);
			Ui(() =>
			{
				var app = (Application)Activator.CreateInstance(typeof(TApp), IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
				Application.Context = app;
				app.OnCreate();
				Launch(new Intent(app, typeof(TActivity)), null, -1);
			});
			Settle();
		}

		// Reads touch commands, one a line, and prints the screen after each.
		public static void Run(TextReader input)
		{
			Console.WriteLine(Screen());
			string line;
			while ((line = input.ReadLine()) != null)
			{
				if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
				Console.WriteLine("> " + line.Trim());
				Console.WriteLine(Execute(line));
				if (line.Trim() == "quit") break;
			}
		}

		// Runs one command and returns the screen that follows it.
		public static string Execute(string command)
		{
			string error = null;
			try { Command(command.Trim()); }
			catch (Exception e) { error = "! " + (e is TargetInvocationException t ? t.InnerException : e).Message; }
			if (thread == null) return "(app closed)" + (error != null ? "\n" + error : "");
			Settle();
			var screen = Screen();
			return error == null ? screen : error + "\n" + screen;
		}

		static void Command(string line)
		{
			var words = Words(line);
			if (words.Count == 0) return;
			string Arg(int i) => i < words.Count ? words[i] : throw new ArgumentException("missing argument in: " + line);
			int Index(int i) => i < words.Count ? int.Parse(words[i]) : 0;
			switch (words[0])
			{
				case "screen": break;
				case "tap": Ui(() => Tap(FindShown(Arg(1), Index(2)))); break;
				case "hold": Ui(() => FindShown(Arg(1), Index(2)).PerformLongClick()); break;
				case "type": Ui(() => { var v = FindShown(Arg(1), 0); Focused = v; v.TypeText(string.Join(" ", words.Skip(2))); }); break;
				case "check": Ui(() => FindShown(Arg(1), 0).SetCheckedByUser(Arg(2) == "on")); break;
				case "row": Ui(() => FindShown(Arg(1), 0).ClickRow(Index(2), false)); break;
				case "holdrow": Ui(() => FindShown(Arg(1), 0).ClickRow(Index(2), true)); break;
				case "tab": Ui(() => { if (!ShownViews(Window()).Any(v => v.SelectTab(Index(1)))) throw new InvalidOperationException("no tab " + Arg(1)); }); break;
				case "menu": Ui(() => { if (!ShownViews(Window()).Any(v => v.SelectMenuItem(IdOf(Arg(1))))) throw new InvalidOperationException("no menu item " + Arg(1)); }); break;
				case "dialog": Ui(() => (TopDialog() ?? throw new InvalidOperationException("no dialog open")).Press(Arg(1))); break;
				case "back": Ui(Back); break;
				case "wait": Thread.Sleep((int)(double.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture) * 1000)); break;
				case "waitfor":
					var until = DateTime.Now.AddSeconds(words.Count > 2 ? int.Parse(words[2]) : 20);
					while (!Screen(true).Contains(Arg(1)))
					{
						if (DateTime.Now > until) throw new TimeoutException("\"" + Arg(1) + "\" did not appear");
						Thread.Sleep(100);
					}
					break;
				case "push": Firebase.Messaging.FirebaseHost.Deliver(Arg(1), string.Join(" ", words.Skip(2))); break;
				case "token": Firebase.Messaging.FirebaseHost.RefreshToken(); break;
				case "quit": Stop(); break;
				default: throw new ArgumentException("unknown command: " + words[0]);
			}
		}

		// A touch goes to the view or, when it takes no clicks, to the nearest parent that does.
		static void Tap(View view)
		{
			for (var v = view; v != null; v = v.Parent)
			{
				if (!v.Enabled) throw new InvalidOperationException((IdName(v.Id) ?? v.GetType().Name) + " is disabled");
				if (v.PerformClick()) return;
			}
			throw new InvalidOperationException((IdName(view.Id) ?? view.GetType().Name) + " does not react");
		}

		// Words of a command; "double quotes" group words.
		static List<string> Words(string line)
		{
			var words = new List<string>();
			for (int i = 0; i < line.Length;)
			{
				if (line[i] == ' ') { i++; continue; }
				if (line[i] == '"')
				{
					int end = line.IndexOf('"', i + 1);
					if (end < 0) end = line.Length;
					words.Add(line.Substring(i + 1, end - i - 1));
					i = end + 1;
				}
				else
				{
					int end = line.IndexOf(' ', i);
					if (end < 0) end = line.Length;
					words.Add(line.Substring(i, end - i));
					i = end;
				}
			}
			return words;
		}

		public static void Stop()
		{
			if (thread == null) return;
			try
			{
				Ui(() =>
				{
					foreach (var a in stack.ToArray().Reverse()) Remove(a, false);
					(Application.Context as Application)?.OnTerminate();
				});
			}
			finally
			{
				lock (gate) { generation++; queue.Clear(); pending = 0; Monitor.PulseAll(gate); }
				thread = null;
			}
		}

		// ---- UI thread ----
		public static void Post(Action action)
		{
			lock (gate) { queue.Enqueue(action); pending++; posts++; Monitor.PulseAll(gate); }
		}

		static void Loop(object gen)
		{
			while (true)
			{
				Action next;
				lock (gate)
				{
					while (queue.Count == 0 && generation == (int)gen) Monitor.Wait(gate);
					if (generation != (int)gen) return;
					next = queue.Dequeue();
				}
				try { next(); }
				catch (Exception e) { Note("! crash: " + (e is TargetInvocationException t ? t.InnerException : e)); }
				lock (gate) { pending--; Monitor.PulseAll(gate); }
			}
		}

		// Runs an action on the UI thread and waits for it; its exception is thrown here.
		static void Ui(Action action)
		{
			if (IsUiThread) { action(); return; }
			if (thread == null) throw new InvalidOperationException("the app is not running");
			Exception error = null;
			using var done = new ManualResetEventSlim();
			Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
			if (!done.Wait(60000)) throw new TimeoutException("the UI thread is busy");
			if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
		}

		// Waits until the UI thread has nothing left to do and nothing new was posted for a short while.
		static void Settle()
		{
			var limit = DateTime.Now.AddSeconds(10);
			while (DateTime.Now < limit)
			{
				long seen;
				lock (gate)
				{
					while (pending > 0 && DateTime.Now < limit) Monitor.Wait(gate, 100);
					seen = posts;
				}
				Thread.Sleep(150);
				lock (gate) if (pending == 0 && posts == seen) return;
			}
		}

		internal static void Note(string line) { lock (notes) notes.Add(line); }
		public static void Toast(string text) => Note("toast: " + text);
		// Another app's screen (browser, system settings, chooser) comes over the activity until `back`.
		static void ShowExternal(string what)
		{
			var top = CurrentActivity;
			if (top != null && top.Resumed) top.PerformPause();
			if (top != null && top.Started) top.PerformStop();
			external = what;
		}

		// ---- Activities ----
		internal static void Launch(Intent intent, Activity caller, int requestCode)
		{
			var type = intent.Component;
			if (type != null && typeof(BroadcastReceiver).IsAssignableFrom(type)) { Broadcast(caller, intent); return; }
			if (type == null || !typeof(Activity).IsAssignableFrom(type))
			{
				ShowExternal(intent.Action == Intent.ActionView ? "browser opens " + intent.Data : intent.Action == Intent.ActionChooser ? "chooser: " + intent.Chosen : "system screen: " + intent);
				externalResult = (caller, requestCode);
				return;
			}
			var top = stack.LastOrDefault();
			var attr = type.GetCustomAttribute<ActivityAttribute>();
			// A SingleTask activity already on the stack has the activities above it removed and
			// is only paused and resumed; it is not handed the new intent, unlike Android, which
			// passes it to OnNewIntent.
			var existing = attr?.LaunchMode == Android.Content.PM.LaunchMode.SingleTask ? stack.FirstOrDefault(a => a.GetType() == type && !a.IsFinishing) : null;
			if (existing != null)
			{
				foreach (var a in stack.Skip(stack.IndexOf(existing) + 1).Reverse().ToArray()) Remove(a, false);
				if (existing.Resumed) existing.PerformPause();
				existing.PerformResume();
				return;
			}
			if (top != null && top.Resumed) top.PerformPause();
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = intent;
			activity.Caller = caller;
			activity.RequestCode = requestCode;
			stack.Add(activity);
			activity.PerformCreate();
			if (activity.IsFinishing) return;
			activity.PerformResume();
			if (top != null)
			{
				if (top.Started) top.PerformStop();
				if (top.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) Remove(top, false);
			}
		}

		// Takes a finished activity off the stack; the one below comes back.
		internal static void Remove(Activity activity, bool resumeBelow)
		{
			if (!stack.Contains(activity)) return;
			bool wasTop = activity == stack.Last();
			if (activity.Resumed) activity.PerformPause();
			if (activity.Started) activity.PerformStop();
			activity.PerformDestroy();
			stack.Remove(activity);
			Dialogs.RemoveAll(d => d.Owner == activity);
			if (activity.Caller != null && activity.RequestCode >= 0) activity.Caller.DeliverResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
			if (wasTop && resumeBelow && stack.Count > 0) stack.Last().PerformResume();
		}

		// An intent naming its receiver goes to a new instance of it (the app registers no receiver for bare actions).
		internal static void Broadcast(Context context, Intent intent)
		{
			if (intent.Component != null)
				((BroadcastReceiver)Activator.CreateInstance(intent.Component)).OnReceive(context ?? Application.Context, intent);
		}

		static void Back()
		{
			var dialog = TopDialog();
			if (dialog != null) { if (dialog.Cancelable) dialog.Cancel(); return; }
			if (external != null)
			{
				external = null;
				if (externalResult.caller != null && externalResult.code >= 0) externalResult.caller.DeliverResult(externalResult.code, Result.Canceled, null);
				externalResult = default;
				CurrentActivity?.PerformResume();
				return;
			}
			CurrentActivity?.OnBackPressed();
		}

		// ---- Screen ----
		static Dialog TopDialog()
		{
			var top = CurrentActivity;
			return Dialogs.LastOrDefault(d => d.Owner == top || !(d.Owner is Activity));
		}

		static View Window() => TopDialog()?.Content ?? CurrentActivity?.ContentView ?? throw new InvalidOperationException("no window");

		internal static IEnumerable<View> ShownViews(View root)
		{
			if (root == null || root.Visibility != ViewStates.Visible) yield break;
			yield return root;
			if (root is ViewGroup g)
				foreach (var child in g.Shown)
					foreach (var v in ShownViews(child)) yield return v;
		}

		// A view on the screen by its id name, else by its class name, else by its quoted text; `index` picks among several.
		static View FindShown(string name, int index)
		{
			var shown = ShownViews(Window()).ToList();
			Func<View, bool> match = ids.TryGetValue("id", out var table) && table.TryGetValue(name, out var id) ? v => v.Id == id
				: shown.Any(v => v.GetType().Name == name) ? v => v.GetType().Name == name
				: v => v.Describe()?.Contains("\"" + name + "\"") == true;
			return shown.Where(match).Skip(index).FirstOrDefault()
				?? throw new InvalidOperationException("no " + name + (index > 0 ? " " + index : "") + " on the screen");
		}

		// The screen and the notes (toasts, crashes) since the last one; waiting for text keeps the notes for the next screen.
		public static string Screen(bool keepNotes = false)
		{
			if (thread == null) return "(app closed)";
			var sb = new StringBuilder();
			try
			{
				Ui(() =>
				{
					var top = CurrentActivity;
					if (external != null) sb.AppendLine("[" + external + "]");
					else if (top == null) sb.AppendLine("(home screen)");
					else
					{
						sb.AppendLine("== " + top.GetType().Name + " ==");
						top.ContentView?.Print(sb, 1, null);
					}
					if (external == null)
						foreach (var d in Dialogs.Where(d => d.Owner == top || !(d.Owner is Activity)))
							d.Print(sb);
				});
			}
			catch (Exception e) { sb.AppendLine("! " + e.Message); }
			lock (notes) { foreach (var n in notes) sb.AppendLine(n); if (!keepNotes) notes.Clear(); }
			return sb.ToString().TrimEnd();
		}

		// ---- Resources: the app's Resource class (nested Id, Layout, String, ...) and Android.Resource ----
		static void LoadResources(Assembly app)
		{
			ids.Clear(); names.Clear();
			var resourceClass = app.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.DeclaringType == null);
			foreach (var holder in new[] { typeof(Android.Resource), resourceClass })
				foreach (var nested in holder?.GetNestedTypes() ?? Type.EmptyTypes)
				{
					var type = nested.Name.ToLowerInvariant();
					if (!ids.TryGetValue(type, out var table)) { ids[type] = table = new Dictionary<string, int>(); names[type] = new Dictionary<int, string>(); }
					foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
					{
						int value = (int)f.GetValue(null);
						table[f.Name] = value;
						names[type][value] = f.Name;
					}
				}
			var manifest = Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml");
			PackageName = File.Exists(manifest) ? (string)XDocument.Load(manifest).Root.Attribute("package") : app.GetName().Name;
		}

		// "@+id/name", "@id/name", "@drawable/name", "@android:id/name" -> the resource's int.
		public static int ResourceId(string reference)
		{
			var r = reference.TrimStart('@', '+');
			if (r.StartsWith("android:")) r = r.Substring(8);
			var slash = r.IndexOf('/');
			return ResourceId(r.Substring(0, slash), r.Substring(slash + 1));
		}

		public static int ResourceId(string type, string name)
		{
			if (ids.TryGetValue(type.ToLowerInvariant(), out var table) && table.TryGetValue(name, out var id)) return id;
			throw new InvalidOperationException("no resource @" + type + "/" + name);
		}

		// The name of resource `id` (of `type` when given), e.g. for Resource.Layout.Main "Main".
		public static string ResourceName(int id, string type)
		{
			foreach (var table in type != null ? names.Where(n => n.Key == type).Select(n => n.Value) : names.Values)
				if (table.TryGetValue(id, out var name)) return name;
			throw new InvalidOperationException("no " + (type ?? "") + " resource 0x" + id.ToString("X8"));
		}

		public static string IdName(int id) => names.TryGetValue("id", out var t) && t.TryGetValue(id, out var name) ? name : null;
		static int IdOf(string name) => ResourceId("id", name);

		// The system services the device itself provides; the others come from the system stand-ins.
		internal static Java.Lang.Object SystemService(string name)
		{
			switch (name)
			{
				case Context.InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
				case Context.ActivityService: return new ActivityManager();
				default: return DeviceSettings.SystemService(name);
			}
		}
	}
}
