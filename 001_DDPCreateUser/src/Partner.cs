namespace DDPCreateUser
{
    /// <summary>
    /// The outside partner asking for access, as its read-me file describes it.
    /// </summary>
    internal class Partner
    {
        internal string partner_user_name = string.Empty;
        internal string[] writeDesc = new string[0];
        internal string create_user_version = string.Empty;
    }
}
