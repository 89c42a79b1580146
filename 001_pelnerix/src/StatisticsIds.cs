namespace pelnerix
{
    /// <summary>
    /// Ids reported as <see cref="IEmailClient.StatisticsId"/>; Outlook's base client reports 3.
    /// </summary>
    public enum StatisticsIds
    {
        Outlook = 3,
        Thunderbird = 4,
        Postbox = 5,
        Mailbird = 6,
        eMClient = 7,
        Outlook2016ExtendedSupport = 8,
        Outlook2019 = 9,
        OutlookStoreEdition = 10
    }
}
