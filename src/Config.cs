using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using System.IO.Compression;

namespace WSTClient
{
    public class Config
    {
        /// <summary>
        /// Holds 0 until assigned; any int value is accepted here.
        /// </summary>
        public int WSTPort;
    }
}
