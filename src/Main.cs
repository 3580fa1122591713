/*
 * Holds the polling pass that runs the NFe, NFCe and MDFe checks one after another in a fixed
 * order on the calling thread. It also has helpers to load XML files, write fixed-width return
 * files under the ZalvaNex folder and convert values.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace VelvaRix
{
    class Main
    {
        public static void Tarefas()
        {
            // NFe
            NFe.VerificaSaida();
            NFe.VerificaRetorno();
            NFe.VerificaCancelamento();
            NFe.VerificaInutilizacao();
            NFe.VerificaConsulta();
            NFe.VerificaConsultaBusca();
            NFe.VerificaValidacao();
            NFe.VerificaCartaCorrecao();

            // NFCe
            NFCe.VerificaSaida();
            NFCe.VerificaRetorno();
            NFCe.VerificaCancelamento();
            NFCe.VerificaInutilizacao();
            NFCe.VerificaConsulta();
            NFCe.VerificaConsultaBusca();
            NFCe.VerificaValidacao();
            NFCe.VerificaCartaCorrecao();

            // MDFe
            MDFe.VerificaRecepcaoMDFE();
            MDFe.VerificaRetorno();
            MDFe.VerificaValidacao();
            MDFe.Cancelamento();
            MDFe.VerificaConsulta();
            MDFe.Encerramento();
        }

        private static string InnerTextOrString(XmlNode x)
        {
            if (x == null)
            {
                return "";
            }
            return x.InnerText;
        }

        public static string ConvertDigestValueToHex(string digestValue)
        {
            // Hex-encodes the ASCII bytes of the text itself without Base64-decoding it, so "AB"
            // gives "4142".
            return BitConverter.ToString(Encoding.ASCII.GetBytes(digestValue)).Replace("-", "").ToLower();
        }

        public static void CriarArquivoRetorno(string erro, string chave, string protocolo, string data, string hora, string reterro, string retmessage,
                                        string cMsg, string xMsg, string path, string hashValue = "" ,string qrCode = "")
        {
            // Each value is left-aligned and padded with spaces to its field width, so erro "0"
            // becomes "0  ". Longer values are not cut, and lines end with CRLF.
            string s = "VERSAO    =" + Application.ProductVersion +
"\r\nERRO      =" + String.Format("{0,-3}", erro) +
"\r\nCHAVE     =" + String.Format("{0,-44}", chave) +
"\r\nPROTOCOLO =" + String.Format("{0,-15}", protocolo) +
"\r\nHASH      =" + String.Format("{0,-200}", hashValue) +
"\r\nQRCODE    =" + String.Format("{0,-200}", qrCode) +
"\r\nDATA      =" + String.Format("{0,-8}", data) +
"\r\nHORA      =" + String.Format("{0,-4}", hora) +
"\r\nRETERRO   =" + String.Format("{0,-3}", reterro) +
"\r\nRETMSG    =" + String.Format("{0,-100}", retmessage) +
"\r\nCMSG      =" + String.Format("{0,-4}", cMsg) +
"\r\nXMSG      =" + String.Format("{0,-200}", xMsg) + "\r\n";
            // path is relative to the ZalvaNex folder; an existing file is overwritten, and the
            // text is written as ISO-8859-1.
            StreamWriter w = new StreamWriter(Config.path(path), false, Encoding.GetEncoding("ISO-8859-1"));
            w.Write(s);
            w.Close();
        }

        public static XmlDocument CarregaXML(string filename)
        {
            // Ler arquivo de saída
            StreamReader rl = new StreamReader(filename);
            string c = rl.ReadToEnd();
            rl.Close();
            // Removes all whitespace after every '>', which drops indentation between tags and
            // also leading spaces in text, so "<a> x</a>" becomes "<a>x</a>".
            c = System.Text.RegularExpressions.Regex.Replace(c, @"\>\s*", ">");

            // Carregar XML
            XmlDocument xml = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched; whitespace left after
            // the cleanup is kept as read.
            xml.XmlResolver = null;
            xml.PreserveWhitespace = true;
            xml.LoadXml(c);
            return xml;
        }

        private static void MarcarContingencia(string filename)
        {
            // Ler arquivo de saída
            XmlDocument xml = CarregaXML(filename);
            // Only the first tpEmis element is changed, and the file is saved over itself; a
            // document without tpEmis throws, because the list indexer returns null.
            xml.GetElementsByTagName("tpEmis")[0].InnerText = "2";

            // Gravar XML
            xml.PreserveWhitespace = true;
            xml.Save(filename);
        }

        //Verificar se o arquivo está em uso ou nao
        private static bool IsLocked(string filepath)
        {
            try
            {
                // FileShare.None fails when another handle is open, but any other error, such as a
                // missing file or denied access, is also reported as locked.
                using (System.IO.File.Open(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
