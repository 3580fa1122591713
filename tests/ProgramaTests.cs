/*
 * Checks the tray program as a whole: the folder tree made at start, the form's timer picking up a
 * file, the Config dialog keeping or dropping settings, and the exit menu. Private controls are
 * reached by reflection through Campo. The Config statics changed here are put back at the end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VelvaRix.Tests
{
    [Collection("VelvaRix")]
    public class ProgramaTests
    {
        private static T Campo<T>(object form, string nome)
        {
            // Reads a private instance field by its name; a wrong name makes GetField return null,
            // and this line then fails.
            return (T)form.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // Configuracao (run by the fixture with a drive and a certificate stored) made the
        // folder tree, and the tray form's timer signs and validates an MDF-e dropped into VALIDAR.
        [Fact]
        public void Inicio_cria_as_pastas_e_o_timer_valida_um_MDFe()
        {
            foreach (string pasta in new[] { "NFe\\SAIDA\\BUSCA", "NFe\\CARTA_CORRECAO\\XML", "NFC\\INUTILIZAR\\RETORNO", "NFC\\TEMP", "MDFe\\TRANSMITIR\\RETORNO", "MDFe\\ENCERRAR\\RETORNO" })
            {
                Assert.True(Directory.Exists(Config.path(pasta)), pasta);
            }
            // The whole tree under the drive counts 53 folders at any depth.
            Assert.Equal(53, Directory.GetDirectories(Config.path(""), "*", SearchOption.AllDirectories).Length);

            Ambiente.Gravar("MDFe\\VALIDAR\\MDFE50.xml", Documentos.MDFe(Documentos.Chave("58", 50)));
            using (Form1 form = new Form1())
            {
                form.StartTimer();
                DateTime limite = DateTime.Now.AddSeconds(20);
                // Polls for up to 20 seconds, pumping messages with DoEvents so the form's timer
                // can fire on this thread; on timeout the assertion below fails.
                while (!File.Exists(Config.path("MDFe\\VALIDAR\\RETORNO\\RT50.TXT")) && DateTime.Now < limite)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
            }
            Assert.Equal("000", Ambiente.RT("MDFe\\VALIDAR\\RETORNO\\RT50.TXT")["ERRO"]);
            Assert.False(File.Exists(Config.path("MDFe\\VALIDAR\\MDFE50.xml")));
        }

        // Ok stores drive, Estado and Ambiente; Cancela stores nothing.
        [Fact]
        public void Configurar_Ok_grava_e_Cancela_descarta()
        {
            string drive = Config.drive;
            try
            {
                // Cancel runs first, so on the Ok pass the drive box still showing the old drive
                // proves Cancel stored nothing, and the final checks show what Ok stored.
                foreach (string botao in new[] { "buttonCancel", "buttonOk" })
                {
                    Config c = new Config();
                    c.Show();
                    Assert.Equal(drive, Campo<TextBox>(c, "textDrive").Text);
                    Campo<TextBox>(c, "textDrive").Text = "/tmp/outro/";
                    Campo<ComboBox>(c, "comboEstado").SelectedIndex = (int)Transmissao.UF.PR;
                    Campo<ComboBox>(c, "comboAmbiente").SelectedIndex = (int)Transmissao.Ambiente.PRODUCAO;
                    Campo<Button>(c, botao).PerformClick();
                }
                Assert.Equal("/tmp/outro/", Config.drive);
                Assert.Equal(Transmissao.UF.PR, Config.estado);
                Assert.Equal(Transmissao.Ambiente.PRODUCAO, Config.ambiente);
            }
            finally
            {
                // Puts back the saved drive along with SP and HOMOLOGACAO, even when an assertion
                // failed.
                Config.drive = drive;
                Config.estado = Transmissao.UF.SP;
                Config.ambiente = Transmissao.Ambiente.HOMOLOGACAO;
            }
        }

        // "Sair..." asks, and on Yes hides the tray icon.
        [Fact]
        public void Sair_pergunta_e_esconde_o_icone()
        {
            using (Form1 form = new Form1())
            {
                Assert.True(Ambiente.Responder(Campo<ToolStripMenuItem>(form, "sairToolStripMenuItem").PerformClick, DialogResult.Yes));
                Assert.False(Campo<NotifyIcon>(form, "notifyIcon1").Visible);
            }
        }
    }
}
