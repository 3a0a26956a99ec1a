namespace ViewImageKing360
{
    /// <summary>
    /// Settings of the running session.
    /// </summary>
    public static class SettingsDefaultHelpBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether a user is signed in.
        /// </summary>
        public static bool IsLogin { get; set; }

        /// <summary>
        /// OpenVipGuid. Empty: nothing in the program sets it.
        /// </summary>
        public static string OpenVipGuid = string.Empty;
    }
}
