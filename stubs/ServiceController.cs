// Stand-in for System.ServiceProcess.ServiceController where the Windows service list is missing (Mono on Linux):
// lists the services recorded in the registry under HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services,
// one subkey a service with its DisplayName value. The build compiles it when it does not run on Windows.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public string DisplayName { get; private set; }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services"))
            {
                if (root != null)
                {
                    foreach (string name in root.GetSubKeyNames())
                    {
                        using (RegistryKey service = root.OpenSubKey(name))
                        {
                            services.Add(new ServiceController { DisplayName = (service.GetValue("DisplayName") ?? name).ToString() });
                        }
                    }
                }
            }
            return services.ToArray();
        }
    }
}
