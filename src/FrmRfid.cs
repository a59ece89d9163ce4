/*
 * Reads RFID tags from a serial reader whose port name comes from XmlConfiguration, either one tag
 * or a batch of tags. The constructor picks one of two DataReceived handlers according to the mode
 * flag, and Load sets up the layout and opens the port. Each handler hands the work to the UI
 * thread, where a 12-character frame ending in CR LF yields a 10-character tag. Single mode stores
 * that tag and closes the form. Batch mode adds new, unassigned tags to a list and counts them
 * until Finalizar or Cancelar is pressed, and the results are exposed through GetTag and GetTags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using FuncionesComunes;

namespace Rfid
{
    // Clase FrmRfid
    // Se usa para en la aplicación de Visual usar el lector de Tags del Rfid.
    // Además, se muestra la interfaz para leer un Tag o leer Tags (una masiva).
    public class FrmRfid : Form
    {
        /// <summary>
        /// Set once in the constructor; it selects both the DataReceived handler and the layout
        /// built in SetearForm.
        /// </summary>
        private bool asigMasiva;
        /// <summary>
        /// Stays null until a valid frame is read in single mode.
        /// </summary>
        private string _rfid;
        /// <summary>
        /// Tags accepted in batch mode, in read order and without duplicates; emptied by Cancelar.
        /// </summary>
        private List<string> lstRfid = new List<string>();
        private FuncionesVarias fv = new FuncionesVarias(); 
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private Label lblMensaje;
        private Button cmdCancelar;
        private SerialPort sP;
        private Button cmdFinalizar;
        private Label lblTagsLeidos;
        private Label lblCantiTags;
        private Label lblError; 

        public FrmRfid(bool masiva)
        {
            InitializeComponent();
            asigMasiva = masiva;
            var xmlConf = new XmlConfiguration();
            // Only the port name comes from configuration; these values overwrite the BaudRate and
            // PortName set in InitializeComponent.
            sP.BaudRate = 1200;
            sP.DataBits = 8;
            sP.Parity = Parity.None;
            sP.StopBits = StopBits.One;
            sP.PortName = xmlConf.GetRfidConfig();
            if (asigMasiva)
            {
                sP.DataReceived += sP_DataReceivedMasiva;
            }
            else
            {
                sP.DataReceived += sP_DataReceived;
            }
        }

        private void cmdFinalizar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void sP_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // DataReceived fires on a thread other than the UI thread, so the processing runs
            // through Invoke on the UI thread, where it can update controls and close the form.
            lblMensaje.Invoke(new EventHandler(ProcesarId));
        }

        private void sP_DataReceivedMasiva(object sender, SerialDataReceivedEventArgs e)
        {
            lblMensaje.Invoke(new EventHandler(ProcesarIdMasiva));
        }

        private void cmdCancelar_Click(object sender, EventArgs e)
        {
            // In batch mode, clearing the list discards tags already read, so GetTags returns an
            // empty list after a cancel.
            if (asigMasiva)
                lstRfid.Clear();
            Close();
        }

        private void FrmRfid_Load(object sender, EventArgs e)
        {
            // The layout is set before the port is opened; if opening fails, AbrirPuerto closes
            // the form from inside Load.
            SetearForm();
            AbrirPuerto();
        }

        private void FrmRfid_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Both handlers are removed because only one of them was attached; removing a handler
            // that was never attached does nothing.
            sP.DataReceived -= sP_DataReceived;
            sP.DataReceived -= sP_DataReceivedMasiva;
        }

        private void ProcesarId(object s, EventArgs e)
        {
            // Waits one second so the rest of the frame can arrive before BytesToRead is sampled;
            // the UI thread is blocked during the wait.
            Thread.Sleep(1000);
            var iBuffer = sP.BytesToRead;
            var bArray = new char[iBuffer];
            sP.Read(bArray, 0, iBuffer);
            
            // Only an exact 12-character read is accepted: ten tag characters, then CR (13) and LF
            // (10). Shorter, longer or split reads leave _rfid unchanged, but the form still
            // closes.
            if (iBuffer == 12)
            {
                if (bArray[10] == 13 && bArray[11] == 10)
                {
                    // Reset to null so that the += concatenation builds only the new tag.
                    _rfid = null;
                    for (var i = 0; i < 10; i++)
                    {
                        _rfid += bArray[i];
                    }
                }
            }
            
            Close();
        }

        private void ProcesarIdMasiva(object s, EventArgs e)
        {
            string tag = null;

            Thread.Sleep(1000);
            var iBuffer = sP.BytesToRead;
            var bArray = new char[iBuffer];
            sP.Read(bArray, 0, iBuffer);

            if (iBuffer == 12)
            {
                if (bArray[10] == 13 && bArray[11] == 10)
                {
                    for (var i = 0; i < 10; i++)
                    {
                        tag += bArray[i];
                    }
                    // A tag that is already in the list shows a message and is not added again.
                    if (ExisteTag(tag))
                    {
                        lblError.Text = "El Tag ya fue leído";
                        lblError.Visible = true;
                    }

                    else
                    {
                        // A tag for which tagAsignado returns true is rejected with a message and
                        // is not counted.
                        if (fv.tagAsignado(tag))
                        {
                            lblError.Text = "El Tag leído ya se encuentra asignado";
                            lblError.Visible = true;
                        }
                        else
                        {
                            lblError.Visible = false;
                            lstRfid.Add(tag);
                            // The count is kept only in the label text: "0" parses to 0 and
                            // becomes "1", then "2", and so on.
                            lblCantiTags.Text = (System.Convert.ToInt64(lblCantiTags.Text) + 1).ToString();
                        }
                    }
                }
            }
        }

        private void AbrirPuerto()
        {
            try
            {
                // Closing first lets a port that was left open be opened again.
                if (sP.IsOpen) sP.Close();
                sP.Open();
            }
            catch (Exception)
            {
                MessageBox.Show("No se puede abrir el puerto.", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        private void SetearForm()
        {
            if (asigMasiva)
            {
                Text = "Lectura Masiva de Tags";
                lblMensaje.Text = "Acerque los Tags al lector...";
                lblTagsLeidos.Text = "Tags Leídos";
                lblCantiTags.Text = "0";
                lblError.Visible = false;
                // Centres the two buttons with a 5-pixel gap between them. With a Width of 400,
                // Finalizar goes to 200 - 77.5 = 122.5, which Convert.ToInt32 rounds to 122, and
                // Cancelar goes to 202.5, which rounds to 202.
                cmdFinalizar.Location = new System.Drawing.Point(System.Convert.ToInt32((Width / 2) - (cmdFinalizar.Width + 2.5)), 151);
                cmdCancelar.Location = new System.Drawing.Point(System.Convert.ToInt32((Width / 2) + 2.5), 151);
                Size = new System.Drawing.Size(400,219);
            }
            else
            {
                Text = "Lectura de Tag";
                lblMensaje.Text = "Acerque el Tag al lector...";
                lblTagsLeidos.Text = "";
                lblCantiTags.Text = "";
                lblError.Text = "";
                lblTagsLeidos.Visible = false;
                lblCantiTags.Visible = false;
                lblError.Visible = false;
                cmdFinalizar.Visible = false;
                // In single mode only Cancelar is shown, centred on the form width.
                cmdCancelar.Location = new System.Drawing.Point((Width / 2) - (cmdCancelar.Width / 2), 99);
                Size = new System.Drawing.Size(400, 169);
            }
        }

        private bool ExisteTag(string tag)
        {
            return lstRfid.Contains(tag);
        }

        public string GetTag()
        {
            return _rfid;
        }

        public List<string> GetTags()
        {
            // Returns the list itself rather than a copy, so later changes, such as the clear on
            // Cancelar, are visible to the caller.
            return lstRfid;
        }
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblMensaje = new System.Windows.Forms.Label();
            this.cmdCancelar = new System.Windows.Forms.Button();
            this.sP = new System.IO.Ports.SerialPort(this.components);
            this.cmdFinalizar = new System.Windows.Forms.Button();
            this.lblTagsLeidos = new System.Windows.Forms.Label();
            this.lblCantiTags = new System.Windows.Forms.Label();
            this.lblError = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblMensaje
            // 
            this.lblMensaje.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMensaje.Location = new System.Drawing.Point(12, 27);
            this.lblMensaje.Name = "lblMensaje";
            this.lblMensaje.Size = new System.Drawing.Size(360, 35);
            this.lblMensaje.TabIndex = 0;
            this.lblMensaje.Text = "Acerque el Tag al lector...";
            this.lblMensaje.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // cmdCancelar
            // 
            this.cmdCancelar.Location = new System.Drawing.Point(199, 151);
            this.cmdCancelar.Name = "cmdCancelar";
            this.cmdCancelar.Size = new System.Drawing.Size(75, 23);
            this.cmdCancelar.TabIndex = 1;
            this.cmdCancelar.Text = "Cancelar";
            this.cmdCancelar.UseVisualStyleBackColor = true;
            this.cmdCancelar.Click += new System.EventHandler(this.cmdCancelar_Click);
            // 
            // sP
            // 
            this.sP.BaudRate = 1200;
            this.sP.PortName = "COM9";
            // 
            // cmdFinalizar
            // 
            this.cmdFinalizar.Location = new System.Drawing.Point(118, 151);
            this.cmdFinalizar.Name = "cmdFinalizar";
            this.cmdFinalizar.Size = new System.Drawing.Size(75, 23);
            this.cmdFinalizar.TabIndex = 2;
            this.cmdFinalizar.Text = "Finalizar";
            this.cmdFinalizar.UseVisualStyleBackColor = true;
            this.cmdFinalizar.Click += new System.EventHandler(this.cmdFinalizar_Click);
            // 
            // lblTagsLeidos
            // 
            this.lblTagsLeidos.AutoSize = true;
            this.lblTagsLeidos.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTagsLeidos.Location = new System.Drawing.Point(196, 80);
            this.lblTagsLeidos.Name = "lblTagsLeidos";
            this.lblTagsLeidos.Size = new System.Drawing.Size(84, 16);
            this.lblTagsLeidos.TabIndex = 3;
            this.lblTagsLeidos.Text = "Tags Leídos";
            this.lblTagsLeidos.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblCantiTags
            // 
            this.lblCantiTags.AutoSize = true;
            this.lblCantiTags.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCantiTags.Location = new System.Drawing.Point(178, 80);
            this.lblCantiTags.Name = "lblCantiTags";
            this.lblCantiTags.Size = new System.Drawing.Size(15, 16);
            this.lblCantiTags.TabIndex = 4;
            this.lblCantiTags.Text = "0";
            this.lblCantiTags.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblError
            // 
            this.lblError.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point(12, 105);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(359, 27);
            this.lblError.TabIndex = 5;
            this.lblError.Text = "Tag ya leído";
            this.lblError.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FrmRfid
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cmdCancelar;
            this.ClientSize = new System.Drawing.Size(384, 181);
            this.ControlBox = false;
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.lblCantiTags);
            this.Controls.Add(this.lblTagsLeidos);
            this.Controls.Add(this.cmdFinalizar);
            this.Controls.Add(this.cmdCancelar);
            this.Controls.Add(this.lblMensaje);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmRfid";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Lectura de Tag";
            this.Load += new System.EventHandler(this.FrmRfid_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmRfid_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
