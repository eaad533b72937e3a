/*
 * Holds an authenticated caller's user id, culture, email presence and admin flag as public
 * fields.
 */
using System.Globalization;

namespace FenviVex.File.Reservation {
    public class AuthenticationInfo {

        //--- Fields ---
        public uint UserId;
        public CultureInfo UserCulture;
        public bool HasEmail;
        public bool IsAdmin;
    }
}
