/*
 * Shows the account screen and switches it between a logged-in and a logged-out layout, based on
 * the shared login state in GlobalValues. OnCreateView finds every control, sets the initial
 * visibility from GlobalValues.loggedIn, and attaches all click handlers. Logging in sends a
 * command with a SHA-256 hash to the server and, on an "OK" reply, stores the user globally and on
 * disk. Logging out clears that state and the notifications. The visibility toggles are repeated
 * in three places (startup, login success, logout), so a new control must be handled in all of
 * them.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.App;
using AndroidX.Fragment.App;
using Android.Views;
using Android.OS;
using Android.Content;
using Android.Util;
using Android.Widget;
using Newtonsoft.Json;
using Android.Net;
using DominaCloud.Fragments;
using Android.Views.InputMethods;

namespace DominaCloud
{
	public class AccountFragment : AndroidX.Fragment.App.Fragment
	{
		public override void OnCreate(Bundle savedInstanceState) {

			base.OnCreate(savedInstanceState);
		}

		/// <summary>
		/// Runs each time the fragment comes back to the foreground, so the main activity's header
		/// controls are reset even after returning from another screen.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();

			GlobalValues.mainVC.ShowBack(false);
			GlobalValues.mainVC.ShowNuovoImpianto();
		}

		public override View OnCreateView(Android.Views.LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.account_layout, container, false);
			LinearLayout pnlLoggedin = view.FindViewById<LinearLayout>(Resource.Id.pnlLoggedin);
			LinearLayout pnlLogin = view.FindViewById<LinearLayout>(Resource.Id.pnlLogin);

			TextView lblLoggedInName = view.FindViewById<TextView>(Resource.Id.lblLoggedIn);


			Button btnLogin = view.FindViewById<Button>(Resource.Id.btnLogin);
			Button btnLogout = view.FindViewById<Button>(Resource.Id.btnLogout);
			Button btnRegister = view.FindViewById<Button>(Resource.Id.btnRegister);

			TextView txtUsername = view.FindViewById<TextView>(Resource.Id.txtUsername);
			txtUsername.SetHint(Resource.String.btn_username);

			TextView txtPassword = view.FindViewById<TextView>(Resource.Id.txtPassword);
			txtPassword.SetHint(Resource.String.password);

			TextView forgotten = view.FindViewById<TextView>(Resource.Id.lblForgottenPassword);
			TextView changePwd = view.FindViewById<TextView>(Resource.Id.lblChangePassword);
			TextView delAcc = view.FindViewById<TextView>(Resource.Id.lblDeleteAccount);
			TextView mioaccount = view.FindViewById<TextView>(Resource.Id.lblMyAccount);
            TextView connectedAccount = view.FindViewById<TextView>(Resource.Id.lblConnectedAccount);

			// Pressing the keyboard's Done action on the password field runs the same login
			// handler as the button. It then hides the soft keyboard using the password field's
			// window token.
			txtPassword.EditorAction += (object sender, TextView.EditorActionEventArgs e) => {
				// Check for the pressed key
				if (e.ActionId == Android.Views.InputMethods.ImeAction.Done){
					btnLogin.PerformClick();
					InputMethodManager inputManager = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
					inputManager.HideSoftInputFromWindow(txtPassword.WindowToken, HideSoftInputFlags.None);
				} else {
					e.Handled = false; // Very important for the other fields to work properly!
				}
			};

			// Sets the initial layout from the global flag. The same visibility pattern is
			// repeated by the login-success and logout handlers below.
			if (GlobalValues.loggedIn)
			{
				lblLoggedInName.Text = GlobalValues.username;

				btnLogout.Visibility = ViewStates.Visible;
				// Invisible rather than Gone, so the forgotten-password label keeps its space in
				// the layout while logged in. The logout handler makes it Visible again.
				forgotten.Visibility = ViewStates.Invisible;
				btnLogin.Visibility = pnlLogin.Visibility = ViewStates.Gone;
				btnRegister.Text = Resources.GetString(Resource.String.txt_modifica);
				delAcc.Visibility = changePwd.Visibility = pnlLoggedin.Visibility = ViewStates.Visible;
                connectedAccount.Visibility = ViewStates.Visible;
            }
			else
			{
				btnLogout.Visibility = ViewStates.Gone;
                connectedAccount.Visibility = ViewStates.Gone;
				delAcc.Visibility = changePwd.Visibility = pnlLoggedin.Visibility = ViewStates.Gone;
				forgotten.Visibility = btnLogin.Visibility = pnlLogin.Visibility = ViewStates.Visible;
				btnRegister.Text = Resources.GetString(Resource.String.txt_registrazione);
			}

            // This handler and the next two open a page under GlobalValues.connectionHost in an
            // external app through an ActionView intent. The account actions themselves are not
            // handled inside this fragment.
            forgotten.Click += (object sender, EventArgs e) =>
            {

                Android.Content.Intent browserIntent = new Android.Content.Intent(Android.Content.Intent.ActionView
                                           , Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/recoverPassword.php"));

                Context.StartActivity(browserIntent);
            };

			changePwd.Click += (object sender, EventArgs e) =>
			{

				Android.Content.Intent browserIntent = new Android.Content.Intent(Android.Content.Intent.ActionView
										   , Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/cambioPassword.php"));

				Context.StartActivity(browserIntent);
			};

			delAcc.Click += (object sender, EventArgs e) =>
			{

				Android.Content.Intent browserIntent = new Android.Content.Intent(Android.Content.Intent.ActionView
										   , Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/deleteAccount.php"));

				Context.StartActivity(browserIntent);
			};

			// Switches the main activity's bottom bar to the tab at position 0.
			mioaccount.Click += (object sender, EventArgs e) =>
			{
				GlobalValues.mainVC._bottomBar.SelectTabAtPosition(0, false);
			};

			// The register button has two roles. When logged in, its label is the "modify" text
			// and it opens the plant list page in a browser. Otherwise it opens the in-app
			// registration fragment.
			btnRegister.Click += (object sender, EventArgs e) =>
			{
				if (GlobalValues.loggedIn)
				{
					Android.Content.Intent browserIntent = new Android.Content.Intent(Android.Content.Intent.ActionView
										   , Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/listImpianti.php"));

					Context.StartActivity(browserIntent);
				}
				else
				{
					AndroidX.Fragment.App.FragmentTransaction ft = base.FragmentManager.BeginTransaction();
					var fragment = new AccountNuovoFragment();
					ft.Replace(Resource.Id.fragmentFrame, fragment);
					ft.SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentFade);
					// Adding the transaction to the back stack means Back returns to this account
					// screen instead of leaving the activity.
					ft.AddToBackStack(null);
					ft.Commit();
				}
			};

			// Clears the global login through GlobalValues.logout and restores the logged-out
			// layout. It then stops all region monitoring, empties the notification list and asks
			// the main activity to refresh its badge.
			btnLogout.Click += (object sender, EventArgs e) =>
			{
				GlobalValues.logout();

				delAcc.Visibility= changePwd.Visibility = pnlLoggedin.Visibility = ViewStates.Gone;
                connectedAccount.Visibility = ViewStates.Gone;
				forgotten.Visibility = btnLogin.Visibility = pnlLogin.Visibility = ViewStates.Visible;
				btnRegister.Text = Resources.GetString(Resource.String.txt_registrazione);
				btnLogout.Visibility = ViewStates.Gone;

				//Annulla notifiche
				GeolocationHelper.stopMonitoringallRegions();
				GlobalValues.RemNotifications = new System.Collections.Generic.List<remoteNotification>();
				GlobalValues.mainVC.setNotificationsBadge();


			};

			// Both fields must be non-empty after trimming; otherwise only a toast is shown and
			// nothing is sent. The request runs synchronously inside the click handler.
			btnLogin.Click += (object sender, EventArgs e) =>
			{
				if(txtUsername.Text.Trim() != "" && txtPassword.Text.Trim() != "")
				{
					var authData = new Dictionary<string, string>();
					authData.Add("command", "checkuser3");
					authData.Add("email", txtUsername.Text.Trim());
					// The hash is SHA-256 of the trimmed email followed directly by the trimmed
					// password. It is sent with the request, kept in GlobalValues.unpwdHash, and
					// saved to disk on success.
					string hash = extensions.sha256(txtUsername.Text.Trim() + txtPassword.Text.Trim());
					string auth = GlobalValues.sendGetMessageToServer(authData, hash);
					System.Console.WriteLine(auth);
					// An empty string from sendGetMessageToServer is treated as "server
					// unreachable" and shows the same toast as an unknown login value.
					if (auth != "")
					{
						Dictionary<string, string> authObj = JsonConvert.DeserializeObject<Dictionary<string, string>>(auth);
						// The reply is a flat JSON object of strings. Its "login" value selects
						// among three cases: "OK", "KO", or anything else.
						if (authObj["login"] == "OK")
						{
							GlobalValues.loggedIn = true;
							GlobalValues.username = txtUsername.Text.Trim();

							GlobalValues.unpwdHash = hash;

							authInfo auinfo = new authInfo();
							auinfo.hash = hash;
							auinfo.username = txtUsername.Text.Trim();
							// Saves the username and hash through AddressBookManager, so the login
							// can outlive this screen.
							AddressBookManager.SaveAuthinfo(auinfo);


							btnLogin.Visibility = pnlLogin.Visibility = ViewStates.Gone;
							btnRegister.Text = Resources.GetString(Resource.String.txt_modifica);
							delAcc.Visibility = changePwd.Visibility = pnlLoggedin.Visibility =ViewStates.Visible;
							forgotten.Visibility = ViewStates.Invisible;
							btnLogout.Visibility = ViewStates.Visible;
							lblLoggedInName.Text = GlobalValues.username;
                            connectedAccount.Visibility = ViewStates.Visible;

							//Send Token
							if(GlobalValues.enableNotifications) {
								// The push token is sent only after a successful login, and only
								// when notifications are enabled.
								GlobalValues.sendToken();
							}

						}
						else if (authObj["login"] == "KO")
						{
							// On "KO", the "result" field chooses the message. For example,
							// "Inactive" shows user_not_active, while an unrecognised result keeps
							// the default login_fail.
							int msg = Resource.String.login_fail;
							if (authObj["result"] == "UserNotExists"){
								msg = Resource.String.user_do_not_exists;
							}else if (authObj["result"] == "Inactive"){
								msg = Resource.String.user_not_active;
							}else if(authObj["result"] == "AuthFail"){
								msg = Resource.String.login_fail;
							}

							Toast.MakeText(Activity, msg, ToastLength.Long).Show();
						}
						else
						{
							Toast.MakeText(Activity, Resource.String.login_noserver, ToastLength.Long).Show();
						}
					}
					else
					{
						Toast.MakeText(Activity, Resource.String.login_noserver, ToastLength.Long).Show();
					}
				}
				else
				{
					Toast.MakeText(Activity, Resource.String.login_empty_fields_message, ToastLength.Long).Show();
				}
			};
			return view;
		}
	}
}
