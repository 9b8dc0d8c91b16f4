/*
 * Keeps the table of supported UI languages and switches the app's display locale while it runs.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.Util;
using Java.Util;

namespace DominaCloud
{
    public static class LanguageHelper
    {
        public static Dictionary<string, string> supportedLanguages = new Dictionary<string, string>() {
            { "en", "English" }, { "it", "Italiano" } };
        public static string defaultLanguageCode = "en";

        /// <summary>
        /// Sets the default display locale, then pushes a configuration holding that locale into
        /// the base context's resources, keeping the app's display metrics. Strings loaded after
        /// this call use the new language.
        /// </summary>
        public static void changeLanguage(string lang, Context cont)
        {
            var locale = new Java.Util.Locale(lang);
            Java.Util.Locale.SetDefault(Java.Util.Locale.Category.Display, locale);
            Android.Content.Res.Configuration config = new Android.Content.Res.Configuration();
            config.Locale = locale;

            ContextWrapper contextWrapper = new ContextWrapper(cont);
            contextWrapper.BaseContext.Resources.UpdateConfiguration(config, Android.App.Application.Context.Resources.DisplayMetrics);
            return;
        }
    }
}
