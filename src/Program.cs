/*
 * Starts the Windows Forms application with a ClientForm window, after requiring TLS 1.2 for
 * outgoing web requests.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace JALLEFEN
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Set before the form runs so that any HTTPS call made afterwards uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ClientForm());
        }
    }
}
