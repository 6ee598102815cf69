/*
 * Holds the user's login and display options, keeps them as XML in the per-user application data
 * folder and tells listeners when credentials or location change. Each setter acts only on a real
 * change, then saves through saveSettingsFromChange unless SuppressSaving is set. The credential,
 * LoginOnStart and location setters also raise events synchronously on the caller's thread, which
 * JetEngine uses to wake its worker. Both constructors set SuppressSaving, so deserializing and
 * copying never write the file. The password reaches XML only as DPAPI ciphertext through
 * Password, and loadSettings falls back to settings found in sibling folders, then to defaults.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

namespace JetLoginTool.Engine
{
    public class JetSettings
    {
        private const string SETTINGS_FILE = "settings.config";

        public string Username { 
            get
            {
                return username;
            }
            set
            {
                if (username != value)
                {
                    username = value;
                    saveSettingsFromChange();
                    RaiseCredentialsChangedEvent();
                }
            }
        }
        /// <summary>
        /// Serialized form of the password: the getter returns EncryptionHandler ciphertext of the
        /// plain value, and the setter decrypts before comparing, so XML loading restores the plain
        /// text and an unreadable value becomes an empty password.
        /// </summary>
        public string Password {
            get
            {
                return EncryptionHandler.EncryptString(password);
            }
            set
            {
                string plainPassword = EncryptionHandler.DecryptString(value);
                if (password != plainPassword)
                {
                    password = plainPassword;
                    saveSettingsFromChange();
                    RaiseCredentialsChangedEvent();
                }
            }
        }

        /// <summary>
        /// Excluded from XML so the plain text is not written; JetEngine reads it to fill the login
        /// form, and SaveSettings blanks it on its copy when SavePassword is off.
        /// </summary>
        [XmlIgnore]
        internal string PlainPassword
        {
            get
            {
                return password;
            }
            set
            {
                if (password != value)
                {
                    password = value;
                    saveSettingsFromChange();
                    RaiseCredentialsChangedEvent();
                }
            }
        }
        public bool SaveUsername { 
            get
            {
                return saveUsername;
            }
            set
            {
                if (saveUsername != value)
                {
                    saveUsername = value;
                    saveSettingsFromChange();
                }
            }
        }
        public bool SavePassword { 
            get
            {
                return savePassword;
            }
            set
            {
                if (savePassword != value)
                {
                    savePassword = value;
                    saveSettingsFromChange();
                }
            }
        }
        public bool CheckForNewVersions { 
            get
            {
                return checkForNewVersions;
            }
            set
            {
                if (checkForNewVersions != value)
                {
                    checkForNewVersions = value;
                    saveSettingsFromChange();
                }
            }
        }
        public bool LoginOnStart 
        {
            get
            {
                return loginOnStart;
            }
            set
            {
                if (loginOnStart != value)
                {
                    loginOnStart = value;
                    saveSettingsFromChange();
                    // Also raises CredentialsChanged, which JetEngine treats as a reason to retry
                    // login.
                    RaiseCredentialsChangedEvent();
                }
            }
        }
        public bool StartMinimised 
        {
            get
            {
                return startMinimised;
            }
            set
            {
                if (startMinimised != value)
                {
                    startMinimised = value;
                    saveSettingsFromChange();
                }
            }
        }
        public bool StartWithWindows { 
            get
            {
                return startWithWindows;
            }
            set
            {
                if (startWithWindows != value)
                {
                    startWithWindows = value;
                    saveSettingsFromChange();
                }
            }
        }

        public string LocationName
        {
            get
            {
                return locationName;
            }
            set
            {
                if (locationName != value)
                {
                    locationName = value;
                    // CurrentLocation is resolved before saving and before LocationChanged fires,
                    // so listeners already see the new location.
                    SetCurrentLocation();
                    saveSettingsFromChange();
                    RaiseLocationChangedEvent();
                }
            }
        }
        public int SuccessBalloonTimeout { 
            get
            {
                return successBalloonTimeout;
            }
            set
            {
                if (successBalloonTimeout != value)
                {
                    successBalloonTimeout = value;
                    saveSettingsFromChange();
                }
            }
        }
        public int ErrorBalloonTimeout { 
            get
            {
                return errorBalloonTimeout;
            }
            set
            {
                if (errorBalloonTimeout != value)
                {
                    errorBalloonTimeout = value;
                    saveSettingsFromChange();
                }
            }
        }
        /// <summary>
        /// Set only by SetCurrentLocation; null after the parameterless constructor until that
        /// runs, as loadSettings does at its end.
        /// </summary>
        [XmlIgnore]
        public Location CurrentLocation { get; private set; }

        /// <summary>
        /// While true, setters still change values and raise events but skip writing the file; both
        /// constructors set it, and loadSettings leaves it set.
        /// </summary>
        [XmlIgnore]
        public bool SuppressSaving { get; set; }

        /// <summary>
        /// Filled from Location.loadLocations in each constructor and never serialized; entry 0
        /// serves as the fallback location.
        /// </summary>
        [XmlIgnore]
        public List<Location> Locations { get; private set; }

        private string username = "";
        private string password = "";
        private bool savePassword = true;
        private bool saveUsername = true;
        private bool checkForNewVersions = true;
        private bool loginOnStart = true;
        private bool startMinimised = true;
        private bool startWithWindows = true;
        private int successBalloonTimeout = 60;
        private int errorBalloonTimeout = 300;

        private string locationName = "";

        /// <summary>
        /// Used by XmlSerializer and as the defaults: saving is suppressed so the setters called
        /// during deserialization do not write the file, and the name starts as the first
        /// location's name, so Locations must hold at least one entry.
        /// </summary>
        public JetSettings() {
            this.SuppressSaving = true;
            this.CurrentLocation = null;
            this.Locations = Location.loadLocations();
            this.locationName = this.Locations[0].Name;
        }

        /// <summary>
        /// Copies each serialized option through the public getters but takes the password from
        /// PlainPassword so it stays plain text; the copy loads its own Locations list and starts
        /// with no event subscribers.
        /// </summary>
        public JetSettings(JetSettings inJetSettings)
        {
            this.SuppressSaving = true;
            this.username = inJetSettings.Username;
            this.password = inJetSettings.PlainPassword;
            this.saveUsername = inJetSettings.SaveUsername;
            this.savePassword = inJetSettings.SavePassword;
            this.checkForNewVersions = inJetSettings.CheckForNewVersions;
            this.loginOnStart = inJetSettings.LoginOnStart;
            this.startMinimised = inJetSettings.StartMinimised;
            this.startWithWindows = inJetSettings.StartWithWindows;
            this.locationName = inJetSettings.LocationName;
            this.Locations = Location.loadLocations();
            this.SetCurrentLocation();
            this.successBalloonTimeout = inJetSettings.SuccessBalloonTimeout;
            this.errorBalloonTimeout = inJetSettings.ErrorBalloonTimeout;
        }

        /// <summary>
        /// Picks the first location whose Name equals locationName, else the first in the list;
        /// e.g. a saved name no longer present falls back to Locations[0]. With Locations null,
        /// CurrentLocation stays null.
        /// </summary>
        internal void SetCurrentLocation()
        {
            this.CurrentLocation = null;
            if (this.Locations != null)
            {
                for (int i = 0; this.CurrentLocation == null && i < this.Locations.Count; i++) { 
                    if (this.Locations[i].Name == locationName)
                    {
                        this.CurrentLocation = this.Locations[i];
                    }
                }
                if (this.CurrentLocation == null)
                {
                    this.CurrentLocation = this.Locations[0];
                }
            }
        }

        private void saveSettingsFromChange() 
        {
            if (!this.SuppressSaving)
            {
                this.SaveSettings();
            }
        }

        /// <summary>
        /// Writes a copy rather than this object so that blanking the username or password for the
        /// file leaves the live values untouched; the copy's SuppressSaving stops those blanking
        /// setters from saving again.
        /// </summary>
        public void SaveSettings()
        {
            XmlSerializer serialiser = new XmlSerializer(typeof(JetSettings));
            JetSettings saveSettings = new JetSettings(this);
            saveSettings.SuppressSaving = true;

            Stream stream = null;
            if (!this.SaveUsername)
            {
                saveSettings.Username = "";
            }
            if (!this.SavePassword)
            {
                saveSettings.PlainPassword = "";
            }
            // The static settingsFile serves as the lock, so saves from different instances in
            // this process write one at a time.
            lock (settingsFile)
            {
                try
                {
                    // Recreates the folder in case checkForOldSettings deleted it; FileMode.Create
                    // then truncates any earlier file.
                    settingsFile.Directory.Create();
                    stream = settingsFile.Open(FileMode.Create);
                    serialiser.Serialize(stream, saveSettings);
                }
                catch (SystemException)
                {
                }
                // actually saves it and flushes it to disk so later reads are fine
                if (stream != null)
                {
                    // Reached even after a failed serialize, so an opened stream is still closed.
                    stream.Flush();
                    stream.Close();
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads settings.config from the current per-user folder; any SystemException, such as a
        /// missing or malformed file, switches to checkForOldSettings and writes that result to the
        /// current path.
        /// </summary>
        public static JetSettings loadSettings()
        {
            XmlSerializer serialiser = new XmlSerializer(typeof(JetSettings));
            JetSettings loadedSettings;
            Stream stream = null;
            try
            {
                stream = settingsFile.OpenRead();
                loadedSettings = (JetSettings)serialiser.Deserialize(stream);
            }
            catch (SystemException)
            {
                loadedSettings = checkForOldSettings();
                loadedSettings.SaveSettings();
            }
            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }
            // Deserialization sets CurrentLocation only when the stored name differs from the
            // default, so it is resolved here for every outcome.
            loadedSettings.SetCurrentLocation();
            return loadedSettings;
        }

        /// <summary>
        /// LocalUserAppDataPath joined with settings.config; the same object is used for reading,
        /// writing and locking.
        /// </summary>
        private static readonly FileInfo settingsFile = new FileInfo(string.Format("{0}\\{1}", Application.LocalUserAppDataPath, SETTINGS_FILE));

        /// <summary>
        /// Scans each sibling folder of the application data folder for a settings.config that
        /// deserializes, stopping at the first one, and recursively deletes every folder it visits,
        /// the current one included. Returns the parameterless constructor's defaults when none is
        /// found.
        /// </summary>
        private static JetSettings checkForOldSettings()
        {
            JetSettings oldSettings = new JetSettings();

            DirectoryInfo[] appDirs = new DirectoryInfo(Application.LocalUserAppDataPath).Parent.GetDirectories();

            XmlSerializer serialiser = new XmlSerializer(typeof(JetSettings));
            bool oldSettingsFound = false;
            int i = 0;
            // i is shared with the next loop: after a match the for step still increments it, so
            // the matching folder is deleted here and the second loop starts at the next one; e.g.
            // with four folders and a match at index 1, folders 0 and 1 go here and 2 and 3 below.
            for (; i < appDirs.Length && !oldSettingsFound; i++)
            {
                FileInfo settingsFile = new FileInfo(appDirs[i].FullName + "\\" + SETTINGS_FILE);
                if (settingsFile.Exists)
                {
                    Stream stream = null;
                    try
                    {
                        stream = settingsFile.OpenRead();
                        oldSettings = (JetSettings)serialiser.Deserialize(stream);
                        oldSettingsFound = true;
                    }
                    catch (SystemException)
                    {
                    }
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                }
                // Deletion happens whether or not the folder held readable settings; failures such
                // as a locked file are ignored.
                try
                {
                    appDirs[i].Delete(true);
                }
                catch (SystemException)
                {
                }
            }
            for (; i < appDirs.Length; i++)
            {
                try
                {
                    appDirs[i].Delete(true);
                }
                catch (SystemException)
                {
                }
            }
            return oldSettings;
        }

        public event EventHandler CredentialsChanged;

        /// <summary>
        /// Handlers run synchronously on the setter's thread, before the setter returns.
        /// </summary>
        private void RaiseCredentialsChangedEvent() 
        {
            if (CredentialsChanged != null)
            {
                CredentialsChanged(this, new EventArgs());
            }
        }

        public event EventHandler LocationChanged;

        private void RaiseLocationChangedEvent()
        {
            if (LocationChanged != null)
            {
                LocationChanged(this, new EventArgs());
            }
        }
    }
}
