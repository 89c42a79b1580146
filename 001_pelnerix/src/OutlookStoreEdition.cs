// PLACEHOLDER (lead): replaced by the Outlook helper.
namespace pelnerix
{
    public class OutlookStoreEdition : BaseEmailClient { public override int StatisticsId => 10; }
}
