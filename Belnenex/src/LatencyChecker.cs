using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Belnenex
{
    public class LatencyChecker
    {
        // TCP & UDP Listing

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID
        {
            public uint dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
            public uint dwOwningPid;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_UDPROW_OWNER_PID
        {
            private uint dwLocalAddr;
            private uint dwLocalPort;
            private uint dwOwningPid;
        }

        public enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        public enum UDP_TABLE_CLASS
        {
            UDP_TABLE_BASIC,
            UDP_TABLE_OWNER_PID,
            UDP_TABLE_OWNER_MODULE
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, TCP_TABLE_CLASS tableClass, uint reserved);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int pdwSize, bool bOrder, int ulAf, UDP_TABLE_CLASS tableClass, uint reserved);

        public static int GetLatencyForProcess(int processId)
        {
            int highestLatency = -1;
            int failureLatency = -1;
            try
            {
                var proc = System.Diagnostics.Process.GetProcessById(processId);

                Logger.Log("Process Name: " + proc.ProcessName);

                int tcpTableSize = 0;
                // Calling with a null buffer only reports the required size into tcpTableSize;
                // that size is then used for the real call. The value 2 is AF_INET, so only IPv4
                // connections are listed.
                GetExtendedTcpTable(IntPtr.Zero, ref tcpTableSize, true, 2, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                IntPtr tcpTablePtr = Marshal.AllocHGlobal(tcpTableSize);

                try
                {
                    uint result = GetExtendedTcpTable(tcpTablePtr, ref tcpTableSize, true, 2, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                    if (result == 0)
                    {
                        // After a successful table read the result is at least 0, so 0 means no
                        // pinged connection for this process answered. -1 is kept for failures.
                        if (highestLatency == -1)
                            highestLatency = 0;
                        int structSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                        // The table starts with a 4-byte row count, followed directly by the rows,
                        // each 24 bytes (six uints).
                        int tableRowCount = Marshal.ReadInt32(tcpTablePtr);
                        IntPtr currentRow = tcpTablePtr + 4;

                        for (int i = 0; i < tableRowCount; i++)
                        {
                            MIB_TCPROW_OWNER_PID row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(currentRow);
                            try
                            {
                                if (row.dwOwningPid == processId)
                                {
                                    int currentLatency = (int)GetRoundtripTime(row);
                                    // The highest round-trip time seen is kept. A failed ping
                                    // returns -1 and never raises it above 0.
                                    if (currentLatency > highestLatency)
                                    {
                                        highestLatency = currentLatency;
                                    }
                                }
                                // The row pointer advances on both the success and exception
                                // paths, so one failing ping cannot misalign the rows that follow.
                                currentRow = currentRow + structSize;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Error: " + ex.Message);
                                currentRow = currentRow + structSize;
                            }
                        }
                    }
                    else
                    {
                        // Handle error (e.g., log it)
                        Logger.Log($"Error getting TCP table. Error code: {result}");
                        return failureLatency;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(tcpTablePtr);
                }
            }
            catch (Exception ex)
            {
                // Handle error (e.g., log it)
                Logger.Log("Error: " + ex.Message);
                return failureLatency;
            }
            return highestLatency;
        }

        /// <summary>
        /// Returns -1 for rows with no remote address (such as listeners) and when neither ping
        /// answers. A result of 1000 or more means the remote end did not answer but the reference
        /// host did.
        /// </summary>
        private static long GetRoundtripTime(MIB_TCPROW_OWNER_PID connection)
        {
            if (connection.dwRemoteAddr == 0)
                return -1;

            Ping ping = new Ping();
            int timeout = 1000; // Consistent timeout value

            // First try the original target
            string remoteIp = IPAddressFromUInt(connection.dwRemoteAddr).ToString();
            PingReply reply = ping.Send(remoteIp, timeout);

            if (reply.Status == IPStatus.Success)
                return reply.RoundtripTime;

            // If failed, try Google DNS as reference with same timeout
            reply = ping.Send("8.8.8.8", timeout);
            if (reply.Status == IPStatus.Success)
                return reply.RoundtripTime + 1000; // note the target is unreachable

            return -1;
        }

        /// <summary>
        /// Returns the first successful round-trip time from the two hosts in order, or -1 if both
        /// fail within 1000 ms each or cannot be reached at all (a host name that does not
        /// resolve). The setting PingHost.txt in the data folder replaces both hosts.
        /// </summary>
        public static int GetInternetLatency()
        {
            Ping ping = new Ping();
            int timeout = 1000;

            // Try Google first
            PingReply reply = Send(ping, SettingFile.Read("PingHost.txt", "google.com"), timeout);
            if (reply?.Status == IPStatus.Success)
                return (int)reply.RoundtripTime;

            // Fall back to Baidu
            reply = Send(ping, SettingFile.Read("PingHost.txt", "baidu.com"), timeout);
            if (reply?.Status == IPStatus.Success)
                return (int)reply.RoundtripTime;

            return -1;
        }

        /// <summary>
        /// Null when the host cannot be reached at all (its name does not resolve).
        /// </summary>
        private static PingReply Send(Ping ping, string host, int timeout)
        {
            try
            {
                return ping.Send(host, timeout);
            }
            catch (PingException ex)
            {
                Logger.Log("GetInternetLatency: " + host + ": " + ex.InnerException?.Message);
                return null;
            }
        }

        /// <summary>
        /// dwRemoteAddr holds the address in network order, read as a native uint; BitConverter's
        /// machine-order bytes give that order back.
        /// </summary>
        private static IPAddress IPAddressFromUInt(uint address)
        {
            byte[] bytes = BitConverter.GetBytes(address);
            return new IPAddress(bytes);
        }
    }
}
