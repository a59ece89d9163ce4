using System;
using System.IO;
using System.Xml;

namespace FuncionesComunes
{
    // Reads the library's settings from Configuracion.xml, beside the calling application.
    public class XmlConfiguration
    {
        /// <summary>
        /// Returns the serial port of the RFID reader named in Configuracion.xml.
        /// </summary>
        public string GetRfidConfig()
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuracion.xml"));
            return xmlDoc.SelectSingleNode("/Configuracion/PuertoRfid").InnerText;
        }
    }
}
