/*
 * Runs the process as a Windows service hosting one Service1 instance.
 */
using System.ServiceProcess;

namespace QUANERIX
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Service1() });
        }
    }

    class service1
    {
        public service1() { }
    }
}
