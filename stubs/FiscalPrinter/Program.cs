// Stand-in for a Daisy fiscal printer (a device), not the printer itself: it answers the frames of
// 001_DaisyLib on one end of a socat pseudo-terminal pair, e.g.
//   socat pty,raw,echo=0,link=/tmp/A pty,raw,echo=0,link=/tmp/B &
//   dotnet run --project stubs/FiscalPrinter -- /tmp/B      (the driver opens /tmp/A)
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: FiscalPrinter PORT   (one end of a socat pty pair)");
    return 1;
}
using var imprimanta = new FiscalPrinter.ImprimantaFiscala(args[0]);
Console.WriteLine($"Stand-in fiscal printer on {args[0]}; Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
return 0;
