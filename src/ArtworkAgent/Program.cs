/*
 * Command-line entry point that reads the OrderDb and ArtworkDb connection strings from the
 * application configuration, then calls ArtworkService.CreateArtworkTask once per MaximNO
 * argument, in the order given, returning 1 when no argument is given and 0 after the last one.
 */
using System;
using System.Configuration;

namespace ArtworkAgent
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: ArtworkAgent MaximNO [MaximNO ...]");
                return 1;
            }

            string orderDbConnectStr = ConfigurationManager.ConnectionStrings["OrderDb"].ConnectionString;
            string artworkDbConnectStr = ConfigurationManager.ConnectionStrings["ArtworkDb"].ConnectionString;

            foreach (string maximNo in args)
            {
                ArtworkService.CreateArtworkTask(maximNo, orderDbConnectStr, artworkDbConnectStr);
                Console.WriteLine("Artwork tasks created for " + maximNo);
            }
            return 0;
        }
    }
}
