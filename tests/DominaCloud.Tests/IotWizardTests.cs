using System;
using System.Linq;
using System.Net.Http;
using StandInServers;
using Xunit;
using static DominaCloud.Tests.Steps;

namespace DominaCloud.Tests
{
	// The AVE IoT wizards against the device stand-ins: a new plant and the settings of a saved plant.
	public class IotWizardTests
	{
		static string Do(string command) => App.Do(command);
		static string IotPlants() { using (var http = new HttpClient()) return http.GetStringAsync(App.Servers.ControlUrl + "/iot").Result; }
		/// <summary>
		/// Single throws unless exactly one saved IoT plant has that MAC.
		/// </summary>
		static deviceInfoIOT Saved(string rnMac) => AddressBookManager.GetIOTBook().Single(p => p.RNMac == rnMac);

		// The phone on the Wi-Fi hotspot of the plant at that address; the IoT plants (and the cloud, by cleanUp) start and
		// end as the seed has them.
		static void OnHotspot(string address, Action act, Action cleanUp = null)
		{
			// The hotspot address is put back afterwards; cleanUp runs after the second reset.
			var hotspot = Environment.GetEnvironmentVariable("AVEIOT_HOTSPOT");
			App.Control("/iot/reset");
			Environment.SetEnvironmentVariable("AVEIOT_HOTSPOT", address);
			try { act(); }
			finally
			{
				Environment.SetEnvironmentVariable("AVEIOT_HOTSPOT", hotspot);
				App.Control("/iot/reset");
				cleanUp?.Invoke();
			}
		}

		static void SetHotspot(string address) => Environment.SetEnvironmentVariable("AVEIOT_HOTSPOT", address);

		static string OpenWizard()
		{
			Do("tab 0");
			Do("tap nuovoimpianto");
			// Row 2 of the controller list opens the IoT wizard.
			return Do("row tabellarigheController 2");
		}

		static string VerifyAccessPoint()
		{
			Do("tap btnVerifyAP");
			return Do("waitfor \"access point found\" 10");
		}

		// Plants tab reloaded, as after leaving and coming back to it.
		static string PlantsTab()
		{
			// Switching away and back reloads the plant list.
			Do("tab 1");
			Do("tab 0");
			return Do("waitfor btnSettings 10");
		}

		// Saves the plant answering at that address from the Wi-Fi tab, then back on the plants tab.
		static string SaveByAddress(string address)
		{
			Do("tab 2");
			Do("tap button_locale");
			Do("type EditText " + address);
			Do("dialog Confirm");
			Do("waitfor \"dialog: New plant\" 6");
			Shows("ReloadingWebViewActivity", Do("dialog \"Save and open\""));
			Do("back");
			return PlantsTab();
		}

		static string TypeInDialog(string text, string button = "OK")
		{
			Do("type EditText " + text);
			return Do("dialog " + button);
		}

		[Fact]
		public void NewPlantWithOneDeviceAndNoRouterIsConfiguredSavedAndOpened()
		{
			App.Start();
			OnHotspot("127.0.0.6", () =>
			{
				Shows("Verify", OpenWizard());
				Shows("(AC:67:B2:00:00:41)", VerifyAccessPoint());
				Do("tap btnNext");
				Do("tap btnNoDevice");
				var list = Do("waitfor Uid:A1000041 5");
				Shows("Devices found: 1", list);
				Shows("Devices selected: 1", list);
				Shows("Identify\" (disabled)", Do("tap btncheck"));
				// "Sala/Luce" is short enough yet refused; the quoted spaces count as no name.
				foreach (var bad in new[] { "Sala/Luce", "\"   \"" })
				{
					Do("tap btnName");
					Shows("toast: The name must have 1 to 14", TypeInDialog(bad, "Save"));
				}
				Do("tap btnName");
				Shows("btnName \"Luce sala\"", TypeInDialog("Luce sala", "Save"));
				Do("tap btnConfirm");
				// With no router the network name comes from the MAC: AC:67:B2:00:00:41 gives
				// AVE_0041.
				Shows("txtSSID \"AVE_0041\"", Do("tap btnRouterNO"));
				// Five characters, below the minimum of 8.
				Do("type txtPWD corta");
				Shows("toast: The password must have 8 to 64 characters.", Do("tap btnSetWifi"));
				Do("type txtPWD casa-iot-1");
				Do("type txtPWDConfirm casa-iot-2");
				Shows("toast: The two passwords are different.", Do("tap btnSetWifi"));
				Do("type txtPWDConfirm casa-iot-1");
				Do("tap btnSetWifi");
				// After its final role the device settles for a few seconds; the screen keeps answering meanwhile.
				Do("waitfor 100% 30");
				Shows("100%", Do("wait 1"));
				Shows("configured on the network \"AVE_0041\"", Do("waitfor lblFinal 30"));

				var plant = Saved("AC:67:B2:00:00:41");
				// With no router the plant keeps the hotspot address and is not sent to the cloud.
				Assert.Equal(("AVE_0041", "casa-iot-1", "127.0.0.6", false, false), (plant.Ssid, plant.Pwd, plant.IpAddress, plant.HasRouter, plant.mustSendToCloud));
				// The mesh id keeps the device's last two MAC bytes; the first three are free.
				Assert.Matches("^[0-9a-f]{2}:[0-9a-f]{2}:[0-9a-f]{2}:00:00:41$", plant.MeshID);
				Shows("\"meshId\":\"" + plant.MeshID + "\",\"ssid\":\"AVE_0041\",\"router\":false", IotPlants());
				Shows("\"name\":\"Luce sala\",\"role\":\"AP\"", IotPlants());

				Shows("index.html?127.0.0.6&", Do("tap btnFinalSI"));
				Do("back");
				Shows("AVE_0041 - ACCESS POINT", PlantsTab());
			});
		}

		[Fact]
		public void NewPlantWithSeveralDevicesAndRouterThenADeviceIsAddedToIt()
		{
			// The networks the phone sees in a scan; the list row picked below is CasaNuova.
			App.Start("ANDROID_WIFI_SCAN=HomeWiFi,CasaNuova");
			OnHotspot("127.0.0.5", () =>
			{
				OpenWizard();
				Shows("(AC:67:B2:00:00:31)", VerifyAccessPoint());
				Do("tap btnNext");
				Do("tap btnOtherDevice");
				Do("tap btnVerifyRN");
				Shows("(AC:67:B2:00:00:32)", Do("waitfor \"Root node found\" 10"));
				Do("tap btnNext");
				Do("tap btnAddNew");
				Shows("Devices found: 4", Do("waitfor Uid:A1000034 5"));
				// Four found but only two selected; No stays on the list so one more can be
				// checked.
				Shows("Only two devices are selected", Do("tap btnConfirm"));
				Do("dialog No");
				Shows("Devices selected: 3", Do("check chkSelected on"));
				Do("tap btnConfirm");
				Do("tap btnRouterSI");
				Shows("\"CasaNuova\"", Do("tap btnWifiSelect"));
				Shows("txtSSID \"CasaNuova\"", Do("row dlgWifiListSSID 1"));
				Do("type txtPWD casa-iot-1");
				Do("type txtPWDConfirm casa-iot-1");
				Do("type txtSSID AVE_IoT");
				Shows("toast: AVE_IoT cannot be used as network name.", Do("tap btnSetWifi"));
				// Nothing after the field name empties it.
				Do("type txtSSID");
				Shows("toast: The network name must have 1 to 32 characters.", Do("tap btnSetWifi"));
				Do("type txtSSID CasaNuova");
				Do("tap btnSetWifi");
				Do("waitfor lblFinal 40");

				// The root node answers the search on the home network and the plant opens at its address.
				Shows("Found the plant CasaNuova at the address 127.0.0.5", Do("tap btnFinalSI"));
				Shows("index.html?127.0.0.5&", Do("dialog Yes"));
				// The plant is saved under the root node's MAC, not the access point's.
				var plant = Saved("AC:67:B2:00:00:32");
				// With a router the plant takes the address found on the home network and is
				// marked for the cloud.
				Assert.Equal(("CasaNuova", "casa-iot-1", "127.0.0.5", true, true), (plant.Ssid, plant.Pwd, plant.IpAddress, plant.HasRouter, plant.mustSendToCloud));
				var plants = IotPlants();
				Shows("\"ssid\":\"CasaNuova\",\"router\":true", plants);
				Shows("\"mac\":\"AC:67:B2:00:00:33\",\"uid\":\"A1000033\",\"name\":\"Presa 33\",\"role\":\"N\"", plants);

				// Add devices: a factory device joins the saved plant with its network and mesh id.
				Do("back");
				Shows("CasaNuova", PlantsTab());
				Do("tap btnSettings");
				// The factory device answers at this address.
				SetHotspot("127.0.0.6");
				Shows("access point mode", Do("tap btnAdd"));
				Shows("(AC:67:B2:00:00:41)", VerifyAccessPoint());
				Do("tap btnNext");
				Do("waitfor Uid:A1000041 5");
				Do("tap btnConfirm");
				Shows("configured on the network \"CasaNuova\"", Do("waitfor lblFinal 30"));
				Shows("Found the plant CasaNuova at the address 127.0.0.5", Do("tap btnFinalSI"));
				plants = IotPlants();
				Shows("\"mac\":\"AC:67:B2:00:00:41\",\"uid\":\"A1000041\",\"name\":\"Luce 41\",\"role\":\"N\"", plants.Substring(0, plants.IndexOf("127.0.0.6")));
			});
		}

		[Fact]
		public void WizardStopsWithoutWifiAccessPointOrRootNode()
		{
			App.Start();
			OnHotspot("127.0.0.9", () =>
			{
				OpenWizard();
				Environment.SetEnvironmentVariable("ANDROID_WIFI", "off");
				Shows("toast: The phone is not connected to a Wi-Fi network.", Do("tap btnVerifyAP"));
				Environment.SetEnvironmentVariable("ANDROID_WIFI", null);
				// Nothing answers at the hotspot address: two connection attempts, then "not found" and Next stays put.
				Do("tap btnVerifyAP");
				// After "not found", Next leaves the wizard on its Wi-Fi step.
				Shows("access point not found", Do("waitfor \"not found\" 10"));
				Shows("viewWIFI", Do("tap btnNext"));

				// A single factory device has no root node: two tries, then "not found".
				SetHotspot("127.0.0.6");
				// The wizard is opened again so it looks at the new hotspot address.
				Do("back");
				Do("row tabellarigheController 2");
				VerifyAccessPoint();
				Do("tap btnNext");
				Do("tap btnOtherDevice");
				Do("tap btnVerifyRN");
				Shows("Root node not found", Do("waitfor \"not found\" 10"));
				Shows("viewRN", Do("tap btnNext"));
			});
		}

		[Fact]
		public void PlantFoundOnTheLanIsOwnedAddressedLinkedToTheCloudAndRenamed()
		{
			var email = "wizard" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
			App.Start();
			// The user is made active directly in the cloud state, under its lock, without the
			// form.
			lock (Servers.State) { Servers.State.Register("Wizard", email, "wizard12"); Servers.State.Activate(email); }
			Do("tab 3");
			Do("type txtUsername " + email);
			Do("type txtPassword wizard12");
			Shows("semaphoreGREEN", Do("tap btnLogin"));
			OnHotspot("127.0.0.4", () =>
			{
				SaveByAddress("127.0.0.4");
				var settings = Do("tap btnSettings");
				// Before the phone owns the plant, both buttons stay disabled.
				Shows("btnCreateCode \"Link to the cloud\" (disabled)", settings);
				Shows("btnAdd \"Add devices\" (disabled)", settings);

				// Owner with the PIN: meshId 2a:08:13:00:00:21 gives 2a1300.
				Do("tap btnProprietario");
				// The quoted empty text sends an empty PIN.
				Shows("toast: Enter the PIN.", TypeInDialog("\"\""));
				Do("tap btnProprietario");
				TypeInDialog("123456");
				Shows("The PIN is not correct", Do("waitfor \"dialog: Error\" 10"));
				Do("dialog OK");
				Do("tap btnProprietario");
				TypeInDialog("2a1300");
				Shows("You are now the owner", Do("waitfor \"now the owner\" 10"));
				Do("dialog OK");
				var plant = Saved("AC:67:B2:00:00:21");
				Assert.Equal(("2a:08:13:00:00:21", "Garage", "garage-wifi"), (plant.MeshID, plant.Ssid, plant.Pwd));
				Assert.DoesNotContain("btnAdd \"Add devices\" (disabled)", Do("screen"));

				// Network settings: a bad address is refused, a good one kept.
				Do("tap btnImpostaRete");
				// 400 is beyond the 0 to 255 range of an address part.
				Shows("toast: The IP address is not valid.", TypeInDialog("127.0.0.400"));
				Do("tap btnImpostaRete");
				Shows("Use the IP address 127.0.0.4 for this plant?", TypeInDialog("127.0.0.4"));
				Shows("is now 127.0.0.4", Do("dialog OK"));
				Do("dialog OK");

				// Router wizard: the node on firmware 80 stops it and the devices are reset.
				Do("tap btnCambiaRouter");
				Do("tap btnSingolo");
				Do("tap btnNext");
				Do("tap btnVerifyAP");
				Shows("(AC:67:B2:00:00:21)", Do("waitfor lblMac 10"));
				Do("tap btnWIFINext");
				Do("type txtSSID CasaNuova");
				Do("type txtPWD nuova-pwd-1");
				Do("type txtPWDConfirm nuova-pwd-1");
				Shows("1 of 2 devices have a firmware older than version 86", Do("tap btnWIFINextSSID"));
				Shows("recyclerViewDeviceList", Do("dialog OK"));

				// Link to the cloud: a new plant code, sent to the plant and read back.
				PlantsTab();
				Do("tap btnSettings");
				Shows("button_impianto_nuovo", Do("tap btnCreateCode"));
				Do("type edittext_impianto_nuovo_nome Garage");
				Do("type edittext_impianto_nuovo_password garage1");
				Do("type edittext_impianto_nuovo_conferma_password garage2");
				Shows("toast: The two passwords are different.", Do("tap button_impianto_nuovo"));
				Do("type edittext_impianto_nuovo_conferma_password garage1");
				Do("tap button_impianto_nuovo");
				var screen = Do("waitfor \"Plant code\" 10");
				Shows("The plant Garage has the code", screen);
				// The screen text shows line breaks as a backslash and n, so the pattern matches
				// those two characters. No match gives an empty code.
				var code = System.Text.RegularExpressions.Regex.Match(screen, @"Plant code\\n(\d+)").Groups[1].Value;
				Do("tap button_result_plan_iot_config");
				Shows("now linked to the cloud", Do("waitfor \"dialog: Plant linked\" 10"));
				Do("dialog OK");
				lock (Servers.State)
				{
					var cloud = Servers.State.FindPlant(code);
					Assert.Equal(("AC:67:B2:00:00:21", "127.0.0.4", 3, email), (cloud.Mac, cloud.Ip, cloud.Type, cloud.Members.Single().Email));
				}
				Shows("\"plantCode\":\"" + code + "\"", IotPlants());
				Do("tap result_plan_btn_save");
				PlantsTab();
				Shows("\"Garage\"", Do("waitfor cloud_disconnected 10"));

				// Rename: at most 14 characters; the plant and the cloud take the new name.
				Do("tap btnSettings");
				foreach (var bad in new[] { "Garage di casa mia", "\"   \"" })
				{
					Do("tap btnCambiaNomeImpianto");
					Shows("toast: The name must have 1 to 14", TypeInDialog(bad));
				}
				Do("tap btnCambiaNomeImpianto");
				TypeInDialog("Box auto");
				Shows("Operation completed", Do("waitfor \"dialog: Command sent\" 10"));
				lock (Servers.State) Assert.Equal("Box auto", Servers.State.FindPlant(code).Name);
				Shows("\"name\":\"Box auto\"", IotPlants());
				Assert.Equal("Box auto", Saved("AC:67:B2:00:00:21").NomeImpianto);
			}, () => { lock (Servers.State) { Servers.State.Mesh.RemoveAll(m => m.Owner == email); Servers.State.RemoveUser(Servers.State.FindUser(email)); } });
		}

		[Fact]
		public void RouterWizardMovesEveryDeviceToTheNewRouter()
		{
			App.Start();
			OnHotspot("127.0.0.2", () =>
			{
				SaveByAddress("127.0.0.2");
				Do("tap btnSettings");
				Shows("Change the router of the plant", Do("tap btnCambiaRouter"));
				Do("tap btnMulti");
				Do("tap btnNext");
				Do("tap btnVerifyAP");
				Shows("(AC:67:B2:00:00:01)", Do("waitfor lblMac 10"));
				Do("tap btnWIFINext");
				// Lower case is refused too, so the reserved name is compared without case.
				Do("type txtSSID ave_iot");
				Do("type txtPWD nuova-pwd-1");
				Do("type txtPWDConfirm nuova-pwd-2");
				Shows("toast: AVE_IoT cannot be used as network name.", Do("tap btnWIFINextSSID"));
				Do("type txtSSID CasaNuova");
				Shows("toast: The two passwords", Do("tap btnWIFINextSSID"));
				Do("type txtPWDConfirm nuova-pwd-1");
				Do("tap btnWIFINextSSID");
				Shows("moved to the network of the new router \"CasaNuova\"", Do("waitfor lblFinalResult 30"));
				var plant = Saved("AC:67:B2:00:00:01");
				Assert.Equal(("CasaNuova", "nuova-pwd-1", true, true), (plant.Ssid, plant.Pwd, plant.HasRouter, plant.mustSendToCloud));
				Shows("\"ssid\":\"CasaNuova\",\"router\":true", IotPlants());
				Shows("has the IP address 127.0.0.2", Do("tap btnFinalRetry"));

				// The same question asked by code that waits for the answer: Yes opens the plant and answers it.
				Do("dialog \"Not now\"");
				// The dialog is opened on the UI thread; the task ends only once Yes is answered,
				// within five seconds.
				System.Threading.Tasks.Task<string> answer = null;
				var activity = (AndroidX.Fragment.App.FragmentActivity)Android.App.Device.CurrentActivity;
				Android.App.Device.Post(() => answer = DominaCloud.ServiceClasses.WizardIOTSupport.DisplayDialogConfirmImpianto(new UDPReponse { ip_address = "127.0.0.2", nome = "Casa IoT" }, activity, activity));
				Shows("index.html?127.0.0.2&", Do("dialog Yes"));
				Assert.True(answer.Wait(5000));
			});
		}

		[Fact]
		public void LeavingAWizardWhileItLooksForTheAccessPointEndsItsWork()
		{
			App.Start();
			// Console output is captured for the whole wizard run and restored in finally even
			// when an assert fails.
			var output = Console.Out;
			var log = new System.IO.StringWriter();
			OnHotspot("127.0.0.6", () =>
			{
				Console.SetOut(log);
				try
				{
					// New plant wizard: back while it looks for the access point; its wait goes with it.
					OpenWizard();
					Do("tap btnVerifyAP");
					Assert.DoesNotContain("loadingOverlay", Do("back"));
					Do("back");
					// Router wizard: back to its first step and out, while it looks for the access point.
					SaveByAddress("127.0.0.2");
					Do("tap btnSettings");
					// The router wizard must find the access point of the saved plant, not the
					// factory device.
					SetHotspot("127.0.0.2");
					Do("tap btnCambiaRouter");
					Do("tap btnMulti");
					Do("tap btnNext");
					Do("tap btnVerifyAP");
					Do("back");
					Do("back");
					Assert.DoesNotContain("loadingOverlay", Do("back"));
					// Four seconds give any leftover wizard work time to run and log.
					Do("wait 4");
				}
				finally { Console.SetOut(output); }
			});
			// Nothing of either wizard runs on once it is gone.
			Assert.DoesNotContain("NullReferenceException", log.ToString());
		}
	}
}
