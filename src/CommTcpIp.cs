using System;
using System.Net;
using System.Net.Sockets;

namespace VelbeFen.Communication
{
    /// <summary>
    /// The address and port of a TCP/IP connection.
    /// </summary>
    public class CommTcpIpSettings : CommunicationSettingsBase
    {
        private IPAddress ipAddress;
        private int port;

        /// <summary>
        /// This gets or sets the IP-address to connect to.
        /// </summary>
        public IPAddress IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        /// <summary>
        /// This gets or sets the port at the IP-address.
        /// </summary>
        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public CommTcpIpSettings(IPAddress ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }
    }

    /// <summary>
    /// A TCP/IP client connection.
    /// </summary>
    public class CommTcpIp : CommunicationBase
    {
        private IPAddress ipAddress;
        private int port;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private volatile bool isOpen;

        public CommTcpIp()
        {
        }

        public CommTcpIp(CommTcpIpSettings settings)
        {
            ipAddress = settings.IPAddress;
            port = settings.Port;
        }

        public IPAddress IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public override bool IsOpen
        {
            get { return isOpen; }
        }

        /// <summary>
        /// Connects to IPAddress and Port.
        /// </summary>
        public override void Open()
        {
            TcpClient client = new TcpClient(ipAddress.AddressFamily);
            try
            {
                client.Connect(ipAddress, port);
            }
            catch
            {
                client.Close();
                throw;
            }
            tcpClient = client;
            stream = client.GetStream();
            isOpen = true;
        }

        /// <summary>
        /// May be called more than once.
        /// </summary>
        public override void Close()
        {
            isOpen = false;
            if (tcpClient != null)
            {
                tcpClient.Close();
                tcpClient = null;
            }
        }

        public override void SendData(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("The TCP/IP connection is not open.");
            }
            stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Returns 0 when the peer has closed the connection, which then counts as closed.
        /// </summary>
        public override int ReadData(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("The TCP/IP connection is not open.");
            }
            int rcvdLen = stream.Read(buffer, offset, count);
            if (rcvdLen == 0)
            {
                Close();
            }
            return rcvdLen;
        }
    }
}
