/*
 * Appends one timestamped line per call to BrasaLor.log beside the running executable; the LogType
 * value is written by name between the time and the message.
 */
namespace DevExpress.Extention.Infra
{
    using System;
    using System.IO;

    public enum LogType
    {
        Error
    }

    public static class LogManagerTally
    {
        public static void Write(string message, LogType logType)
        {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrasaLor.log");

            File.AppendAllText(
                logFile,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + logType + " " + message + "\r\n");
        }
    }
}
