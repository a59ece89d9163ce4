/*
 * Runs FrmRfid and Rfid against a pseudo-terminal pair made by socat. Each test points
 * Configuracion.xml at one end, writes reader frames to the other end, and checks what the form
 * shows or what the object returns. EventoDatosRecibidos is started on each reader object before
 * frames are sent, so that DataReceived fires on Mono. Mostrar runs a test's steps on a worker
 * thread while the dialog is modal, and those steps reach the form's controls only through Invoke.
 * Tests run one at a time because they rewrite the same settings files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Stubs;
using Xunit;

// The tests share the settings files beside the test assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rfid.Tests
{
    // A pty pair made by socat: Puerto, named in Configuracion.xml, is the reader's cable; the
    // test writes the reader's frames to the other end.
    public sealed class Pty : IDisposable
    {
        /// <summary>
        /// This is the same AppDomain base directory that XmlConfiguration and FuncionesVarias read
        /// their XML files from, so files written here are the ones the library loads.
        /// </summary>
        public static readonly string Carpeta = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process socat;
        private readonly string lector;

        public Pty()
        {
            // A random name under the temp folder gives each Pty its own link paths, and the
            // reader's end is that name plus ".lector".
            var puerto = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            lector = puerto + ".lector";
            // raw and echo=0 on both ends pass bytes through unchanged and keep them from coming
            // back to the writer.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={puerto} pty,raw,echo=0,link={lector}");
            while (!File.Exists(lector)) Thread.Sleep(100);
            // The port is configured only after the reader's link exists, so the library never
            // opens a path that socat has not created yet.
            Configurar(puerto);
        }

        public static void Configurar(string puerto)
        {
            File.WriteAllText(Path.Combine(Carpeta, "Configuracion.xml"),
                $"<Configuracion><PuertoRfid>{puerto}</PuertoRfid></Configuracion>");
        }

        // Writes one frame, then waits past the second that the code waits before it reads.
        public void Enviar(string trama)
        {
            using (var stream = new FileStream(lector, FileMode.Open, FileAccess.Write))
            {
                var bytes = Encoding.ASCII.GetBytes(trama);
                stream.Write(bytes, 0, bytes.Length);
            }
            Thread.Sleep(2000);
        }

        public void Dispose()
        {
            socat.Kill();
        }
    }

    public class FrmRfidTests
    {
        // Shows frm with ShowDialog as the calling application does, while acciones run on a worker
        // thread once it is shown. Returns whether the dialog was still open after acciones; it is
        // then closed, so that a broken job fails instead of hanging.
        private static bool Mostrar(FrmRfid frm, Action acciones)
        {
            var cerrado = false;
            var abierto = false;
            // FormClosed is raised on the UI thread, and cerrado records whether the form closed
            // before the worker's steps finished.
            frm.FormClosed += (s, e) => cerrado = true;
            EventoDatosRecibidos.Iniciar(frm);
            frm.Shown += (s, e) => new Thread(() =>
            {
                try
                {
                    acciones();
                }
                finally
                {
                    // In single-tag mode the form is expected to close itself after the first
                    // frame, so Mostrar returns false there.
                    abierto = !cerrado;
                    if (abierto) frm.Invoke(new Action(frm.Close));
                }
            }).Start();
            frm.ShowDialog();
            return abierto;
        }

        // The count and, when shown, the error, as the user sees them.
        private static string Estado(FrmRfid frm)
        {
            // With the error label shown, the result is, for example, "1 El Tag ya fue leído";
            // with it hidden, only the count.
            return (string)frm.Invoke(new Func<string>(() => frm.Controls["lblCantiTags"].Text +
                (frm.Controls["lblError"].Visible ? " " + frm.Controls["lblError"].Text : "")));
        }

        private static void Pulsar(FrmRfid frm, string boton)
        {
            frm.Invoke(new Action(((Button)frm.Controls[boton]).PerformClick));
        }

        [Theory]
        [InlineData("0123456789\r\n", "0123456789")]
        [InlineData("01234\r\n", null)]
        public void UnTagCierraConLaPrimeraTrama(string trama, string tag)
        {
            using (var pty = new Pty())
            using (var frm = new FrmRfid(false))
            {
                Assert.False(Mostrar(frm, () => pty.Enviar(trama)));
                Assert.Equal(tag, frm.GetTag());
            }
        }

        [Fact]
        public void MasivaCuentaSoloTagsNuevosYFinalizarLosDevuelve()
        {
            File.WriteAllText(Path.Combine(Pty.Carpeta, "TagsAsignados.xml"),
                "<TagsAsignados><Tag>ASIGNADO01</Tag></TagsAsignados>");
            using (var pty = new Pty())
            using (var frm = new FrmRfid(true))
            {
                // Trace of the expected states: the first frame counts 1. The repeat adds an error
                // and the count stays 1. ASIGNADO01 is listed in TagsAsignados.xml, so it adds the
                // assigned error. The frame ending in "\n\r" leaves the count and message as they
                // were. The last new tag raises the count to 2 and hides the error.
                var tramas = new[] { "0123456789\r\n", "0123456789\r\n", "ASIGNADO01\r\n", "ABCDEFGHIJ\n\r", "9876543210\r\n" };
                var estados = new string[tramas.Length];
                Mostrar(frm, () =>
                {
                    for (var i = 0; i < tramas.Length; i++)
                    {
                        pty.Enviar(tramas[i]);
                        estados[i] = Estado(frm);
                    }
                    Pulsar(frm, "cmdFinalizar");
                });
                Assert.Equal(new[] { "1", "1 El Tag ya fue leído", "1 El Tag leído ya se encuentra asignado",
                    "1 El Tag leído ya se encuentra asignado", "2" }, estados);
                // After Finalizar, only the two new tags are returned, in the order they were
                // read.
                Assert.Equal(new[] { "0123456789", "9876543210" }, frm.GetTags());
            }
        }

        [Fact]
        public void MasivaCancelarNoDevuelveTags()
        {
            using (var pty = new Pty())
            using (var frm = new FrmRfid(true))
            {
                string estado = null;
                Mostrar(frm, () =>
                {
                    pty.Enviar("0123456789\r\n");
                    estado = Estado(frm);
                    Pulsar(frm, "cmdCancelar");
                });
                Assert.Equal("1", estado);
                // Cancelling discards the tag that had already been counted.
                Assert.Empty(frm.GetTags());
            }
        }

        [Fact]
        public void PuertoInexistenteAvisaYCierra()
        {
            Pty.Configurar("/dev/ttyNoExiste");
            using (var frm = new FrmRfid(false))
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                string aviso = null;
                // The timer ticks on the UI thread even while the message box's modal loop runs,
                // so it can find the box titled "ERROR" and close it.
                timer.Tick += (s, e) =>
                {
                    var caja = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "ERROR");
                    if (caja == null) return;
                    // Mono's message box keeps its text in this field.
                    aviso = (string)caja.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caja);
                    caja.Close();
                };
                timer.Start();
                frm.ShowDialog();
                // ShowDialog returns here only because the form closes itself once the message box
                // is dismissed.
                Assert.Equal("No se puede abrir el puerto.", aviso);
            }
        }
    }

    public class RfidTests
    {
        [Fact]
        public void LeeUnTagEntreIniciarYDetenerLectura()
        {
            using (var pty = new Pty())
            {
                var rfid = new Rfid();
                // This has to be started before IniciarLectura opens the port, or no frame raises
                // DataReceived on Mono.
                EventoDatosRecibidos.Iniciar(rfid);
                Assert.Equal(0, rfid.IniciarLectura());
                // A second start while reading returns 1 instead of 0, and DetenerLectura below
                // follows the same 0-then-1 pattern.
                Assert.Equal(1, rfid.IniciarLectura());
                pty.Enviar("0123456789\r\n");
                Assert.Equal("0123456789", rfid.GetTag());
                Assert.Equal(0, rfid.DetenerLectura());
                Assert.Equal(1, rfid.DetenerLectura());
                rfid.AbrirPuerto();
                // Once AbrirPuerto has opened the port, IniciarLectura is expected to return 1, as
                // when reading was already started.
                Assert.Equal(1, rfid.IniciarLectura());
                rfid.DetenerLectura();
            }
        }

        [Fact]
        public void PuertoInexistenteNoIniciaLectura()
        {
            Pty.Configurar("/dev/ttyNoExiste");
            // 2 is the result when the configured port cannot be opened.
            Assert.Equal(2, new Rfid().IniciarLectura());
        }
    }
}
