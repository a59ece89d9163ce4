using System;
using System.IO;
using System.Xml;

namespace FuncionesComunes
{
    // Checks on tags against TagsAsignados.xml, which lies beside Configuracion.xml.
    public class FuncionesVarias
    {
        /// <summary>
        /// True when the tag is already assigned: listed as a Tag element in TagsAsignados.xml.
        /// </summary>
        public bool tagAsignado(string tag)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TagsAsignados.xml"));
            foreach (XmlNode nodo in xmlDoc.SelectNodes("/TagsAsignados/Tag"))
            {
                if (nodo.InnerText == tag) return true;
            }
            return false;
        }
    }
}
