using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace VelvaRix
{
    /// <summary>
    /// Sends one document to the SEFAZ web service of servico, uf, ambiente and tarefa as a SOAP 1.2
    /// call, with certificado as the client certificate.
    /// </summary>
    public class Transmissao
    {
        public enum UF { SP, SC, PR }
        public enum Ambiente { HOMOLOGACAO, PRODUCAO }
        public enum Servico { NFe, NFCe, MDFe }
        public enum Tarefa { RECEPCAO, RETRECEPCAO, CONSULTA, INUTILIZACAO, RECEPCAOEVENTO }

        public Servico servico;
        public Ambiente ambiente;
        public Tarefa tarefa;
        public UF uf;
        public X509Certificate2 certificado;
        public XmlDocument document;

        // Nomes dos serviços (wsdl), na ordem de Tarefa. O MDF-e não tem inutilização.
        private static readonly string[] servicosNFe = { "NFeAutorizacao4", "NFeRetAutorizacao4", "NFeConsultaProtocolo4", "NFeInutilizacao4", "NFeRecepcaoEvento4" };
        private static readonly string[] servicosMDFe = { "MDFeRecepcao", "MDFeRetRecepcao", "MDFeConsulta", null, "MDFeRecepcaoEvento" };
        // Caminhos da SVRS, que atende SC no NF-e e no NFC-e
        private static readonly string[] caminhosSVRS = { "NfeAutorizacao/NFeAutorizacao4.asmx", "NfeRetAutorizacao/NFeRetAutorizacao4.asmx", "NfeConsulta/NfeConsulta4.asmx", "nfeinutilizacao/nfeinutilizacao4.asmx", "recepcaoevento/recepcaoevento4.asmx" };

        private string nomeServico()
        {
            return servico == Servico.MDFe ? servicosMDFe[(int)tarefa] : servicosNFe[(int)tarefa];
        }

        /// <summary>
        /// The web service address of the SEFAZ table. A Servidor setting replaces its scheme, host and
        /// port, so that, for example, "http://127.0.0.1:8090" sends every call to a local server.
        /// </summary>
        private string endereco()
        {
            string nome = nomeServico();
            bool homologacao = ambiente == Ambiente.HOMOLOGACAO;
            string s = servico == Servico.NFCe ? "nfce" : "nfe";
            string url;
            if (servico == Servico.MDFe)
            {
                url = "https://mdfe" + (homologacao ? "-homologacao" : "") + ".svrs.rs.gov.br/ws/" + nome.ToLower() + "/" + nome + ".asmx";
            }
            else if (uf == UF.SC)
            {
                url = "https://" + s + (homologacao ? "-homologacao" : "") + ".svrs.rs.gov.br/ws/" + caminhosSVRS[(int)tarefa];
            }
            else if (uf == UF.PR)
            {
                url = "https://" + (homologacao ? "homologacao." : "") + s + ".sefa.pr.gov.br/" + s + "/" + nome;
            }
            else
            {
                // SP: o NF-e usa os nomes em minúsculas
                url = "https://" + (homologacao ? "homologacao." : "") + s + ".fazenda.sp.gov.br/ws/" + (servico == Servico.NFe ? nome.ToLower() : nome) + ".asmx";
            }
            if (Config.servidor != "")
            {
                url = Config.servidor.TrimEnd('/') + new Uri(url).PathAndQuery;
            }
            return url;
        }

        /// <summary>
        /// Posts document's root element and gives back the answer's return element (for example
        /// retEnviNFe), the first element inside the SOAP body's result.
        /// </summary>
        public XmlNode executar()
        {
            string nome = nomeServico();
            string wsdl = "http://www.portalfiscal.inf.br/" + (servico == Servico.MDFe ? "mdfe" : "nfe") + "/wsdl/" + nome;
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">";
            if (servico == Servico.MDFe)
            {
                string cUF = uf == UF.SC ? "42" : uf == UF.PR ? "41" : "35";
                envelope += "<soap12:Header><mdfeCabecMsg xmlns=\"" + wsdl + "\"><cUF>" + cUF + "</cUF><versaoDados>" +
                    document.DocumentElement.GetAttribute("versao") + "</versaoDados></mdfeCabecMsg></soap12:Header>";
            }
            string dados = servico == Servico.MDFe ? "mdfeDadosMsg" : "nfeDadosMsg";
            envelope += "<soap12:Body><" + dados + " xmlns=\"" + wsdl + "\">" + document.DocumentElement.OuterXml + "</" + dados + "></soap12:Body></soap12:Envelope>";

            byte[] corpo = Encoding.UTF8.GetBytes(envelope);
            HttpWebRequest requisicao = (HttpWebRequest)WebRequest.Create(endereco());
            requisicao.Method = "POST";
            requisicao.ContentType = "application/soap+xml; charset=utf-8";
            requisicao.ClientCertificates.Add(certificado);
            requisicao.ContentLength = corpo.Length;
            using (Stream s = requisicao.GetRequestStream())
            {
                s.Write(corpo, 0, corpo.Length);
            }

            XmlDocument resposta = new XmlDocument();
            using (WebResponse r = requisicao.GetResponse())
            using (Stream s = r.GetResponseStream())
            {
                resposta.Load(s);
            }
            XmlNode body = resposta.GetElementsByTagName("Body", "http://www.w3.org/2003/05/soap-envelope")[0];
            return body.SelectSingleNode("*/*");
        }
    }
}
