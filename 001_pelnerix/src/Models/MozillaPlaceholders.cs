// PLACEHOLDER (lead): replaced by the Thunderbird/Postbox helper.
using System;
using Microsoft.Win32;
namespace pelnerix.Models
{
    public class ThunderbirdEmailClient : BaseEmailClient { public ThunderbirdEmailClient(string version, RegistryView view) => throw new NotImplementedException(); public override int StatisticsId => 0; }
    public class PostboxEmailClient : BaseEmailClient { public PostboxEmailClient(string version, RegistryView view) => throw new NotImplementedException(); public override int StatisticsId => 0; }
}
