/*
 * Stored record holding a user's image as one string.
 */
namespace TimesheetExpress.Models
{
    public class UserItemImageBase : TimesheetExpressData
    {
       public string UserImage { get; set; }
    }
}
