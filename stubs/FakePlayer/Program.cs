// Stand-in for BluOS players: starts the given number of fake players on 127.0.0.1, ports 11000 and
// on, answers LSDP discovery for them, and runs until stopped (Ctrl+C).
using System;
using System.Threading;

namespace FakeBluOS
{
    public static class Program
    {
        private static readonly string[] Names = { "Kitchen", "Den", "Patio", "Study" };

        public static void Main(string[] args)
        {
            int count = args.Length > 0 ? int.Parse(args[0]) : 1;
            for (int i = 0; i < count; i++)
            {
                string name = i < Names.Length ? Names[i] : "Player " + (i + 1);
                new FakePlayer(name, 11000 + i, Console.Out);
                Console.WriteLine("fake player '{0}' on http://127.0.0.1:{1}/", name, 11000 + i);
            }
            FakePlayer.AnswerDiscovery();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
