/*
 * Optional display hints for a setting; each stays null unless assigned.
 */
#pragma warning disable 0649
namespace MistlandsControl
{
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ReadOnly;
        public int? Order;
        public bool? ShowRangeAsPercent;
    }
}
