/*
 * Tests how JetSettings saves to and reloads settings.config in Application.LocalUserAppDataPath,
 * how it takes over settings from an older version's folder beside that one, and how a location
 * name picks a location. Once SuppressSaving is false, each property change is written at once,
 * which is why the file is read straight after a property is set.
 */
using System.IO;
using System.Windows.Forms;
using JetLoginTool.Engine;
using Xunit;

namespace JetLoginTool.Tests
{
    public class JetSettingsTests
    {
        private static readonly string folder = Application.LocalUserAppDataPath;

        private static string savedFile()
        {
            return File.ReadAllText(Path.Combine(folder, "settings.config"));
        }

        [Fact]
        public void ChangesAreSavedWithTheProtectedPasswordAndReadBack()
        {
            JetSettings settings = JetSettings.loadSettings();
            settings.SuppressSaving = false;
            settings.Username = "bob";
            settings.Password = EncryptionHandler.EncryptString("plain-secret");
            Assert.Contains("<Username>bob</Username>", savedFile());
            Assert.DoesNotContain("plain-secret", savedFile());
            JetSettings loaded = JetSettings.loadSettings();
            Assert.Equal("bob", loaded.Username);
            Assert.Equal("plain-secret", EncryptionHandler.DecryptString(loaded.Password));

            // With saving of both turned off, a fresh load gives empty credentials, while the live
            // object keeps its own.
            settings.SaveUsername = false;
            settings.SavePassword = false;
            loaded = JetSettings.loadSettings();
            Assert.Equal("", loaded.Username);
            Assert.Equal("", EncryptionHandler.DecryptString(loaded.Password));
            Assert.Equal("bob", settings.Username);
            Assert.Equal("plain-secret", EncryptionHandler.DecryptString(settings.Password));
        }

        [Fact]
        public void AnOlderVersionsSettingsAreTakenAndItsFolderRemoved()
        {
            // LocalUserAppDataPath ends in the program's version folder, so its parent holds the
            // folders of other versions such as this one.
            string oldFolder = Path.Combine(Directory.GetParent(folder).FullName, "0.9");
            Directory.CreateDirectory(oldFolder);
            File.WriteAllText(Path.Combine(oldFolder, "settings.config"), "<JetSettings><Username>carol</Username><LocationName>City</LocationName></JetSettings>");
            // Removing the current file makes loadSettings fall back to the older version's file.
            File.Delete(Path.Combine(folder, "settings.config"));

            JetSettings loaded = JetSettings.loadSettings();
            Assert.Equal("carol", loaded.Username);
            Assert.Equal("City", loaded.CurrentLocation.Name);
            Assert.False(Directory.Exists(oldFolder));
            Assert.Contains("<Username>carol</Username>", savedFile());
        }

        [Fact]
        public void LocationNamePicksItsLocationAndAnUnknownOneTheFirst()
        {
            JetSettings settings = new JetSettings();
            settings.LocationName = "City";
            Assert.Equal("City", settings.CurrentLocation.Name);
            // The copy constructor keeps the chosen location.
            Assert.Equal("City", new JetSettings(settings).CurrentLocation.Name);
            settings.LocationName = "Nowhere";
            // An unknown name gives the first location listed, which is Campus.
            Assert.Equal("Campus", settings.CurrentLocation.Name);
        }
    }
}
