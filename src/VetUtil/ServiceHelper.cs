/*
 * Reports whether any installed Windows service has the given name, with the name compared
 * case-insensitively.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace VetUtil
{
    public static class ServiceHelper
    {
        public static bool ExistsService(string serviceName)
        {
            return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
