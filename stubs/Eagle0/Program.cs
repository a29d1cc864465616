// Stand-in for the game eagle0.exe, which the installer launches after an update. It only says that
// it started.
using System;

namespace Eagle0
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("Eagle0 stand-in started");
        }
    }
}
