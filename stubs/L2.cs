// Stand-in for the game client L2.exe, which can't be had here. Like the client's login step it
// connects to 127.0.0.3:2106, sends each line of its standard input, prints each line that comes
// back, and exits at the end of its input.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

internal static class L2
{
    private static void Main()
    {
        using (TcpClient client = new TcpClient("127.0.0.3", 2106))
        using (StreamReader reader = new StreamReader(client.GetStream()))
        using (StreamWriter writer = new StreamWriter(client.GetStream()))
        {
            writer.AutoFlush = true;
            Task.Run(() =>
            {
                string answer;
                while ((answer = reader.ReadLine()) != null)
                {
                    Console.WriteLine(answer);
                }
            });
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                writer.WriteLine(line);
            }
        }
    }
}
