/*
 * Checks how LicenseFile.FromString turns licence text into a customer name, calibration
 * containers and option flags, and how the window saves the registration that the licence carries.
 * It also checks how CalibrationFileNameParser splits a calibration file name into a hex name, a
 * horsepower figure and a description. The standard and injector containers take their file lists
 * from the VendorServer folder, so the server is filled before the licence is parsed.
 */
using System.Linq;
using HydraFlash.Tests.App;
using Xunit;

namespace HydraFlash.Tests.Online
{
    /// <summary>
    /// The rules the library jobs rest on: the licence text and the calibration file names.
    /// </summary>
    public sealed class LicenseRulesTests
    {
        /// <summary>
        /// Three CRLF-separated names; filtering by the AY428 strategy keeps the first and the
        /// third, and drops the BX111 name.
        /// </summary>
        public const string StandardList = "AY428_KND_190P_18.efu\r\nBX111_KNE_200R.efu\r\nAY428_KNE_S.efu\r\n";

        [Fact]
        public void LicenseTextGivesCustomerContainersAndOptions()
        {
            // KeptRegistration is needed because ProcessReceivedLicense below overwrites the
            // shared saved registration, which must be restored afterwards.
            using (new OnlineJobTests.KeptRegistration())
            using (var server = new VendorServer())
            {
                // The injector index names INJ1, whose .lst follows the licence's own layout; its
                // 1 line gives the folder under _injectorfiles that the FullPath assert below
                // expects.
                server.Put("_cal256k/_all_files_v1.txt", StandardList);
                server.Put("_injectorfiles/injectorfiles.txt", "INJ1\r\n");
                server.Put("_injectorfiles/INJ1.lst", "1:stage1\r\n2:INJ1:Big injectors\r\n3:INJECTOR_210T.efu\r\n");

                // As the asserts show, tag 0 gives the customer, 1 starts a container folder, 2
                // filters by strategy or names a custom set with a description, 3 lists a file
                // with optional HP and description columns, and each 8 line sets one option by
                // letter (C:3 gives LocalBurnCount 3, M gives Message, S gives UserID).
                LicenseFile license = LicenseFile.FromString(
                    "0:x:Test Customer\r\n1:_cal256k\r\n2:AY428\r\n" +
                    "1:shop\r\n2:SHOPTUNE:Shop tunes\r\n3:SHOPTUNE_185P_18.efu:175:Street\r\n3:SHOPTUNE_190R.efu\r\n" +
                    "1:stage2\r\n2:STG1\r\n3:STG1_100S.efu\r\n" +
                    "8:B:1\r\n8:C:3\r\n8:E:1\r\n8:F:1\r\n8:L:1\r\n8:M:Hello\r\n8:P:1\r\n8:R:1\r\n8:S:42\r\n8:X:1\r\n");

                Assert.Equal("Test Customer", license.CustomerName);
                Assert.Equal(new[] { "Standard Calibrations", " Custom Calibrations: Shop tunes ", " Injector Calibrations: Big injectors " },
                    license.Containers.Select(c => c.Description));
                // Only the injector container is marked ExpandedOnly, which is why the library
                // dialog shows it only while globals.ShowExpanded is set.
                Assert.Equal(new[] { false, false, true }, license.Containers.Select(c => c.ExpandedOnly));

                // The standard list is filtered by the strategy, and the stage lines are skipped.
                Assert.Equal(new[] { "AY428_KND_190P_18.efu", "AY428_KNE_S.efu" }, license.Containers[0].Select(c => c.FileName));
                // Standard files resolve under the downloads path of their container folder.
                Assert.Equal("http://vendor.example/hydra/downloads/_cal256k/AY428_KND_190P_18.efu", license.Containers[0][0].FullPath);

                // HP and description from the columns, else from the file name.
                CalibrationInfo street = license.Containers[1][0];
                Assert.Equal(175, street.HP);
                // The HP and description columns win over the name: 175 and "Street" are joined to
                // the container's description as "Street - Shop tunes".
                Assert.Equal("Street - Shop tunes", street.Description);
                CalibrationInfo racing = license.Containers[1][1];
                // With no columns, 190R in the file name gives HP 190 and the "Racing"
                // description.
                Assert.Equal(190, racing.HP);
                Assert.Equal("Racing - Shop tunes", racing.Description);
                // Custom files resolve under _userfiles followed by the licence's 1 folder, not
                // under the folder name itself.
                Assert.Equal("http://vendor.example/hydra/downloads/_userfiles/shop/SHOPTUNE_190R.efu", racing.FullPath);
                Assert.Equal("http://vendor.example/hydra/downloads/_injectorfiles/stage1/INJECTOR_210T.efu", license.Containers[2].Single().FullPath);

                Assert.True(license.IncludeBinary && license.Engineer && license.AllowChipReformatting && license.AllowLocalBurns);
                Assert.True(license.AllowedProgrammerID && license.AllowReading && license.ExpandedLibrary);
                Assert.Equal(3, license.LocalBurnCount);
                Assert.Equal("Hello", license.Message);
                Assert.Equal(42, license.UserID);

                // The window saves and reloads the licence's registration, and a new start loads it again.
                using (var window = new MainWindow(server, null, "unplugged"))
                {
                    // The window is disposed before the registration is read back, so only what it
                    // saved can pass the next asserts.
                    window.Form.ProcessReceivedLicense(license);
                }
                // A new UserRegistration loads from storage, so this checks the saved copy, not
                // UserRegistration.Current.
                var saved = new UserRegistration();
                saved.Load();
                UserRegistrationOptions options = saved.Options;
                // LocalCount is a short, so 3 is cast to make the tuple types match; ID is
                // compared as an int?.
                Assert.Equal(((int?)42, true, true, true, true, true, (short)3), (saved.ID, options.IncludeLocal, options.IncludeBIN, options.AllowRead, options.Engineer, options.ExpandedLibrary, options.LocalCount));
            }
        }

        /// <summary>
        /// Each case traces one name: the hex name is taken before the first digit run of the HP,
        /// and the suffix after the HP picks the description, for example SL75 gives "75 MPH Speed
        /// Limiter", and an unknown ZZ gives "Unknown Format - ZZ".
        /// </summary>
        [Theory]
        [InlineData("AY428_KND_190P_18.efu", "AY428_KND", 190, "Performance")]
        [InlineData("AY4281_200HI12.efu", "AY4281", 200, "12 RPM High Idle")]
        [InlineData("AY428_KND_190PVB.efu", "AY428_KND", 190, "Performance w/Modified Valve Body")]
        [InlineData("AY428_KND_190SL75.efu", "AY428_KND", 190, "75 MPH Speed Limiter")]
        [InlineData("AY428_KND_190SPHS2.efu", "AY428_KND", 190, "Sled Pull - Gear 2 Locked w/Hybrid Shift Strategy")]
        [InlineData("AY428_KND_190ZZ.efu", "AY428_KND", 190, "Unknown Format - ZZ")]
        [InlineData("AY428_KND_190_P_18.efu", "AY428_KND", 190, "Performance")]
        public void FileNameGivesHexNameHPAndDescription(string fileName, string hexName, int hp, string description)
        {
            Assert.Equal(hexName, CalibrationFileNameParser.GetHexName(fileName));
            Assert.Equal(hp, CalibrationFileNameParser.GetHP(fileName));
            Assert.Equal(description, CalibrationFileNameParser.GetDescription(fileName));
        }
    }
}
