// Reads the fiscal printer's status and runs the Z report, on the serial port given on the command
// line (COM1 on Windows; on Linux e.g. one end of a socat pair whose other end runs stubs/FiscalPrinter).
using System;
using DaisyLib;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: DaisyStatus PORT");
    return 1;
}
var daisy = new Daisy();
string er = "";
daisy.StatusECR(args[0], ref er);
if (er != "")
{
    Console.Error.WriteLine("Status: " + er);
    return 1;
}
Console.WriteLine($"Last Z report: {daisy.NrZ}, cash: {daisy.Cash:0.00}, card: {daisy.Card:0.00}");
daisy.RapZ(args[0], ref er);
if (er != "")
{
    Console.Error.WriteLine("Z report: " + er);
    return 1;
}
Console.WriteLine($"Z report {daisy.NrZ} done, cash: {daisy.Cash:0.00}");
return 0;
