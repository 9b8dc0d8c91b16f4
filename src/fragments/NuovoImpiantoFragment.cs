/*
 * Lists plant types in a RecyclerView, in one of two modes chosen by the "solo_domotica" argument.
 * The default mode offers a configure entry (id "-1"), type "2" and IOT type "3". Choosing "-1"
 * pushes a new copy of this fragment with solo_domotica set to true, which lists types "0" and
 * "1". Choosing "3" opens the IOT wizard, and any other entry opens NuovoImpiantoPasswordFragment
 * with that row's id, name and image name. Every navigation replaces content_frame and is added to
 * the back stack, so Back returns to this list.
 */
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using DominaCloud;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DominaCloud.Fragments
{
    public class NuovoImpiantoFragment : Fragment,  iOnClickItemListener
    {
        LinearLayoutManager mLayoutManager;
        private AndroidX.RecyclerView.Widget.RecyclerView table;
        private NuovoImpiantoAdapter resourceAdapter;
        /// <summary>
        /// Each row has "id", "nome" (display text) and "immagine" (a drawable field name that the
        /// next pages look up by reflection). OnClickItem indexes this list by the position it
        /// receives.
        /// </summary>
        private List<Dictionary<string, string>> options;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();

            // Reapplies the main screen state each time the page becomes visible, including after
            // returning from a page pushed from here.
            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.nuovo_impianto_page, container, false);

            // When there are no Arguments, as when the first list is opened directly, the full
            // menu is shown.
            bool solo_domotica = false;
            if (Arguments != null)
            {
                solo_domotica = Arguments.GetBoolean("solo_domotica");
            }

            TextView view_titolo_elenco = view.FindViewById<TextView>(Resource.Id.nuovoimpianto_titolo);

            options = new List<Dictionary<string, string>>();

            Dictionary<string, string> result;
            if (solo_domotica)
            {
                view_titolo_elenco.Text = Resources.GetString(Resource.String.titolo_configura);

                result = new Dictionary<string, string>();
                result.Add("id", "0");
                result.Add("nome", Resources.GetString(Resource.String.impianto_tipo_0));
                result.Add("immagine", "impianto_tipo_0");
                options.Add(result);

                result = new Dictionary<string, string>();
                result.Add("id", "1");
                result.Add("nome", Resources.GetString(Resource.String.impianto_tipo_1));
                result.Add("immagine", "impianto_tipo_1");
                options.Add(result);
            }
            else
            {
                view_titolo_elenco.Text = Resources.GetString(Resource.String.titolo_nuovo);

                result = new Dictionary<string, string>();
                result.Add("id", "-1");
                result.Add("nome", Resources.GetString(Resource.String.impianto_tipo_menu_configura));
                // The configure entry reuses the type 0 image.
                result.Add("immagine", "impianto_tipo_0");
                options.Add(result);

                result = new Dictionary<string, string>();
                result.Add("id", "2");
                result.Add("nome", Resources.GetString(Resource.String.impianto_tipo_spazioari));
                result.Add("immagine", "impianto_tipo_2");
                options.Add(result);

                result = new Dictionary<string, string>();
                result.Add("id", "3");
                result.Add("nome", Resources.GetString(Resource.String.impianto_tipo_iot));
                result.Add("immagine", "impianto_tipo_3");
                options.Add(result);
            }

            mLayoutManager = new LinearLayoutManager(this.Activity);

            table = view.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.tabellarigheController);
            table.SetLayoutManager(mLayoutManager);
            resourceAdapter = new NuovoImpiantoAdapter(options, this);
            table.SetAdapter(resourceAdapter);

            // The adapter is already attached, and this only posts a refresh of its rows to the UI
            // thread.
            Activity.RunOnUiThread(() => {
                resourceAdapter.NotifyDataSetChanged();
            });

            return view;
        }

        /// <summary>
        /// A long press does nothing on this page.
        /// </summary>
        public void OnLongClickItem(int Tag)
        {

        }

        public void OnClickItem(int Tag)
        {
            // Tag is used directly as the list index. In default mode, for example, Tag 2 holds id
            // "3" and opens the IOT wizard.
            if (options[Tag]["id"] == "-1")
            {
                FragmentTransaction transaction = FragmentManager.BeginTransaction();
                NuovoImpiantoFragment secondFragment = new NuovoImpiantoFragment();

                Bundle args = new Bundle();
                args.PutBoolean("solo_domotica", true);
                secondFragment.Arguments = args;

                transaction.Replace(Resource.Id.content_frame, secondFragment);
                transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
                transaction.AddToBackStack(null);

                transaction.Commit();
                return;
            }
            else if (options[Tag]["id"] == "3")
            {
                // Passes a null plant name, and the wizard is also given null as its first
                // argument.
                NuovoImpiantoIOT(null);
                return;
            }

            FragmentTransaction fragTrans = FragmentManager.BeginTransaction();
            // The row's id becomes the plant type. It is later sent as "plantType" and shown as
            // the type on the confirmation page.
            NuovoImpiantoPasswordFragment secondFragment2 = new NuovoImpiantoPasswordFragment(options[Tag]["id"], options[Tag]["nome"], options[Tag]["immagine"]);

            fragTrans.Replace(Resource.Id.content_frame, secondFragment2);
            fragTrans.SetTransition(FragmentTransaction.TransitFragmentFade);
            fragTrans.AddToBackStack(null);

            fragTrans.Commit();
        }

        public void NuovoImpiantoIOT(string NomeImpianto)
        {
            FragmentTransaction fragTrans = FragmentManager.BeginTransaction();
            WizardIOT secondFragment = new WizardIOT(null, NomeImpianto);

            fragTrans.Replace(Resource.Id.content_frame, secondFragment);
            fragTrans.SetTransition(FragmentTransaction.TransitFragmentFade);
            fragTrans.AddToBackStack(null);

            fragTrans.Commit();
        }


    }
}
