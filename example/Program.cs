// What a point-of-sale program does with Cloud9ItronLib: terminal info, one card read, close.
// dotnet run --project example -- <I9|M6> <port> <amount> <Sale|Refund|Inquiry>
using ItronLibShare;
using System;
using System.Text;

// Exits with 2 for bad usage, 1 for a port that cannot be opened, and otherwise 0, whatever the
// card read gave.
if (args.Length < 4)
{
    Console.WriteLine("usage: example <I9|M6> <port> <amount> <Sale|Refund|Inquiry>");
    return 2;
}

Cloud9ItronLib itron = new Cloud9ItronLib();
if (!itron.openPort(args[0], args[1]))
{
    Console.WriteLine("The port " + args[1] + " could not be opened.");
    return 1;
}

StringBuilder msg;
itron.getTerminalInfo();
int status = itron.getReadMsg(out msg, 5);
Console.WriteLine("getTerminalInfo: " + status + " " + msg);

itron.processSwipeCard(args[2], args[3]);
Console.WriteLine("Waiting up to 15 seconds for the card...");
status = itron.getReadMsg(out msg, 15);
Console.WriteLine("processSwipeCard: " + status + " " + msg);

// On a timeout or error, stopTrade ends the terminal's trade before the port is closed.
if (status != 0)
{
    itron.stopTrade();
    status = itron.getReadMsg(out msg, 5);
    Console.WriteLine("stopTrade: " + status + " " + msg);
}

itron.close();
return 0;
