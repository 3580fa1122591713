/*
 * Drives the NF-e and NFC-e file exchange end to end. Each test writes a request XML into a folder
 * under the configured drive, calls the matching NFe or NFCe Verifica method, then reads the RT
 * text file and the XML files it leaves behind. Ambiente.RT gives the RT fields by name, such as
 * ERRO, CHAVE and PROTOCOLO, and Config.path places each relative folder under the drive. Each
 * test uses its own document number so its files do not meet another test's.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace VelvaRix.Tests
{
    /// <summary>
    /// Sharing this collection with ProgramaTests makes xUnit run the two classes one after the
    /// other, since both use the same folder tree and the static Config.
    /// </summary>
    [Collection("VelvaRix")]
    public class NFeTests
    {
        // Sends NFE(n).xml and asks for its result, as two passes of the timer do; gives its key.
        private static string Emitir(int numero)
        {
            string chave = Documentos.Chave("55", numero);
            Ambiente.Gravar("NFe\\SAIDA\\NFE" + numero + ".xml", Documentos.NFe(chave));
            // VerificaSaida sends the file and leaves the request with its receipt in TEMP, and
            // VerificaRetorno reads that request to fetch the result, so the two calls must run in
            // this order.
            NFe.VerificaSaida();
            NFe.VerificaRetorno();
            return chave;
        }

        [Fact]
        public void Emissao_envia_o_lote_e_o_retorno_grava_RT_e_nfeProc()
        {
            string chave = Documentos.Chave("55", 10);
            Ambiente.Gravar("NFe\\SAIDA\\NFE10.xml", Documentos.NFe(chave));
            NFe.VerificaSaida();
            // Once sent, the note leaves SAIDA, and the TEMP request for number 10 holds the nRec
            // that VerificaRetorno follows up.
            Assert.False(File.Exists(Config.path("NFe\\SAIDA\\NFE10.xml")));
            Assert.Contains("<nRec>", File.ReadAllText(Config.path("NFe\\TEMP\\solicitacao-NF10.xml")));

            NFe.VerificaRetorno();
            var rt = Ambiente.RT("NFe\\SAIDA\\RETORNO\\RT10.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.Equal(chave, rt["CHAVE"]);
            // The protocol is 15 characters long, and an NF-e's RT leaves HASH empty, unlike the
            // NFC-e one at the end.
            Assert.Equal(15, rt["PROTOCOLO"].Length);
            Assert.Equal("", rt["HASH"]);
            XmlDocument proc = new XmlDocument();
            proc.Load(Config.path("NFe\\ENVIADOS\\NP10.xml"));
            // NP10 wraps the note and its protocol under nfeProc, with NFe as the first child and
            // protNFe as the last.
            Assert.Equal("nfeProc", proc.DocumentElement.Name);
            Assert.Equal("NFe", proc.DocumentElement.FirstChild.Name);
            Assert.Equal("protNFe", proc.DocumentElement.LastChild.Name);
        }

        // The answer's own event status (135) makes the 000.
        [Fact]
        public void Cancelamento_grava_RT_e_procEventoNFe()
        {
            string chave = Emitir(12);
            Ambiente.Gravar("NFe\\CANCELAMENTO\\CA12.xml", Documentos.EnvEvento(chave, "110111"));
            NFe.VerificaCancelamento();
            var rt = Ambiente.RT("NFe\\CANCELAMENTO\\RETORNO\\RT12.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.NotEqual("", rt["PROTOCOLO"]);
            // Three files, CA12-1, RET-CA12-1 and CP12-1, are kept under XML, and CP12-1 is the
            // procEventoNFe checked below.
            Assert.True(File.Exists(Config.path("NFe\\CANCELAMENTO\\XML\\CA12-1.xml")));
            Assert.True(File.Exists(Config.path("NFe\\CANCELAMENTO\\XML\\RET-CA12-1.xml")));
            XmlDocument proc = new XmlDocument();
            proc.Load(Config.path("NFe\\CANCELAMENTO\\XML\\CP12-1.xml"));
            Assert.Equal("procEventoNFe", proc.DocumentElement.Name);
            Assert.Equal("135", proc.GetElementsByTagName("cStat")[0].InnerText);
        }

        // An event for a key SEFAZ does not know gives a 998 with the event's status, not the lot's 128.
        [Fact]
        public void Evento_de_chave_desconhecida_da_998_com_o_status_do_evento()
        {
            Ambiente.Gravar("NFe\\CANCELAMENTO\\CA18.xml", Documentos.EnvEvento(Documentos.Chave("55", 18), "110111"));
            NFe.VerificaCancelamento();
            var rt = Ambiente.RT("NFe\\CANCELAMENTO\\RETORNO\\RT18.TXT");
            Assert.Equal("998", rt["ERRO"]);
            Assert.Equal("217", rt["RETERRO"]);
            // The request is taken out of CANCELAMENTO even though the event was refused.
            Assert.False(File.Exists(Config.path("NFe\\CANCELAMENTO\\CA18.xml")));
        }

        [Fact]
        public void Inutilizacao_grava_RT_e_procInutNFe()
        {
            Ambiente.Gravar("NFe\\INUTILIZAR\\IN13.xml", Documentos.InutNFe(13));
            NFe.VerificaInutilizacao();
            var rt = Ambiente.RT("NFe\\INUTILIZAR\\RETORNO\\RT13.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.NotEqual("", rt["PROTOCOLO"]);
            Assert.True(File.Exists(Config.path("NFe\\INUTILIZAR\\RETORNO\\RET-IN13.xml")));
            XmlDocument proc = new XmlDocument();
            proc.Load(Config.path("NFe\\INUTILIZAR\\RETORNO\\IP13.xml"));
            Assert.Equal("procInutNFe", proc.DocumentElement.Name);
        }

        [Fact]
        public void Consulta_grava_RT_com_a_chave()
        {
            string chave = Emitir(14);
            Ambiente.Gravar("NFe\\CONSULTA\\NFE14.xml", Documentos.ConsSit("NFe", chave));
            NFe.VerificaConsulta();
            var rt = Ambiente.RT("NFe\\CONSULTA\\RETORNO\\RT14.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.Equal(chave, rt["CHAVE"]);
            // RETERRO carries the status returned for the key, 100 for the note emitted above,
            // while ERRO stays 000.
            Assert.Equal("100", rt["RETERRO"]);
        }

        // A note sent whose result was lost is found again; a key never sent gives a 998.
        [Fact]
        public void Busca_de_nota_enviada_grava_RT_e_nfeProc_e_de_chave_nunca_enviada_da_998()
        {
            string chave = Documentos.Chave("55", 15);
            Ambiente.Gravar("NFe\\SAIDA\\NFE15.xml", Documentos.NFe(chave));
            NFe.VerificaSaida();
            // Deleting the TEMP request leaves VerificaRetorno nothing to follow up, as if the
            // result had been lost, so only the search can recover it.
            File.Delete(Config.path("NFe\\TEMP\\solicitacao-NF15.xml"));

            // The search request goes into SAIDA\BUSCA, yet its RT lands in SAIDA\RETORNO, as an
            // emission's would, and its nfeProc lands in ENVIADOS.
            Ambiente.Gravar("NFe\\SAIDA\\BUSCA\\NFE15.xml", Documentos.ConsSit("NFe", chave));
            NFe.VerificaConsultaBusca();
            var rt = Ambiente.RT("NFe\\SAIDA\\RETORNO\\RT15.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.Equal(chave, rt["CHAVE"]);
            Assert.True(File.Exists(Config.path("NFe\\ENVIADOS\\NP15.xml")));

            // Key 16 was never sent, so the search gets 217 as RETERRO and writes no NP16.
            Ambiente.Gravar("NFe\\SAIDA\\BUSCA\\NFE16.xml", Documentos.ConsSit("NFe", Documentos.Chave("55", 16)));
            NFe.VerificaConsultaBusca();
            rt = Ambiente.RT("NFe\\SAIDA\\RETORNO\\RT16.TXT");
            Assert.Equal("998", rt["ERRO"]);
            Assert.Equal("217", rt["RETERRO"]);
            Assert.False(File.Exists(Config.path("NFe\\ENVIADOS\\NP16.xml")));
        }

        [Fact]
        public void Validacao_grava_RT_de_arquivo_valido()
        {
            Ambiente.Gravar("NFe\\VALIDAR\\NFE16.xml", Documentos.NFe(Documentos.Chave("55", 16)));
            NFe.VerificaValidacao();
            var rt = Ambiente.RT("NFe\\VALIDAR\\RETORNO\\RT16.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.Equal("ARQUIVO VALIDO", rt["RETMSG"]);
            Assert.False(File.Exists(Config.path("NFe\\VALIDAR\\NFE16.xml")));
        }

        [Fact]
        public void Carta_de_correcao_grava_RT_e_arquivos_em_CARTA_CORRECAO()
        {
            string chave = Emitir(17);
            Ambiente.Gravar("NFe\\CARTA_CORRECAO\\CC17.xml", Documentos.EnvEvento(chave, "110110"));
            NFe.VerificaCartaCorrecao();
            Assert.Equal("000", Ambiente.RT("NFe\\CARTA_CORRECAO\\RETORNO\\RT17.TXT")["ERRO"]);
            foreach (string arquivo in new[] { "CC17-1.xml", "RET-CC17-1.xml", "CP17-1.xml" })
            {
                Assert.True(File.Exists(Config.path("NFe\\CARTA_CORRECAO\\XML\\" + arquivo)), arquivo);
            }
        }

        // NFC-e runs NF-e's code in NFC; its RT carries the digest as HASH and the
        // note's own QR code.
        [Fact]
        public void NFCe_emissao_grava_RT_com_HASH_e_QRCODE()
        {
            string chave = Documentos.Chave("65", 19);
            string qrCode = "https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p=" + chave + "|2|2|1|ABC";
            // The QR code sits in CDATA inside infNFeSupl, and the RT must give it back exactly as
            // written, pipes included.
            Ambiente.Gravar("NFC\\SAIDA\\NFE19.xml", Documentos.NFe(chave, "<infNFeSupl><qrCode><![CDATA[" + qrCode + "]]></qrCode></infNFeSupl>"));
            NFCe.VerificaSaida();
            NFCe.VerificaRetorno();

            var rt = Ambiente.RT("NFC\\SAIDA\\RETORNO\\RT19.TXT");
            Assert.Equal("000", rt["ERRO"]);
            Assert.Equal(chave, rt["CHAVE"]);
            Assert.Equal(qrCode, rt["QRCODE"]);
            XmlDocument proc = new XmlDocument();
            proc.Load(Config.path("NFC\\ENVIADOS\\NP19.xml"));
            string digVal = proc.GetElementsByTagName("digVal")[0].InnerText;
            // HASH is the digVal text from NP19 turned into ASCII bytes and written as lowercase
            // hex without dashes; a digVal of "ab=" gives bytes 61 62 3D, so "61623d".
            Assert.Equal(BitConverter.ToString(Encoding.ASCII.GetBytes(digVal)).Replace("-", "").ToLower(), rt["HASH"]);
        }
    }
}
