namespace StiKeyNotes_Webspace
{
    /// <summary>
    /// What a request to the licence service sends.
    /// </summary>
    class LicenseContent
    {
        internal string UserName { get; set; } = "";
        internal string UserDomain { get; set; } = "";
        internal string MachineGUID { get; set; } = "";
        internal string ProductID { get; set; } = "";
        internal string ProductVersion { get; set; } = "";
        internal string LicenseGUID { get; set; } = "";
        internal string LicenseExpiration { get; set; } = "";
        internal string UserEmail { get; set; } = "";
        internal string ActivationCode { get; set; } = "";
        internal string LicenseType { get; set; } = "";
        internal string EnterpriseName { get; set; } = "";
        internal string CustomerGUID { get; set; } = "";

        /// <summary>
        /// A request needs the user's email, the machine, the product and the licence type.
        /// </summary>
        internal bool IsCompleteApplication
        {
            get
            {
                return UserEmail != "" && MachineGUID != "" && ProductID != "" && ProductVersion != "" && LicenseType != "";
            }
        }

        internal LicenseContent()
        {
        }

        internal LicenseContent(string email)
        {
            UserEmail = email;
        }
    }
}
