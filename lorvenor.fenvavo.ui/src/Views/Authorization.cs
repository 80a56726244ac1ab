using System;
using lorvenor.fenvavo.data.access;
using lorvenor.fenvavo.data.access.APIModels;
using lorvenor.fenvavo.ui.Properties;

namespace lorvenor.fenvavo.ui.Views
{
    /// <summary>
    /// Signs the doctor in with the server by email and password.
    /// </summary>
    public class Authorization
    {
        public string Email { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// On success returns a new doctor profile with the server's token, its expiry and the
        /// purchase flag, and fresh profile and device ids. Nothing is stored here. When the
        /// server cannot be reached or refuses the sign-in, the user is told why and null is
        /// returned.
        /// </summary>
        public DoctorInfo Login()
        {
            AuthResponse response;
            try
            {
                response = new SynchronizationService().Auth(Email, Password);
            }
            catch (Exception)
            {
                // A failed connection or an answer that is not the expected JSON.
                response = null;
            }

            if (response == null)
            {
                UIHelper.ShowMessage(Resources.Error, Resources.network_problem, true);
                return null;
            }

            if (!response.Success)
            {
                UIHelper.ShowMessage(Resources.Error, string.IsNullOrWhiteSpace(response.Message) ? Resources.LoginFailed : response.Message, true);
                return null;
            }

            var user = response.User ?? new User();
            return new DoctorInfo
            {
                DoctorInfoId = Guid.NewGuid().ToString(),
                // The typed email names the local data folder when the server sends none.
                Email = string.IsNullOrWhiteSpace(user.Email) ? Email : user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Proffesion = user.Specialty,
                Phone = user.Phone,
                Token = response.Token,
                TokenExpirationDate = response.ExpirationDate,
                Aptosphoto = response.Purchases != null && response.Purchases.Aptosphoto,
                DeviceIdentificator = Guid.NewGuid().ToString()
            };
        }
    }
}
