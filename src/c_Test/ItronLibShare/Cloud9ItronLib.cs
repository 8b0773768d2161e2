/*
 * Front end for two card-reader families. openPort records the device type, and every later call
 * goes to the I9 controller when that type contains "I9", otherwise to the M6Plus controller.
 * Commands return at once. Results come back through the shared TerminalInfoListstenerCall, whose
 * callbacks store a message and a status through setReadMsg in the static readMsg and readStatus.
 * The caller then polls with getReadMsg, which waits for a status other than Wait, hands back the
 * message and resets the status. processSwipeCard builds a hex TLV request for the chosen device
 * and starts its EMV process.
 */
using itronLib;
using itronLib.bean;
using System;
using System.Text;
using System.Threading;
using ItronLibSahreLog;

/// <summary>
/// Status codes returned as int by getReadMsg: 1 means no answer yet, 0 means success, and the
/// negative values are the kinds of failure.
/// </summary>
public enum READ_STATUS
{
    Status_Wait = 1,
    Status_Success = 0,
    Status_Error = -1,
    Status_Cancel = -2,
    Status_TimeOut = -3,
    Status_Unabliable = -4
}

namespace ItronLibShare
{   
    public class Cloud9ItronLib
    {       
        private static Logger logger = Logger.greateInstance();   
        private I9Controller i9Controller;
        private M6PlusController m6Controller;

        /// <summary>
        /// Latest answer text stored by the listener callbacks; it is null until setReadMsg is
        /// first called.
        /// </summary>
        private static StringBuilder readMsg;
        /// <summary>
        /// Polled by getReadMsg; any value other than Status_Wait means an answer is ready.
        /// </summary>
        private static READ_STATUS readStatus = READ_STATUS.Status_Wait;
        /// <summary>
        /// Device type passed to openPort and null until then, so close, stopTrade, getTerminalInfo
        /// and processSwipeCard need openPort to have run first.
        /// </summary>
        private static string ldeviceType;
        //选一个函数回调
        private TerminalInfoListstener mTerminalInfoListstener;

        public static void LocalLogger( string str )
        {
            ZLogger.getInstance().writeLog(str);
        }

        /// <summary>
        /// Replaces both the stored message and the status; a new call overwrites an answer that
        /// getReadMsg has not read yet.
        /// </summary>
        public static void setReadMsg(string msg, READ_STATUS status)
        {
            readMsg = new StringBuilder(msg);
            readStatus = status;
        }

        /// <summary>
        /// Both controllers get the same listener instance, so answers from either device land in
        /// the same static readMsg and readStatus.
        /// </summary>
        public Cloud9ItronLib()
        {          
            mTerminalInfoListstener = new TerminalInfoListstenerCall();
            i9Controller = I9Controller.GetInstance(mTerminalInfoListstener);
            m6Controller = M6PlusController.GetInstance(mTerminalInfoListstener);
            logger.setLog(false);
            logger.saveFile(false);
        }

        /// <summary>
        /// Records deviceType even when opening fails. The match on "I9" is case-sensitive, and any
        /// other type goes to the M6Plus controller. Any exception, including one from a null
        /// deviceType, gives false.
        /// </summary>
        public bool openPort(string deviceType, string portName, int baudRate = 115200)
        {
            LocalLogger("openPort" + deviceType);
            bool ret = false;
            try
            {
                ldeviceType = deviceType;                
                if (ldeviceType.Contains("I9"))
                    ret = i9Controller.openPort(portName, baudRate);
                else
                    ret = m6Controller.openPort(portName, baudRate);
            }
            catch
            {
                ret = false;
            }

            return ret;
        }
   
        public void close()
        {
            LocalLogger("close");
            if (ldeviceType.Contains("I9"))
                i9Controller.close();
            else
                m6Controller.close();
        }


        public void stopTrade ()
        {
            LocalLogger("stopTrade");
            if (ldeviceType.Contains("I9"))
            {
                i9Controller.stopTrade();
            }
            else
            {
                m6Controller.stopTrade();
            }
        }

        /// <summary>
        /// timeout is in seconds and is polled every 100 ms: timeout 5 gives 5000 ms, so at most 50
        /// sleeps. A timeout of 0 or less does not wait at all. On timeout, msg is whatever readMsg
        /// last held, which can be an earlier answer or null.
        /// </summary>
        public int getReadMsg(out StringBuilder msg, int timeout)
        {
            LocalLogger("getReadMsg");
            int timeLeft = timeout * 1000;
            int interval = 100;
            
            while ( (READ_STATUS.Status_Wait == readStatus)  && ( 0 < timeLeft) )
            {
                Thread.Sleep(interval);
                timeLeft = timeLeft - interval;
            }

            // No answer arrived in time, so this reports Status_TimeOut (-3), the same code the
            // device's onTimeOut callback publishes.
            if (READ_STATUS.Status_Wait == readStatus)
            {
                readStatus = READ_STATUS.Status_TimeOut;
            }

            msg = readMsg;
            READ_STATUS status = readStatus;
            //each answer is read once: the next one is waited for
            readStatus = READ_STATUS.Status_Wait;
            LocalLogger("Return Status:" + status.ToString());
            return (int) status;
        }

        public void getTerminalInfo()
        {
            LocalLogger("getTerminalInfo");
            if (ldeviceType.Contains("I9"))
            {
                i9Controller.GetTerminalInfo();
            }
            else
            {
                m6Controller.getTerminalInfo();
            }

            LocalLogger("getTerminalInfo end");
        }

        /// <summary>
        /// tranType only affects the M6 request; the I9 request ignores it.
        /// </summary>
        public void processSwipeCard (string amount, string tranType)
        {
            LocalLogger("processSwipeCard: amount=" + amount + ", TransType=" + tranType);
            if (ldeviceType.Contains("I9"))
            {
                i9ProcessSwipeCard(amount);
            }
            else
            {
                m6ProcessSwipeCard(amount, tranType);
            }
        }

        /// <summary>
        /// Builds the M6 request as a hex string of TLV parts, each a tag, a one-byte hex length
        /// and the value, then converts it to bytes for startEmvProcess.
        /// </summary>
        private void m6ProcessSwipeCard(string amount, string tranType)
        {
            StringBuilder _1f01 = new StringBuilder();
            _1f01.Append(TradeTag.TAG_1F01).Append("01").Append("70");

            StringBuilder _1f02 = new StringBuilder();
            _1f02.Append(TradeTag.TAG_1F02).Append("04").Append("10000000");

            // The 1F03 length 07 means seven bytes, so date and time together must give 14 hex
            // digits; the Substring calls below rely on that layout.
            String dateTime = Util.getCurrentDate() + Util.getCurrentTime();
            logger.error("date: " + dateTime);
            StringBuilder _1f03 = new StringBuilder();

            _1f03.Append(TradeTag.TAG_1F03).Append("07").Append(dateTime);

            StringBuilder _1f04 = new StringBuilder();
            _1f04.Append(TradeTag.TAG_1F04).Append("06").Append("020100000200");

            StringBuilder _1f07 = new StringBuilder();
            _1f07.Append(TradeTag.TAG_1F07).Append("03").Append("313233");

            StringBuilder _1f08 = new StringBuilder();
            // The length is the character count of amount converted by Util.toHexString; for
            // "1000" it is 4.
            _1f08.Append(TradeTag.TAG_1F08).Append(Util.toHexString(amount.Length)).Append(Util.strToAcsII(amount));

            StringBuilder tagInfo = new StringBuilder();
            // 9A takes the six digits after the first two of dateTime, and 9F21 takes the digits
            // from index 8 on; with 14 digits, each gets six.
            tagInfo.Append("9A").Append("03").Append(dateTime.Substring(2, 6));
            tagInfo.Append("9F21").Append("03").Append(dateTime.Substring(8));
            tagInfo.Append("5F2A").Append("02").Append("0840");
            // The comparisons are exact and case-sensitive; any other tranType, including null,
            // takes the 00 branch.
            if (tranType == "Refund")
            {
                tagInfo.Append("9C").Append("01").Append("20");
            }
            else if (tranType == "Inquiry")
            {
                tagInfo.Append("9C").Append("01").Append("31");
            } else
            {
                tagInfo.Append("9C").Append("01").Append("00");
            }
            tagInfo.Append("9F1A").Append("02").Append("0840");
            tagInfo.Append("9F40").Append("05").Append("F000F0A001");
            StringBuilder _1f09 = new StringBuilder();
            // The inner length is counted from the hex text: 64 hex digits, with six-digit date
            // and time, give 32 bytes, written as "20".
            _1f09.Append(TradeTag.TAG_1F09).Append(Convert.ToString(tagInfo.Length / 2, 16).ToUpper()).Append(tagInfo);

            StringBuilder msg = new StringBuilder();
            msg.Append(_1f01).Append(_1f02).Append(_1f03).Append(_1f04);
            msg.Append(_1f07).Append(_1f08).Append(_1f09);
            LocalLogger(msg.ToString());
            // The request goes out as bytes; the result arrives later through the listener, not as
            // a return value.
            m6Controller.startEmvProcess(50, Util.HexToBin(msg.ToString()));

        }

        /// <summary>
        /// Builds the I9 request in the same tag, length, value form, but in the part order 1F01,
        /// 1F04, 1F02, 1F03, 1F07, 1F09, 1F08, 1F0A, with 1F0A added.
        /// </summary>
        private void i9ProcessSwipeCard(string amount)
        {
            StringBuilder _1f01 = new StringBuilder();
            _1f01.Append(TradeTag.TAG_1F01).Append("01").Append("71");

            int tradeType = 0;
            StringBuilder _1f04_1 = new StringBuilder();
            // 1F04 declares two bytes, so each toHexString result here must be two digits;
            // tradeType 0 gives 1 and sound "0" gives 0.
            _1f04_1.Append(Util.toHexString(tradeType + 1));
            string sound = "0";         
            _1f04_1.Append(Util.toHexString(int.Parse(sound)));
            StringBuilder _1f04 = new StringBuilder();
            _1f04.Append(TradeTag.TAG_1F04).Append("02").Append(_1f04_1.ToString());


            StringBuilder _1f02 = new StringBuilder();
            _1f02.Append(TradeTag.TAG_1F02).Append("04").Append("9A673630");


            string dateTime = Util.getCurrentDate() + Util.getCurrentTime();
            StringBuilder _1f03 = new StringBuilder();
            _1f03.Append(TradeTag.TAG_1F03).Append("07").Append(dateTime);

            StringBuilder _1f07 = new StringBuilder();
            _1f07.Append(TradeTag.TAG_1F07).Append("03").Append("313233");

            string country = "0840";
            string currency = "0840";
            string status = "00";

    
            string tagInfo = TradeTag.TAG_9C + "01" + status + TradeTag.TAG_9F1A + "02" + country + TradeTag.TAG_5F2A + "02" + currency;
            StringBuilder _1f09 = new StringBuilder();
            // The length 0D (13 bytes) is fixed rather than computed, so it must be changed if any
            // part of tagInfo changes size.
            _1f09.Append(TradeTag.TAG_1F09).Append("0D").Append(tagInfo);


            string strLength = Util.toHexString(amount.Length);
            StringBuilder _1f08 = new StringBuilder();
            
            _1f08.Append(TradeTag.TAG_1F08).Append(strLength).Append(Util.strToAcsII(amount));

            StringBuilder _1f0A = new StringBuilder();
            _1f0A.Append(TradeTag.TAG_1F0A).Append("02").Append("3839");

            StringBuilder msg = new StringBuilder();
            
                       
            msg.Append(_1f01).Append(_1f04).Append(_1f02).Append(_1f03).Append(_1f07).Append(_1f09).Append(_1f08).Append(_1f0A);
            LocalLogger(msg.ToString());
            i9Controller.startEmvProcess(50, Util.HexToBin(msg.ToString()));
        }
    }
}
