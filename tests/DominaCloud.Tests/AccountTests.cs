using System;
using System.Linq;
using System.Threading;
using Android.Gms.Location;
using StandInServers;
using Xunit;
using static DominaCloud.Tests.Steps;

namespace DominaCloud.Tests
{
	// The cloud account, notifications, push and geofencing, driven as a person does.
	public class AccountTests
	{
		/// <summary>
		/// The seeded account the tests log in with, always with the password casa1234.
		/// </summary>
		const string Mario = "mario.rossi@example.com";

		/// <summary>
		/// Fills the four fields and taps save. The tap's own screen can come before the cloud
		/// answers, so it waits for the loading overlay to go and appends the next screen. That
		/// lets one string hold both a local toast and the cloud's dialog. The name is quoted
		/// because it may hold spaces, as in "Giulia Neri".
		/// </summary>
		static string Register(string name, string email, string password, string confirm)
		{
			App.Do("type edittext_utente_conferma_nome \"" + name + "\"");
			App.Do("type edittext_utente_conferma_email " + email);
			App.Do("type edittext_utente_conferma_password " + password);
			App.Do("type edittext_utente_conferma_conferma_password " + confirm);
			var screen = App.Do("tap button_utente_conferma_salva");
			// The cloud answers while the loading overlay shows.
			WaitUntil(() => !Android.App.Device.Screen(true).Contains("loadingOverlay"), "the cloud's answer");
			return screen + "\n" + App.Do("screen");
		}

		/// <summary>
		/// Opens the account tab and checks that btnRegister led to buttonnext before tapping it;
		/// returns the form's screen.
		/// </summary>
		static string OpenRegistrationForm()
		{
			App.Do("tab 3");
			Shows("buttonnext", App.Do("tap btnRegister"));
			return App.Do("tap buttonnext");
		}

		// Asserts the screen shows the text, and shows the screen when it does not.

		static T Cloud<T>(Func<State, T> read) { lock (Servers.State) return read(Servers.State); }
		/// <summary>
		/// Returns the live User object, so fields asserted later are read after the lock is
		/// released.
		/// </summary>
		static User CloudUser(string email) => Cloud(s => s.FindUser(email));

		// A new active cloud user, registered through the app's form, with this phone logged in as that user.
		static string NewUserLoggedIn(string name)
		{
			var email = name.ToLowerInvariant() + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
			App.Start();
			OpenRegistrationForm();
			Shows("dialog: Operazione Completata", Register(name, email, "segreto1", "segreto1"));
			App.Do("dialog OK");
			// State.Activate sets Active; until then a login gets the "not active yet" toast.
			App.Control("/activate?email=" + email);
			// The form leaves the back button in the semaphore's place.
			Shows("btnLogout", LogIn(email, "segreto1"));
			return email;
		}

		[Fact]
		public void GoodCredentialsLogInSaveTheHashAndSendTheToken()
		{
			App.Start();
			// Clearing Mario's tokens first lets the later Equal prove that the login sent exactly
			// one token, the current one. The 0 is returned only because Cloud needs a result.
			Cloud(s => { s.FindUser(Mario).Tokens.Clear(); return 0; });
			// The hash is made of the trimmed fields, as the cloud stores it.
			var screen = LogIn(Mario, "casa1234 ");
			Shows("semaphoreGREEN", screen);
			Assert.Contains($"lblLoggedIn \"{Mario}\"", screen);
			Shows("btnLogout", screen);
			var credentials = App.Data("credentials.xml");
			Assert.Contains($"<username>{Mario}</username>", credentials);
			// Same lowercase hex SHA-256 of e-mail plus password that State computes for seeded
			// users when it loads.
			Assert.Contains($"<hash>{State.Sha(Mario + "casa1234")}</hash>", credentials);
			Assert.Equal(new[] { GlobalValues.curToken }, CloudUser(Mario).Tokens);
			// Restart resets the app's static state, so the green semaphore afterwards shows the
			// saved credentials logging in again without typing.
			App.Restart();
			Shows("[Plants]", App.Do("waitfor \"[Plants]\""));
			Shows("semaphoreGREEN", App.Do("tab 3"));
		}

		[Fact]
		public void EachRefusedLoginGivesItsToast()
		{
			App.Start();
			Shows("toast: Enter e-mail and password.", App.Do("tap btnLogin"));
			// A password of only spaces counts as empty, like no password at all.
			Shows("toast: Enter e-mail and password.", LogIn(Mario, "   "));
			Shows("toast: No account with this e-mail.", LogIn("nessuno@example.com", "casa1234"));
			Shows("toast: The account is not active yet", LogIn("luca.verdi@example.com", "luca1234"));
			Shows("toast: Wrong e-mail or password.", LogIn(Mario, "casa12345"));
			Servers.Stop();
			// The finally block starts the servers again even if the assertion fails, so later
			// tests still find a cloud.
			try { Shows("toast: The AVE cloud cannot be reached.", LogIn(Mario, "casa1234")); }
			finally { App.StartServers(); }
			Shows("btnLogin", App.Do("screen"));
			Assert.False(GlobalValues.loggedIn);
		}

		[Fact]
		public void LogOutRemovesTheTokenAndCredentialsAndKeepsOnlyLocalPlants()
		{
			App.Start();
			// Saves a plant by its LAN address before logging in. After logout the list should
			// keep this local plant and drop Villa Mare, which comes from Mario's cloud account.
			App.Do("tab 2");
			App.Do("tap button_locale");
			App.Do("type EditText 127.0.0.2");
			App.Do("dialog Confirm");
			App.Do("waitfor \"Save and open\"");
			App.Do("dialog \"Save and open\"");
			App.Do("back");
			LogIn(Mario, "casa1234");
			App.Do("tab 0");
			Shows("Villa Mare", App.Do("waitfor \"Villa Mare\""));
			// Kept before logout, because logout must remove this very token from the cloud.
			var token = GlobalValues.curToken;
			Assert.NotNull(token);
			Assert.Contains(token, CloudUser(Mario).Tokens);
			App.Do("tab 3");
			var screen = App.Do("tap btnLogout");
			Shows("semaphoreRED", screen);
			Shows("btnLogin", screen);
			Assert.DoesNotContain(token, CloudUser(Mario).Tokens);
			Assert.DoesNotContain("<username>", App.Data("credentials.xml"));
			// A new process must start logged out: the account tab opens first, with a red
			// semaphore.
			screen = App.Restart();
			Shows("[Account]", screen);
			Shows("semaphoreRED", screen);
			App.Do("tab 0");
			screen = App.Do("waitfor \"Casa IoT\"");
			Assert.DoesNotContain("Villa Mare", screen);
		}

		[Fact]
		public void RegisteredUserIsInactiveUntilActivatedThenLogsIn()
		{
			var email = "giulia" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
			App.Start();
			Shows("button_utente_conferma_salva", OpenRegistrationForm());
			var screen = Register("Giulia Neri", email, "segreto1", "segreto1");
			Shows("dialog: Operazione Completata", screen);
			Shows("open the link in the e-mail", screen);
			Assert.DoesNotContain("button_utente_conferma_salva", App.Do("dialog OK"));
			var user = CloudUser(email);
			Assert.Equal("Giulia Neri", user.Name);
			// State.Register never sets Active, so a new account stays inactive until /activate.
			Assert.False(user.Active);
			Assert.Equal(State.Sha(email + "segreto1"), user.Hash);
			Shows("toast: The account is not active yet", LogIn(email, "segreto1"));
			App.Control("/activate?email=" + email);
			Shows($"lblLoggedIn \"{email}\"", LogIn(email, "segreto1"));
		}

		[Fact]
		public void RegistrationShowsTheOverlayWhileTheCloudAnswersAndSendsNameAndPasswordAsTyped()
		{
			var email = "tom" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
			App.Start();
			OpenRegistrationForm();
			// The mismatch is refused before any request is made. The other fields keep what was
			// typed, so only the confirmation is retyped. The & in the name and the % and $ in the
			// password check that characters with a meaning in URLs and queries reach the cloud
			// unchanged.
			Shows("toast: The two passwords are different.", Register("Tom & Jerry", email, "sconto%$50", "sconto"));
			App.Do("type edittext_utente_conferma_conferma_password sconto%$50");
			// CloudSlow holds the State lock for two seconds. The request waits on that lock, so
			// the screen captured right after the tap still shows the overlay.
			Shows("FrameLayout#loadingOverlay", CloudSlow(() => App.Do("tap button_utente_conferma_salva")));
			Shows("dialog: Operazione Completata", App.Do("waitfor \"dialog: Operazione Completata\""));
			var user = CloudUser(email);
			Assert.Equal("Tom & Jerry", user.Name);
			Assert.Equal(State.Sha(email + "sconto%$50"), user.Hash);
		}

		[Fact]
		public void RegistrationFormChecksEachFieldAndShowsTheCloudsRefusal()
		{
			App.Start();
			OpenRegistrationForm();
			// Each local refusal below must leave this count unchanged, proving that nothing
			// reached the cloud.
			var users = Cloud(s => s.Users.Count);
			Shows("toast: The password needs at least 6 characters", Register("Paolo", "paolo@example.com", "abc12", "abc12"));
			// Seven characters with a pipe get the same toast, so the form refuses that character
			// as well as short passwords.
			Shows("toast: The password needs at least 6 characters", Register("Paolo", "paolo@example.com", "abc|123", "abc|123"));
			Shows("toast: The two passwords are different.", Register("Paolo", "paolo@example.com", "abc123", "abc124"));
			Shows("toast: The e-mail address is not valid.", Register("Paolo", "paolo@example", "abc123", "abc123"));
			Shows("toast: Enter your name.", Register("", "paolo@example.com", "abc123", "abc123"));
			Assert.Equal(users, Cloud(s => s.Users.Count));
			// FindUser matches Mario case-insensitively. The cloud's refusal text appears as a
			// toast, with no success dialog.
			var screen = Register("Mario", Mario, "abc123", "abc123");
			Shows("toast: Email already registered", screen);
			Assert.DoesNotContain("dialog:", screen);
			Assert.Equal(users, Cloud(s => s.Users.Count));
		}

		[Fact]
		public void AccountLinksOpenTheCloudPagesInTheBrowser()
		{
			var ui = "[browser opens https://" + App.Servers.CloudHost + "/sinottico2.0/UI/";
			App.Start();
			Shows(ui + "recoverPassword.php]", App.Do("tap lblForgottenPassword"));
			App.Do("back");
			LogIn(Mario, "casa1234");
			Shows(ui + "cambioPassword.php]", App.Do("tap lblChangePassword"));
			App.Do("back");
			Shows(ui + "deleteAccount.php]", App.Do("tap lblDeleteAccount"));
			App.Do("back");
			Shows(ui + "listImpianti.php]", App.Do("tap btnRegister"));
			App.Do("back");
			App.Do("tab 0");
			App.Do("waitfor tvInviti");
			Shows(ui + "listImpianti.php]", App.Do("tap tvInviti"));
		}

		[Fact]
		public void NotificationsTabListsUnreadMarksThemReadOnLeavingAndDeletesAll()
		{
			var email = NewUserLoggedIn("Sara");
			// The texts are URL-encoded: %3A is a colon and %20 a space.
			App.Control("/notify?email=" + email + "&text=Garage%3A%20porta%20aperta");
			App.Control("/notify?email=" + email + "&text=Cantina%3A%20allagamento");
			// Restarting makes the app load both notifications at start, which the tab title
			// counts.
			App.Restart();
			Shows("Notifications (2)", App.Do("waitfor \"Notifications (2)\""));
			var screen = App.Do("tab 1");
			Assert.Contains("notif_body \"Cantina: allagamento\"", screen);
			Assert.Contains("notif_body \"Garage: porta aperta\"", screen);
			// Splitting on the marker gives one piece more than there are markers; two unread rows
			// give three pieces.
			Assert.Equal(2, screen.Split("ivNotificationUnread").Length - 1);
			// Leaving the notifications tab marks every notification read in the cloud.
			screen = App.Do("tab 3");
			Shows("| Notifications |", screen);
			Assert.All(CloudUser(email).Notifications, n => Assert.True(n.Read));
			screen = App.Do("tab 1");
			Shows("Garage: porta aperta", screen);
			Assert.DoesNotContain("ivNotificationUnread", screen);
			screen = App.Do("tap btnNotificationsDelete");
			Shows("no rows", screen);
			Assert.Empty(CloudUser(email).Notifications);
		}

		[Fact]
		public void PushRefreshesListAndBadgeAndANewTokenReachesTheCloud()
		{
			var email = NewUserLoggedIn("Elena");
			// The cloud holds the text before the push arrives, since the push makes the app fetch
			// the list again.
			App.Control("/notify?email=" + email + "&text=Villa%3A%20allarme%20inserito");
			Shows("Notifications (1)", App.Do("push Allarme \"Villa: allarme inserito\""));
			Shows("Villa: allarme inserito", App.Do("tab 1"));
			App.Control("/notify?email=" + email + "&text=Villa%3A%20allarme%20disinserito");
			var screen = App.Do("push Allarme \"Villa: allarme disinserito\"");
			Shows("Villa: allarme disinserito", screen);
			Shows("[Notifications] (2)", screen);
			var old = GlobalValues.curToken;
			// The token command issues a new push token; the app must send it to the cloud.
			App.Do("token");
			Assert.NotEqual(old, GlobalValues.curToken);
			Assert.Contains(GlobalValues.curToken, CloudUser(email).Tokens);
		}

		[Fact]
		public void GeofenceTransitionsReachTheCloudAsGpsEnterAndExit()
		{
			// The phone stands at Villa Mare; geofencing stays off in the app, so it is started here as the plant list would.
			App.Start("ANDROID_LOCATION=44.3481,9.2262");
			LogIn(Mario, "casa1234");
			App.Do("tab 0");
			App.Do("waitfor \"Villa Mare\"");
			Assert.False(GlobalValues.enableGeoLoc);
			var plants = AddressBookManager.GetAddressBook().Where(x => x.Latitude != 0 && x.Longitude != 0).ToList();
			Assert.Contains(plants, p => p.MACAddress == "00:0E:C4:10:01:01");
			// Mario's events are shared with other tests, so only those after this count are
			// checked.
			var before = CloudUser(Mario).Events.Count;
			GeolocationHelper.startMonitoringAllRegions(plants);
			var client = LocationServices.GetGeofencingClient(Android.App.Application.Context);
			// One geofence region for each plant that has coordinates.
			Assert.Equal(plants.Count, client.Regions.Count);
			// The phone's location lies inside Villa Mare's region, so starting monitoring should
			// report entering plant 100101.
			WaitUntil(() => Cloud(s => s.FindUser(Mario).Events.Skip(before).Any(e => e.EndsWith("gpsenter 100101"))), "no gpsenter");
			client.Transition(Geofence.GeofenceTransitionExit, "00:0E:C4:10:01:01", "00:0E:C4:10:01:02");
			// The exit transition names two MACs, so two gpsexit events are expected.
			WaitUntil(() => Cloud(s => s.FindUser(Mario).Events.Skip(before).Count(e => e.Contains("gpsexit")) == 2), "no gpsexit");
			Assert.Contains(CloudUser(Mario).Events, e => e.EndsWith("gpsexit 100102"));
			App.Do("tab 3");
			App.Do("tap btnLogout");
			// Logging out stops monitoring every region.
			Assert.Empty(client.Regions);
		}
	}
}
