/*
 * Runs the MDF-e exchange with the tax web service by polling folders under
 * Config.path("MDFe\\..."). Each public method picks only the first XML file in its folder,
 * processes it, and reports the outcome through Main.CriarArquivoRetorno as an RT<number>.TXT file
 * under a RETORNO folder, where the number comes from the input file name. Submission takes two
 * calls in order. VerificaRecepcaoMDFE signs and sends a lot, keeps the signed manifest in
 * ENVIADOS and leaves a receipt query in TEMP. VerificaRetorno sends that query until the batch is
 * processed, then joins the saved manifest with its protocol. Validation, status query,
 * cancellation and closing each take a single call, and all methods read the certificate,
 * environment and state from Config.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text;

namespace VelvaRix
{
    /// <summary>
    /// Has no fields of its own. The methods hand work to each other only through files on disk and
    /// through the Config values they read, plus the lot counter that the first submission step
    /// increments.
    /// </summary>
    class MDFe
    {
        /// <summary>
        /// First step of a submission: signs the first manifest in TRANSMITIR, sends it as a lot,
        /// and on status 103 leaves a consReciMDFe query in TEMP for VerificaRetorno. Rejections
        /// write 997 or 998 and exceptions write 995, all to TRANSMITIR\RETORNO.
        /// </summary>
        public static void VerificaRecepcaoMDFE()
        {
            // Only arqEntrada[0] is handled per call; any other files in the folder wait for later
            // calls.
            string[] arqEntrada = Directory.GetFiles(Config.path("MDFe\\TRANSMITIR"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            // The lazy digit group must be followed by a dot, so
            // "...\MDFe\TRANSMITIR\MDFE0042.xml" gives "0042". The folder "MDFe" does not match
            // because the pattern is case-sensitive. A name with no match makes Result throw here,
            // before the try block, so the exception reaches the caller.
            string filenameAux = Regex.Match(nArqOrigem, "MDFE(\\d*?)\\.").Result("$1");
            XmlDocument xDoc = null;

            try
            {
                // The same certificate object signs the manifest and is later handed to the
                // transport.
                X509Certificate2 oX509 = Config.certificado;

                xDoc = Main.CarregaXML(nArqOrigem);                

                // adiciona a assinatura digital no XML
                Assinatura.Anexar(xDoc, "infMDFe", oX509);
                // Set after signing and before saving so the writer keeps the signed content byte
                // for byte. Reformatted whitespace inside infMDFe would no longer match the
                // signature.
                xDoc.PreserveWhitespace = true;
                // This signed copy at ENVIADOS\MDFE<n>.xml is what VerificaRetorno loads by the
                // same number to build the mdfeProc file. Renaming it here breaks that second
                // step.
                xDoc.Save(Config.path("MDFe\\ENVIADOS\\MDFE" + filenameAux + ".xml"));                
                // The counter moves before validation and sending, so a lot number is used up even
                // when the file is then rejected or an exception follows.
                Config.ultimoLote++;
                // The manifest's own version is reused on every envelope this method builds:
                // enviMDFe, retEnviMDFe and consReciMDFe.
                string versao = xDoc.GetElementsByTagName("infMDFe")[0].Attributes["versao"].Value;
                // OuterXml of the first MDFe element, which now includes the signature added
                // above.
                string mdfe = xDoc.GetElementsByTagName("MDFe")[0].OuterXml;
                XmlDocument xmldocenvi = new XmlDocument();
                // The lot id is padded to 15 digits: ultimoLote 42 becomes "000000000000042". The
                // envelope is built as text around the signed MDFe markup.
                xmldocenvi.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><enviMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + versao + "\"><idLote>" + Convert.ToString(Config.ultimoLote).PadLeft(15, '0') + "</idLote>" + mdfe + "</enviMDFe>");
                
                Validacao oVal = new Validacao();
                // Validation runs on the signed document. On failure a 997 result is written and
                // the input file is deleted, so it is not signed and sent again on every pass.
                if (!oVal.validaXML(xDoc, "MDFe"))
                {
                    Main.CriarArquivoRetorno("997", "", "", "", "", "", "Erro de validação do arquivo XML", "", "", "MDFe\\TRANSMITIR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                    File.Delete(nArqOrigem);
                    // The message box is shown after the result file is written and the input
                    // deleted. It holds this thread until the user closes it.
                    MessageBox.Show(oVal.getMessage());
                    return;
                }

                // RECEPCAO is the lot submission service; the transport is given the enviMDFe
                // envelope, not the bare signed document.
                Transmissao transmissao = new Transmissao();
                transmissao.servico = Transmissao.Servico.MDFe;
                transmissao.ambiente = Config.ambiente;
                transmissao.tarefa = Transmissao.Tarefa.RECEPCAO;
                transmissao.uf = Config.estado;

                transmissao.certificado = oX509;

                transmissao.document = xmldocenvi;

                // The returned node's children are rewrapped below, so a null result raises an
                // exception here that ends in the 995 branch.
                XmlNode resultadoXML = transmissao.executar();

                XmlDocument xmldocresposta = new XmlDocument();
                // Wrapping the returned InnerXml in retEnviMDFe gives one document in which cStat,
                // xMotivo and nRec can be found by tag name in document order.
                xmldocresposta.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><retEnviMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + versao + "\">" + resultadoXML.InnerXml + "</retEnviMDFe>");
                xmldocresposta.PreserveWhitespace = true;
                // The raw response is kept as ENVIADOS\RESP-MDF<n>.xml, whatever its status.
                xmldocresposta.Save(Config.path("MDFe\\ENVIADOS\\RESP-MDF" + filenameAux + ".xml"));

                // Any status but 103 (lote recebido) rejects the lot and ends processing here with a
                // 998 result. No receipt query is queued and the input file is deleted.
                string cStat = xmldocresposta.GetElementsByTagName("cStat")[0].InnerText;
                if (cStat != "103")
                {
                    string xMotivo = xmldocresposta.GetElementsByTagName("xMotivo")[0].InnerText;
                    Main.CriarArquivoRetorno("998", "", "", "", "",
                        cStat,
                        xMotivo,
                        "", "", "MDFe\\TRANSMITIR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                    File.Delete(nArqOrigem);
                    return;
                }

                // nRec is the receipt number; it is the only value from this response that the
                // receipt query needs.
                string nRec = xmldocresposta.GetElementsByTagName("nRec")[0].InnerText;

                XmlDocument xmldocretorno = new XmlDocument();
                // tpAmb is "1" when Config.ambiente is PRODUCAO and "2" for any other environment.
                xmldocretorno.LoadXml(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                    "<consReciMDFe versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/mdfe\">" +
                    "<tpAmb xmlns=\"http://www.portalfiscal.inf.br/mdfe\">" + (Config.ambiente == Transmissao.Ambiente.PRODUCAO ? "1" : "2") + "</tpAmb>" +
                    "<nRec xmlns=\"http://www.portalfiscal.inf.br/mdfe\">" + nRec + "</nRec>" +
                    "</consReciMDFe>"
                    );

                xmldocretorno.PreserveWhitespace = true;

                // The query is saved under MDFe\TEMP, where VerificaRetorno looks for work. Its
                // name "solicitacao-MDF123.xml" still matches that method's "MDF(\d*?)\." pattern,
                // so the number 123 carries over. Any old file of the same name is deleted first.
                File.Delete(Config.path("MDFe\\TEMP\\solicitacao-MDF" + filenameAux + ".xml"));
                xmldocretorno.Save(Config.path("MDFe\\TEMP\\solicitacao-MDF" + filenameAux + ".xml"));

                // Deletar o Arquivo de Envio
                File.Delete(nArqOrigem);
            }
            catch (Exception ex)
            {
                // Every exception lands here as 995 with "SEM COMUNICACAO", including load,
                // signing and parsing errors, not only failures of communication.
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", "MDFe\\TRANSMITIR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                // The input is deleted only when it was loaded and its first tpEmis is "1".
                // Otherwise, including when loading failed, the file stays in TRANSMITIR and is
                // tried again on the next call.
                if (xDoc != null && xDoc.GetElementsByTagName("tpEmis")[0].InnerText == "1") File.Delete(nArqOrigem);
            }
        }

        /// <summary>
        /// Second step of a submission: sends the saved receipt query from MDFe\TEMP and turns the
        /// answer into a result file and, when authorized, an mdfeProc file.
        /// </summary>
        public static void VerificaRetorno()
        {
            // The folder is filled by VerificaRecepcaoMDFE; only the first query file is sent per
            // call.
            string[] arqEntrada = Directory.GetFiles(Config.path("MDFe\\TEMP"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            // "MDF" also occurs in the folder name "MDFe", but there the next character is "e" and
            // not a digit or dot, so that spot fails. "solicitacao-MDF0042.xml" then gives "0042".
            string filenameAux = Regex.Match(nArqOrigem, "MDF(\\d*?)\\.").Result("$1");
            try
            {
                XmlDocument xmldoc = Main.CarregaXML(nArqOrigem);

                Validacao oVal = new Validacao();
                // A failed validation here only shows the message. The query is still sent.
                if (!oVal.validaXML(xmldoc, "MDFe"))
                {
                    MessageBox.Show(oVal.getMessage());
                }

                // The version on consReciMDFe is the one copied from the manifest in the first
                // step, so the response and mdfeProc use the same version.
                string versao = xmldoc.GetElementsByTagName("consReciMDFe")[0].Attributes["versao"].Value;

                Transmissao transmissao = new Transmissao();
                transmissao.servico = Transmissao.Servico.MDFe;
                transmissao.ambiente = Config.ambiente;
                transmissao.tarefa = Transmissao.Tarefa.RETRECEPCAO;
                transmissao.uf = Config.estado;
                transmissao.certificado = Config.certificado;

                transmissao.document = xmldoc;

                XmlNode resultadoXML = transmissao.executar();

                XmlDocument xmldocresposta = new XmlDocument();
                xmldocresposta.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><retEnviMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + versao + "\">" + resultadoXML.InnerXml + "</retEnviMDFe>");
                xmldocresposta.PreserveWhitespace = true;

                // The first cStat in document order is the batch status; a protocol status, if
                // present, comes later.
                string cStat = xmldocresposta.GetElementsByTagName("cStat")[0].InnerText;
                // Lote em processamento, não está pronto para consulta
                if (cStat == "105")
                {
                    // 105 means the batch is still being processed. The query stays in TEMP and is
                    // sent again on a later pass. The six-second pause holds the polling thread
                    // before it returns.
                    Thread.Sleep(6000);
                    return;
                }

                // File.Move throws when the destination exists, so any earlier copy with this
                // number is deleted first. File.Delete does nothing when the file is absent.
                File.Delete(Config.path("MDFe\\ENVIADOS\\RETRECEPCAO-MDF" + filenameAux + ".xml"));
                // The query file is moved out of TEMP into ENVIADOS, so the next poll does not
                // find it again.
                File.Move(nArqOrigem, Config.path("MDFe\\ENVIADOS\\RETRECEPCAO-MDF" + filenameAux + ".xml"));

                // Any batch status other than 104 is final. The query has already left TEMP, so a
                // 998 is written and nothing is retried.
                if (cStat != "104")
                {
                    string xMotivo = xmldocresposta.GetElementsByTagName("xMotivo")[0].InnerText;
                    Main.CriarArquivoRetorno("998", "", "", "", "",
                        cStat,
                        xMotivo,
                        "", "", "MDFe\\TRANSMITIR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                    return;
                }

                // Lote processado
                string cStatLote = xmldocresposta.GetElementsByTagName("cStat")[1].InnerText;

                // Se o lote foi processado sem erros de validação (passo 1 e 2)
                if (cStatLote == "100" ||
                    cStatLote == "110" ||
                    cStatLote == "301" ||
                    cStatLote == "302"
                    )
                {
                    // cria arquivo de retorno(txt) para o ACBR
                    string dhRec = xmldocresposta.GetElementsByTagName("dhRecbto")[0].InnerText;
                    // dhRecbto is read by position as "YYYY-MM-DDThh:mm", giving DtReceb
                    // "DDMMYYYY" and nHora "hhmm". A shorter value throws and ends as 995.
                    string Dia = dhRec.Substring(8, 2);
                    string Mes = dhRec.Substring(5, 2);
                    string Ano = dhRec.Substring(0, 4);
                    string DtReceb = Dia + Mes + Ano;
                    string nHora = dhRec.Substring(11, 2) + dhRec.Substring(14, 2);
                    string cMDFe = xmldocresposta.GetElementsByTagName("chMDFe")[0].InnerText;
                    string nProt = xmldocresposta.GetElementsByTagName("nProt")[0].InnerText;

                    // cMsg and xMsg are optional in the response and fall back to empty strings.
                    string cMsg = xmldocresposta.GetElementsByTagName("cMsg").Count > 0 ? xmldocresposta.GetElementsByTagName("cMsg")[0].InnerText : "";
                    string xMsg = xmldocresposta.GetElementsByTagName("xMsg").Count > 0 ? xmldocresposta.GetElementsByTagName("xMsg")[0].InnerText : "";
                    
                    // cStatLote is the second cStat, the protocol status. For 100 the result is
                    // 000 with empty status and reason. For 110, 301 and 302 the result is 998
                    // carrying the code and the second xMotivo, and the mdfeProc file is still
                    // written.
                    string cStatRetorno = cStatLote == "100" ? "" : cStatLote;
                    string xMotivoRetorno = cStatLote == "100" ? "" : xmldocresposta.GetElementsByTagName("xMotivo")[1].InnerText;

                    Main.CriarArquivoRetorno(cStatLote == "100" ? "000" : "998", cMDFe, nProt, DtReceb, nHora,
                        cStatRetorno,
                        xMotivoRetorno,
                        cMsg, xMsg, "MDFe\\TRANSMITIR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");

                    // The mdfeProc shell is built as text so it carries the namespace and version.
                    // Its two children are imported below.
                    XmlDocument xmldocnpp = new XmlDocument();
                    xmldocnpp.LoadXml(
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                            "<mdfeProc versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/mdfe\">" +
                            "</mdfeProc>");

                    XmlNode mdfeProc = xmldocnpp.GetElementsByTagName("mdfeProc")[0];

                    //Importa a MDFe enviada
                    XmlDocument xDocAux = Main.CarregaXML(Config.path("MDFe\\ENVIADOS\\MDFE" + filenameAux + ".xml"));
                    // Loads the signed manifest saved by VerificaRecepcaoMDFE for this same
                    // number. If that file is missing, an exception is raised and ends as 995.
                    mdfeProc.AppendChild(xmldocnpp.ImportNode(xDocAux.DocumentElement, true));

                    // ImportNode copies protMDFe into xmldocnpp; nodes from another document
                    // cannot be appended directly.
                    mdfeProc.AppendChild(xmldocnpp.ImportNode(xmldocresposta.GetElementsByTagName("protMDFe")[0], true));

                    oVal.validaXML(xmldocnpp, "MDFe");

                    xmldocnpp.PreserveWhitespace = true;

                    // Grava o arquivo com codificação UTF-8 e sem caracterer BOM no início
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = false;
                    // UTF8Encoding com parametro false
                    settings.Encoding = new UTF8Encoding(false);
                    // The finished file goes to ENVIADOS\NP<n>.xml, with no indentation and no
                    // byte order mark.
                    System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(Config.path("MDFe\\ENVIADOS\\NP" + filenameAux + ".xml"), settings);
                    xmldocnpp.Save(writer);
                    writer.Close();
                }
                else
                {
                    // Protocol statuses outside the accepted list become 998 with that status and
                    // its reason. No mdfeProc is written.
                    string dhRec = xmldocresposta.GetElementsByTagName("dhRecbto")[0].InnerText;
                    string Dia = dhRec.Substring(8, 2);
                    string Mes = dhRec.Substring(5, 2);
                    string Ano = dhRec.Substring(0, 4);
                    string DtReceb = Dia + Mes + Ano;
                    string nHora = dhRec.Substring(11, 2) + dhRec.Substring(14, 2);

                    // The protocol number is taken only when exactly one nProt element exists;
                    // otherwise it is left empty.
                    string nProt = (xmldocresposta.GetElementsByTagName("nProt").Count == 1 ? xmldocresposta.GetElementsByTagName("nProt")[0].InnerText : "");
                    string cMDFe = xmldocresposta.GetElementsByTagName("chMDFe")[0].InnerText;

                    string cStatProt = xmldocresposta.GetElementsByTagName("cStat")[1].InnerText;

                    string xMotivo = xmldocresposta.GetElementsByTagName("xMotivo")[1].InnerText;

                    Main.CriarArquivoRetorno("998", cMDFe, nProt, DtReceb, nHora,
                        cStatProt,
                        xMotivo,
                        "", "", "MDFe\\TRANSMITIR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                }
            }
            catch (Exception ex)
            {
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", "MDFe\\TRANSMITIR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
            }
        }
        /// <summary>
        /// Signs and validates the first file in VALIDAR without sending it. The result is 000 or
        /// 997, or 993 on an exception, in VALIDAR\RETORNO.
        /// </summary>
        public static void VerificaValidacao()
        {
            string[] arqEntrada = Directory.GetFiles(Config.path("MDFe\\VALIDAR"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            // Same pattern as in VerificaRecepcaoMDFE: "MDFE0042.xml" gives "0042". The match runs
            // outside the try block.
            string filenameAux = Regex.Match(nArqOrigem, "MDFE(\\d*?)\\.").Result("$1");
            try
            {
                XmlDocument xmldoc = Main.CarregaXML(nArqOrigem);
                // Signing happens before validation, so the validator sees the document with its
                // signature. Nothing signed is saved.
                Assinatura.Anexar(xmldoc, "infMDFe", Config.certificado);
                Validacao oVal = new Validacao();
                // On either outcome the input is deleted after the try and catch blocks, so each
                // file is checked only once.
                if (oVal.validaXML(xmldoc, "MDFe"))
                {
                    Main.CriarArquivoRetorno("000", "", "", "", "", "", "ARQUIVO VALIDO", "", "", "MDFe\\VALIDAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                }
                else
                {
                    Main.CriarArquivoRetorno("997", "", "", "", "", "", "Erro na validação do XML", "", "", "MDFe\\VALIDAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                    MessageBox.Show(oVal.getMessage());
                }
            }
            catch (Exception ex)
            {
                Main.CriarArquivoRetorno("993", "", "", "", "", "", ex.Message, "", "", "MDFe\\VALIDAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                // The message box holds the thread before the input file is deleted below.
                MessageBox.Show(ex.Message);
            }

            // Deletar o Arquivo de Envio
            File.Delete(nArqOrigem);
        }

        /// <summary>
        /// Signs and sends a cancellation event from MDFe\CANCELAR. The input name must contain
        /// "CA" followed by digits.
        /// </summary>
        public static void Cancelamento()
        {
            string[] arqEntrada = Directory.GetFiles(Config.path("MDFe\\CANCELAR"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            // "CA" in the folder "CANCELAR" is followed by "N", not digits and a dot, so that spot
            // fails. "CA0007.xml" then gives "0007". The match runs before the try block.
            string filenameAux = Regex.Match(nArqOrigem, "CA(\\d*?)\\.").Result("$1");

            try
            {
                XmlDocument xmlarq = Main.CarregaXML(nArqOrigem);
                X509Certificate2 oX509 = Config.certificado;

                // adiciona a assinatura digital no XML
                Assinatura.Anexar(xmlarq, "infEvento", oX509);

                Validacao oVal = new Validacao();
                // A validation failure is raised as an exception, so it is reported through the
                // catch below as 995 with the validator's message, and the input is deleted.
                if (!oVal.validaXML(xmlarq, "MDFe")) throw new Exception(oVal.getMessage());

                string versao = xmlarq.GetElementsByTagName("eventoMDFe")[0].Attributes["versao"].Value;
                // The event sequence number is part of every output name, such as CA<n>-<seq>.xml,
                // so each event for the same number gets its own files.
                string nSeqEvento = xmlarq.GetElementsByTagName("nSeqEvento")[0].InnerText;

                Transmissao transmissao = new Transmissao();
                transmissao.servico = Transmissao.Servico.MDFe;
                transmissao.ambiente = Config.ambiente;
                transmissao.tarefa = Transmissao.Tarefa.RECEPCAOEVENTO;
                transmissao.uf = Config.estado;

                transmissao.certificado = oX509;

                // The signed event document itself is sent; no lot envelope is built for events.
                transmissao.document = xmlarq;

                XmlNode resultadoXML = transmissao.executar();

                XmlDocument resultado = new XmlDocument();
                // The response is wrapped in retEventoMDFe. The proc file below imports that root
                // element.
                resultado.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><retEventoMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + versao + "\">" + resultadoXML.InnerXml + "</retEventoMDFe>");

                // The first cStat in the wrapped response decides the outcome; the accepted codes
                // below give 000 and any other gives 998.
                string cStat = resultado.GetElementsByTagName("cStat")[0].InnerText;
                // Se o lote foi processado sem erros de validação (passo 1 e 2)
                if (cStat == "101" ||   // Cancelamento de NF-e homologado 
                    cStat == "135" ||   // Evento registrado e vinculado a NF-e
                    cStat == "151" ||   // Cancelamento de NF-e homologado fora de prazo
                    cStat == "155"      // Cancelamento de NF-e homologado fora de prazo
                    )
                {
                    // cria arquivo de retorno(txt) para o ACBR
                    string dhRecbto = resultado.GetElementsByTagName("dhRegEvento")[0].InnerText;
                    // dhRegEvento is sliced by position as "YYYY-MM-DDThh:mm" into "DDMMYYYY" and
                    // "hhmm".
                    string Dia = dhRecbto.Substring(8, 2);
                    string Mes = dhRecbto.Substring(5, 2);
                    string Ano = dhRecbto.Substring(0, 4);
                    string DtReceb = Dia + Mes + Ano;
                    string nHora = dhRecbto.Substring(11, 2) + dhRecbto.Substring(14, 2);
                    string nProt = resultado.GetElementsByTagName("nProt")[0].InnerText;
                    string xMotivo = resultado.GetElementsByTagName("xMotivo")[0].InnerText;

                    // On success the status code is passed empty and only the protocol, date, time
                    // and reason are filled.
                    Main.CriarArquivoRetorno("000", "", nProt, DtReceb, nHora,
                                                "",
                                                xMotivo,
                                                "", "", "MDFe\\CANCELAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");

                    XmlDocument xProc = new XmlDocument();
                    xProc.LoadXml(
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                            "<procEventoMDFe versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/mdfe\">" +
                            "</procEventoMDFe>");

                    XmlNode mdfeProc = xProc.GetElementsByTagName("procEventoMDFe")[0];

                    // The proc file pairs the signed eventoMDFe with the whole retEventoMDFe
                    // wrapper built above; the first match for that tag is the wrapper's own root.
                    mdfeProc.AppendChild(xProc.ImportNode(xmlarq.GetElementsByTagName("eventoMDFe")[0], true));

                    mdfeProc.AppendChild(xProc.ImportNode(resultado.GetElementsByTagName("retEventoMDFe")[0], true));

                    oVal.validaXML(xProc, "MDFe");

                    xProc.PreserveWhitespace = true;

                    // Grava o arquivo com codificação UTF-8 e sem caracterer BOM no início
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = false;
                    // UTF8Encoding com parametro false
                    settings.Encoding = new UTF8Encoding(false);
                    // Saved as CANCELAR\XML\CP<n>-<seq>.xml, without a byte order mark.
                    System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(Config.path("MDFe\\CANCELAR\\XML\\CP" + filenameAux + "-" + nSeqEvento + ".xml"), settings);
                    xProc.Save(writer);
                    writer.Close();
                }
                else
                {
                    string xMotivo = resultado.GetElementsByTagName("xMotivo")[0].InnerText;
                    Main.CriarArquivoRetorno("998", "", "", "", "",
                        cStat,
                        xMotivo,
                        "", "", "MDFe\\CANCELAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                }
                // The signed event and the response are saved for both accepted and rejected
                // events, before the input is deleted.
                xmlarq.PreserveWhitespace = true;
                xmlarq.Save(Config.path("MDFe\\CANCELAR\\XML\\CA" + filenameAux + "-" + nSeqEvento + ".xml"));

                resultado.PreserveWhitespace = true;
                resultado.Save(Config.path("MDFe\\CANCELAR\\XML\\RET-CA" + filenameAux + "-" + nSeqEvento + ".xml"));

                // Deletar o Arquivo de Envio
                File.Delete(nArqOrigem);
            }
            catch (Exception ex)
            {
                // Any exception, including a failed validation, gives 995 and deletes the input,
                // so a failed cancellation is not retried from the same file.
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", "MDFe\\CANCELAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                File.Delete(nArqOrigem);
            }
        }

        /// <summary>
        /// Queries the status of one manifest from a consSitMDFe file in MDFe\CONSULTA.
        /// </summary>
        public static void VerificaConsulta()
        {
            string[] arqEntrada = Directory.GetFiles(Config.path("MDFe\\CONSULTA"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            // Same pattern as in VerificaRecepcaoMDFE: "MDFE0042.xml" gives "0042", and it runs
            // outside the try block.
            string filenameAux = Regex.Match(nArqOrigem, "MDFE(\\d*?)\\.").Result("$1");
            try
            {
                XmlDocument xmldoc = Main.CarregaXML(nArqOrigem);

                Validacao oVal = new Validacao();
                // Only a valid consSitMDFe is sent. An invalid one is deleted and reported as 997,
                // with the validator's message as the ninth argument.
                if (oVal.validaXML(xmldoc, "MDFe"))
                {
                    string versao = xmldoc.GetElementsByTagName("consSitMDFe")[0].Attributes["versao"].Value;

                    Transmissao transmissao = new Transmissao();
                    transmissao.servico = Transmissao.Servico.MDFe;
                    transmissao.ambiente = Config.ambiente;
                    transmissao.tarefa = Transmissao.Tarefa.CONSULTA;
                    transmissao.uf = Config.estado;
                    transmissao.certificado = Config.certificado;

                    transmissao.document = xmldoc;

                    XmlNode resultadoXML = transmissao.executar();

                    XmlDocument xmldocresposta = new XmlDocument();
                    xmldocresposta.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><retConsSitMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + versao + "\">" + resultadoXML.InnerXml + "</retConsSitMDFe>");
                    xmldocresposta.PreserveWhitespace = true;
                    // The wrapped response is kept as ENVIADOS\CONSULTA<n>.xml before its status
                    // is read.
                    xmldocresposta.Save(Config.path("MDFe\\ENVIADOS\\CONSULTA" + filenameAux + ".xml"));

                    // File.Move fails on an existing destination, so the earlier
                    // solicitacao-NF<n>.xml is deleted first.
                    File.Delete(Config.path("MDFe\\ENVIADOS\\solicitacao-NF" + filenameAux + ".xml"));
                    // After a successful call the query file is moved into ENVIADOS, which removes
                    // it from the folder being watched.
                    File.Move(nArqOrigem, Config.path("MDFe\\ENVIADOS\\solicitacao-NF" + filenameAux + ".xml"));

                    // Statuses 100, 101, 151 and 155 give 000. Unlike the event methods, the
                    // status code is passed along with the result.
                    string cStat = xmldocresposta.GetElementsByTagName("cStat")[0].InnerText;
                    // Se o lote foi processado sem erros de validação (passo 1 e 2)
                    if (cStat == "100" ||   // Autorizado o uso da NF-e
                        cStat == "101" ||   // Cancelamento de NF-e homologado 
                        cStat == "151" ||   // Cancelamento de NF-e homologado fora de prazo
                        cStat == "155"      // Cancelamento de NF-e homologado fora de prazo
                        )
                    {
                        // cria arquivo de retorno(txt) para o ACBR
                        string dhRecbto = xmldocresposta.GetElementsByTagName("dhRecbto")[0].InnerText;
                        // dhRecbto is sliced by position as "YYYY-MM-DDThh:mm" into "DDMMYYYY" and
                        // "hhmm".
                        string Dia = dhRecbto.Substring(8, 2);
                        string Mes = dhRecbto.Substring(5, 2);
                        string Ano = dhRecbto.Substring(0, 4);
                        string DtReceb = Dia + Mes + Ano;
                        string nHora = dhRecbto.Substring(11, 2) + dhRecbto.Substring(14, 2);
                        string nProt = xmldocresposta.GetElementsByTagName("nProt")[0].InnerText;
                        string cMDFe = xmldocresposta.GetElementsByTagName("chMDFe")[0].InnerText;
                        string xMotivo = xmldocresposta.GetElementsByTagName("xMotivo")[0].InnerText;
                        Main.CriarArquivoRetorno("000", cMDFe, nProt, DtReceb, nHora,
                            cStat,
                            xMotivo,
                            "", "", "MDFe\\CONSULTA\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                    }
                    else
                    {
                        // XPath does not match default-namespace elements without a prefix, so the
                        // MDF-e namespace is bound to "mdfe" for the lookups below.
                        XmlNamespaceManager ns = new XmlNamespaceManager(xmldocresposta.NameTable);
                        ns.AddNamespace("mdfe", "http://www.portalfiscal.inf.br/mdfe");
                        // The protocol fields are looked up under protMDFe and may be missing,
                        // so each one falls back to an empty string.
                        XmlNode xnProt = xmldocresposta.SelectSingleNode("//mdfe:protMDFe//mdfe:nProt", ns);
                        XmlNode xndhRecbto = xmldocresposta.SelectSingleNode("//mdfe:protMDFe//mdfe:dhRecbto", ns);
                        XmlNode xnchMDFe = xmldocresposta.SelectSingleNode("//mdfe:protMDFe//mdfe:chMDFe", ns);

                        // When protMDFe has no dhRecbto, the text is empty and the date and time
                        // fields stay empty.
                        string dhRecbto = xndhRecbto != null ? xndhRecbto.InnerText : "";
                        string Dia = dhRecbto != null && dhRecbto.Length >= 10 ? dhRecbto.Substring(8, 2) : "";
                        string Mes = dhRecbto != null && dhRecbto.Length >= 10 ? dhRecbto.Substring(5, 2) : "";
                        string Ano = dhRecbto != null && dhRecbto.Length >= 10 ? dhRecbto.Substring(0, 4) : "";
                        string DtReceb = Dia + Mes + Ano;
                        string nHora = dhRecbto != null && dhRecbto.Length >= 10 ? dhRecbto.Substring(11, 2) + dhRecbto.Substring(14, 2) : "";
                        string nProt = xnProt != null ? xnProt.InnerText : "";
                        string cMDFe = xnchMDFe != null ? xnchMDFe.InnerText : "";

                        // The first xMotivo goes with the first cStat, so the 998 carries the
                        // status that was tested.
                        string xMotivo = xmldocresposta.GetElementsByTagName("xMotivo")[0].InnerText;
                        Main.CriarArquivoRetorno("998", cMDFe, nProt, DtReceb, nHora,
                            cStat,
                            xMotivo,
                            "", "", "MDFe\\CONSULTA\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                    }
                }
                else
                {
                    // The input is deleted before the 997 file is written, so an invalid query is
                    // not tried again.
                    File.Delete(nArqOrigem);
                    Main.CriarArquivoRetorno("997", "", "", "", "", "", "Erro na validação do XML", "", oVal.getMessage(), "MDFe\\CONSULTA\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                }
            }
            catch (Exception ex)
            {
                // On an exception the query, unless it was already moved into ENVIADOS, is moved
                // into CONSULTA\RETORNO as "NF" plus the number, replacing any earlier file of that name.
                string txtFilename = Config.path("MDFe\\CONSULTA\\RETORNO\\NF" + filenameAux + ".xml");
                if (File.Exists(nArqOrigem))
                {
                    File.Delete(txtFilename);
                    File.Move(nArqOrigem, txtFilename);
                }
                // 993 is written after the move, whether or not the query file was still present.
                Main.CriarArquivoRetorno("993", "", "", "", "", "", ex.Message, "", "", "MDFe\\CONSULTA\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
            }
        }

        /// <summary>
        /// Signs and sends a closing event from MDFe\ENCERRAR. The input name must contain "EN"
        /// followed by digits. The flow matches Cancelamento, but every output goes to
        /// ENCERRAR\RETORNO.
        /// </summary>
        public static void Encerramento()
        {
            string[] arqEntrada = Directory.GetFiles(Config.path("MDFe\\ENCERRAR"), "*.xml");
            if (arqEntrada.Length == 0) return;

            string nArqOrigem = arqEntrada[0];
            // "EN" in the folder "ENCERRAR" is followed by "C", so that spot fails. "EN0005.xml"
            // then gives "0005". The match runs before the try block.
            string filenameAux = Regex.Match(nArqOrigem, "EN(\\d*?)\\.").Result("$1");

            try
            {
                XmlDocument xmlarq = Main.CarregaXML(nArqOrigem);
                X509Certificate2 oX509 = Config.certificado;

                // adiciona a assinatura digital no XML
                Assinatura.Anexar(xmlarq, "infEvento", oX509);

                Validacao oVal = new Validacao();
                // As in Cancelamento, a validation failure is raised and reported by the catch as
                // 995.
                if (!oVal.validaXML(xmlarq, "MDFe")) throw new Exception(oVal.getMessage());

                string versao = xmlarq.GetElementsByTagName("eventoMDFe")[0].Attributes["versao"].Value;
                string nSeqEvento = xmlarq.GetElementsByTagName("nSeqEvento")[0].InnerText;

                Transmissao transmissao = new Transmissao();
                transmissao.servico = Transmissao.Servico.MDFe;
                transmissao.ambiente = Config.ambiente;
                transmissao.tarefa = Transmissao.Tarefa.RECEPCAOEVENTO;
                transmissao.uf = Config.estado;

                transmissao.certificado = oX509;

                transmissao.document = xmlarq;

                // Sent as RECEPCAOEVENTO, the same event service Cancelamento uses.
                XmlNode resultadoXML = transmissao.executar();

                XmlDocument resultado = new XmlDocument();
                resultado.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><retEventoMDFe xmlns=\"http://www.portalfiscal.inf.br/mdfe\" versao=\"" + versao + "\">" + resultadoXML.InnerXml + "</retEventoMDFe>");

                // Accepted and rejected statuses are handled as in Cancelamento; only the folders
                // and file prefixes differ.
                string cStat = resultado.GetElementsByTagName("cStat")[0].InnerText;
                // Se o lote foi processado sem erros de validação (passo 1 e 2)
                if (cStat == "101" ||   // Cancelamento de NF-e homologado 
                    cStat == "135" ||   // Evento registrado e vinculado a NF-e
                    cStat == "151" ||   // Cancelamento de NF-e homologado fora de prazo
                    cStat == "155"      // Cancelamento de NF-e homologado fora de prazo
                    )
                {
                    // cria arquivo de retorno(txt) para o ACBR
                    string dhRecbto = resultado.GetElementsByTagName("dhRegEvento")[0].InnerText;
                    string Dia = dhRecbto.Substring(8, 2);
                    string Mes = dhRecbto.Substring(5, 2);
                    string Ano = dhRecbto.Substring(0, 4);
                    string DtReceb = Dia + Mes + Ano;
                    string nHora = dhRecbto.Substring(11, 2) + dhRecbto.Substring(14, 2);
                    string nProt = resultado.GetElementsByTagName("nProt")[0].InnerText;
                    string xMotivo = resultado.GetElementsByTagName("xMotivo")[0].InnerText;

                    // On success the status code is passed empty, leaving the protocol, date, time
                    // and reason.
                    Main.CriarArquivoRetorno("000", "", nProt, DtReceb, nHora,
                                                "",
                                                xMotivo,
                                                "", "", "MDFe\\ENCERRAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");

                    XmlDocument xProc = new XmlDocument();
                    xProc.LoadXml(
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                            "<procEventoMDFe versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/mdfe\">" +
                            "</procEventoMDFe>");

                    XmlNode mdfeProc = xProc.GetElementsByTagName("procEventoMDFe")[0];

                    // Pairs the signed eventoMDFe with the retEventoMDFe wrapper root, as in
                    // Cancelamento.
                    mdfeProc.AppendChild(xProc.ImportNode(xmlarq.GetElementsByTagName("eventoMDFe")[0], true));

                    mdfeProc.AppendChild(xProc.ImportNode(resultado.GetElementsByTagName("retEventoMDFe")[0], true));

                    oVal.validaXML(xProc, "MDFe");

                    xProc.PreserveWhitespace = true;

                    // Grava o arquivo com codificação UTF-8 e sem caracterer BOM no início
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = false;
                    // UTF8Encoding com parametro false
                    settings.Encoding = new UTF8Encoding(false);
                    // Saved as ENCERRAR\RETORNO\EP<n>-<seq>.xml, beside the result text file,
                    // without a byte order mark.
                    System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(Config.path("MDFe\\ENCERRAR\\RETORNO\\EP" + filenameAux + "-" + nSeqEvento + ".xml"), settings);
                    xProc.Save(writer);
                    writer.Close();
                }
                else
                {
                    string xMotivo = resultado.GetElementsByTagName("xMotivo")[0].InnerText;
                    // Rejections give 998 with the returned status and reason; no proc file is
                    // written.
                    Main.CriarArquivoRetorno("998", "", "", "", "",
                        cStat,
                        xMotivo,
                        "", "", "MDFe\\ENCERRAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                }
                // The signed event and the response are kept as EN<n>-<seq>.xml and
                // RET-EN<n>-<seq>.xml whatever the status.
                xmlarq.PreserveWhitespace = true;
                xmlarq.Save(Config.path("MDFe\\ENCERRAR\\RETORNO\\EN" + filenameAux + "-" + nSeqEvento + ".xml"));

                resultado.PreserveWhitespace = true;
                resultado.Save(Config.path("MDFe\\ENCERRAR\\RETORNO\\RET-EN" + filenameAux + "-" + nSeqEvento + ".xml"));

                // Deletar o Arquivo de Envio
                File.Delete(nArqOrigem);
            }
            catch (Exception ex)
            {
                // Any exception gives 995 and deletes the input, so this file is not sent again.
                Main.CriarArquivoRetorno("995", "", "SEM COMUNICACAO", "", "", "", ex.Message, "", "", "MDFe\\ENCERRAR\\RETORNO\\RT" + filenameAux + ".TXT", "", "");
                File.Delete(nArqOrigem);
            }
        }
    }
}
