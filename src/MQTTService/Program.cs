using System.ServiceProcess;

namespace MQTTService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new TimerService(1000 * 60));
        }
    }
}
