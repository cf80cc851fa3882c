using System;
using System.Net;
using DralaRex.SequenceNumberManager;
using DralaRex.Utility;

namespace DralaRex.ServerManager
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            ServerThread server = new ServerThread(new SequenceNumberGenerator(), new DatabaseManager());
            server.ShowInfo += new ServerThread.OnShowInfo(server_ShowInfo);
            server.Start();
            if (!server.Running)
                return;

            Console.WriteLine("Scale server running; press Enter to stop.");
            Console.ReadLine();
            server.Stop();
        }

        private static void server_ShowInfo(EndPoint remotePoint, string smsg)
        {
            Console.WriteLine(remotePoint + ": " + smsg);
        }
    }
}
