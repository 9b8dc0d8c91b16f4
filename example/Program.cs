// Does Android's part and no more: starts MainApplication and the launcher activity on the
// stand-in device, then hands it the touch commands read from standard input.
using System;
using Android.App;
using DominaCloud;

Device.Start<MainApplication, SplashActivity>();
Device.Run(Console.In);
