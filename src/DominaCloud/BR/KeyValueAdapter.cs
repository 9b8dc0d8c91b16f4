/*
 * Supplies key/value rows to a single-choice picker and applies the choice when a row is tapped.
 * The type passed to the constructor picks the source. Type 0 uses the supported languages, with
 * the selected language as the current item. Type 1 uses the IoT group modes, with the current
 * group mode as the current item. Each row shows the value text and a check image when its key
 * equals curItem. A tap saves the key to GlobalValues, refreshes the list and raises ItemSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace DominaCloud
{
    public class KeyValueAdapter : BaseAdapter<KeyValuePair<string, string>>
    {
        public Dictionary<string, string> items;
        public Context cont;
        public string curItem;
        public int type;//0-lingua;1-gruppo;
        public event EventHandler ItemSelected;

        public KeyValueAdapter(int _type, Context context)
        {
            type = _type;
            if (type == 0)
            {
                items = LanguageHelper.supportedLanguages;
                curItem = GlobalValues.selectedLanguage;
            }
            else if (type == 1)
            {
                items = GlobalValues.supportedGroupModeIOT;
                curItem = GlobalValues.groupMode.ToString();
            }
            cont = context;
        }

        public override KeyValuePair<string, string> this[int position]
        {
            // Positions follow the dictionary's enumeration order through ElementAt, the same
            // order GetView and the click handler use.
            get { return items.ElementAt(position); }
        }
        public override int Count
        {
            get { return items.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View row = convertView;
            try
            {
                if (row == null)
                {
                    row = LayoutInflater.From(cont).Inflate(Resource.Layout.languages_row, null, false);
                    // The handler is attached only when a row is first inflated. It reads row.Tag
                    // at click time, so a recycled row acts on the position from its latest bind,
                    // not the one it was created for.
                    row.Click += (sender, e) =>
                    {
                        string key = items.ElementAt((int)row.Tag).Key;
                        if (type == 0)
                        {
                            // For languages the key is saved and applied to the resources, and
                            // then the main activity is restarted so screens already built pick up
                            // the new language.
                            GlobalValues.selectedLanguage = key;
                            GlobalValues.saveOptions();
                            LanguageHelper.changeLanguage(key, cont);

                            curItem = key;
                            base.NotifyDataSetChanged();
                            GlobalValues.mainVC.restartActivity();
                        }
                        else if (type == 1)
                        {
                            // Group-mode keys are numeric text; a key such as "2" is stored as the
                            // integer 2.
                            GlobalValues.groupMode = int.Parse(key);
                            curItem = key;
                            GlobalValues.saveOptions();
                            base.NotifyDataSetChanged();
                        }

                        if (ItemSelected != null)
                            ItemSelected(this, EventArgs.Empty);
                        return;
                    };
                }

                var dest = row.FindViewById<TextView>(Resource.Id.textView);
                // Tag is set on every bind, whether the row is new or reused, because the click
                // handler above depends on it.
                row.Tag = position;

                var im = row.FindViewById<ImageView>(Resource.Id.imgSelected);
                dest.Text = items.ElementAt(position).Value;
                im.Visibility = items.ElementAt(position).Key == curItem ? ViewStates.Visible : ViewStates.Gone;

                // For group modes the value holds a string resource id as text, so the label shown
                // is the localized string it names.
                if (type == 1)
                    dest.Text = GlobalValues.mainVC.Resources.GetString(int.Parse(items.ElementAt(position).Value));
            }
            catch (Exception)
            { }
            return row;
        }

    }
}
