/*
 * Builds and sends a mail for one template. The template picks the subject, body and recipients
 * from the positional data, empty recipients are dropped, and the message goes out through an SMTP
 * client built from App.config, either to a server or into a pickup folder. Sending failures are
 * logged and reported as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Objects.Persistable;
using Torritix.Services.PHome.Setting;
using Torritix.Services.Ph.Ome.Device;

namespace Torritix.Services.PHome.EmailManager
{
    /// <summary>
    /// Sends the service's plain-text mails with the mail settings of App.config (SmtpHost,
    /// SmtpPort, SmtpFrom, or SmtpPickupDirectory to drop the mails in a folder instead).
    /// </summary>
    public class EmailManager
    {
        /// <summary>
        /// Builds the mail of the template from its data and sends it; true when sent.
        /// NetworkValidation: (results) to the NetworkValidationEmail setting; the others: (data, primary, secondary).
        /// </summary>
        public bool SendEmail(EmailSetupTemplate template, params object[] data)
        {
            List<string> recipients = new List<string>();
            StringBuilder body = new StringBuilder();
            string subject;
            switch (template)
            {
                case EmailSetupTemplate.NetworkValidation:
                    subject = "PHome: connectivity test to the support services failed";
                    recipients.Add(Settings.GetInstance().GetValue("NetworkValidationEmail"));
                    body.AppendLine("The service could not reach every support service:");
                    // data[0] must be a Dictionary<string, string>, giving one line per service;
                    // any other type throws InvalidCastException, which is not caught.
                    foreach (KeyValuePair<string, string> result in (Dictionary<string, string>)data[0])
                    {
                        body.AppendLine(result.Key + ": " + result.Value);
                    }
                    break;
                case EmailSetupTemplate.FailedValidationSummarymail:
                    subject = "PHome: devices failed validation";
                    // data[0] is the count of failed devices, written in its default string form.
                    body.AppendLine(string.Format("{0} devices of your group failed credential validation or collection. Please check them in the console.", data[0]));
                    break;
                // Every other template takes data[0] as a group and lists each of its assets with
                // service tag, model, IP address and diagnostic status, one comma-separated row
                // each.
                default:
                    DeviceGrouping.GroupAssetsInfo group = (DeviceGrouping.GroupAssetsInfo)data[0];
                    subject = "PHome: devices of group " + group.GroupName + " failed validation";
                    body.AppendLine("These devices of group " + group.GroupName + " failed credential validation or collection:");
                    body.AppendLine("Service tag, Model, IP address, Status");
                    foreach (Asset asset in group.AssetsIntheGroup)
                    {
                        body.AppendLine(string.Join(", ", asset.AssetOverview.ServiceTag, asset.AssetOverview.Model, asset.AssetOverview.IPAddress, asset.AssetOverview.DiagnosticStatus));
                    }
                    break;
            }
            if (template != EmailSetupTemplate.NetworkValidation)
            {
                // data must hold at least three items here; a non-string contact becomes null and
                // is dropped below, so one contact alone is enough.
                recipients.Add(data[1] as string);
                recipients.Add(data[2] as string);
            }
            // Null, empty and blank addresses are removed; duplicates are kept.
            recipients = recipients.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
            if (recipients.Count == 0)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.WARN, "No recipient for the " + template + " mail");
                return false;
            }
            try
            {
                // Recipients are joined with commas, which MailMessage parses as several
                // addresses; a missing SmtpFrom throws inside the try and ends as false. Body line
                // endings become CRLF, as SMTP expects.
                using (MailMessage message = new MailMessage(ConfigurationManager.AppSettings["SmtpFrom"], string.Join(",", recipients), subject, body.ToString().ReplaceLineEndings("\r\n")))
                using (SmtpClient client = CreateClient())
                {
                    message.BodyTransferEncoding = System.Net.Mime.TransferEncoding.SevenBit;
                    client.Send(message);
                }
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.INFO, "Sent the " + template + " mail to " + string.Join(",", recipients));
                return true;
            }
            catch (Exception ex)
            {
                Logger.GetInstance().LogEvent(GetType().Name, LogLevel.ERROR, "Cannot send the " + template + " mail: " + ex.Message);
                return false;
            }
        }

        private static SmtpClient CreateClient()
        {
            string pickupDirectory = ConfigurationManager.AppSettings["SmtpPickupDirectory"];
            if (!string.IsNullOrEmpty(pickupDirectory))
            {
                // A relative pickup path is resolved against the current directory, and the folder
                // is created when missing.
                pickupDirectory = Path.GetFullPath(pickupDirectory);
                Directory.CreateDirectory(pickupDirectory);
                return new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickupDirectory };
            }
            // Without a pickup folder, mail goes to SmtpHost on SmtpPort; a missing port reads as
            // 0.
            return new SmtpClient(ConfigurationManager.AppSettings["SmtpHost"], Convert.ToInt32(ConfigurationManager.AppSettings["SmtpPort"]));
        }
    }
}
