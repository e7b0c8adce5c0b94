// Stand-in for the online book store: starts the replacement server (BookStore) on the loopback address given on
// the command line (default http://127.0.0.1:5080) and runs until Ctrl+C.
using System;
using System.Threading.Tasks;

namespace BookServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            using (BookStore store = BookStore.Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5080"))
            {
                Console.WriteLine("BookServer listening on " + store.Url);
                await store.WaitForShutdownAsync();
            }
        }
    }
}
