/*
 * Manages a versioned web page bundle kept under an embedded folder in the app's personal
 * directory. Each version lives in a ver<version> folder and is accepted only once UnZipAssets
 * writes a <version>.txt marker there after an error-free extract. Sync restores the bundled asset
 * zip when the current version's marker is missing, then asks a remote endpoint for the latest
 * version and, if it differs, downloads and unpacks it in the background. Shared preferences hold
 * the current and previous versions; setting a new one shifts current to previous and deletes the
 * older folder.
 */
using System;
using Android.Content;
using Android.Preferences;
using System.IO;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Java.IO;
using Java.Util.Zip;
using Environment = System.Environment;
using File = System.IO.File;
using Path = System.IO.Path;
using Console = System.Console;

namespace DominaCloud
{
    public static class EmbeddedView
    {
        public static String firstVersionCode()
        {
            // The version of the zip bundled as an app asset, and also the floor that Sync applies
            // to the stored version.
            return "118";
        }

        private static String getRemoteEmbeddedVersion()
        {
            // POST target for the latest version number; the host comes from the
            // DOMINACLOUD_UPDATE_HOST environment variable, with a built-in default.
            return "https://" + (Environment.GetEnvironmentVariable("DOMINACLOUD_UPDATE_HOST") ?? "cloud.example") + "/iot/ver.php";
        }

        private static String getRemoteEmbeddedZip(String version)
        {
            // Zip address for a version, so version 121 gives /iot/ver121.zip on the same host.
            return "https://" + (Environment.GetEnvironmentVariable("DOMINACLOUD_UPDATE_HOST") ?? "cloud.example") + "/iot/ver"+version+".zip";
        }

        private static String getEmbeddebPageFolder()
        {
            // Creates the embedded folder on demand, so every caller gets a directory that exists.
            string docPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string EmbeddedPath = System.IO.Path.Combine(docPath, "embedded");

            if (!System.IO.Directory.Exists(EmbeddedPath))
            {
                Directory.CreateDirectory(EmbeddedPath);
            }

            return EmbeddedPath;
        }

        public static void DefaultEmbed()
        {
            var documentsPath = getEmbeddebPageFolder();
            
            // Wipes every extracted version before restoring the asset; UnZipAssets recreates the
            // folder.
            Directory.Delete(documentsPath, true);
            var assetStream = GlobalValues.mainVC.Assets.Open("ver"+firstVersionCode()+".zip", Android.Content.Res.Access.Streaming);

            UnZipAssets(assetStream, documentsPath, firstVersionCode());
            // After these two calls, the stored current version is 118 and the previous one is 0.
            setEmbedVersion(firstVersionCode());
            setPrevEmbedVersion("0");
        }

        public static string getEmbedVersion()
        {
            Context ctx = Android.App.Application.Context;
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(ctx);
            // Returns null when no version has been stored yet.
            string pref = prefs.GetString("EmbeddedVersion", null);

            prefs.Dispose();
            return pref;
        }

        public static string getPrevEmbedVersion()
        {
            Context ctx = Android.App.Application.Context;
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(ctx);
            string pref = prefs.GetString("PrevEmbeddedVersion", null);

            prefs.Dispose();
            return pref;
        }

        public static void setEmbedVersion(string version)
        {
            // Both values are read before writing, because the old current version becomes the new
            // previous one.
            string last_version = getEmbedVersion();
            string prev_version = getPrevEmbedVersion();

            Context ctx = Android.App.Application.Context;
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(ctx);
            ISharedPreferencesEditor prefEditor = prefs.Edit();

            if (version == null)
            {
                prefEditor.Remove("EmbeddedVersion");
            }
            else {
                prefEditor.PutString("EmbeddedVersion", version);                
            }
            prefEditor.Commit();
            prefs.Dispose();
            prefEditor.Dispose();

            // Example: with current 120 and previous 118, setting 121 stores 121, makes 120
            // previous and deletes ver118. A null previous is treated as 0, and nothing is deleted
            // when the new version equals the old previous one.
            setPrevEmbedVersion(last_version);
            //cancella eventuale versione precedente
            if (Directory.Exists(getCurrentFolder(prev_version ?? "0")) && version != prev_version)
            {
                Directory.Delete(getCurrentFolder(prev_version ?? "0"), true);
            }
        }

        public static void setPrevEmbedVersion(string version)
        {
            Context ctx = Android.App.Application.Context;
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(ctx);
            ISharedPreferencesEditor prefEditor = prefs.Edit();

            if (version == null)
            {
                prefEditor.Remove("PrevEmbeddedVersion");
            }
            else {
                prefEditor.PutString("PrevEmbeddedVersion", version);
            }
            prefEditor.Commit();
        }

        public static string getCurrentFolder(string version = null)
        {
            var documentsPath = getEmbeddebPageFolder();
            // A null version falls back to the stored current one, giving for example
            // <embedded>/ver121.
            return Path.Combine(documentsPath, "ver"+(version != null ? version : getEmbedVersion()));
        }

        public static string getCurrentPath(string version = null)
        {
            
            var currentFolder = getCurrentFolder(version);
            var filename = "index.html";

            return Path.Combine(currentFolder, filename);
        }

        public static string getCurrentHelp(string version = null)
        {

            var currentFolder = getCurrentFolder(version);
            var filename = "helpinstaller.html";

            return Path.Combine(currentFolder, filename);
        }

        public static void Sync()
        {

            String last_version;
            var filename = "embedded.zip";

            // Uses the stored version, raised to 118 when it is missing or sorts before 118 as a
            // string; for example, "117" becomes "118".
            string current_version = getEmbedVersion();
            if (current_version == null)
            {
                current_version = firstVersionCode();
            }
            else
            {
                if (string.Compare(current_version, firstVersionCode()) < 0)
                {
                    current_version = firstVersionCode();
                }
            }

            var documentsPath = getEmbeddebPageFolder();

            //cancella eventuale zip scaricato prima
            File.Delete(Path.Combine(documentsPath, filename));

            var fileEmbed = Path.Combine(documentsPath, "ver" + current_version);

            // If the marker for the current version is missing, the bundled asset version is
            // restored first.
            if (!File.Exists(fileEmbed + "/" + current_version + ".txt"))
            { //inizializza webcontrol da defalut
                DefaultEmbed();
            }

            try
            {
                
                WebClient webClient = new WebClient();
                NameValueCollection reqparm = new NameValueCollection();
                // UploadValues with an empty collection sends a POST with no fields; the response
                // body is the latest version as text.
                byte[] responsebytes = webClient.UploadValues(getRemoteEmbeddedVersion(), reqparm);
                last_version = "";


                // A nonzero GlobalValues.setWebviewVersion overrides the server's answer, padded
                // to three digits, so 95 becomes "095".
                if (GlobalValues.setWebviewVersion == 0)
                {
                    last_version = Encoding.Default.GetString(responsebytes);

                    //escape a capo addizionali
                    if (last_version != null)
                    {
                        // Strips surrounding whitespace and line breaks so the text can be
                        // compared with the stored version.
                        last_version = last_version.Trim().TrimEnd(new char[] { '\r', '\n' });
                    }
                } else
                {
                    last_version = GlobalValues.setWebviewVersion.ToString().PadLeft(3, '0');
                }

                // Compared with the stored preference, not the floored current_version; a match
                // ends the sync without a download.
                if (last_version == getEmbedVersion())
                {// non c'e' da aggiornare
                    webClient.Dispose();
                    return;
                }

                // Runs when the asynchronous download finishes. It saves the zip, clears any
                // ver<last_version> folder, unzips, and stores the new version only if extraction
                // succeeded and the marker exists. Errors are caught here, and the client is
                // disposed either way.
                webClient.DownloadDataCompleted += (s, e) => {
                    try
                    {
                        var data = e.Result; // get the downloaded data

                        var fileName = System.IO.Path.Combine(documentsPath, filename);
                        System.IO.File.WriteAllBytes(fileName, data);
                        var fileToUnzip = Path.Combine(documentsPath, "ver"+last_version);


                        //cancella eventuale cartella precendete  non svuotata precedentemente
                        if (Directory.Exists(fileToUnzip))
                        {
                            Directory.Delete(fileToUnzip, true);
                        }

                        System.IO.Stream assetStream = System.IO.File.OpenRead(fileName);

                        bool res = UnZipAssets(assetStream, documentsPath, last_version);
                        if (res && File.Exists(fileToUnzip + "/" + last_version + ".txt"))
                        {
                            setEmbedVersion(last_version);
                        }

                        File.Delete(Path.Combine(documentsPath, filename));
                    }
                    catch (Exception ex)
                    {
                        var message = ex.Message;
                        message = "";
                    }
                    webClient.Dispose();
                };

                System.Uri uri = new System.Uri(getRemoteEmbeddedZip(last_version));
                // Returns at once; the completion handler above does the rest of the work.
                webClient.DownloadDataAsync(uri);
            }
            catch (Exception ex)
            {
                // Failures of the version request or of starting the download are caught, and the
                // sync ends with nothing changed.
                String m = ex.Message.ToString();
                m += "!";
            }

        }



        /// <summary>
        /// Unzips the assets.
        /// </summary>
        /// <returns>The assets.</returns>
        /// <param name="assetStream">Asset stream.</param>
        /// <param name="destPath">Destination path.</param>
        public static bool UnZipAssets(Stream assetStream, string destPath, string last_version)
        {
            // Copies each entry in 1024-byte chunks.
            byte[] buffer = new byte[1024];
            int count;
            //Create a Java File using the passed in destPath
            Java.IO.File file = new Java.IO.File(destPath);
            file.Mkdirs();

            //cancella versioni precedenti
            var toDelete = System.IO.Path.Combine(destPath, "ver" + last_version);
            try
            {
                // Removes the target version folder first because files are opened with CreateNew,
                // which throws if a file already exists; the exception for a missing folder is
                // ignored.
                System.IO.Directory.Delete(System.IO.Path.Combine(destPath, "ver" + last_version), true);
            }
            catch (Exception)
            {

            }



            //Parse the assets zip file
            bool res = false;
            using (var zipInputStream = new ZipInputStream(assetStream))
            {
                // Starts true and becomes false on the first file entry that fails to extract,
                // unless the error message mentions __MACOSX.
                res = true;
                //Loop through each entry in the zip file
                ZipEntry zipEntry;
                while ((zipEntry = zipInputStream.NextEntry) != null)
                {
                    // Null when the entry would resolve outside destPath, such as "../x"; such
                    // directories are skipped, and such files count as a failure.
                    string entryPath = getEntryPath(destPath, zipEntry.Name);
                    if (zipEntry.IsDirectory)
                    {
                        if (entryPath != null)
                        {
                            Java.IO.File dir = new Java.IO.File(entryPath);
                            dir.Mkdirs();
                        }
                    }
                    else
                    {
                        try
                        {
                            if (entryPath == null)
                            {
                                throw new System.IO.IOException("Invalid zip entry: " + zipEntry.Name);
                            }
                            using (var fileStream = new FileStream(entryPath, FileMode.CreateNew))
                            { 
                                // Read returns -1 at the end of the current entry, not the end of
                                // the whole archive.
                                while ((count = zipInputStream.Read(buffer)) != -1)
                                {
                                    fileStream.Write(buffer, 0, count);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("ERROR: " + e.Message);
                            int p = e.Message.LastIndexOf("__MACOSX");
                            if (e.Message.LastIndexOf("__MACOSX") < 0)
                            {
                               // le subdirectory __MACOSX possono dare errore
                                res = false;
                            }
                        }

                        
                        zipEntry.Dispose();
                    }
                }
                if (res)
                {
                    // The marker is written only on full success; Sync and its download handler
                    // treat this file as proof that the version is usable.
                    destPath = destPath + "/ver" + last_version + "/" + last_version + ".txt";
                    File.WriteAllText(destPath, "ok");
                }

            }
            return res;
        }

        private static string getEntryPath(string destPath, string entryName)
        {
            // Resolves both paths to absolute form and adds a trailing separator to the base, so a
            // sibling such as /embeddedX cannot pass the prefix test; returns null for anything
            // outside the base.
            string basePath = Path.GetFullPath(destPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            return fullPath.StartsWith(basePath, StringComparison.Ordinal) ? fullPath : null;
        }
    }
}
