using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class OlympusLauncher
{
    /// <summary>
    /// Every accepted local connection is relayed to this one host and port.
    /// </summary>
    private const string RelayHost = "relay.example";
    private const int RelayPort = 14671;

    /// <summary>
    /// Takes ownership of the accepted client and always disposes it, along with the outgoing
    /// client, even when the connect times out or fails.
    /// </summary>
    private static async Task Forward(TcpClient local)
    {
        using (local)
        using (TcpClient remote = new TcpClient())
        {
            try
            {
                Task connect = remote.ConnectAsync(RelayHost, RelayPort);
                // WhenAny returns the delay task if the connect has not finished within 5000 ms,
                // so the method returns and the local connection is closed without any data being
                // sent.
                if (await Task.WhenAny(connect, Task.Delay(5000)) != connect)
                {
                    return;
                }
                // Awaiting the finished task rethrows its failure, such as a SocketException for a
                // refused connection, so the catch blocks below handle it.
                await connect;
                using (NetworkStream localStream = local.GetStream())
                using (NetworkStream remoteStream = remote.GetStream())
                {
                    Task toRemote = localStream.CopyToAsync(remoteStream);
                    Task toLocal = remoteStream.CopyToAsync(localStream);
                    // Finishes as soon as either side stops sending. Leaving the using blocks then
                    // disposes both streams, which ends the other copy as well.
                    await Task.WhenAny(toRemote, toLocal);
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Loops until AcceptTcpClientAsync throws, for example after Main stops the listener.
    /// </summary>
    private static async Task Listen(TcpListener listener)
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            // Not awaited, so the next accept starts at once while this connection is relayed in
            // the background.
            Forward(client);
        }
    }

    /// <summary>
    /// Returns true only for the Play button, or Enter through AcceptButton. Closing the window
    /// gives a result other than OK, so it returns false.
    /// </summary>
    private static bool ShowRegistrationGuide()
    {
        using (Form f = new Form())
        {
            f.Text = "WELNEVEL x45 | Welcome";
            f.StartPosition = FormStartPosition.CenterScreen;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ClientSize = new System.Drawing.Size(490, 308);
            f.BackColor = System.Drawing.Color.FromArgb(25, 24, 21);
            f.ForeColor = System.Drawing.Color.FromArgb(233, 220, 187);
            f.Font = new System.Drawing.Font("Segoe UI", 10f);
            Label title = new Label();
            title.Text = "WELNEVEL x45";
            title.Left = 18; title.Top = 18; title.Width = 454; title.Height = 38;
            title.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            title.ForeColor = System.Drawing.Color.FromArgb(212, 175, 55);
            title.Font = new System.Drawing.Font("Segoe UI", 20f, System.Drawing.FontStyle.Bold);
            Label subtitle = new Label();
            subtitle.Text = "AUTOMATIC ACCOUNT REGISTRATION";
            subtitle.Left = 18; subtitle.Top = 62; subtitle.Width = 454; subtitle.Height = 27;
            subtitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            subtitle.ForeColor = System.Drawing.Color.FromArgb(212, 175, 55);
            Label body = new Label();
            body.Text = "No website registration required.\r\n\r\n" +
                        "Username: 4-14 English letters, numbers or underscores.\r\n" +
                        "Password: 8-14 printable English characters, no spaces.\r\n" +
                        "Choose a password different from your username.\r\n\r\n" +
                        "Enter your credentials in the game and click Log In.\r\n" +
                        "Your new account will be created automatically.";
            body.Left = 24; body.Top = 98; body.Width = 442; body.Height = 166;
            Button play = new Button();
            play.Text = "PLAY WELNEVEL";
            play.Left = 150; play.Top = 267; play.Width = 190; play.Height = 30;
            play.DialogResult = DialogResult.OK;
            play.FlatStyle = FlatStyle.Flat;
            play.BackColor = System.Drawing.Color.FromArgb(70, 56, 28);
            play.ForeColor = System.Drawing.Color.FromArgb(244, 224, 174);
            play.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(212, 175, 55);
            f.Controls.AddRange(new Control[] { title, subtitle, body, play });
            f.AcceptButton = play;
            return f.ShowDialog() == DialogResult.OK;
        }
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // If the player declines, Main returns before any listener or process is started.
        if (!ShowRegistrationGuide())
        {
            return;
        }
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string exe = Path.Combine(baseDir, "L2.exe");
        // The listener is created outside the try block so that the finally block can always reach
        // it.
        TcpListener listener = new TcpListener(System.Net.IPAddress.Parse("127.0.0.3"), 2106);
        try
        {
            if (!File.Exists(exe)) throw new FileNotFoundException("L2.exe must be in the same folder.");
            // Allows up to 8 connections to wait for acceptance. Throws if the port is already in
            // use, and the catch block below reports that.
            listener.Start(8);
            // Started on the thread pool, so its awaits do not resume through the window's
            // context on this thread, which blocks below and never pumps it.
            Task.Run(() => Listen(listener));
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = baseDir;
            psi.UseShellExecute = false;
            using (Process game = Process.Start(psi))
            {
                if (game == null) throw new InvalidOperationException("Could not start Lineage II.");
                // Blocks Main until the game exits, while connections are relayed on the thread
                // pool.
                game.WaitForExit();
            }
        }
        catch (Exception ex)
        {
            // Any startup failure, including a missing L2.exe, is shown to the player instead of
            // crashing the launcher.
            MessageBox.Show(ex.Message, "L2 WELNEVEL x45 PUBLIC BETA", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Ends the accept loop, so no new connections are relayed after the game closes.
            listener.Stop();
        }
    }
}
