using System;

namespace FirmwareUpdateNotifierLogger
{
    /// <summary>
    /// The agent's log: one line a message on standard output, marked INFO or ERROR.
    /// </summary>
    public class CEtwLogging
    {
        private static readonly CEtwLogging _instance = new CEtwLogging();

        public static CEtwLogging Instance()
        {
            return _instance;
        }

        public void ObaInfo(string message)
        {
            Console.WriteLine("INFO: " + message);
        }

        public void ObaError(string message)
        {
            Console.WriteLine("ERROR: " + message);
        }

        public void MemStats()
        {
            ObaInfo("Memory in use: " + GC.GetTotalMemory(false) + " bytes");
        }
    }
}
