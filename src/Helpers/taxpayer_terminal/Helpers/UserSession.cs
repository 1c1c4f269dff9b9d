/*
 * Holds the logged-in user as process-wide static state. Assigning CurrentUser raises
 * SessionChanged. The derived properties read it with null fallbacks, so they all reflect a logout
 * once it is null.
 */
using taxpayer_terminal.Models;

namespace taxpayer_terminal.Helpers.taxpayer_terminal.Helpers
{
    public static class UserSession
    {
        private static LoginResponse _currentUser;

        public static LoginResponse CurrentUser
        {
            get => _currentUser;
            set
            {
                // The event fires on every assignment, even when the value is unchanged.
                _currentUser = value;
                OnSessionChanged();
            }
        }


        public static event Action SessionChanged;

        public static void OnSessionChanged()
        {
            SessionChanged?.Invoke(); // fire global event
        }
        /// <summary>
        /// 0 stands for no user; the other properties return null instead.
        /// </summary>
        public static int UserId => CurrentUser?.user_id ?? 0;

        public static string SellerId => CurrentUser?.seller_Id;

        public static string Role => CurrentUser?.role_name;

        public static string FullName => CurrentUser?.full_name;

        public static string SellerName => CurrentUser?.seller_name;

        public static bool IsLoggedIn => CurrentUser != null;

        public static void Logout()
        {
            // Goes through the setter, so SessionChanged subscribers are told about the logout.
            CurrentUser = null;
        }

        public static string HasCurrency => CurrentUser?.HasCurrency;
    }
}
