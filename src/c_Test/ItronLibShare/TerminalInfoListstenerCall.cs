/*
 * Receives every callback from the I9 and M6Plus controllers and turns it into log lines and, for
 * callbacks that end a request, into an answer for Cloud9ItronLib.getReadMsg. Each handler builds
 * a tab-separated text in a StringBuilder and writes it with LocalLogger. onError,
 * onGetTerminalInfo, onReadCard, onStopTradeSuccess and onTimeOut also publish a message and
 * status through setReadMsg, while onWaitingcard and onWaitingPin set the status back to Wait.
 * onReadCard is the main path: it turns card data into a JSON object of track and EMV tag fields.
 * Card numbers pass through maskCardNo before they are logged.
 */
using ItronLibShare;
using ItronLibSahreLog;

using itronLib;
using itronLib.bean;
using itronLib.TLVprocess;
using Newtonsoft.Json.Linq;
using System;
using System.Text;


namespace ItronLibShare
{
    /// <summary>
    /// The interface is implemented explicitly, so these handlers are reachable only through a
    /// TerminalInfoListstener reference, which is how the controllers hold it.
    /// </summary>
    class TerminalInfoListstenerCall :TerminalInfoListstener
    {
        /// <summary>
        /// Card number with its first six and last four characters cut off, set by onReadCard; for
        /// a 16-digit number the middle six remain.
        /// </summary>
        private static string markedCardNum;
        /// <summary>
        /// JSON key under which onError stores the error message.
        /// </summary>
        private static string errorText = "ErrorText";

        /// <summary>
        /// Keeps only the last four characters behind six asterisks, so "1234567890" becomes
        /// "******7890". Null, or four characters or fewer, gives "****", so nothing of a short
        /// number is shown.
        /// </summary>
        private static string maskCardNo(string cardNo)
        {
            if (cardNo == null || cardNo.Length <= 4)
            {
                return "****";
            }
            return "******" + cardNo.Substring(cardNo.Length - 4);
        }

        /// <summary>
        /// Only logs the MAC; it does not call setReadMsg.
        /// </summary>
        void TerminalInfoListstener.onCaculateMac(string mac )
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onCaculateMac");
            sb.Append("\tmace: " + mac);


            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());

        }

        /// <summary>
        /// Publishes {"ErrorText": msg} with Status_Error; the code is only logged and is not
        /// passed to the caller.
        /// </summary>
        void TerminalInfoListstener.onError(int code, string msg)
        {

            StringBuilder sb = new StringBuilder();
            JObject retObj = new JObject();
            retObj.Add(errorText, msg);
            sb.Append("onError");
            sb.Append("\tcode: "  + code);
            sb.Append("\tmsg: " + msg);

            Cloud9ItronLib.setReadMsg(retObj.ToString(), READ_STATUS.Status_Error);
            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString() + retObj.ToString());
        }

        /// <summary>
        /// Only logs the code; it does not call setReadMsg.
        /// </summary>
        void TerminalInfoListstener.onExecuteSuccess(int code)
        {

            StringBuilder sb = new StringBuilder();
            sb.Append("onExecuteSuccess");
            sb.Append("\tcodee: " + code);

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        void TerminalInfoListstener.onGetBatteryPower(int batterypower)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onGetBatteryPower");
            sb.Append("\tbatterypower: " + batterypower);

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());

        }

        /// <summary>
        /// Only the masked number is logged.
        /// </summary>
        void TerminalInfoListstener.onGetCardNo(string CardNo)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onGetCardNo");
            sb.Append("\tCardNo: " + maskCardNo(CardNo));

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        void TerminalInfoListstener.onGetMerchant(string merchant, string terminalNo)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onGetMerchant");
            sb.Append("\tmerchant: " + merchant);
            sb.Append("\tterminalNo: " + terminalNo);

            JObject retObj = new JObject();
            retObj.Add("Merchant", merchant);
            retObj.Add("TerminalNum", terminalNo);

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        void TerminalInfoListstener.onGetTerminalDateTime(string termianlTime)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onGetTerminalDateTime");
            sb.Append("\ttermianlTime: " + termianlTime);

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        /// <summary>
        /// Publishes the tab-separated text, not JSON, as the Status_Success answer, so a
        /// getTerminalInfo caller gets readable text. Only fields that are not null are appended.
        /// </summary>
        void TerminalInfoListstener.onGetTerminalInfo(TerminalInfo devInfo )
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onGetTerminalInfo");
            // Terminal type 18 is logged as model name i9; any other type is logged as its number.
            if (18 == devInfo.TerminalType)
            {
                sb.Append("\tModel Name: i9");
            }
            else
            {
                sb.Append("\tterminalType: " + devInfo.TerminalType);
            }

            if (devInfo.FirmwareVer != null)
            {
                sb.Append("\tFirmware Version: " + devInfo.FirmwareVer);
            }

            if (devInfo.HardwareVer != null)
            {
                sb.Append("\tHardware Version: " + devInfo.HardwareVer);
            }         

            if (devInfo.SoftVersionDate != null)
            {
                sb.Append("\tSoftware Date: " + devInfo.SoftVersionDate);
            }

            Cloud9ItronLib.LocalLogger("devInfo.getTsn(): " + devInfo.Tsn);
            // Tsn is hex text. If every byte is printable ASCII from 33 to 126, the serial is
            // shown decoded as ASCII, so "4142" gives "AB". One byte at or below 32 or above 126,
            // such as 0x01 in "0123", makes it count as BCD, and the hex text is shown
            // lower-cased. An empty Tsn stays non-BCD and shows an empty serial.
            if (devInfo.Tsn != null)
            {
                byte[] tsn = Util.hexStringToByteArray(devInfo.Tsn);
                bool isBcd = false;
                for (int i = 0; i < tsn.Length; i++)
                {
                    if (tsn[i] <= 32 || tsn[i] > 126)
                    {
                        isBcd = true;
                        break;
                    }
                }
                Cloud9ItronLib.LocalLogger("isBcd: " + isBcd.ToString());
                if (isBcd)
                {
                    sb.Append("\tSN: " + devInfo.Tsn.ToLower());
                }
                else
                {
                    sb.Append("\tSN: " + Encoding.ASCII.GetString(tsn));
                }
            }

            if (devInfo.KernelVersion != null)
            {
                sb.Append("\tkernelVersion: " + devInfo.KernelVersion);
            }

            if (devInfo.BluetoothName != null)
            {
                sb.Append("\tbluetoothName: " + devInfo.BluetoothName);
            }

            if (devInfo.BluetoothMAC != null)
            {
                sb.Append("\tbluetoothMAC: " + devInfo.BluetoothMAC);
            }

            if (devInfo.BluetoothVersion != null)
            {
                sb.Append("\tbluetoothVersion: " + devInfo.BluetoothVersion);
            }

            if (devInfo.ProtocolType != null)
            {
                sb.Append("\tprotocolType: " + devInfo.ProtocolType);
            }

            if (devInfo.MerchaantNo != null)
            {
                sb.Append("\tmerchaantNo: " + devInfo.MerchaantNo);
            }

            if (devInfo.CpuSn != null)
            {
                sb.Append("\tcpuSn: " + devInfo.CpuSn);
            }

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());

            Cloud9ItronLib.setReadMsg(sb.ToString(), READ_STATUS.Status_Success);
        }

        void TerminalInfoListstener.onGetTerminalStatus(int status)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onGetTerminalStatus");
            sb.Append("\tstatus: " + status);

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        void TerminalInfoListstener.onICCardInsertion()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onICCardInsertion");

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        /// <summary>
        /// Null arrays are skipped; the others are logged as hex.
        /// </summary>
        void TerminalInfoListstener.onlineRespose(int code, byte[] rescript, byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onlineRespose");
            sb.Append("\tcodee: " + code);



            if (rescript != null)
            {
                sb.Append("\trescript: " + Util.BinToHex(rescript));
            }

            if (data != null)
            {
                sb.Append("\tdata: " + Util.BinToHex(data));
            }

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        void TerminalInfoListstener.onNFCCardDetection()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onNFCCardDetection");

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        /// <summary>
        /// Only the length of the PIN data is logged, never its bytes.
        /// </summary>
        void TerminalInfoListstener.onPINEntryResult(byte[] pin)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onPINEntryResult");

            if (pin != null)
            {
                sb.Append("\tpin: " + pin.Length + " bytes");
            }
            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        void TerminalInfoListstener.onPowerOnAPDU(int cardType, byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onPowerOnAPDU");
            sb.Append("\tcardType: " + cardType);

            if (data != null)
            {
                sb.Append("\tdata: " + Util.BinToHex(data));
            }

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        /// <summary>
        /// Builds the card answer as a JSON object and publishes it with Status_Success. Any
        /// exception instead publishes the fields added so far with Status_Error. Keys are added
        /// with JObject.Add, which throws on a key already present, so such a clash also ends in
        /// Status_Error.
        /// </summary>
        void TerminalInfoListstener.onReadCard(CardInfo cardInfo)
        {
            JObject retObj = new JObject();
            StringBuilder sb = new StringBuilder();
            sb.Append("onReadCard");


            try
            {

                // Refreshes the properties from the getter methods before the checks below.
                cardInfo.CardNo = cardInfo.getCardNo();
                cardInfo.CardexpiryDate = cardInfo.getCardexpiryDate();
                // Card type 4 with both number and expiry present sends AccountNum and ExpDate and
                // skips track parsing.
                if (cardInfo.CardType == 4 && cardInfo.CardNo != null && cardInfo.CardNo.Length > 0 && cardInfo.CardexpiryDate != null && cardInfo.CardexpiryDate.Length > 0)
                {
                    retObj.Add("AccountNum", cardInfo.CardNo);
                    retObj.Add("ExpDate", cardInfo.CardexpiryDate);
                }
                else if(cardInfo.OriginalTracklength != null && cardInfo.OriginalTracklength.Length != 0)
                {
                    // Otherwise the raw track buffer is split: OriginalTracklength[0] is track 1
                    // in bytes and [1] is track 2 in digits. The array needs at least two entries,
                    // or the index throws into the catch.
                    cardInfo.CardNo = cardInfo.getCardNo();
                    int track1Len = cardInfo.OriginalTracklength[0];
                    int track2Len = cardInfo.OriginalTracklength[1];

                    if (track1Len > 0)
                    {
                        byte[] track1 = new byte[track1Len];
                        Array.Copy(cardInfo.OriginalTrack, 0, track1, 0, track1Len);

                        // Track 1 is ASCII at the start of the buffer. The card number is the text
                        // before the first '^' minus its first character, so "B1234^NAME^..."
                        // gives "1234".
                        cardInfo.Track1 = Encoding.ASCII.GetString(track1);
                        cardInfo.CardNo = cardInfo.Track1.Split('^')[0].Remove(0, 1);
                    }

                    if (track2Len > 0)
                    {
                        // Track 2 is packed two digits per byte right after track 1, so an odd
                        // digit count is rounded up: 37 digits become 38, which is 19 bytes, and
                        // the hex text is then cut back to 37 digits.
                        int track2Bin = track2Len;
                        if ((track2Bin %2) == 1)
                        {
                            track2Bin = track2Bin + 1;
                        }
                        track2Bin = (track2Bin / 2);



                        byte[] track2 = new byte[track2Bin];
                        Array.Copy(cardInfo.OriginalTrack, track1Len, track2, 0, track2Bin);
                        cardInfo.Track2 = Util.BinToHex(track2).Substring(0, track2Len);
                        // The card number is the text before the first 'D' and replaces the one
                        // taken from track 1.
                        cardInfo.CardNo = cardInfo.Track2.Split('D')[0];
                    }
                }

                // Track1 is sent only when no Track2 exists.
                if (cardInfo.Track2 == null && cardInfo.Track1 != null)
                {
                    retObj.Add("Track1", cardInfo.Track1);
                    // Removing the last four and first six characters needs at least ten; a
                    // shorter or null CardNo throws, and the answer becomes Status_Error.
                    markedCardNum = cardInfo.CardNo.Remove(cardInfo.CardNo.Length - 4, 4).Remove(0,6);
                    sb.Append("\t Track1: " + maskCardNo(cardInfo.CardNo));
                }
                if (cardInfo.Track2 != null)
                {
                    // Track 2 goes out with each 'D' separator replaced by '=', so "1234D2512"
                    // becomes "1234=2512".
                    retObj.Add("Track2", cardInfo.Track2.Replace('D', '='));
                    markedCardNum = cardInfo.CardNo.Remove(cardInfo.CardNo.Length - 4, 4).Remove(0, 6);
                    
                    sb.Append("\t Track2: " + maskCardNo(cardInfo.CardNo));
                }

                if (cardInfo.IcTracks != null && cardInfo.IcTracks.Length != 0)
                {
                    string icTracks = Util.BinToHex(cardInfo.IcTracks);
                    Cloud9ItronLib.LocalLogger("tags： " + cardInfo.IcTracks.Length + " bytes");
                    if (icTracks != null && icTracks.Length != 0)
                    {
                        // Each parsed TLV becomes a key of "EMV" plus the tag, with the value as
                        // text; of duplicate tags, only the first is kept.
                        System.Collections.Generic.List<TlvData> icTags = Field55Test.parseFiled55Data(icTracks);

                        //Fixed the duplicate key issue when refund card
                        foreach (TlvData data in icTags)
                        {
                            string tagName = "EMV" + data.Tag;
                            if (!retObj.ContainsKey(tagName))
                            {
                                retObj.Add(tagName, data.Value);
                            }
                        }

                        // The first two characters of the EMV9F34 value choose EMV1001 and
                        // EMV1002, and for card type 3 also EMV101B and EMV101C. A missing 9F34
                        // gives an empty string, which matches no prefix, so none of these keys
                        // are added.
                        string tagCardTypeValue = retObj.GetValue("EMV9F34")?.ToString() ?? "";
                        if (tagCardTypeValue.StartsWith("1F"))
                        {
                            retObj.Add("EMV1001", "30");
                            retObj.Add("EMV1002", "30");

                            if (3 == cardInfo.CardType)
                            {
                                retObj.Add("EMV101B", "30");
                                retObj.Add("EMV101C", "31");
                            }

                        }
                        else if ((tagCardTypeValue.StartsWith("5E")) || (tagCardTypeValue.StartsWith("1E")))
                        {
                            retObj.Add("EMV1001", "30");
                            retObj.Add("EMV1002", "31");

                            if (3 == cardInfo.CardType)
                            {
                                retObj.Add("EMV101B", "30");
                                retObj.Add("EMV101C", "30");
                            }

                        }
                        else if (tagCardTypeValue.StartsWith("04"))
                        {
                            retObj.Add("EMV1001", "31");
                            retObj.Add("EMV1002", "30");

                            if (3 == cardInfo.CardType)
                            {
                                retObj.Add("EMV101B", "30");
                                retObj.Add("EMV101C", "31");
                            }

                        }
                        else if (tagCardTypeValue.StartsWith("02"))
                        {
                            retObj.Add("EMV1001", "31");
                            retObj.Add("EMV1002", "30");

                            if (3 == cardInfo.CardType)
                            {
                                retObj.Add("EMV101B", "30");
                                retObj.Add("EMV101C", "31");
                            }

                        }

                        // EMV9F03 falls back to twelve zeros only when the card gave none; EMV100F
                        // and EMV101D are added whenever IC data is present.
                        if (!retObj.ContainsKey("EMV9F03"))
                        {
                            retObj.Add("EMV9F03", "000000000000");
                        }

                        retObj.Add("EMV100F", "30");

                        retObj.Add("EMV101D", "30");

                    }
                }

                // CardType picks EntryModel; types 1 and 3 also add EMV9001, and any unknown type
                // counts as Swipe. This runs for every card, with or without IC data.
                switch (cardInfo.CardType)
                {
                    case 0:
                        retObj.Add("EntryModel", "Swipe");
                        break;
                    case 1:
                        retObj.Add("EntryModel", "ChipContact");
                        retObj.Add("EMV9001", "43");
                        break;
                    case 2:
                        retObj.Add("EntryModel", "EMVFallback2Swip");
                        break;
                    case 3:
                        retObj.Add("EntryModel", "ChipContactless");
                        retObj.Add("EMV9001", "44");
                        break;
                    case 4:
                        retObj.Add("EntryModel", "Manual");
                        break;
                    default:
                        retObj.Add("EntryModel", "Swipe");
                        break;
                }

                sb.Append("\t EntryModel: " + retObj.GetValue("EntryModel").ToString());

                Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());

                Cloud9ItronLib.setReadMsg(retObj.ToString(), READ_STATUS.Status_Success);
              
            }
            catch (Exception e)
            {
                // The log gets the full exception text; the caller gets only the partial JSON with
                // Status_Error.
                sb.Append("\t" + e.ToString());
                Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());

                Cloud9ItronLib.setReadMsg(retObj.ToString(), READ_STATUS.Status_Error);
            }
        }
            
        /// <summary>
        /// lists must not be null, because foreach over null throws; each APDU is logged as hex.
        /// </summary>
        void TerminalInfoListstener.onSendApdu(System.Collections.Generic.List<byte[]> lists)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onSendApdu");


            foreach (byte[] temp in lists)
            {
                sb.Append("\titem: " + Util.BinToHex(temp));
            }

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        void TerminalInfoListstener.onShowLog(string log )
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onShowLog");
            sb.Append("\tlog: " + log);

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }

        /// <summary>
        /// Publishes the plain text "onStopTradeSuccess" as the Status_Success answer to stopTrade.
        /// </summary>
        void TerminalInfoListstener.onStopTradeSuccess()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onStopTradeSuccess");

            Cloud9ItronLib.LocalLogger(sb.ToString());
            Cloud9ItronLib.setReadMsg(sb.ToString(), READ_STATUS.Status_Success);
        }

        /// <summary>
        /// Publishes Status_TimeOut (-3), the same code getReadMsg returns when its own wait runs
        /// out.
        /// </summary>
        void TerminalInfoListstener.onTimeOut()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onTimeOut");

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
            Cloud9ItronLib.setReadMsg(sb.ToString(), READ_STATUS.Status_TimeOut);
        }

        /// <summary>
        /// Sets the status back to Wait with an empty message. This clears any unread answer and
        /// keeps a polling getReadMsg waiting, within its remaining time, for the real card answer.
        /// </summary>
        void TerminalInfoListstener.onWaitingcard()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onWaitingcard");

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());

            Cloud9ItronLib.setReadMsg("", READ_STATUS.Status_Wait);

        }

        /// <summary>
        /// Same as onWaitingcard: waiting for PIN entry is not an answer, so polling continues.
        /// </summary>
        void TerminalInfoListstener.onWaitingPin()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onWaitingPin");

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
            Cloud9ItronLib.setReadMsg("", READ_STATUS.Status_Wait);
        }

        void TerminalInfoListstener.onUserImport(string str)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("onUserImport:  " + str);

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString()); 
        }

        /// <summary>
        /// Logs twice: first the masked card number, then the same text with validity added.
        /// </summary>
        void TerminalInfoListstener.onUserImporCardInfo(string cardNo, string validity)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("cardNo:  " + maskCardNo(cardNo) + "\n");

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());

            sb.Append(" validity:  " + validity + "\n");

            Cloud9ItronLib.LocalLogger("sb: " + sb.ToString());
        }
    }
}
