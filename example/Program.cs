/*
 * Does the host's part for the add-on where NinjaTrader cannot run: points the stand-in at a user
 * data folder, attaches the bridge as the window's Start Bridge does, hands each market data row
 * read from standard input to the stand-in's data connection, and stops the bridge at the end of
 * the input. Usage: NTDepthMap.Example.exe <user data folder> <instrument>
 */
using System;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: NTDepthMap.Example.exe <user data folder> <instrument>");
            return 2;
        }
        Globals.UserDataDir = args[0];
        using (var feed = new InstrumentEventRouter(null))
        {
            if (!feed.Start(args[1]))
            {
                Console.WriteLine("Unable to attach to instrument: " + args[1]);
                return 1;
            }
            Console.WriteLine("Bridge is publishing: " + feed.InstrumentName);
            Instrument instrument = Instrument.GetInstrument(feed.InstrumentName);
            string row;
            while ((row = Console.ReadLine()) != null)
            {
                try { Connection.Feed(instrument, row.Trim()).Wait(); }
                catch (FormatException exception) { Console.Error.WriteLine(exception.Message); }
            }
        }
        return 0;
    }
}
