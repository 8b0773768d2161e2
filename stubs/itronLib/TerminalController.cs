// Stand-in for the maker's itronLib SDK and the I9 / M6 Plus terminals behind it.
// The port names a terminal file of Name=Value lines (see README); each command is
// answered through the listener from a background thread, after a short delay.
using itronLib.bean;
using itronLib.TLVprocess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace itronLib
{
    public abstract class TerminalController
    {
        private const int answerDelay = 300;
        private const int cardPollInterval = 200;

        private TerminalInfoListstener listener;
        private string portName;
        // each trade gets a number; stopTrade and close move it on, which ends a waiting trade
        private volatile int trade;

        protected static T Instance<T>(ref T instance, TerminalInfoListstener listener) where T : TerminalController, new()
        {
            instance ??= new T();
            instance.listener = listener;
            return instance;
        }

        public bool openPort(string portName, int baudRate)
        {
            if (!File.Exists(portName))
            {
                throw new IOException("The port " + portName + " does not exist.");
            }
            this.portName = portName;
            return true;
        }

        public void close()
        {
            portName = null;
            trade++;
        }

        public void stopTrade()
        {
            trade++;
            answer(port => listener.onStopTradeSuccess());
        }

        protected void terminalInfo()
        {
            answer(port =>
            {
                TerminalInfo info = new TerminalInfo();
                foreach (KeyValuePair<string, string> line in readTerminal(port))
                {
                    var property = typeof(TerminalInfo).GetProperty(line.Key);
                    property?.SetValue(info, property.PropertyType == typeof(int) ? int.Parse(line.Value) : line.Value);
                }
                listener.onGetTerminalInfo(info);
            });
        }

        public void startEmvProcess(int timeout, byte[] data)
        {
            int id = ++trade;
            answer(port =>
            {
                List<TlvData> command = Field55Test.parseFiled55Data(Util.BinToHex(data));
                DateTime end = DateTime.Now.AddSeconds(timeout);
                if (trade != id)
                {
                    return;
                }
                listener.onWaitingcard();
                while (trade == id)
                {
                    Dictionary<string, string> terminal = readTerminal(port);
                    if (terminal.ContainsKey("CardType"))
                    {
                        listener.onReadCard(readCard(terminal, command));
                        return;
                    }
                    if (DateTime.Now >= end)
                    {
                        listener.onTimeOut();
                        return;
                    }
                    Thread.Sleep(cardPollInterval);
                }
            });
        }

        private static CardInfo readCard(Dictionary<string, string> terminal, List<TlvData> command)
        {
            string track1 = terminal.GetValueOrDefault("Track1", "");
            string track2 = terminal.GetValueOrDefault("Track2", "");
            CardInfo card = new CardInfo
            {
                CardType = int.Parse(terminal["CardType"]),
                CardNo = terminal.GetValueOrDefault("CardNo"),
                CardexpiryDate = terminal.GetValueOrDefault("CardexpiryDate"),
                OriginalTrack = Encoding.ASCII.GetBytes(track1).Concat(Util.HexToBin(track2.Length % 2 == 1 ? track2 + "F" : track2)).ToArray(),
                OriginalTracklength = new[] { track1.Length, track2.Length }
            };
            if (terminal.TryGetValue("IcTracks", out string icTracks))
            {
                // the chip's data, then what the terminal adds: the amount (n12) and the command's 1F09 tags
                string amount = Encoding.ASCII.GetString(Util.HexToBin(command.First(tag => tag.Tag == TradeTag.TAG_1F08).Value));
                string amountDigits = new string(amount.Where(char.IsDigit).ToArray()).PadLeft(12, '0');
                card.IcTracks = Util.HexToBin(icTracks + "9F0206" + amountDigits + command.First(tag => tag.Tag == TradeTag.TAG_1F09).Value);
            }
            return card;
        }

        private static Dictionary<string, string> readTerminal(string port)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(port))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.TrimStart().StartsWith("#"))
                {
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return values;
        }

        // answers as a terminal on a serial line does: later, on another thread; with no open port, an error
        private void answer(Action<string> reply)
        {
            string port = portName;
            new Thread(() =>
            {
                Thread.Sleep(answerDelay);
                try
                {
                    if (port == null)
                    {
                        listener.onError(-1, "The port is not open.");
                    }
                    else
                    {
                        reply(port);
                    }
                }
                catch (Exception e)
                {
                    listener.onError(-1, e.Message);
                }
            }) { IsBackground = true }.Start();
        }
    }

    public class I9Controller : TerminalController
    {
        private static I9Controller instance;

        public static I9Controller GetInstance(TerminalInfoListstener listener) => Instance(ref instance, listener);

        public void GetTerminalInfo() => terminalInfo();
    }

    public class M6PlusController : TerminalController
    {
        private static M6PlusController instance;

        public static M6PlusController GetInstance(TerminalInfoListstener listener) => Instance(ref instance, listener);

        public void getTerminalInfo() => terminalInfo();
    }
}
