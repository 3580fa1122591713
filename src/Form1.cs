/*
 * Runs the program as a tray icon whose menu opens the settings form or exits, and drives a
 * one-second timer that calls Main.Tarefas once StartTimer has enabled it.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace VelvaRix
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
            // Versão do programa
            int v0 = int.Parse(Application.ProductVersion.Split('.')[0]);
            int v1 = int.Parse(Application.ProductVersion.Split('.')[1]);
            int v2 = int.Parse(Application.ProductVersion.Split('.')[2]);
            string versao = String.Format("Envio de notas fiscais v{0:0}.{1:0}.{2:0}", v0, v1, v2);
            notifyIcon1.Text = versao;
        }

        private void configurarToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Config c = new Config();
            // Shown modeless, so timer ticks keep running while the form is open.
            c.Show();
        }

        private void notifyIcon1_Click(object sender, EventArgs e)
        {
            contextMenuStrip1.Show(MousePosition);
        }

        private void sairToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Você deseja sair da aplicação?", "Validador", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // Hidden before exit so the icon does not linger in the notification area.
                this.notifyIcon1.Visible = false;
                Application.Exit();
            }
        }

        internal void StartTimer()
        {
            this.timer1.Enabled = true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Stopped during a pass so ticks never overlap; the next second counts from the end of
            // the pass, and an exception from Tarefas leaves the timer stopped.
            this.timer1.Enabled = false;
            Main.Tarefas();
            this.timer1.Enabled = true;
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {

        }
    }
}
