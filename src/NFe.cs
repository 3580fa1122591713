using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace VelvaRix
{
    /// <summary>
    /// The NF-e jobs, layout 4.00 (events 1.00), modelled on MDFe. Each method takes the working
    /// folder and the service, so that NFCe runs the same code with "NFC" and Servico.NFCe.
    /// </summary>
    class NFe
    {
        /// <summary>
        /// Signs SAIDA\NFE(n).xml, keeps the signed copy in ENVIADOS, sends it in a lot and saves the
        /// receipt query in TEMP for VerificaRetorno. Errors go to SAIDA\RETORNO\RT(n).TXT.
        /// </summary>
        public static void VerificaSaida(string pasta = "NFe", Transmissao.Servico servico = Transmissao.Servico.NFe)
        {
            string[] arqEntrada = Directory.GetFiles(Config.path(pasta + "\\SAIDA"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            string filenameAux = Regex.Match(nArqOrigem, "NFE(\\d*?)\\.").Result("$1");
            string retorno = pasta + "\\SAIDA\\RETORNO\\RT" + filenameAux + ".TXT";
            XmlDocument xDoc = null;

            try
            {
                xDoc = Main.CarregaXML(nArqOrigem);

                // adiciona a assinatura digital no XML
                Assinatura.Anexar(xDoc, "infNFe", Config.certificado);
                xDoc.PreserveWhitespace = true;
                // VerificaRetorno and VerificaConsultaBusca build the nfeProc from this signed copy.
                xDoc.Save(Config.path(pasta + "\\ENVIADOS\\NFE" + filenameAux + ".xml"));
                Config.ultimoLote++;
                string versao = xDoc.GetElementsByTagName("infNFe")[0].Attributes["versao"].Value;
                XmlDocument xmldocenvi = new XmlDocument();
                // indSinc 0: the lot is processed later and its result is asked with consReciNFe.
                xmldocenvi.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + versao + "\"><idLote>" + Convert.ToString(Config.ultimoLote).PadLeft(15, '0') + "</idLote><indSinc>0</indSinc>" + xDoc.GetElementsByTagName("NFe")[0].OuterXml + "</enviNFe>");

                Validacao oVal = new Validacao();
                if (!oVal.validaXML(xDoc, pasta))
                {
                    Main.CriarArquivoRetorno("997", "", "", "", "", "", "Erro de validação do arquivo XML", "", oVal.getMessage(), retorno);
                    File.Delete(nArqOrigem);
                    return;
                }

                XmlDocument xmldocresposta = Enviar(servico, Transmissao.Tarefa.RECEPCAO, xmldocenvi, "retEnviNFe", versao);
                xmldocresposta.Save(Config.path(pasta + "\\ENVIADOS\\RESP-NF" + filenameAux + ".xml"));

                // 103: lote recebido. Anything else rejects the lot, and no receipt query is saved.
                string cStat = xmldocresposta.GetElementsByTagName("cStat")[0].InnerText;
                if (cStat != "103")
                {
                    Main.CriarArquivoRetorno("998", "", "", "", "", cStat, xmldocresposta.GetElementsByTagName("xMotivo")[0].InnerText, "", "", retorno);
                    File.Delete(nArqOrigem);
                    return;
                }

                string nRec = xmldocresposta.GetElementsByTagName("nRec")[0].InnerText;
                XmlDocument xmldocretorno = new XmlDocument();
                xmldocretorno.LoadXml(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                    "<consReciNFe versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">" +
                    "<tpAmb>" + (Config.ambiente == Transmissao.Ambiente.PRODUCAO ? "1" : "2") + "</tpAmb>" +
                    "<nRec>" + nRec + "</nRec>" +
                    "</consReciNFe>");
                xmldocretorno.PreserveWhitespace = true;

                // "solicitacao-NF123.xml" keeps the number for VerificaRetorno's "NF(\d*?)\." pattern.
                File.Delete(Config.path(pasta + "\\TEMP\\solicitacao-NF" + filenameAux + ".xml"));
                xmldocretorno.Save(Config.path(pasta + "\\TEMP\\solicitacao-NF" + filenameAux + ".xml"));

                // Deletar o Arquivo de Envio
                File.Delete(nArqOrigem);
            }
            catch (Exception ex)
            {
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", retorno);
                // As in MDFe: only a normal emission (tpEmis 1) is removed; any other stays for a later pass.
                if (xDoc != null && xDoc.GetElementsByTagName("tpEmis")[0].InnerText == "1") File.Delete(nArqOrigem);
            }
        }

        /// <summary>
        /// Sends the receipt query saved in TEMP and writes SAIDA\RETORNO\RT(n).TXT and, when the
        /// note is authorized, ENVIADOS\NP(n).xml.
        /// </summary>
        public static void VerificaRetorno(string pasta = "NFe", Transmissao.Servico servico = Transmissao.Servico.NFe)
        {
            string[] arqEntrada = Directory.GetFiles(Config.path(pasta + "\\TEMP"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            string filenameAux = Regex.Match(nArqOrigem, "NF(\\d*?)\\.").Result("$1");
            string retorno = pasta + "\\SAIDA\\RETORNO\\RT" + filenameAux + ".TXT";
            try
            {
                XmlDocument xmldoc = Main.CarregaXML(nArqOrigem);
                string versao = xmldoc.GetElementsByTagName("consReciNFe")[0].Attributes["versao"].Value;

                XmlDocument xmldocresposta = Enviar(servico, Transmissao.Tarefa.RETRECEPCAO, xmldoc, "retConsReciNFe", versao);

                string cStat = xmldocresposta.GetElementsByTagName("cStat")[0].InnerText;
                // 105: lote em processamento. The query stays in TEMP and is sent again on a later pass.
                if (cStat == "105")
                {
                    Thread.Sleep(6000);
                    return;
                }

                File.Delete(Config.path(pasta + "\\ENVIADOS\\RETRECEPCAO-NF" + filenameAux + ".xml"));
                File.Move(nArqOrigem, Config.path(pasta + "\\ENVIADOS\\RETRECEPCAO-NF" + filenameAux + ".xml"));

                if (cStat != "104")
                {
                    Main.CriarArquivoRetorno("998", "", "", "", "", cStat, xmldocresposta.GetElementsByTagName("xMotivo")[0].InnerText, "", "", retorno);
                    return;
                }

                GravarProtocolo(pasta, servico, filenameAux, xmldocresposta);
            }
            catch (Exception ex)
            {
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", retorno);
            }
        }

        /// <summary>
        /// Writes SAIDA\RETORNO\RT(n).TXT from the protNFe of an answer: 000 when authorized (100),
        /// else 998 with the protocol's status. For 100, 110, 301 and 302 it also writes
        /// ENVIADOS\NP(n).xml, the nfeProc of the signed note in ENVIADOS and its protocol. For NFC-e
        /// the RT carries the signature's digest as HASH and the note's infNFeSupl/qrCode as QRCODE.
        /// </summary>
        private static void GravarProtocolo(string pasta, Transmissao.Servico servico, string filenameAux, XmlDocument xmldocresposta)
        {
            XmlElement protNFe = (XmlElement)xmldocresposta.GetElementsByTagName("protNFe")[0];
            string cStatProt = Texto(protNFe, "cStat");
            string dhRecbto = Texto(protNFe, "dhRecbto");
            string retorno = pasta + "\\SAIDA\\RETORNO\\RT" + filenameAux + ".TXT";

            if (cStatProt != "100" && cStatProt != "110" && cStatProt != "301" && cStatProt != "302")
            {
                Main.CriarArquivoRetorno("998", Texto(protNFe, "chNFe"), Texto(protNFe, "nProt"), Data(dhRecbto), Hora(dhRecbto),
                    cStatProt, Texto(protNFe, "xMotivo"), "", "", retorno);
                return;
            }

            XmlDocument xDocAux = Main.CarregaXML(Config.path(pasta + "\\ENVIADOS\\NFE" + filenameAux + ".xml"));
            string hash = "";
            string qrCode = "";
            if (servico == Transmissao.Servico.NFCe)
            {
                hash = Main.ConvertDigestValueToHex(xDocAux.GetElementsByTagName("DigestValue")[0].InnerText);
                qrCode = Texto(xDocAux.DocumentElement, "qrCode");
            }
            Main.CriarArquivoRetorno(cStatProt == "100" ? "000" : "998", Texto(protNFe, "chNFe"), Texto(protNFe, "nProt"), Data(dhRecbto), Hora(dhRecbto),
                cStatProt == "100" ? "" : cStatProt,
                cStatProt == "100" ? "" : Texto(protNFe, "xMotivo"),
                Texto(xmldocresposta.DocumentElement, "cMsg"), Texto(xmldocresposta.DocumentElement, "xMsg"), retorno, hash, qrCode);

            // nfeProc holds the signed note followed by its protocol, in that order.
            XmlDocument xmldocnpp = new XmlDocument();
            xmldocnpp.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc versao=\"" + protNFe.GetAttribute("versao") + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"></nfeProc>");
            xmldocnpp.DocumentElement.AppendChild(xmldocnpp.ImportNode(xDocAux.DocumentElement, true));
            xmldocnpp.DocumentElement.AppendChild(xmldocnpp.ImportNode(protNFe, true));
            GravarXML(xmldocnpp, pasta + "\\ENVIADOS\\NP" + filenameAux + ".xml");
        }

        /// <summary>
        /// Cancellation: CANCELAMENTO\CA(n).xml, an envEvento with one 110111 evento.
        /// </summary>
        public static void VerificaCancelamento(string pasta = "NFe", Transmissao.Servico servico = Transmissao.Servico.NFe)
        {
            VerificaEvento(pasta, servico, "CANCELAMENTO", "CA");
        }

        /// <summary>
        /// Correction letter: CARTA_CORRECAO\CC(n).xml, an envEvento with one 110110 evento.
        /// </summary>
        public static void VerificaCartaCorrecao(string pasta = "NFe", Transmissao.Servico servico = Transmissao.Servico.NFe)
        {
            VerificaEvento(pasta, servico, "CARTA_CORRECAO", "CC");
        }

        /// <summary>
        /// Signs the evento's infEvento and sends the envEvento. The result is read from the event's
        /// own retEvento, not from the lot's 128. The RT goes to (subpasta)\RETORNO; the signed
        /// request, the answer and, when registered, the procEventoNFe go to (subpasta)\XML.
        /// </summary>
        private static void VerificaEvento(string pasta, Transmissao.Servico servico, string subpasta, string prefixo)
        {
            string[] arqEntrada = Directory.GetFiles(Config.path(pasta + "\\" + subpasta), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            string filenameAux = Regex.Match(nArqOrigem, prefixo + "(\\d*?)\\.").Result("$1");
            string retorno = pasta + "\\" + subpasta + "\\RETORNO\\RT" + filenameAux + ".TXT";

            try
            {
                XmlDocument xmlarq = Main.CarregaXML(nArqOrigem);

                // adiciona a assinatura digital no XML
                Assinatura.Anexar(xmlarq, "infEvento", Config.certificado);

                Validacao oVal = new Validacao();
                if (!oVal.validaXML(xmlarq, pasta)) throw new Exception(oVal.getMessage());

                string versao = xmlarq.GetElementsByTagName("envEvento")[0].Attributes["versao"].Value;
                string nSeqEvento = xmlarq.GetElementsByTagName("nSeqEvento")[0].InnerText;

                XmlDocument resultado = Enviar(servico, Transmissao.Tarefa.RECEPCAOEVENTO, xmlarq, "retEnvEvento", versao);

                // The event's status comes after the lot's; a rejected lot has only its own.
                XmlNodeList cStats = resultado.GetElementsByTagName("cStat");
                int i = cStats.Count - 1;
                string cStat = cStats[i].InnerText;
                string xMotivo = resultado.GetElementsByTagName("xMotivo")[i].InnerText;
                if (cStat == "101" ||   // Cancelamento de NF-e homologado
                    cStat == "135" ||   // Evento registrado e vinculado a NF-e
                    cStat == "151" ||   // Cancelamento de NF-e homologado fora de prazo
                    cStat == "155"      // Cancelamento de NF-e homologado fora de prazo
                    )
                {
                    string dhRegEvento = resultado.GetElementsByTagName("dhRegEvento")[0].InnerText;
                    Main.CriarArquivoRetorno("000", "", resultado.GetElementsByTagName("nProt")[0].InnerText, Data(dhRegEvento), Hora(dhRegEvento),
                        "", xMotivo, "", "", retorno);

                    // procEventoNFe holds the signed event followed by its answer, in that order.
                    XmlDocument xProc = new XmlDocument();
                    xProc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><procEventoNFe versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"></procEventoNFe>");
                    xProc.DocumentElement.AppendChild(xProc.ImportNode(xmlarq.GetElementsByTagName("evento")[0], true));
                    xProc.DocumentElement.AppendChild(xProc.ImportNode(resultado.GetElementsByTagName("retEvento")[0], true));
                    GravarXML(xProc, pasta + "\\" + subpasta + "\\XML\\" + prefixo.Substring(0, 1) + "P" + filenameAux + "-" + nSeqEvento + ".xml");
                }
                else
                {
                    Main.CriarArquivoRetorno("998", "", "", "", "", cStat, xMotivo, "", "", retorno);
                }
                xmlarq.PreserveWhitespace = true;
                xmlarq.Save(Config.path(pasta + "\\" + subpasta + "\\XML\\" + prefixo + filenameAux + "-" + nSeqEvento + ".xml"));
                resultado.Save(Config.path(pasta + "\\" + subpasta + "\\XML\\RET-" + prefixo + filenameAux + "-" + nSeqEvento + ".xml"));

                // Deletar o Arquivo de Envio
                File.Delete(nArqOrigem);
            }
            catch (Exception ex)
            {
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", retorno);
                File.Delete(nArqOrigem);
            }
        }

        /// <summary>
        /// Signs INUTILIZAR\IN(n).xml (inutNFe) and sends it. The RT, the answer and, when the
        /// numbers are voided (102), the procInutNFe go to INUTILIZAR\RETORNO.
        /// </summary>
        public static void VerificaInutilizacao(string pasta = "NFe", Transmissao.Servico servico = Transmissao.Servico.NFe)
        {
            string[] arqEntrada = Directory.GetFiles(Config.path(pasta + "\\INUTILIZAR"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            string filenameAux = Regex.Match(nArqOrigem, "IN(\\d*?)\\.").Result("$1");
            string retorno = pasta + "\\INUTILIZAR\\RETORNO\\RT" + filenameAux + ".TXT";

            try
            {
                XmlDocument xmlarq = Main.CarregaXML(nArqOrigem);

                // adiciona a assinatura digital no XML
                Assinatura.Anexar(xmlarq, "infInut", Config.certificado);

                Validacao oVal = new Validacao();
                if (!oVal.validaXML(xmlarq, pasta)) throw new Exception(oVal.getMessage());

                string versao = xmlarq.GetElementsByTagName("inutNFe")[0].Attributes["versao"].Value;

                XmlDocument resultado = Enviar(servico, Transmissao.Tarefa.INUTILIZACAO, xmlarq, "retInutNFe", versao);

                string cStat = resultado.GetElementsByTagName("cStat")[0].InnerText;
                string xMotivo = resultado.GetElementsByTagName("xMotivo")[0].InnerText;
                // 102: Inutilização de número homologado
                if (cStat == "102")
                {
                    string dhRecbto = resultado.GetElementsByTagName("dhRecbto")[0].InnerText;
                    Main.CriarArquivoRetorno("000", "", resultado.GetElementsByTagName("nProt")[0].InnerText, Data(dhRecbto), Hora(dhRecbto),
                        "", xMotivo, "", "", retorno);

                    XmlDocument xProc = new XmlDocument();
                    xProc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><procInutNFe versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"></procInutNFe>");
                    xProc.DocumentElement.AppendChild(xProc.ImportNode(xmlarq.DocumentElement, true));
                    xProc.DocumentElement.AppendChild(xProc.ImportNode(resultado.DocumentElement, true));
                    GravarXML(xProc, pasta + "\\INUTILIZAR\\RETORNO\\IP" + filenameAux + ".xml");
                }
                else
                {
                    Main.CriarArquivoRetorno("998", "", "", "", "", cStat, xMotivo, "", "", retorno);
                }
                resultado.Save(Config.path(pasta + "\\INUTILIZAR\\RETORNO\\RET-IN" + filenameAux + ".xml"));

                // Deletar o Arquivo de Envio
                File.Delete(nArqOrigem);
            }
            catch (Exception ex)
            {
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", retorno);
                File.Delete(nArqOrigem);
            }
        }

        /// <summary>
        /// Queries the status of one note from a consSitNFe file in CONSULTA and writes
        /// CONSULTA\RETORNO\RT(n).TXT.
        /// </summary>
        public static void VerificaConsulta(string pasta = "NFe", Transmissao.Servico servico = Transmissao.Servico.NFe)
        {
            string[] arqEntrada = Directory.GetFiles(Config.path(pasta + "\\CONSULTA"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            string filenameAux = Regex.Match(nArqOrigem, "NFE(\\d*?)\\.").Result("$1");
            string retorno = pasta + "\\CONSULTA\\RETORNO\\RT" + filenameAux + ".TXT";
            try
            {
                XmlDocument xmldoc = Main.CarregaXML(nArqOrigem);

                Validacao oVal = new Validacao();
                if (oVal.validaXML(xmldoc, pasta))
                {
                    string versao = xmldoc.GetElementsByTagName("consSitNFe")[0].Attributes["versao"].Value;

                    XmlDocument xmldocresposta = Enviar(servico, Transmissao.Tarefa.CONSULTA, xmldoc, "retConsSitNFe", versao);
                    xmldocresposta.Save(Config.path(pasta + "\\ENVIADOS\\CONSULTA" + filenameAux + ".xml"));

                    File.Delete(Config.path(pasta + "\\ENVIADOS\\solicitacao-NF" + filenameAux + ".xml"));
                    File.Move(nArqOrigem, Config.path(pasta + "\\ENVIADOS\\solicitacao-NF" + filenameAux + ".xml"));

                    string cStat = xmldocresposta.GetElementsByTagName("cStat")[0].InnerText;
                    string xMotivo = xmldocresposta.GetElementsByTagName("xMotivo")[0].InnerText;
                    if (cStat == "100" ||   // Autorizado o uso da NF-e
                        cStat == "101" ||   // Cancelamento de NF-e homologado
                        cStat == "151" ||   // Cancelamento de NF-e homologado fora de prazo
                        cStat == "155"      // Cancelamento de NF-e homologado fora de prazo
                        )
                    {
                        XmlElement protNFe = (XmlElement)xmldocresposta.GetElementsByTagName("protNFe")[0];
                        string dhRecbto = Texto(protNFe, "dhRecbto");
                        Main.CriarArquivoRetorno("000", Texto(protNFe, "chNFe"), Texto(protNFe, "nProt"), Data(dhRecbto), Hora(dhRecbto),
                            cStat, xMotivo, "", "", retorno);
                    }
                    else
                    {
                        Main.CriarArquivoRetorno("998", Texto(xmldocresposta.DocumentElement, "chNFe"), "", "", "", cStat, xMotivo, "", "", retorno);
                    }
                }
                else
                {
                    File.Delete(nArqOrigem);
                    Main.CriarArquivoRetorno("997", "", "", "", "", "", "Erro na validação do XML", "", oVal.getMessage(), retorno);
                }
            }
            catch (Exception ex)
            {
                // The query is moved into CONSULTA\RETORNO unless it was already moved into ENVIADOS.
                string txtFilename = Config.path(pasta + "\\CONSULTA\\RETORNO\\NF" + filenameAux + ".xml");
                if (File.Exists(nArqOrigem))
                {
                    File.Delete(txtFilename);
                    File.Move(nArqOrigem, txtFilename);
                }
                Main.CriarArquivoRetorno("993", "", "", "", "", "", ex.Message, "", "", retorno);
            }
        }

        /// <summary>
        /// Asks again for a note sent before (SAIDA\BUSCA\NFE(n).xml, a consSitNFe), for example after
        /// a 995. When it is authorized and ENVIADOS\NFE(n).xml is there, writes the same RT and
        /// nfeProc that VerificaRetorno writes; otherwise a 998 RT with the answer's status.
        /// </summary>
        public static void VerificaConsultaBusca(string pasta = "NFe", Transmissao.Servico servico = Transmissao.Servico.NFe)
        {
            string[] arqEntrada = Directory.GetFiles(Config.path(pasta + "\\SAIDA\\BUSCA"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            string filenameAux = Regex.Match(nArqOrigem, "NFE(\\d*?)\\.").Result("$1");
            string retorno = pasta + "\\SAIDA\\RETORNO\\RT" + filenameAux + ".TXT";
            try
            {
                XmlDocument xmldoc = Main.CarregaXML(nArqOrigem);
                string versao = xmldoc.GetElementsByTagName("consSitNFe")[0].Attributes["versao"].Value;

                XmlDocument xmldocresposta = Enviar(servico, Transmissao.Tarefa.CONSULTA, xmldoc, "retConsSitNFe", versao);

                string cStat = xmldocresposta.GetElementsByTagName("cStat")[0].InnerText;
                if (cStat == "100" && File.Exists(Config.path(pasta + "\\ENVIADOS\\NFE" + filenameAux + ".xml")))
                {
                    GravarProtocolo(pasta, servico, filenameAux, xmldocresposta);
                }
                else
                {
                    Main.CriarArquivoRetorno("998", "", "", "", "", cStat, xmldocresposta.GetElementsByTagName("xMotivo")[0].InnerText, "", "", retorno);
                }
            }
            catch (Exception ex)
            {
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", retorno);
            }

            // Deletar o Arquivo de Envio
            File.Delete(nArqOrigem);
        }

        /// <summary>
        /// Signs and validates VALIDAR\NFE(n).xml without sending it. The input is deleted after the
        /// try block, whether validation passed, failed or threw.
        /// </summary>
        public static void VerificaValidacao(string pasta = "NFe")
        {
            string[] arqEntrada = Directory.GetFiles(Config.path(pasta + "\\VALIDAR"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            string filenameAux = Regex.Match(nArqOrigem, "NFE(\\d*?)\\.").Result("$1");
            string retorno = pasta + "\\VALIDAR\\RETORNO\\RT" + filenameAux + ".TXT";
            try
            {
                XmlDocument xmldoc = Main.CarregaXML(nArqOrigem);
                Assinatura.Anexar(xmldoc, "infNFe", Config.certificado);
                Validacao oVal = new Validacao();
                if (oVal.validaXML(xmldoc, pasta))
                {
                    Main.CriarArquivoRetorno("000", "", "", "", "", "", "ARQUIVO VALIDO", "", "", retorno);
                }
                else
                {
                    Main.CriarArquivoRetorno("997", "", "", "", "", "", "Erro na validação do XML", "", oVal.getMessage(), retorno);
                }
            }
            catch (Exception ex)
            {
                Main.CriarArquivoRetorno("993", "", "", "", "", "", ex.Message, "", "", retorno);
            }

            // Deletar o Arquivo de Envio
            File.Delete(nArqOrigem);
        }

        /// <summary>
        /// Sends documento to the service's web service and wraps the answer's content in a root of
        /// its own, as MDFe does.
        /// </summary>
        private static XmlDocument Enviar(Transmissao.Servico servico, Transmissao.Tarefa tarefa, XmlDocument documento, string raiz, string versao)
        {
            Transmissao transmissao = new Transmissao();
            transmissao.servico = servico;
            transmissao.ambiente = Config.ambiente;
            transmissao.tarefa = tarefa;
            transmissao.uf = Config.estado;
            transmissao.certificado = Config.certificado;
            transmissao.document = documento;

            XmlNode resultadoXML = transmissao.executar();

            XmlDocument resposta = new XmlDocument();
            resposta.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + raiz + " xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + versao + "\">" + resultadoXML.InnerXml + "</" + raiz + ">");
            resposta.PreserveWhitespace = true;
            return resposta;
        }

        // Grava o arquivo com codificação UTF-8 e sem caracterer BOM no início
        private static void GravarXML(XmlDocument xml, string relativo)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.Encoding = new UTF8Encoding(false);
            XmlWriter writer = XmlWriter.Create(Config.path(relativo), settings);
            xml.Save(writer);
            writer.Close();
        }

        // The text of the first tag inside no, or "" when there is none.
        private static string Texto(XmlElement no, string tag)
        {
            XmlNodeList l = no.GetElementsByTagName(tag);
            return l.Count > 0 ? l[0].InnerText : "";
        }

        // "2026-12-13T10:45:00-03:00" gives the date "13122026" and the time "1045".
        private static string Data(string dh)
        {
            return dh.Length >= 10 ? dh.Substring(8, 2) + dh.Substring(5, 2) + dh.Substring(0, 4) : "";
        }

        private static string Hora(string dh)
        {
            return dh.Length >= 16 ? dh.Substring(11, 2) + dh.Substring(14, 2) : "";
        }
    }
}
