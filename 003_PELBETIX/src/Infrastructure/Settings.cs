/*
 * Keeps a per-installation identifier in the app's local settings store. The constructor reads the
 * stored value or creates and saves a new GUID, so later runs see the same ownId.
 */
namespace PELBETIX.Infrastructure
{
    using System;
    using System.Diagnostics;
    using Windows.Storage;


    internal class Settings
    {

        private const string ownIDName = "ownID";

        public string ownId;
        private static object SettingsLock = new object();
        private byte[] DeviceUniqueId = new byte[20];
        private Windows.Storage.ApplicationDataContainer localSettings;


        public Settings(GardelorAd gardelorAd)
        {
            // The lock is static, so concurrent constructions in one process run one at a time and
            // cannot each create a different GUID.
            lock (SettingsLock)
            {
                try
                {
                    localSettings = ApplicationData.Current.LocalSettings;
                    if (localSettings.Values.ContainsKey(ownIDName))
                    {
                        ownId = localSettings.Values[ownIDName].ToString();
                    }
                    else
                    {
                        // Guid.ToString uses the default hyphenated 36-character form.
                        Guid localGuid = Guid.NewGuid();
                        ownId = localGuid.ToString();
                        localSettings.Values[ownIDName] = ownId;
                    }
                }
                catch (Exception ex)
                {
                    string someText = "";
                    if (ex.Data != null)
                    {
                        someText = ex.Data.ToString();
                    }
                    ErrorLog.PutError("Error processing settings.", ex.Message, someText, ex.StackTrace, gardelorAd);
                }
            }
        }


        /// <summary>
        /// Does nothing; Globals.Dispose calls it.
        /// </summary>
        public void Close()
        {
         return;
        }


    }

}
