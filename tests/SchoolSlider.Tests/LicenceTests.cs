/*
 * Points the licence folder at an empty temporary folder, so checkLicence first fails with the
 * no-file reason. It then writes an info.lyc whose key does not verify under
 * SplashWindow.LICENCE_KEY_BLOB and expects the key-not-valid reason, with no licence info kept.
 */
using System.IO;
using SchoolSlider.DataModel;
using Security;
using Voyager.Utils;
using Xunit;

namespace SchoolSlider.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void LicenceIsRefusedWithoutInfoLycAndUnderThePlaceholderKeyBlob()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The trailing separator is needed because file paths are built by plain
            // concatenation, as with "info.lyc" below.
            GlobalVars.licDataFolder = folder + Path.DirectorySeparatorChar;

            Assert.False(Utils.checkLicence(SplashWindow.LICENCE_KEY_BLOB));
            Assert.Equal(Utils.LYC_NO_FILE, GlobalVars.lycErrorReason);

            SerializeHelper<LycInfo>.saveElement(new LycInfo { pcUID = "PC", dbUID = "DB", key = "c2lnbmF0dXJl" }, GlobalVars.licDataFolder + "info.lyc");
            Assert.False(Utils.checkLicence(SplashWindow.LICENCE_KEY_BLOB));
            Assert.Equal(Utils.LYC_KEY_NOT_VALID, GlobalVars.lycErrorReason);
            Assert.Null(GlobalVars.lycInfo);
        }
    }
}
