using System.IO;
using System.Xml;
using Xunit;

namespace VelvaRix.Tests
{
    [Collection("VelvaRix")]
    public class MDFeTests
    {
        private readonly Ambiente ambiente;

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

        // Jobs 4 and 5.
        [Fact]
        public void Emissao_envia_o_lote_e_o_resultado_grava_RT_e_mdfeProc()
        {
            string chave = Documentos.Chave("58", 1);
            Ambiente.Gravar("MDFe\\TRANSMITIR\\MDFE1.xml", Documentos.MDFe(chave));
            MDFe.VerificaRecepcaoMDFE();
            Assert.False(File.Exists(Config.path("MDFe\\TRANSMITIR\\MDFE1.xml")));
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

        // Job 7.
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

        // Job 8: the query also passes the schema of MDFe\SCHEMA.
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

        // Job 9.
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
            File.Delete(Config.path("MDFe\\TRANSMITIR\\MDFE6.xml"));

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
