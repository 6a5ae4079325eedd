/*
 * Plain data class with settable strings for a user's name parts, mobile number, email and
 * password.
 */
using System.Web;

namespace CQL.Models
{
    public class RegisterUser
    {
        public string FName { get; set; }
        public string MName { get; set; }
        public string LName { get; set; }
        public string MobileNum { get; set; }
        public string EmailID { get; set; }
        public string Password { get; set; }
    }
}
