namespace SMServices
{
    /// <summary>
    /// The classes of user, from most to least rights.
    /// </summary>
    public enum UserClass
    {
        SuperAdministrator,
        Administrator,
        StandardUser,
        Monitor,
        Analyst,
        DataAgent
    }
}
