namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// The services that the mail server relays to.
    /// </summary>
    public enum RelayTypes
    {
        Fax,
        Sms,
        VoiceMail
    }
}
