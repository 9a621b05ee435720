/*
 * Formats an exception for logging: a local timestamp and the exception's full text, then each
 * extra key and value indented on its own line, all written to standard error in one call.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Telrino.Common.ExceptionManagement
{
    /// <summary>
    /// Writes published exceptions, with their details, to standard error; never throws.
    /// </summary>
    public static class ExceptionManager
    {
        public static void Publish(Exception ex)
        {
            Publish(ex, null);
        }

        public static void Publish(Exception ex, Dictionary<string, string> additionalInfo)
        {
            try
            {
                var sb = new StringBuilder();
                // The "s" format is yyyy-MM-ddTHH:mm:ss in local time, and ex.ToString adds the
                // type, message and stack trace.
                sb.AppendLine(DateTime.Now.ToString("s") + " " + ex);
                if (additionalInfo != null)
                {
                    foreach (var pair in additionalInfo)
                        sb.AppendLine("  " + pair.Key + ": " + pair.Value);
                }
                Console.Error.Write(sb.ToString());
            }
            catch
            {
            }
        }
    }
}
