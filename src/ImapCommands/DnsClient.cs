using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Threading;
using Briderix.Mail;

namespace ImapCommands
{    
    /// <summary>
    /// A component that provides domain name resolution.
    /// </summary>
    [LicenseProvider(typeof(LicenseProvider))]
    [ToolboxItem(true)]
    [Description("The Dns Component provides name resolution for email addresses, hostnames, and IP addresses.")]
    internal class DnsClient : ComponentBase
    {     
        /// <summary>
        /// The DefaultPort.
        /// </summary>
        public const int DefaultPort = 53;
        
        /// <summary>
        /// Shared by all instances and filled once; a failed lookup leaves an empty list that is
        /// not retried, because the list is no longer null.
        /// </summary>
        static List<Briderix.Mail.IPEndPoint> servers = null;
   
        /// <summary>
        /// Initializes a new instance of the DnsClient class.
        /// </summary>
        public DnsClient()
        {
            // The license is checked every time an instance is created.
            Briderix.Common.LicenseManager.CheckLicense(typeof(DnsClient));
        }
            
        private void Discover()
        {
            // Initialize the EndPoint array
            servers = new List<Briderix.Mail.IPEndPoint>();

            try
            {
                ManagementClass mgmtClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection instances = mgmtClass.GetInstances();

                foreach (ManagementObject instance in instances)
                {
                    // Only IP-enabled adapters count; each listed server is added on port 53 in
                    // adapter order, duplicates included.
                    if (Convert.ToBoolean(instance["ipEnabled"]))
                    {
                        string[] dnsServers = instance["DNSServerSearchOrder"] as string[];
                        if (dnsServers != null)
                        {
                            foreach (string dnsServer in dnsServers)
                            {
                                servers.Add(new Briderix.Mail.IPEndPoint(dnsServer, DefaultPort));
                            }
                        }
                    }
                }
            } catch {
              // Could not obtain network adapter information - not enough permission probably.
            }
       }
       
       
        /// <summary>
        /// Gets the servers.
        /// </summary>
        public List<Briderix.Mail.IPEndPoint> Servers {
            get { 
                if (servers == null)
                {
                    Discover();
                }
                
                return servers;
            }
        }
        
        /// <summary>
        /// Gets the host entry for the hostname or IP address asynchronously.
        /// </summary>
        /// <param name="worker">The method to be called when the operation completes.</param>
        /// <param name="state">An object which is passed back to the worker method.</param>
        public void Start(SlaveCallback worker, object state)
        {
            // An empty local endpoint is passed when the caller gives none.
            Start(worker, new Briderix.Mail.IPEndPoint(), state);
        }
        
        /// <summary>
        /// Gets the host entry for the hostname or IP address asynchronously.
        /// </summary>
        /// <param name="worker">The method to be called when the operation completes.</param>
        /// <param name="localEndPoint">The IPEndPoint that contains the local host address and port for the connection.</param>
        /// <param name="state">An object which is passed back to the worker method.</param>
        public void Start(SlaveCallback worker, Briderix.Mail.IPEndPoint localEndPoint, object state)
        {   
            // Arguments are packed as local endpoint, then state; Execute unpacks them in that
            // order.
            ThreadPool.QueueUserWorkItem(new WaitCallback(RunWorker), new ComponentBase.WorkItem(worker, new object[] { localEndPoint, state }));
        }
        
        /// <summary>
        /// Runs on a pool thread; the callback gets a new resolver bound to this component and the
        /// local endpoint.
        /// </summary>
        internal override void Execute(ComponentBase.WorkItem handler)
        {
            (handler.callback as SlaveCallback)(new DnsResolver(this, handler.arguments[0] as Briderix.Mail.IPEndPoint), handler.arguments[1]);
        }
    }
}
