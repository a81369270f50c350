using System;
using System.Threading;
using Microsoft.VisualBasic.CompilerServices;

namespace CredentialProviderInstaller
{
    // The start: runs the installer's custom action the way the installer does before it replaces
    // the files, and waits until the kills it queues on the thread pool have run.
    [StandardModule]
    internal sealed class Program
    {
        public static void Main(string[] args)
        {
            int freeBefore, freeWorkers, freeIo;
            ThreadPool.GetAvailableThreads(out freeBefore, out freeIo);
            installerhelper.KillCredentialProviderProcesses();
            do
            {
                Thread.Sleep(500);
                ThreadPool.GetAvailableThreads(out freeWorkers, out freeIo);
            }
            while (freeWorkers < freeBefore);
        }
    }
}
