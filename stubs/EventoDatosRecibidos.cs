// Stand-in for the DataReceived event that Mono's SerialPort never raises: started for a FrmRfid or
// a Rfid, it watches that object's serial port and, while the port is open and has bytes to read,
// raises DataReceived through SerialPort's internal OnDataReceived, as .NET Framework's event
// thread does on Windows. It starts only on Mono; the example and the tests use it.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace Stubs
{
    public static class EventoDatosRecibidos
    {
        public static void Iniciar(object lector)
        {
            if (Type.GetType("Mono.Runtime") == null) return;
            const BindingFlags privado = BindingFlags.NonPublic | BindingFlags.Instance;
            var sP = (SerialPort)lector.GetType().GetField("sP", privado).GetValue(lector);
            var onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", privado, null,
                new[] { typeof(SerialDataReceivedEventArgs) }, null);
            var args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), privado, null,
                new object[] { SerialData.Chars }, null);
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // Returns when the handlers are done, as the event thread does.
                        if (sP.IsOpen && sP.BytesToRead > 0) onDataReceived.Invoke(sP, new[] { args });
                    }
                    catch (Exception)
                    {
                        // The port or the form was closed meanwhile.
                    }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
