// Stand-in for the maker's itronLib SDK: a card as the terminal read it.
namespace itronLib.bean
{
    public class CardInfo
    {
        // 0 swipe, 1 chip, 2 fallback, 3 contactless, 4 keyed
        public int CardType { get; set; }
        public string CardNo { get; set; }
        public string CardexpiryDate { get; set; }
        public string Track1 { get; set; }
        public string Track2 { get; set; }
        // track 1's ASCII bytes, then track 2 packed as hex nibbles
        public byte[] OriginalTrack { get; set; }
        // { track 1 length, track 2 length in digits }
        public int[] OriginalTracklength { get; set; }
        public byte[] IcTracks { get; set; }

        public string getCardNo() => CardNo;

        public string getCardexpiryDate() => CardexpiryDate;
    }
}
