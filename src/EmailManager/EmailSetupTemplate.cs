namespace Torritix.Services.PHome.EmailManager
{
    /// <summary>
    /// The mails the service sends.
    /// </summary>
    public enum EmailSetupTemplate
    {
        /// <summary>The connectivity test failed; data: the test results.</summary>
        NetworkValidation,
        /// <summary>A group's devices failed validation; data: the group, primary and secondary contact.</summary>
        EmailNotificationForFailedDevices,
        /// <summary>More than ten of a group's devices failed validation; data: the count, primary and secondary contact.</summary>
        FailedValidationSummarymail
    }
}
