/*
 * Carries a user's name, email address and culture as plain public fields.
 */
using System.Globalization;

namespace FenviVex.File.Reservation {
    public class UserInfo {

        //--- Fields ---
        public string Username;
        public string Email;
        public CultureInfo Culture;
    }
}
