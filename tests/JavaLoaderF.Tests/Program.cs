using System.Threading;
using Xunit.Runner.InProc.SystemConsole;

namespace JavaLoaderF.Tests
{
    static class Program
    {
        /// <summary>
        /// xunit.v3's in-process runner, as its generated entry point starts it. The runner leaves a watchdog
        /// starting on the thread pool as it returns; Mono aborts that thread at exit and may crash (SIGABRT)
        /// while it is still starting, so give it a moment first.
        /// </summary>
        static int Main(string[] args)
        {
            int result = ConsoleRunner.Run(args).GetAwaiter().GetResult();
            Thread.Sleep(300);
            return result;
        }
    }
}
