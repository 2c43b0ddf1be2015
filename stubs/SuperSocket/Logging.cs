// A small stand-in for SuperSocket 1.6, written for SensorHub: one log per server, written to the
// console and appended to Logs/<ServerName>.log under the program's folder.
using System;
using System.IO;

namespace SuperSocket.SocketBase.Logging
{
    public interface ILog
    {
        void Info(string message);
        void Error(string message);
    }

    /// <summary>
    /// Writes "yyyy-MM-dd HH:mm:ss.fff [Name] INFO|ERROR message" lines.
    /// </summary>
    public class FileLog : ILog
    {
        private static readonly object s_SyncRoot = new object();
        private readonly string m_Name;

        public FileLog(string name)
        {
            m_Name = name;
            FilePath = Path.Combine(AppContext.BaseDirectory, "Logs", name + ".log");
        }

        public string FilePath { get; private set; }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + m_Name + "] " + level + " " + message;
            lock (s_SyncRoot)
            {
                Console.Out.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("Cannot write " + FilePath + ": " + e.Message);
                }
            }
        }
    }
}
