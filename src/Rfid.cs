/*
 * Reads a single RFID tag from a serial reader without a form, using the same fixed port settings
 * and the same 12-character frame check. IniciarLectura opens the port and attaches the handler,
 * DetenerLectura detaches the handler and closes the port, and GetTag returns the last tag
 * accepted, or null if none has been read.
 */
using System.IO.Ports;
using System.Threading;
using FuncionesComunes;

namespace Rfid
{

    public class Rfid
    {
        private string _rfid;
        private SerialPort sP = new SerialPort();

        public Rfid()
        {
            var xmlConf = new XmlConfiguration();
            sP.BaudRate = 1200;
            sP.DataBits = 8;
            sP.Parity = Parity.None;
            sP.StopBits = StopBits.One;
            sP.PortName = xmlConf.GetRfidConfig();
        }

        /// <summary>
        /// Runs on the port's event thread and waits a second for the frame to arrive. It keeps the
        /// previous tag unless exactly 12 characters ending in CR LF are read.
        /// </summary>
        private void sP_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Thread.Sleep(1000);
            var iBuffer = sP.BytesToRead;
            var bArray = new char[iBuffer];
            sP.Read(bArray, 0, iBuffer);

            if (iBuffer == 12)
            {
                if (bArray[10] == 13 && bArray[11] == 10)
                {
                    _rfid = null;
                    for (var i = 0; i < 10; i++)
                    {
                        _rfid += bArray[i];
                    }
                }
            }
        }

        public void AbrirPuerto()
        {
            // A port left open is closed and reopened; a failure to open goes to the caller.
            if (sP.IsOpen) sP.Close();
            sP.Open();
        }

        public string GetTag()
        {
            return _rfid;
        }

        /// <summary>
        /// Returns 0 once reading starts, 1 if the port was already open (no handler is attached in
        /// that case), and 2 if opening throws.
        /// </summary>
        public int IniciarLectura()
        {
            try
            {
                if (sP.IsOpen) return 1;
                sP.Open();
                sP.DataReceived += sP_DataReceived;
                return 0;
            }
            catch
            {
                return 2;
            }
        }

        /// <summary>
        /// Returns 0 after closing the port, 1 if the port was not open, and 2 if closing throws.
        /// </summary>
        public int DetenerLectura()
        {
            try
            {
                sP.DataReceived -= sP_DataReceived;
                if (sP.IsOpen)
                {
                    sP.Close();
                }
                else
                {
                    return 1;
                }
                return 0;
            }
            catch
            {
                return 2;
            }
        }
    }
}
