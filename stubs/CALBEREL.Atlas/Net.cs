// Stand-in for the Atlas server's network services (CALBEREL.Atlas.Net): this machine's addresses,
// name look-ups, and its TCP connections read from /proc/net/tcp and /proc/net/tcp6 with the
// process that owns each socket.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CALBEREL.Atlas.Net
{
    /// <summary>
    /// Addresses of this machine and name look-ups.
    /// </summary>
    public static class ATIPServices
    {
        /// <summary>
        /// This machine's first IPv4 address that is not the loopback; the loopback where there is none.
        /// </summary>
        public static IPAddress FirstLocalIP_v4
        {
            get
            {
                return LocalIPs.FirstOrDefault(a_ip => a_ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a_ip)) ?? IPAddress.Loopback;
            }
        }

        /// <summary>
        /// The addresses of this machine's interfaces that are up.
        /// </summary>
        public static IPAddress[] LocalIPs
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(a_interface => a_interface.OperationalStatus != OperationalStatus.Down)
                    .SelectMany(a_interface => a_interface.GetIPProperties().UnicastAddresses)
                    .Select(a_address => a_address.Address)
                    .ToArray();
            }
        }

        /// <summary>
        /// The domain of this machine.
        /// </summary>
        public static string DomainName
        {
            get { return IPGlobalProperties.GetIPGlobalProperties().DomainName; }
        }

        /// <summary>
        /// The IPv4 address of a host name or literal; throws where there is none.
        /// </summary>
        public static string GetIPAddress(string a_host)
        {
            IPAddress address;
            if (!IPAddress.TryParse(a_host, out address))
            {
                address = Dns.GetHostAddresses(a_host).FirstOrDefault(a_ip => a_ip.AddressFamily == AddressFamily.InterNetwork);
            }
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("No IPv4 address for " + a_host);
            }
            return address.ToString();
        }

        /// <summary>
        /// TRUE if a_host has an IPv4 address and a_port is a port number.
        /// </summary>
        public static bool IsValidIPEndpoint(string a_host, int a_port)
        {
            try
            {
                return a_port > 0 && a_port <= ushort.MaxValue && !string.IsNullOrWhiteSpace(a_host) && GetIPAddress(a_host) != null;
            }
            catch
            {
                return false;
            }
        }
    }
}

namespace CALBEREL.Atlas.Net.ATIPConnections
{
    /// <summary>
    /// A TCP socket of this machine.
    /// </summary>
    public struct TcpConnection
    {
        public int LocalPort;

        /// <summary>
        /// Name of the process that owns the socket; null where it is not known.
        /// </summary>
        public string ProcessName;
    }

    /// <summary>
    /// The TCP connections of this machine.
    /// </summary>
    public static class ATIPConnections
    {
        public static TcpConnection[] TcpConnections
        {
            get
            {
                var owners = SocketOwners();
                var connections = new List<TcpConnection>();
                foreach (string table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
                {
                    if (!File.Exists(table))
                        continue;
                    foreach (string line in File.ReadLines(table).Skip(1))
                    {
                        // sl local_address rem_address st tx_queue:rx_queue tr:tm->when retrnsmt uid timeout inode
                        string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length < 10)
                            continue;
                        string local = fields[1];
                        string processName;
                        owners.TryGetValue(fields[9], out processName);
                        connections.Add(new TcpConnection
                        {
                            LocalPort = int.Parse(local.Substring(local.LastIndexOf(':') + 1), NumberStyles.HexNumber),
                            ProcessName = processName
                        });
                    }
                }
                return connections.ToArray();
            }
        }

        /// <summary>
        /// Socket inode to process name, from the file descriptors of the processes.
        /// </summary>
        private static Dictionary<string, string> SocketOwners()
        {
            var owners = new Dictionary<string, string>();
            foreach (string processFolder in System.IO.Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(processFolder), out pid))
                    continue;
                try
                {
                    string name = null;
                    foreach (string descriptor in System.IO.Directory.GetFiles(Path.Combine(processFolder, "fd")))
                    {
                        string target = new FileInfo(descriptor).LinkTarget;
                        if (target != null && target.StartsWith("socket:[", StringComparison.Ordinal))
                        {
                            owners[target.Substring(8, target.Length - 9)] = name ?? (name = Process.GetProcessById(pid).ProcessName);
                        }
                    }
                }
                catch
                {
                    // the process has ended or its descriptors cannot be read
                }
            }
            return owners;
        }
    }
}
