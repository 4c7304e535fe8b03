using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FiscalPrinter;

namespace ECRTests;

/// <summary>A socat pseudo-terminal pair: the driver opens A, the stand-in printer answers on B.</summary>
public sealed class ImprimantaPty : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("daisy").FullName;
    readonly Process socat;
    public string A => Path.Combine(dir, "A");
    string B => Path.Combine(dir, "B");
    public ImprimantaFiscala P { get; }

    public ImprimantaPty()
    {
        var psi = new ProcessStartInfo("socat") { RedirectStandardError = true };
        psi.ArgumentList.Add($"pty,raw,echo=0,link={A}");
        psi.ArgumentList.Add($"pty,raw,echo=0,link={B}");
        socat = Process.Start(psi);
        try
        {
            var limita = DateTime.Now.AddSeconds(10);
            // socat makes the links after it starts, so the code polls every 20 ms for up to 10 s
            // and gives up early if socat exits.
            while (!File.Exists(A) || !File.Exists(B))
            {
                if (DateTime.Now > limita || socat.HasExited) throw new Exception("socat did not make " + B);
                Thread.Sleep(20);
            }
            P = new ImprimantaFiscala(B);
        }
        catch
        {
            // A constructor that throws never reaches Dispose, so without this a failed start
            // would leave socat running.
            socat.Kill();
            throw;
        }
    }

    public void Dispose()
    {
        P.Dispose();
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(dir, true);
    }
}
