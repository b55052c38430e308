// Stand-in for the game client (not part of the launcher): writes the arguments it got and its
// working folder to client.log in that folder, and exits.
using System;
using System.IO;

namespace GameClient
{
    public static class Client
    {
        public static void Main(string[] args)
        {
            File.WriteAllText("client.log", "args=" + string.Join(" ", args) + "\ncwd=" + Environment.CurrentDirectory + "\n");
        }
    }
}
