/*
 * Holds a user's identity, sign-in credentials and date of birth as plain settable properties with
 * no logic.
 */
using System;

namespace TimesheetExpress.Models
{
    public class LoginItem
    {
        public int ID { get; set; }
        public string Surname { get; set; }
        public string Firstname { get; set; }
        public bool Middlename { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public DateTime DOB { get; set; }
    }
}
