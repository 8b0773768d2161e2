// Stand-in for the maker's itronLib SDK: the names of the trade command's tags.
namespace itronLib
{
    public class TradeTag
    {
        public const string TAG_1F01 = "1F01";
        public const string TAG_1F02 = "1F02";
        public const string TAG_1F03 = "1F03";
        public const string TAG_1F04 = "1F04";
        public const string TAG_1F07 = "1F07";
        public const string TAG_1F08 = "1F08";
        public const string TAG_1F09 = "1F09";
        public const string TAG_1F0A = "1F0A";
        public const string TAG_9C = "9C";
        public const string TAG_9F1A = "9F1A";
        public const string TAG_5F2A = "5F2A";
    }
}
