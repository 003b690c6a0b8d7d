using System;
using System.IO;

namespace Update2
{
    public enum LogLevel
    {
        SYSTEMERROR
    }

    /// <summary>
    /// Appends one line (time, level, message) a call to a log file, creating it.
    /// </summary>
    public class WriteLog
    {
        private string fileName;
        //写入的最高级别
        private int maxLevel;

        public WriteLog(string fileName, int maxLevel) {
            this.fileName = fileName;
            this.maxLevel = maxLevel;
        }

        public void log(LogLevel level, string message) {
            if ((int)level <= maxLevel) {
                File.AppendAllText(fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
