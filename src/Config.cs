/*
 * Keeps the program's settings in the current user's registry, exposed as static properties, and
 * lets the user edit them in a form. Each property reads or writes the registry on every access,
 * with no caching, so a saved value is seen at the next read. Configuracao reopens the form
 * modally until a drive and a certificate are stored, then creates the ZalvaNex folder tree under
 * the drive for NFe, NFC and MDFe. The form fills its fields from the properties on load and
 * writes drive, environment and state back only on Ok, but it stores a chosen certificate as soon
 * as it is picked.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelvaRix
{
    public partial class Config : Form
    {
        // Configuração
        public static string drive
        {
            // Registry.GetValue returns the default "" only when the key exists but has no Drive
            // value; when the key itself is missing it returns null.
            get
            {
                return (string)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "Drive", "");
            }

            set
            {
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "Drive", value, RegistryValueKind.String);
            }
        }
        // Certificado digital instalado
        public static X509Certificate2 certificado
        {
            // Only the serial number is stored, in the Diretorios subkey, and the certificate is
            // looked up again in the current user's personal store on every read.
            get
            {
                string serie = (string)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix\\Diretorios", "Certificado", "");
                // Abrir store das chaves digiais
                if (serie == null)
                {
                    // Null here means the Diretorios key does not exist; a missing value under an
                    // existing key gives "" and goes on to the search.
                    return null;
                }
                X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                // Validity is not checked (false), so an expired certificate is still returned;
                // with several matches the first one is taken.
                X509Certificate2Collection coll = store.Certificates.Find(X509FindType.FindBySerialNumber, serie, false);
                if (coll.Count > 0)
                {
                    return coll[0];
                }
                else
                {
                    return null;
                }
            }

            // Only value.SerialNumber is written, so a null value throws before anything reaches
            // the registry.
            set
            {
                string serie = value.SerialNumber;
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix\\Diretorios", "Certificado", serie, RegistryValueKind.String);
            }
        }
        public static string certificadoSenha
        {
            get
            {
                return (string)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix\\Diretorios", "CertificadoSenha", "");
            }
            set
            {
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix\\Diretorios", "CertificadoSenha", value, RegistryValueKind.String);
            }
        }
        public static Transmissao.UF estado
        {
            get
            {
                // Stored as a DWORD number; the default SP covers a missing value, and the null
                // check covers a missing key.
                object r = Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "UF", (int)Transmissao.UF.SP);
                if (r == null)
                {
                    return Transmissao.UF.SP;
                }
                else
                {
                    return (Transmissao.UF)r;
                }
            }

            set
            {
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "UF", value, RegistryValueKind.DWord);
            }
        }
        public static Transmissao.Ambiente ambiente
        {
            get
            {
                // Same rules as estado, with HOMOLOGACAO as the default for a missing value or
                // key.
                object r = Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "Ambiente", (int)Transmissao.Ambiente.HOMOLOGACAO);
                if (r == null)
                {
                    return Transmissao.Ambiente.HOMOLOGACAO;
                }
                else
                {
                    return (Transmissao.Ambiente)r;
                }
            }

            set
            {
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "Ambiente", value, RegistryValueKind.DWord);
            }
        }
        // Lote
        public static int ultimoLote
        {
            get
            {
                // Defaults to 1 when the Lote value is absent; the result is cast straight to int,
                // so the stored value must be a DWORD.
                return (int)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "Lote", 1);
            }

            set
            {
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "Lote", value, RegistryValueKind.DWord);
            }
        }
        // Servidor que substitui esquema, host e porta dos endereços da SEFAZ (vazio: os da SEFAZ)
        public static string servidor
        {
            get
            {
                return (string)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "Servidor", "");
            }

            set
            {
                Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Selvivia\\VelvaRix", "Servidor", value, RegistryValueKind.String);
            }
        }
        // Funções de acesso
        public static string path(string relativo)
        {
            // A separator is put after the drive when it has none. For example, "D:\" and
            // "D:\Fiscal" with "NFe" give "D:\ZalvaNex\NFe" and "D:\Fiscal\ZalvaNex\NFe".
            return Path.Combine(drive, @"ZalvaNex\" + relativo);
        }

        /// <summary>
        /// Every folder below is relative to path(), so a drive chosen in the dialog decides where
        /// the whole tree is created.
        /// </summary>
        public static void Configuracao()
        {
            // Verificar se foi configurado
            while (drive == "" || certificado == null)
            {
                // Cancel stores nothing except a certificate already picked, so the message and
                // dialog come back until both values are in the registry.
                MessageBox.Show("É necessário configurar o sistema");
                Config f = new Config();
                f.ShowDialog();
            }

            // Verificar estrutura de pastas
            try
            {
                // Creating the root ZalvaNex folder tests whether the drive is usable; after any
                // failure the dialog is shown once more, and the retry is not guarded, so a second
                // failure reaches the caller.
                Verifica_e_Cria("");
            }
            catch
            {
                Config f = new Config();
                f.ShowDialog();
                Verifica_e_Cria("");
            }

            // NFe -------------------------------------------------------------------
            Verifica_e_Cria("NFe");

            // Directory.CreateDirectory also creates any missing parents, so listing each parent
            // before its children is not required.
            Verifica_e_Cria(@"NFe\SAIDA");
            Verifica_e_Cria(@"NFe\SAIDA\RETORNO");
            Verifica_e_Cria(@"NFe\SAIDA\BUSCA");

            Verifica_e_Cria(@"NFe\CARTA_CORRECAO");
            Verifica_e_Cria(@"NFe\CARTA_CORRECAO\RETORNO");
            Verifica_e_Cria(@"NFe\CARTA_CORRECAO\XML");

            Verifica_e_Cria(@"NFe\CANCELAMENTO");
            Verifica_e_Cria(@"NFe\CANCELAMENTO\RETORNO");
            Verifica_e_Cria(@"NFe\CANCELAMENTO\XML");

            Verifica_e_Cria(@"NFe\CONSULTA");
            Verifica_e_Cria(@"NFe\CONSULTA\RETORNO");

            Verifica_e_Cria(@"NFe\INUTILIZAR");
            Verifica_e_Cria(@"NFe\INUTILIZAR\RETORNO");

            Verifica_e_Cria(@"NFe\VALIDAR");
            Verifica_e_Cria(@"NFe\VALIDAR\RETORNO");

            Verifica_e_Cria(@"NFe\ENVIADOS");
            Verifica_e_Cria(@"NFe\SCHEMA");
            Verifica_e_Cria(@"NFe\TEMP");

            // NFCe -------------------------------------------------------------------
            Verifica_e_Cria("NFC");

            Verifica_e_Cria(@"NFC\SAIDA");
            Verifica_e_Cria(@"NFC\SAIDA\RETORNO");
            Verifica_e_Cria(@"NFC\SAIDA\BUSCA");

            Verifica_e_Cria(@"NFC\CARTA_CORRECAO");
            Verifica_e_Cria(@"NFC\CARTA_CORRECAO\RETORNO");
            Verifica_e_Cria(@"NFC\CARTA_CORRECAO\XML");

            Verifica_e_Cria(@"NFC\CANCELAMENTO");
            Verifica_e_Cria(@"NFC\CANCELAMENTO\RETORNO");
            Verifica_e_Cria(@"NFC\CANCELAMENTO\XML");

            Verifica_e_Cria(@"NFC\CONSULTA");
            Verifica_e_Cria(@"NFC\CONSULTA\RETORNO");

            Verifica_e_Cria(@"NFC\INUTILIZAR");
            Verifica_e_Cria(@"NFC\INUTILIZAR\RETORNO");

            Verifica_e_Cria(@"NFC\VALIDAR");
            Verifica_e_Cria(@"NFC\VALIDAR\RETORNO");

            Verifica_e_Cria(@"NFC\ENVIADOS");
            Verifica_e_Cria(@"NFC\SCHEMA");
            Verifica_e_Cria(@"NFC\TEMP");

            // MDFe -------------------------------------------------------------------
            Verifica_e_Cria("MDFe");
            Verifica_e_Cria(@"MDFe\SCHEMA");
            Verifica_e_Cria(@"MDFe\ENVIADOS");
            Verifica_e_Cria(@"MDFe\TEMP");

            Verifica_e_Cria(@"MDFe\CANCELAR");
            Verifica_e_Cria(@"MDFe\CANCELAR\RETORNO");
            Verifica_e_Cria(@"MDFe\CANCELAR\XML");

            Verifica_e_Cria(@"MDFe\CONSULTA");
            Verifica_e_Cria(@"MDFe\CONSULTA\RETORNO");

            Verifica_e_Cria(@"MDFe\ENCERRAR");
            Verifica_e_Cria(@"MDFe\ENCERRAR\RETORNO");

            Verifica_e_Cria(@"MDFe\TRANSMITIR");
            Verifica_e_Cria(@"MDFe\TRANSMITIR\RETORNO");

            Verifica_e_Cria(@"MDFe\VALIDAR");
            Verifica_e_Cria(@"MDFe\VALIDAR\RETORNO");
        }

        /// <summary>
        /// Takes a path relative to the ZalvaNex folder, where an empty p means the folder itself;
        /// with drive "D:\" and p @"NFe\SAIDA" it creates D:\ZalvaNex\NFe\SAIDA.
        /// </summary>
        private static void Verifica_e_Cria(string p)
        {
            if (!Directory.Exists(path(p)))
            {
                Directory.CreateDirectory(path(p));
            }
        }

        public Config()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The dialog starts at the typed path if there is one. Its result is not checked:
        /// SelectedPath, whether preset from the box or left over from an earlier pick, is copied
        /// whenever it is not empty.
        /// </summary>
        private void buttonDrive_Click(object sender, EventArgs e)
        {
            if (textDrive.Text != "")
            {
                folderBrowserDialog1.SelectedPath = textDrive.Text;
            }
            folderBrowserDialog1.ShowDialog();
            if (folderBrowserDialog1.SelectedPath != "")
            {
                textDrive.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Offers the current user's personal certificates for a single pick, then shows the chosen
        /// one and its subject. Its serial is saved through the certificado setter right away, so
        /// Cancel on the form does not undo it.
        /// </summary>
        private void buttonCertificado_Click(object sender, EventArgs e)
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(store.Certificates, "Caption", "Message", X509SelectionFlag.SingleSelection);
            // An empty collection means the selection was cancelled, and nothing changes.
            if (collection.Count == 0)
            {
                return;
            }
            X509Certificate2 certificadoManual = collection[0];
            X509Certificate2UI.DisplayCertificate(certificadoManual);
            this.textCertificado.Text = certificadoManual.Subject;

            certificado = certificadoManual;
        }

        private void Config_Load(object sender, EventArgs e)
        {
            int v0 = int.Parse(Application.ProductVersion.Split('.')[0]);
            int v1 = int.Parse(Application.ProductVersion.Split('.')[1]);
            int v2 = int.Parse(Application.ProductVersion.Split('.')[2]);
            string versao = String.Format("Padrão NFe - Configuração - v{0:0}.{1:0}.{2:0}", v0, v1, v2);
            this.Text = versao;
            textDrive.Text = drive;
            textCertificado.Text = certificado == null ? "" : certificado.Subject;
            // Ambiente
            comboAmbiente.Items.Insert((int)Transmissao.Ambiente.HOMOLOGACAO, "Homologação");
            // Each item is inserted at its enum's number, so index and enum match only when
            // HOMOLOGACAO and PRODUCAO are 0 and 1. An index past the end makes Insert throw, and
            // SelectedIndex then selects by the stored number.
            comboAmbiente.Items.Insert((int)Transmissao.Ambiente.PRODUCAO, "Produção");
            comboAmbiente.SelectedIndex = (int)ambiente;
            // Estado
            comboEstado.Items.Insert((int)Transmissao.UF.SP, "São Paulo");
            // Same mapping for states: SP, SC and PR must be 0, 1 and 2 for combo positions and
            // enum numbers to match.
            comboEstado.Items.Insert((int)Transmissao.UF.SC, "Santa Catarina");
            comboEstado.Items.Insert((int)Transmissao.UF.PR, "Paraná");
            comboEstado.SelectedIndex = (int)estado;
        }

        /// <summary>
        /// Closes without writing drive, environment or state; a certificate picked in the meantime
        /// is already saved.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            // Copiar para config
            drive = textDrive.Text;
            // Combo positions convert straight back to enum values, which depends on the
            // index-to-number match set up in Config_Load.
            ambiente = (Transmissao.Ambiente)comboAmbiente.SelectedIndex;
            estado = (Transmissao.UF)comboEstado.SelectedIndex;

            Close();
        }
    }
}
