/*
 * Holds account profile strings. Status is stored as text and is read as a StatusType through
 * GetStatusType.
 */
#pragma warning disable CS1591

namespace EasyConnectManager.Data
{
    public class QuavilorAccountInfo
    {
        public enum StatusType
        {
            Logout = 0,
            Login = 1,
            LoginRequest = 2
        }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string ImageUrl { get; set; }
        public string Status { get; set; }
        public string UserFirstName { get; set; }

        /// <summary>
        /// Parses Status as an integer and casts the result. A null or non-numeric Status returns
        /// Logout, while a number outside 0–2, such as "5", is cast unchecked into an unnamed
        /// StatusType value.
        /// </summary>
        public StatusType GetStatusType()
        {
            if (int.TryParse(Status, out int result))
            {
                return (StatusType)result;
            }

            return StatusType.Logout;
        }

    }
}
