using System.IO.Pipes;
using System.Text;

namespace AnalyticsHelper
{
    /// <summary>
    /// Client end of a one-way named pipe; it only reads lines the host writes.
    /// </summary>
    internal class AppPipe
    {
        public bool StartPipe(string sPipeName)
        {
            m_sPipeName = sPipeName;
            m_PipeClient = new NamedPipeClientStream(".", m_sPipeName, PipeDirection.In);

            Settings.Log("Attempting to connect to pipe...");
            // Connect has no timeout, so startup blocks here until the host opens the pipe.
            m_PipeClient.Connect();
            Settings.Log("Connected to pipe.");

            // The host writes UTF-16 text, so the reader must use Unicode rather than UTF-8.
            m_PipeStream = new StreamReader(m_PipeClient, Encoding.Unicode);
            if (m_PipeStream is null) return false;

            return true;
        }
        public bool IsPipeAlive()
        {
            if (m_PipeClient is null) return false;

            return m_PipeClient.IsConnected;
        }
        public async Task<string?> AsyncCheckPipe()
        {
            if (m_PipeStream is null)
                return null;

            // Returns null once the host closes its end, which the main loop treats as an empty
            // line; the client is closed then, so IsPipeAlive reports false on every platform.
            string? sLine = await m_PipeStream.ReadLineAsync();
            if (sLine is null) m_PipeClient?.Close();
            return sLine;
        }

        private string m_sPipeName = "";
        private NamedPipeClientStream? m_PipeClient;
        private StreamReader? m_PipeStream;
    }
}
