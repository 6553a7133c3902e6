using System.Net.NetworkInformation;

namespace TelriZo
{
    // Class to get available, dedicated port numbers
    class CheckPort
    {
        /// <summary>
        /// A fixed candidate list, so callers get one of these three ports.
        /// </summary>
        private int[] dedicatedPorts;
        private int counter = 0;

        // constructor
        public CheckPort()
        {
            dedicatedPorts = new int[] { 51550, 51553, 51557 };
        }

        public int GetNextAvailablePort()
        {
            // counter counts the ports checked by the last ReturnAvailablePort, and the clamp keeps
            // the index within the three entries.
            return dedicatedPorts[counter >= 3 ? 2 : counter];
        }

        public int ReturnAvailablePort()
        {


            counter = 0;
            foreach (int port in dedicatedPorts)
            {
                bool isPortAvailable = true;
                // The connection table is read again for each port, so each check sees the current
                // state.
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                foreach (TcpConnectionInformation connection in ipGlobalProperties.GetActiveTcpConnections())
                {
                    if (connection.LocalEndPoint.Port == port)
                    {
                        isPortAvailable = false;
                        break;
                    }
                }
                // A port that is only listened on has no connection yet, and is taken all the same.
                foreach (System.Net.IPEndPoint listener in ipGlobalProperties.GetActiveTcpListeners())
                {
                    if (listener.Port == port)
                    {
                        isPortAvailable = false;
                    }
                }
                // counter is increased before the return, so it is one past the index of the
                // returned port.
                counter++;
                if (isPortAvailable) return port;
            }

            // When all are busy, the last port is returned anyway and callers are not told it is
            // in use.
            return dedicatedPorts[2];
        }
    }
}
