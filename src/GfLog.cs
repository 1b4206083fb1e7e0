/*
 * Appends a timestamped message line to gf_log.txt in the application's base directory, silently
 * ignoring any write failure.
 */
using System;
using System.IO;

namespace SmartLabelManager
{
    public static class GfLog
    {
        public static void W(string msg)
        {
            try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gf_log.txt"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n"); } catch { }
        }
    }
}
