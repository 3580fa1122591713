using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace VelvaRix.Tests
{
    /// <summary>
    /// Joining the collection that Colecao defines makes xUnit build one Ambiente for all these
    /// tests and run them one at a time. That matters because some of them change
    /// Config.certificado, Config.servidor and sefaz.tempoProcessamento, which every test shares.
    /// </summary>
    [Collection("VelvaRix")]
    public class MDFeTests
    {
        private readonly Ambiente ambiente;

        /// <summary>
        /// xUnit passes in the collection's single Ambiente instance.
        /// </summary>
        public MDFeTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        // Sends MDFE(n).xml and asks for its result, as two passes of the timer do; gives its key.
        private static string Emitir(int numero)
        {
            string chave = Documentos.Chave("58", numero);
            Ambiente.Gravar("MDFe\\TRANSMITIR\\MDFE" + numero + ".xml", Documentos.MDFe(chave));
            MDFe.VerificaRecepcaoMDFE();
            MDFe.VerificaRetorno();
            return chave;
        }

        [Fact]
        public void Emissao_envia_o_lote_e_o_resultado_grava_RT_e_mdfeProc()
        {
            string chave = Documentos.Chave("58", 1);
            Ambiente.Gravar("MDFe\\TRANSMITIR\\MDFE1.xml", Documentos.MDFe(chave));
            MDFe.VerificaRecepcaoMDFE();
            Assert.False(File.Exists(Config.path("MDFe\\TRANSMITIR\\MDFE1.xml")));
            // After the send, the input file is gone and the receipt query left in TEMP carries
            // the nRec that VerificaRetorno will ask about.
            Assert.Contains("nRec", File.ReadAllText(Config.path("MDFe\\TEMP\\solicitacao-MDF1.xml")));

            MDFe.VerificaRetorno();
            var rt = Ambiente.RT("MDFe\\TRANSMITIR\\RETORNO\\RT1.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.Equal(chave, rt["CHAVE"]);
            Assert.Equal(15, rt["PROTOCOLO"].Length);
            XmlDocument proc = new XmlDocument();
            proc.Load(Config.path("MDFe\\ENVIADOS\\NP1.xml"));
            Assert.Equal("mdfeProc", proc.DocumentElement.Name);
            Assert.Equal("MDFe", proc.DocumentElement.FirstChild.Name);
            Assert.Equal(rt["PROTOCOLO"], proc.GetElementsByTagName("nProt")[0].InnerText);
        }

        // A lot still in processing (105) keeps its query in TEMP, and a later pass gives the RT.
        [Fact]
        public void Lote_em_processamento_e_consultado_de_novo()
        {
            Ambiente.Gravar("MDFe\\TRANSMITIR\\MDFE11.xml", Documentos.MDFe(Documentos.Chave("58", 11)));
            ambiente.sefaz.tempoProcessamento = 3;
            MDFe.VerificaRecepcaoMDFE();
            ambiente.sefaz.tempoProcessamento = 0;
            // This query comes within the 3 seconds and gets 105, so no RT is written yet.
            MDFe.VerificaRetorno();
            Assert.True(File.Exists(Config.path("MDFe\\TEMP\\solicitacao-MDF11.xml")));
            Assert.False(File.Exists(Config.path("MDFe\\TRANSMITIR\\RETORNO\\RT11.TXT")));

            MDFe.VerificaRetorno();
            Assert.Equal("000", Ambiente.RT("MDFe\\TRANSMITIR\\RETORNO\\RT11.TXT")["ERRO"]);
        }

        // Signing takes the configured certificate, not another one of the same subject that the store lists first.
        [Fact]
        public void Assina_com_o_certificado_configurado_entre_dois_de_mesmo_nome()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            // The second certificate reuses key k.pem and the same subject, so signatures from
            // either one verify. Only the X509Certificate embedded in the signature tells them
            // apart, which is what the test compares at the end.
            Ambiente.Executar("openssl", "req -x509 -key k.pem -out c2.pem -days 30 -subj \"/CN=EMPRESA TESTE:12345678000195\"", home);
            Ambiente.InstalarCertificado("c2", home);
            X509Certificate2 certificado = Config.certificado;
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            // The subject search finds both certificates; index 1 takes the one the store lists
            // second.
            X509Certificate2 segundo = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificado.Subject, false)[1];
            Config.certificado = segundo;
            try
            {
                Emitir(12);
            }
            finally
            {
                // Restored in finally so that later tests sign with the fixture's certificate even
                // if the emission throws.
                Config.certificado = certificado;
            }
            XmlDocument enviado = new XmlDocument();
            enviado.Load(Config.path("MDFe\\ENVIADOS\\MDFE12.xml"));
            Assert.Equal(segundo.Thumbprint, new X509Certificate2(Convert.FromBase64String(enviado.GetElementsByTagName("X509Certificate")[0].InnerText)).Thumbprint);
            Assert.Equal("000", Ambiente.RT("MDFe\\TRANSMITIR\\RETORNO\\RT12.TXT")["ERRO"]);
        }

        [Fact]
        public void Cancelamento_grava_RT_e_arquivos_em_CANCELAR()
        {
            string chave = Emitir(2);
            Ambiente.Gravar("MDFe\\CANCELAR\\CA2.xml", Documentos.EventoMDFe(chave, "110111"));
            MDFe.Cancelamento();
            var rt = Ambiente.RT("MDFe\\CANCELAR\\RETORNO\\RT2.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.NotEqual("", rt["PROTOCOLO"]);
            foreach (string arquivo in new[] { "CA2-1.xml", "RET-CA2-1.xml", "CP2-1.xml" })
            {
                Assert.True(File.Exists(Config.path("MDFe\\CANCELAR\\XML\\" + arquivo)), arquivo);
            }
        }

        // The query also passes the schema of MDFe\SCHEMA.
        [Fact]
        public void Consulta_grava_RT_com_a_chave()
        {
            string chave = Emitir(3);
            Ambiente.Gravar("MDFe\\CONSULTA\\MDFE3.xml", Documentos.ConsSit("MDFe", chave));
            MDFe.VerificaConsulta();
            var rt = Ambiente.RT("MDFe\\CONSULTA\\RETORNO\\RT3.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.Equal(chave, rt["CHAVE"]);
            Assert.Equal("100", rt["RETERRO"]);
        }

        [Fact]
        public void Encerramento_grava_RT_e_arquivos_em_ENCERRAR()
        {
            string chave = Emitir(4);
            Ambiente.Gravar("MDFe\\ENCERRAR\\EN4.xml", Documentos.EventoMDFe(chave, "110112"));
            MDFe.Encerramento();
            Assert.Equal("000", Ambiente.RT("MDFe\\ENCERRAR\\RETORNO\\RT4.TXT")["ERRO"]);
            foreach (string arquivo in new[] { "EN4-1.xml", "RET-EN4-1.xml", "EP4-1.xml" })
            {
                Assert.True(File.Exists(Config.path("MDFe\\ENCERRAR\\RETORNO\\" + arquivo)), arquivo);
            }
        }

        // A query that breaks the schema gives 997, a lot that SEFAZ rejects gives its status in a
        // 998, and no SEFAZ listening gives 995.
        [Fact]
        public void Erros_de_schema_de_rejeicao_e_de_comunicacao()
        {
            // "123" breaks the 44-digit pattern of the chMDFe schema that the fixture wrote to
            // MDFe\SCHEMA, so validation fails before anything is sent, and the collected message
            // names chMDFe.
            Ambiente.Gravar("MDFe\\CONSULTA\\MDFE5.xml", Documentos.ConsSit("MDFe", "123"));
            MDFe.VerificaConsulta();
            var rt = Ambiente.RT("MDFe\\CONSULTA\\RETORNO\\RT5.TXT");
            Assert.Equal("997", rt["ERRO"]);
            Assert.Contains("chMDFe", rt["XMSG"]);

            // The SEFAZ of SP does not take a manifest of SC (cUF 42).
            Ambiente.Gravar("MDFe\\TRANSMITIR\\MDFE6.xml", Documentos.MDFe(Documentos.Chave("58", 6), "42"));
            MDFe.VerificaRecepcaoMDFE();
            rt = Ambiente.RT("MDFe\\TRANSMITIR\\RETORNO\\RT6.TXT");
            Assert.Equal("998", rt["ERRO"]);
            Assert.Equal("226", rt["RETERRO"]);
            Assert.False(File.Exists(Config.path("MDFe\\TRANSMITIR\\MDFE6.xml")));

            // Any other rejection of the lot too, e.g. a layout that SEFAZ no longer serves (239).
            Ambiente.Gravar("MDFe\\TRANSMITIR\\MDFE9.xml", Documentos.MDFe(Documentos.Chave("58", 9)).Replace("3.00", "1.00"));
            MDFe.VerificaRecepcaoMDFE();
            Assert.Equal("239", Ambiente.RT("MDFe\\TRANSMITIR\\RETORNO\\RT9.TXT")["RETERRO"]);

            // A manifest that breaks the schema gives 997 and a message box, and is not sent again.
            string xsd = Config.path("MDFe\\SCHEMA\\MDFe_teste.xsd");
            // This schema declares a root MDFe in the MDF-e namespace, so validation uses it for
            // the manifest. The manifest lacks the required tpAmb, xServ and chMDFe children, so
            // it fails.
            File.WriteAllText(xsd, Ambiente.XsdConsSitMDFe.Replace("consSitMDFe", "MDFe"));
            Ambiente.Gravar("MDFe\\TRANSMITIR\\MDFE8.xml", Documentos.MDFe(Documentos.Chave("58", 8)));
            try
            {
                // The message box that the schema failure opens is answered with OK by a timer, so
                // the call does not block the test.
                Ambiente.Responder(MDFe.VerificaRecepcaoMDFE, DialogResult.OK);
            }
            finally
            {
                // Deleted in finally so the schema does not reject the manifests that later tests
                // send.
                File.Delete(xsd);
            }
            Assert.Equal("997", Ambiente.RT("MDFe\\TRANSMITIR\\RETORNO\\RT8.TXT")["ERRO"]);
            Assert.False(File.Exists(Config.path("MDFe\\TRANSMITIR\\MDFE8.xml")));

            Config.servidor = "http://127.0.0.1:1";
            try
            {
                Ambiente.Gravar("MDFe\\TRANSMITIR\\MDFE7.xml", Documentos.MDFe(Documentos.Chave("58", 7)));
                MDFe.VerificaRecepcaoMDFE();
            }
            finally
            {
                Config.servidor = ambiente.Servidor;
            }
            rt = Ambiente.RT("MDFe\\TRANSMITIR\\RETORNO\\RT7.TXT");
            Assert.Equal("995", rt["ERRO"]);
            Assert.Equal("SEM COMUNICACAO", rt["PROTOCOLO"]);
            Assert.False(File.Exists(Config.path("MDFe\\TRANSMITIR\\MDFE7.xml")));
        }
    }
}
