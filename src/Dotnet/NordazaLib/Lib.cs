/*
 * Shared helpers: log4net setup, a lowercase hex MD5 of a string's UTF-8 bytes, a strict
 * dotted-quad check and a one-shot TCP send of a newline-terminated line. SockPrintLine opens a
 * new connection for every line. It reports failures only to the log, so a caller carries on even
 * when the server can't be reached.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NordazaLib
{
    public class Lib
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Lib));

        // Configures log4net from the program's config file.
        public static void InitAll()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        public static String MD5Hash(String text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    // "x2" writes two lowercase hex digits per byte, so the 16-byte MD5 always
                    // becomes 32 characters.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static bool IsValidIPv4(String ip)
        {
            return ip != null && Regex.IsMatch(ip, @"^(25[0-5]|2[0-4]\d|1?\d?\d)(\.(25[0-5]|2[0-4]\d|1?\d?\d)){3}\z");
        }

        // Sends one line; a server that is down or refuses is logged, not thrown.
        public static void SockPrintLine(String host, int port, String line, int timeout)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Wait returns false when the connect hasn't finished within timeout
                    // milliseconds. A refused connect instead faults the task, so Wait throws an
                    // AggregateException, which is caught below.
                    if (client.ConnectAsync(host, port).Wait(timeout) == false)
                    {
                        log.ErrorFormat("Lib.SockPrintLine, Connection timed out, {0}:{1}.", host, port);
                        return;
                    }
                    // The same timeout in milliseconds bounds the write as well as the connect.
                    client.SendTimeout = timeout;
                    byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                    client.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the AggregateException from Wait, so the log shows the
                // socket error's own message.
                log.ErrorFormat("Lib.SockPrintLine, Couldn't send to {0}:{1}, {2}", host, port, ex.GetBaseException().Message);
            }
        }
    }
}
