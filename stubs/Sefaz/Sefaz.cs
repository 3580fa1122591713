// Stand-in for the SEFAZ web services (NF-e and NFC-e 4.00, MDF-e 3.00), which can't be reached from here.
// A small HttpListener server on 127.0.0.1 that answers VelvaRix's SOAP 1.2 calls from what it is sent: it
// checks each signature, gives receipt and protocol numbers, keeps the lots and the documents it authorized
// (key taken from the Id), and answers receipt queries, status queries, events and inutilização in the
// answer layouts that VelvaRix reads.
// Start: mono Sefaz.exe [http://127.0.0.1:8090/ [seconds that each lot stays in processing]], then set
// VelvaRix's Servidor to http://127.0.0.1:8090
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Sefaz
{
    public class Servidor
    {
        private const string SOAP = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>
        /// The listener serves plain HTTP on the given prefix. The real SEFAZ services are reached
        /// over HTTPS with a client certificate, which this stub neither asks for nor checks.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();
        // nRec -> the protocols of the lot's documents
        private readonly Dictionary<string, string> lotes = new Dictionary<string, string>();
        // nRec -> when the lot is processed; a receipt query before that is answered 105
        private readonly Dictionary<string, DateTime> processados = new Dictionary<string, DateTime>();
        public int tempoProcessamento;
        // chave -> status (100 authorized, 101 cancelled, 132 closed) and authorization protocol
        private readonly Dictionary<string, string> situacoes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> protocolos = new Dictionary<string, string>();
        private long numero;

        public static Servidor Iniciar(string prefixo)
        {
            Servidor s = new Servidor();
            s.listener.Prefixes.Add(prefixo);
            s.listener.Start();
            Thread t = new Thread(s.Atender);
            t.IsBackground = true;
            t.Start();
            return s;
        }

        public void Parar()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            Iniciar(prefixo).tempoProcessamento = args.Length > 1 ? int.Parse(args[1]) : 0;
            Console.WriteLine("SEFAZ (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Atender()
        {
            while (true)
            {
                HttpListenerContext c;
                try
                {
                    c = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string resposta;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.PreserveWhitespace = true;
                    envelope.Load(c.Request.InputStream);
                    resposta = Responder(envelope);
                }
                catch (Exception ex)
                {
                    c.Response.StatusCode = 500;
                    resposta = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap12:Envelope xmlns:soap12=\"" + SOAP + "\"><soap12:Body><soap12:Fault><soap12:Code><soap12:Value>soap12:Sender</soap12:Value></soap12:Code><soap12:Reason><soap12:Text xml:lang=\"pt\">" + System.Security.SecurityElement.Escape(ex.Message) + "</soap12:Text></soap12:Reason></soap12:Fault></soap12:Body></soap12:Envelope>";
                }
                byte[] corpo = Encoding.UTF8.GetBytes(resposta);
                c.Response.ContentType = "application/soap+xml; charset=utf-8";
                c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                c.Response.Close();
            }
        }

        private string Responder(XmlDocument envelope)
        {
            XmlElement dados = (XmlElement)envelope.GetElementsByTagName("Body", SOAP)[0].SelectSingleNode("*");
            XmlElement doc = (XmlElement)dados.SelectSingleNode("*");
            string wsdl = dados.NamespaceURI;
            bool mdfe = doc.NamespaceURI.EndsWith("/mdfe");
            string tipo = mdfe ? "MDFe" : "NFe";
            // MDF-e names the state in its header; NF-e is answered for the state of the document.
            XmlNodeList cabecalho = envelope.GetElementsByTagName("cUF", wsdl);
            string cUF = cabecalho.Count > 0 ? cabecalho[0].InnerText : Texto(doc, "cUF", "35");
            string ret;
            switch (doc.LocalName)
            {
                case "enviNFe":
                case "enviMDFe":
                    ret = Recepcao(doc, tipo, cabecalho.Count > 0 ? cUF : null);
                    break;
                case "consReciNFe":
                case "consReciMDFe":
                    string nRec = Texto(doc, "nRec", "");
                    ret = Raiz(doc, "retConsReci" + tipo, Comum(doc) + E("nRec", nRec) +
                        (!lotes.ContainsKey(nRec) ? E("cStat", "106") + E("xMotivo", "Lote não localizado") + E("cUF", cUF)
                         : DateTime.Now < processados[nRec] ? E("cStat", "105") + E("xMotivo", "Lote em processamento") + E("cUF", cUF)
                         : E("cStat", "104") + E("xMotivo", "Lote processado") + E("cUF", cUF) + lotes[nRec]));
                    break;
                case "consSitNFe":
                case "consSitMDFe":
                    ret = Consulta(doc, tipo, cUF);
                    break;
                case "envEvento":
                case "eventoMDFe":
                    ret = Evento(doc, tipo);
                    break;
                case "inutNFe":
                    ret = Inutilizacao(doc, cUF);
                    break;
                default:
                    throw new Exception("Serviço desconhecido: " + doc.LocalName);
            }
            // NF-e answers in nfeResultMsg; MDF-e in a result element named after the service.
            string resultado = mdfe ? "mdfe" + wsdl.Substring(wsdl.LastIndexOf('/') + 5) + "Result" : "nfeResultMsg";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap12:Envelope xmlns:soap12=\"" + SOAP + "\"><soap12:Body><" +
                resultado + " xmlns=\"" + wsdl + "\">" + ret + "</" + resultado + "></soap12:Body></soap12:Envelope>";
        }

        /// <summary>
        /// Keeps the lot under a new receipt number and authorizes each document whose signature holds.
        /// An MDF-e whose cUF is not the header's state (226), or a layout version that is not served (239),
        /// rejects the whole lot.
        /// </summary>
        private string Recepcao(XmlElement doc, string tipo, string cUFCabecalho)
        {
            // Recepcao checks only the layout version, the MDF-e cUF against the header, and each
            // signature. The real services also validate the document against their schemas and
            // reject a key already authorized as a duplicate. Here a key sent twice is simply
            // authorized again.
            if (doc.GetAttribute("versao") != (tipo == "MDFe" ? "3.00" : "4.00"))
            {
                return Raiz(doc, "retEnvi" + tipo, Comum(doc) + E("cStat", "239") + E("xMotivo", "Rejeição: Cabeçalho - Versão do arquivo XML não suportada") + E("cUF", Texto(doc, "cUF", "35")));
            }
            XmlNodeList documentos = doc.GetElementsByTagName(tipo, doc.NamespaceURI);
            foreach (XmlElement d in documentos)
            {
                if (cUFCabecalho != null && Texto(d, "cUF", "") != cUFCabecalho)
                {
                    return Raiz(doc, "retEnvi" + tipo, Comum(doc) + E("cStat", "226") + E("xMotivo", "Rejeição: Código da UF do Emitente diverge da UF autorizadora") + E("cUF", cUFCabecalho));
                }
            }
            string prots = "";
            foreach (XmlElement d in documentos)
            {
                string chave = Regex.Replace(((XmlElement)d.GetElementsByTagName("inf" + tipo)[0]).GetAttribute("Id"), "\\D", "");
                bool assinado = Assinado(d);
                string nProt = Numero();
                string prot = "<prot" + tipo + " versao=\"" + doc.GetAttribute("versao") + "\"><infProt>" + Comum(doc) + E("ch" + tipo, chave) + E("dhRecbto", Agora()) +
                    (assinado ? E("nProt", nProt) + E("digVal", d.GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl)[0].InnerText) + E("cStat", "100") + E("xMotivo", "Autorizado o uso do documento")
                              : E("cStat", "297") + E("xMotivo", "Rejeição: Assinatura difere do calculado")) +
                    "</infProt></prot" + tipo + ">";
                if (assinado)
                {
                    situacoes[chave] = "100";
                    protocolos[chave] = prot;
                }
                prots += prot;
            }
            string nRec = Numero();
            lotes[nRec] = prots;
            processados[nRec] = DateTime.Now.AddSeconds(tempoProcessamento);
            return Raiz(doc, "retEnvi" + tipo, Comum(doc) + E("cStat", "103") + E("xMotivo", "Lote recebido com sucesso") + E("cUF", Texto(doc, "cUF", "35")) +
                "<infRec>" + E("nRec", nRec) + E("dhRecbto", Agora()) + E("tMed", "1") + "</infRec>");
        }

        private string Consulta(XmlElement doc, string tipo, string cUF)
        {
            string chave = Texto(doc, "ch" + tipo, "");
            if (!situacoes.ContainsKey(chave))
            {
                return Raiz(doc, "retConsSit" + tipo, Comum(doc) + E("cStat", "217") + E("xMotivo", "Rejeição: Documento não consta na base de dados da SEFAZ") + E("cUF", cUF) + E("ch" + tipo, chave));
            }
            string cStat = situacoes[chave];
            string xMotivo = cStat == "100" ? "Autorizado o uso do documento" : cStat == "101" ? "Cancelamento homologado" : "Encerramento de MDF-e homologado";
            return Raiz(doc, "retConsSit" + tipo, Comum(doc) + E("cStat", cStat) + E("xMotivo", xMotivo) + E("cUF", cUF) + E("ch" + tipo, chave) + protocolos[chave]);
        }

        /// <summary>
        /// Registers each event whose signature holds and whose key was authorized here (135); a
        /// cancellation (110111) turns the document's status into 101 and a closing (110112) into 132.
        /// </summary>
        private string Evento(XmlElement doc, string tipo)
        {
            bool mdfe = tipo == "MDFe";
            string rets = "";
            foreach (XmlElement evento in mdfe ? doc.SelectNodes(".") : doc.GetElementsByTagName("evento", doc.NamespaceURI))
            {
                string chave = Texto(evento, "ch" + tipo, "");
                string tpEvento = Texto(evento, "tpEvento", "");
                // An event gets 135 whenever its signature holds and its key is known. A second
                // cancellation of the same key is therefore accepted again, where the real service
                // rejects an event already registered.
                string cStat = !Assinado(evento) ? "297" : !situacoes.ContainsKey(chave) ? "217" : "135";
                string xMotivo = cStat == "297" ? "Rejeição: Assinatura difere do calculado" : cStat == "217" ? "Rejeição: Documento não consta na base de dados da SEFAZ" : "Evento registrado e vinculado ao documento";
                if (cStat == "135" && tpEvento == "110111") situacoes[chave] = "101";
                if (cStat == "135" && tpEvento == "110112") situacoes[chave] = "132";
                string infEvento = "<infEvento>" + Comum(doc) + E("cOrgao", Texto(evento, "cOrgao", "")) + E("cStat", cStat) + E("xMotivo", xMotivo) + E("ch" + tipo, chave) +
                    E("tpEvento", tpEvento) + E("nSeqEvento", Texto(evento, "nSeqEvento", "")) + E("dhRegEvento", Agora()) + (cStat == "135" ? E("nProt", Numero()) : "") + "</infEvento>";
                if (mdfe) return Raiz(doc, "retEventoMDFe", infEvento);
                rets += "<retEvento versao=\"" + evento.GetAttribute("versao") + "\">" + infEvento + "</retEvento>";
            }
            return Raiz(doc, "retEnvEvento", E("idLote", Texto(doc, "idLote", "")) + Comum(doc) + E("cOrgao", Texto(doc, "cOrgao", "")) +
                E("cStat", "128") + E("xMotivo", "Lote de evento processado") + rets);
        }

        private string Inutilizacao(XmlElement doc, string cUF)
        {
            // Only the signature is checked. The number range is not compared with documents
            // already authorized, which the real service would reject.
            bool assinado = Assinado(doc);
            string inf = "<infInut>" + Comum(doc) + (assinado ? E("cStat", "102") + E("xMotivo", "Inutilização de número homologado")
                                                               : E("cStat", "297") + E("xMotivo", "Rejeição: Assinatura difere do calculado"));
            foreach (string campo in new[] { "cUF", "ano", "CNPJ", "mod", "serie", "nNFIni", "nNFFin" })
            {
                inf += E(campo, Texto(doc, campo, ""));
            }
            inf += E("dhRecbto", Agora()) + (assinado ? E("nProt", Numero()) : "") + "</infInut>";
            return Raiz(doc, "retInutNFe", inf);
        }

        /// <summary>
        /// Checks the enveloped signature inside pai against the certificate in its KeyInfo, with pai
        /// taken out of the SOAP envelope as a document of its own.
        /// </summary>
        private static bool Assinado(XmlElement pai)
        {
            XmlDocument d = new XmlDocument();
            d.PreserveWhitespace = true;
            d.LoadXml(pai.OuterXml);
            XmlNodeList assinaturas = d.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0) return false;
            SignedXml signedXml = new SignedXml(d);
            signedXml.LoadXml((XmlElement)assinaturas[0]);
            return signedXml.CheckSignature();
        }

        private static string Raiz(XmlElement doc, string nome, string conteudo)
        {
            return "<" + nome + " xmlns=\"" + doc.NamespaceURI + "\" versao=\"" + doc.GetAttribute("versao") + "\">" + conteudo + "</" + nome + ">";
        }

        private static string Comum(XmlElement doc)
        {
            return E("tpAmb", Texto(doc, "tpAmb", "2")) + E("verAplic", "SEFAZ-STANDIN");
        }

        private static string E(string tag, string valor)
        {
            return "<" + tag + ">" + System.Security.SecurityElement.Escape(valor) + "</" + tag + ">";
        }

        private static string Texto(XmlElement no, string tag, string padrao)
        {
            XmlNodeList l = no.GetElementsByTagName(tag, no.NamespaceURI);
            return l.Count > 0 ? l[0].InnerText : padrao;
        }

        private string Numero()
        {
            numero++;
            return "1" + DateTime.Now.ToString("yy") + numero.ToString("D12");
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }
    }
}
