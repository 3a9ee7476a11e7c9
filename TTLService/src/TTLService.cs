/*
 * Exposes a serial link through MEF as ITTLService: callers list the port names, open one port,
 * then send integer values as ASCII text lines. Open stores the port in a shared field that Send
 * reads, so Send only logs a debug message until Open has succeeded.
 */
using System;
using System.ComponentModel.Composition;
using System.IO.Ports;
using System.Text;
using System.Windows;
using Infrastructure;

namespace TTLService
{
    [Export(typeof(ITTLService))]
    public class TTLService : ITTLService
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        SerialPort TTLClient;
        public string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public void Open(string port)
        {
            if (string.IsNullOrEmpty(port))
            {
                MessageBox.Show("COM Port is not selected.", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (TTLClient != null && TTLClient.IsOpen)
            {
                MessageBox.Show("TTL Connection is already established", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // 1128000 is passed as the baud rate. If opening fails, the closed port stays in the
            // field, so a later Open passes the check above and builds a fresh one.
            TTLClient = new SerialPort(port, 1128000);
            TTLClient.DtrEnable = true;
            TTLClient.RtsEnable = true;
            try
            {
                TTLClient.Open();
                MessageBox.Show("TTL Connection established.", "Alert", MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to open the selected port.", "Alert", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }

        }

        public void Send(int i)
        {
            if (TTLClient != null && TTLClient.IsOpen)
            {
                // Each call writes two lines, zero first and then the value; Send(5) writes WRITE
                // 0 and then WRITE 5, each ending in a newline.
                string text = "WRITE 0" + '\n';
                var bytes = Encoding.ASCII.GetBytes(text);
                TTLClient.Write(bytes, 0, bytes.Length); 
                text = string.Format("WRITE {0}" + '\n', i);
                bytes = Encoding.ASCII.GetBytes(text);
                TTLClient.Write(bytes, 0, bytes.Length); 
            }
            else
            {
                logger.Debug("TTLClient is null or not open");
            }
        }
    }
}
