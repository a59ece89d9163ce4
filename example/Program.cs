using System;
using Rfid;
using Stubs;

// The calling application's part: shows FrmRfid in the mode named on the command line ("masiva"
// for a mass read, anything else for one tag) and prints what it read.
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var masiva = args.Length > 0 && args[0] == "masiva";
        using (var frm = new FrmRfid(masiva))
        {
            EventoDatosRecibidos.Iniciar(frm);
            frm.ShowDialog();
            if (masiva)
            {
                foreach (var tag in frm.GetTags()) Console.WriteLine(tag);
            }
            else
            {
                Console.WriteLine(frm.GetTag());
            }
        }
    }
}
