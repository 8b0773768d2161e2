// Stand-in for the maker's itronLib SDK: the listener through which a controller answers.
using itronLib.bean;
using System.Collections.Generic;

namespace itronLib
{
    public interface TerminalInfoListstener
    {
        void onCaculateMac(string mac);
        void onError(int code, string msg);
        void onExecuteSuccess(int code);
        void onGetBatteryPower(int batterypower);
        void onGetCardNo(string CardNo);
        void onGetMerchant(string merchant, string terminalNo);
        void onGetTerminalDateTime(string termianlTime);
        void onGetTerminalInfo(TerminalInfo devInfo);
        void onGetTerminalStatus(int status);
        void onICCardInsertion();
        void onlineRespose(int code, byte[] rescript, byte[] data);
        void onNFCCardDetection();
        void onPINEntryResult(byte[] pin);
        void onPowerOnAPDU(int cardType, byte[] data);
        void onReadCard(CardInfo cardInfo);
        void onSendApdu(List<byte[]> lists);
        void onShowLog(string log);
        void onStopTradeSuccess();
        void onTimeOut();
        void onWaitingcard();
        void onWaitingPin();
        void onUserImport(string str);
        void onUserImporCardInfo(string cardNo, string validity);
    }
}
