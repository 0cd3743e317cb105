/*
 * Sends one fixed password-reset email through the SendGrid client, reading the API key from the
 * SENDGRID_APIKEY environment variable. The sender, recipient, subject and both bodies are literal
 * values, not parameters. The result is true only when SendGrid answers with a success status
 * code. Any exception thrown while building or sending the message is caught and turns into false.
 */
using System;
using System.Threading.Tasks;

using SendGrid;
using SendGrid.Helpers.Mail;

namespace TimesheetExpress.Helpers
{
    internal class MailManager
    {
        public static async Task<bool> SendMail()
        {
            try
            {

                var r = new Random(100);
                var rand = r.Next(0, 999999999);
                // An unset variable yields null here, and the value is passed to the client
                // unchecked.
                var apiKey = System.Environment.GetEnvironmentVariable("SENDGRID_APIKEY");
                var client = new SendGridClient(apiKey);
                var from = new EmailAddress("support@timesheets.example", "RenveNex Team");
                var subject = "RenveNex Password Reset";
                var to = new EmailAddress("timesheet.user@mail.example", "RenveNex User");
                var plainTextContent = "Hi Alex," + System.Environment.NewLine + "Someone has requested that the password for your RenveNex account be reset." + System.Environment.NewLine + "Your password reset verificaton code is 3456-9272" + System.Environment.NewLine + "Please enter this into your mobile app to reset your password." + System.Environment.NewLine + "This code will expire in 5 mins." + System.Environment.NewLine + "If you didn't request this, you can ignore this email or let us know. Your password won't change until you create a new password.";
                var htmlContent = "<strong>Hi Alex,</strong><p>&nbsp;</p><p>Someone has requested that the password for your RenveNex account be reset.</p><p>&nbsp;</p><p>This link wil expire in 5 mins.</p><p>&nbsp;</p><p>If you didn't request this, you can ignore this email or let us know.</p><p>Your password won't change until you create new password</p>";
                // The message carries both a plain-text body and an HTML body, and the two texts
                // differ in content.
                var msg = new SendGridMessage()
                {
                    From = from,
                    Subject = subject,
                    PlainTextContent = plainTextContent,
                    HtmlContent = htmlContent
                };

                msg.AddTo(to);
                var response = await client.SendEmailAsync(msg);
                // IsSuccessStatusCode reflects only the HTTP status that SendGrid returned, not
                // whether the mail was delivered.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {

            }

            // Reached only when the catch block has swallowed an exception.
            return false;
        }
    }
}
