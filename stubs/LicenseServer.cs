// Stand-in for the licence server, which cannot be had: it refuses every licence. No key, setting,
// date or class passes it.
namespace LicenseServer
{
    public static class LicenseClient
    {
        /// <summary>Checks one licence of the feature out for the user: always refused.</summary>
        public static bool CheckOut(string user, string feature, out int licenseNum)
        {
            licenseNum = 0;
            return false;
        }

        /// <summary>Whether the licence is still held: never, since none is ever given.</summary>
        public static bool IsCheckedOut(int licenseNum)
        {
            return false;
        }

        /// <summary>Gives a licence back: none is ever held, so there is nothing to return.</summary>
        public static void CheckIn(int licenseNum)
        {
        }

        /// <summary>Gives back every licence the user holds: none is ever held.</summary>
        public static void CheckInUser(string user)
        {
        }
    }
}
