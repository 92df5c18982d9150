using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class OlympusLauncherTests : IDisposable
{
    /// <summary>
    /// Play(Game) and Play on the base directory differ only in which folder the launcher is
    /// started from.
    /// </summary>
    private static readonly string Game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
    private Process launcher;

    // Retries, since a search fails when a window goes away while it looks.
    private static void Xdotool(string args)
    {
        // Ten attempts of up to 20 seconds each, so one call can block for more than three minutes
        // before it throws.
        for (int i = 0; i < 10; i++)
        {
            using (Process x = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                if (x.WaitForExit(20000) && x.ExitCode == 0) return;
            }
        }
        throw new TimeoutException("xdotool " + args);
    }

    // Starts the built launcher with its standard input and output redirected, which L2.exe
    // inherits, and presses PLAY once the welcome window is up.
    private void Play(string dir)
    {
        // The path is quoted so a directory containing spaces stays one mono argument.
        launcher = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "OlympusLauncher.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        Xdotool("search --sync --onlyvisible --name Welcome");
        Xdotool("key Return");
    }

    private static TcpClient Connect()
    {
        // The filter lets SocketException through once i reaches 50, so about ten seconds of 200
        // ms waits pass before the exception escapes.
        for (int i = 0; ; i++)
        {
            try
            {
                TcpClient client = new TcpClient("127.0.0.3", 2106);
                // This bounds the blocking Read in LoginIsClosedWhenTheRelayIsUnreachable to ten
                // seconds.
                client.ReceiveTimeout = 10000;
                return client;
            }
            catch (SocketException) when (i < 50)
            {
                Thread.Sleep(200);
            }
        }
    }

    private static bool PortFree()
    {
        TcpListener probe = new TcpListener(IPAddress.Parse("127.0.0.3"), 2106);
        try
        {
            probe.Start();
            probe.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string Line(StreamReader reader)
    {
        // Waiting on ReadLineAsync turns a silent launcher into a test failure after ten seconds
        // instead of a hang.
        Task<string> line = reader.ReadLineAsync();
        Assert.True(line.Wait(10000), "no line came back");
        return line.Result;
    }

    public void Dispose()
    {
        if (launcher != null && !launcher.HasExited) launcher.Kill();
        launcher?.Dispose();
    }

    [Fact]
    public void ClosingTheWelcomeWindowStartsNothing()
    {
        List<string> seen = new List<string>();
        // Forms need an STA thread with a message loop; the timer ticks on the loop Main starts,
        // because it is created on this same thread.
        Thread ui = new Thread(() =>
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 500;
            timer.Tick += (s, e) =>
            {
                // An error box for the missing L2.exe would be seen and closed here too.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    seen.Add(f.Text);
                    f.Close();
                }
            };
            timer.Start();
            Type.GetType("OlympusLauncher, OlympusLauncher").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(20000));
        // Distinct collapses repeated sightings of one window, which a later tick can record again
        // before it has closed.
        Assert.Equal(new[] { "WELNEVEL x45 | Welcome" }, seen.Distinct());
    }

    [Fact]
    public void PlayRelaysOverlappingLoginsToTheServerAndBack()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 14671);
        server.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient peer = await server.AcceptTcpClientAsync();
                // Each accepted connection gets its own task, so overlapping sessions are answered
                // independently.
                Task.Run(() =>
                {
                    StreamReader reader = new StreamReader(peer.GetStream());
                    StreamWriter writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
                    for (string line; (line = reader.ReadLine()) != null; ) writer.WriteLine(line.ToUpperInvariant());
                });
            }
        });
        try
        {
            Play(Game);
            launcher.StandardInput.WriteLine("one");
            Assert.Equal("ONE", Line(launcher.StandardOutput));
            // The second session opens while the first stays open, and "three" is answered before
            // "two" is read, so the sessions must not block each other.
            using (TcpClient second = Connect())
            {
                new StreamWriter(second.GetStream()) { AutoFlush = true }.WriteLine("two");
                launcher.StandardInput.WriteLine("three");
                Assert.Equal("THREE", Line(launcher.StandardOutput));
                Assert.Equal("TWO", Line(new StreamReader(second.GetStream())));
            }
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void LoginIsClosedWhenTheRelayIsUnreachable()
    {
        Play(Game);
        using (TcpClient client = Connect())
        {
            // A read of zero bytes means the launcher closed the accepted connection.
            Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
        }
    }

    [Fact]
    public void MainHoldsThePortUntilL2ExitsAndReportsAMissingL2()
    {
        Play(Game);
        Connect().Dispose();
        // Closing standard input, which L2.exe inherits, is what must let the launcher exit.
        Assert.False(launcher.WaitForExit(1000));
        launcher.StandardInput.Close();
        Assert.True(launcher.WaitForExit(10000));
        Assert.True(PortFree());
        // From the base directory a "PUBLIC BETA" box appears while the port stays unbound; Return
        // dismisses it, and the launcher must then exit.
        Play(AppDomain.CurrentDomain.BaseDirectory);
        Xdotool("search --sync --onlyvisible --name \"PUBLIC BETA\"");
        Assert.True(PortFree());
        Xdotool("key Return");
        Assert.True(launcher.WaitForExit(10000));
    }
}
