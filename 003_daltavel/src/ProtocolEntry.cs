/*
 * One timestamped log line holding its severity and a matching 16-pixel icon, all fixed when it is
 * constructed.
 */
using System;

namespace daltavel
{
    public class ProtocolEntry
    {
        public System.Drawing.Image Severity { get; private set; }
        public String Message { get; private set; }
        public ProtocolSeverity SeverityEnum { get; private set; }
        public DateTime Date { get; private set; }
        public ProtocolEntry(ProtocolSeverity sev, string msg)
        {
            // Local time taken at the moment the entry is created.
            Date = DateTime.Now;
            Message = msg;
            SeverityEnum = sev;
            switch (sev)
            {
                case ProtocolSeverity.INFO:
                    Severity = Properties.Resources.General_ok_16;
                    break;
                case ProtocolSeverity.WARNING:
                    Severity = Properties.Resources.General_problem_16;
                    break;
                case ProtocolSeverity.ERROR:
                    Severity = Properties.Resources.General_error_16;
                    break;
                // Values other than the three listed get the same icon as INFO.
                default:
                    Severity = Properties.Resources.General_ok_16;
                    break;
            }
        }
    }
}
