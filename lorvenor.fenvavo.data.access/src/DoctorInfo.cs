using System;

namespace lorvenor.fenvavo.data.access
{
    /// <summary>
    /// The signed-in doctor; a single row is expected.
    /// </summary>
    public class DoctorInfo
    {
        public string DoctorInfoId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Proffesion { get; set; }
        public string Phone { get; set; }
        public string Pin { get; set; }
        /// <summary>
        /// SetPin sets PinIsSet to true, and RemovePin sets it to false and clears Pin.
        /// </summary>
        public bool PinIsSet { get; set; }
        public string Culture { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// A default value means the token never expires. GetAuthorizedUser compares this value
        /// with local time, DateTime.Now.
        /// </summary>
        public DateTime TokenExpirationDate { get; set; }
        public bool Aptosphoto { get; set; }
        public bool HelpDismissed { get; set; }
        public string DeviceIdentificator { get; set; }
    }
}
