// Stand-in for the panel's psacommon.RemoteWinConnection: a connection to a Windows network share.
// Shares are a host feature; this plain stand-in only records the resource it was asked for.
using System;

namespace psacommon
{
    public class RemoteWinConnection : IDisposable
    {
        public class ConnectionParameters
        {
            public ConnectionParameters(string login, string password)
            {
            }
        }

        public string RemoteName { get; private set; }

        /// <summary>"\\server" of a UNC path "\\server\share\folder".</summary>
        public static string GetHostName(string uncPath)
        {
            if (uncPath == null || !uncPath.StartsWith(@"\\"))
                throw new ArgumentException("Not a network path: " + uncPath);
            int end = uncPath.IndexOf('\\', 2);
            return end < 0 ? uncPath : uncPath.Substring(0, end);
        }

        public void ConnectToNetworkResource(string remoteName, ConnectionParameters parameters)
        {
            RemoteName = remoteName;
        }

        public void Dispose()
        {
            RemoteName = null;
        }
    }
}
