/*
 * Wraps a serial port whose settings are held as strings and parsed only when OpenPort runs, so a
 * bad value shows up there as a false return and a log entry. WriteData empties DataStream and
 * then sends a command. Replies arrive on the port's event thread and are appended to DataStream
 * as hex text, so a caller reads the reply by looking at DataStream after writing. Both sides lock
 * on DataStream itself.
 */
using System;
using System.IO.Ports;
using System.Text;
using PortalPluginsManager.Utils;

namespace PortalPluginsManager.Magstripe
{
    /// <summary>
    /// A serial port that speaks hex text: WriteData sends the bytes a hex string stands for, and
    /// the bytes received are appended to DataStream as hex text.
    /// </summary>
    public class COMPortManager : IDisposable
    {
        public enum TransmissionType
        {
            Hex
        }

        private readonly SerialPort port = new SerialPort();

        public COMPortManager()
        {
            DataStream = new StringBuilder();
            // The handler runs on a thread of SerialPort's own, not on the thread that opened the
            // port.
            port.DataReceived += port_DataReceived;
        }

        public TransmissionType CurrentTransmissionType { get; set; }
        public string PortName { get; set; }
        public string BaudRate { get; set; }
        public string Parity { get; set; }
        public string StopBits { get; set; }
        public string DataBits { get; set; }
        public StringBuilder DataStream { get; private set; }
        public bool IsDisposed { get; private set; }

        public bool OpenPort()
        {
            try
            {
                port.PortName = PortName;
                // int.Parse throws on blank or non-numeric text, and Parity and StopBits must name
                // enum members such as "None" or "One". Any such failure becomes the false return
                // below.
                port.BaudRate = int.Parse(BaudRate);
                port.Parity = (Parity)Enum.Parse(typeof(Parity), Parity);
                port.StopBits = (StopBits)Enum.Parse(typeof(StopBits), StopBits);
                port.DataBits = int.Parse(DataBits);
                port.Open();
                return true;
            }
            catch (Exception e)
            {
                PluginHelpers.LogException(DateTime.Now.ToString(), "Opening " + PortName + " failed: " + e.Message, System.Diagnostics.EventLogEntryType.Information);
                return false;
            }
        }

        public void ClosePort()
        {
            if (port.IsOpen)
                port.Close();
        }

        /// <summary>
        /// Clears DataStream, so that it holds only the reply to this command.
        /// </summary>
        public void WriteData(string hex)
        {
            lock (DataStream)
                DataStream.Clear();
            byte[] bytes = HexEncoding.stringToBytes(hex);
            port.Write(bytes, 0, bytes.Length);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // BytesToRead can change before Read runs, so only the count bytes that Read actually
            // returned are converted.
            byte[] bytes = new byte[port.BytesToRead];
            int count = port.Read(bytes, 0, bytes.Length);
            // Taking the lock keeps this append from interleaving with the Clear in WriteData.
            lock (DataStream)
                DataStream.Append(HexEncoding.BytesToHexString(bytes, 0, count));
        }

        public void Dispose()
        {
            // Disposing the SerialPort also closes it if it is open, and IsDisposed lets an owner
            // see that this instance is finished.
            port.Dispose();
            IsDisposed = true;
        }
    }
}
