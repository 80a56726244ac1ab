/*
 * Exercises the stored doctor record through FenvavoService inside a disposable TestProfile. One
 * test covers sign-in state across insert, logout, setup and an expired token. The other covers
 * the PIN, culture and help flags kept on the record. Each test reads the record back after its
 * writes, so the assertions check what was persisted rather than the object in hand.
 */
using System;
using System.IO;
using lorvenor.fenvavo.data.access;
using Xunit;

namespace lorvenor.fenvavo.tests
{
    public class DoctorTests
    {
        /// <summary>
        /// Builds a doctor with fresh random ids and fixed names. Only the token expiry varies
        /// between callers, and that value decides whether the lookups below return the doctor.
        /// </summary>
        private static DoctorInfo NewDoctor(DateTime tokenExpirationDate)
        {
            return new DoctorInfo
            {
                DoctorInfoId = Guid.NewGuid().ToString(),
                Email = "doctor@example.com",
                FirstName = "Ana",
                LastName = "Lee",
                Token = "token",
                TokenExpirationDate = tokenExpirationDate,
                DeviceIdentificator = Guid.NewGuid().ToString()
            };
        }

        [Fact]
        public void SignInStateFollowsSetupLogoutAndTokenExpiry()
        {
            using (var profile = new TestProfile())
            {
                Assert.True(Directory.Exists(FenvavoService.PhotosPath));
                Assert.True(Directory.Exists(FenvavoService.ImportPath));
                // Clearing first makes the insert below the only doctor record that
                // GetAuthorizedUser can find.
                FenvavoService.ClearDoctorInfo();
                FenvavoService.InsertDoctorInfo(NewDoctor(DateTime.Now.AddDays(1)));
                Assert.True(File.Exists(Path.Combine(FenvavoService.UserBasePath, "Config", "Fenvavo.db3")));

                Assert.Equal("Ana", FenvavoService.GetAuthorizedUser().FirstName);

                FenvavoService.Logout();
                Assert.Null(FenvavoService.GetAuthorizedUser());

                FenvavoService.Setup("doctor@example.com");
                // With a token that expired a minute earlier, neither GetAuthorizedUser nor
                // GetDoctorInfo returns the doctor.
                FenvavoService.InsertDoctorInfo(NewDoctor(DateTime.Now.AddMinutes(-1)));
                Assert.Null(FenvavoService.GetAuthorizedUser());
                Assert.Null(FenvavoService.GetDoctorInfo());
            }
        }

        [Fact]
        public void DoctorProfilePinCultureAndHelp()
        {
            using (var profile = new TestProfile())
            {
                FenvavoService.InsertDoctorInfo(NewDoctor(DateTime.Now.AddDays(1)));

                var doctor = FenvavoService.GetDoctorInfo();
                // The PIN is handed to SetPin already encrypted. The checks confirm the stored
                // value is still ciphertext and that decrypting it with the same passphrase gives
                // back 1234.
                doctor.Pin = StringCipher.Encrypt("1234", "PIN_CIPHER_PASSPHRASE");
                FenvavoService.SetPin(doctor);
                doctor = FenvavoService.GetDoctorInfo();
                Assert.True(doctor.PinIsSet);
                Assert.NotEqual("1234", doctor.Pin);
                Assert.Equal("1234", StringCipher.Decrypt(doctor.Pin, "PIN_CIPHER_PASSPHRASE"));

                // RemovePin, SetCulture and DismissHelp each update the stored record. The read
                // below checks that all three changes survive together and that the email is
                // untouched.
                FenvavoService.RemovePin(doctor);
                doctor.Culture = "ru-RU";
                FenvavoService.SetCulture(doctor);
                FenvavoService.DismissHelp();

                doctor = FenvavoService.GetDoctorInfo();
                Assert.False(doctor.PinIsSet);
                Assert.Null(doctor.Pin);
                Assert.Equal("ru-RU", doctor.Culture);
                Assert.True(doctor.HelpDismissed);
                Assert.Equal("doctor@example.com", doctor.Email);
            }
        }
    }
}
