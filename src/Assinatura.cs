using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;

namespace VelvaRix
{
    /// <summary>
    /// Signs the single element whose tag name is pTag with an enveloped XML-DSig signature, and
    /// appends the Signature element to that element's parent.
    /// </summary>
    class Assinatura
    {
        public static void Anexar(XmlDocument doc, string pTag, X509Certificate2 pCertificado)
        {
            string impressaoDigital = "";
            if (pCertificado != null)
            {
                impressaoDigital = pCertificado.Thumbprint;
            }
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            // Localiza o certificado a partir da impressão digital (thumbprint) do certificado informado
            X509Certificate2Collection objCertificadoArquivo = store.Certificates.Find(X509FindType.FindByThumbprint, impressaoDigital, false);
            if (objCertificadoArquivo.Count == 0)
            {
                throw new Exception("Certificado inválido");
            }
            // The thumbprint names one certificate, so an older one with the same subject is not used.
            X509Certificate2 x509 = objCertificadoArquivo[0];
            doc.PreserveWhitespace = false;

            // The tag must occur exactly once. Zero or several matches throw before any signing,
            // so the document is not changed.
            int qtd = doc.GetElementsByTagName(pTag).Count;
            if (qtd == 0)
            {
                throw new Exception("A tag de assinatura " + pTag.Trim() + " não existe");
            }
            else if (qtd > 1)
            {
                throw new Exception("A tag de assinatura " + pTag.Trim() + " não é unica");
            }
            SignedXml signedXml = new SignedXml(doc);
            signedXml.SigningKey = pCertificado.PrivateKey;
            //Forçado pq alguns certificados dão erro no SignatureMethod
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            // Localiza o certificado instalado
            signedXml.SigningKey = x509.PrivateKey;
            
            //Recupera a referencia a ser assinada
            Reference reference = new Reference();
            // The element must carry an Id attribute. For example, Id "NFe123" gives the reference
            // "#NFe123".
            reference.Uri = "#" + doc.GetElementsByTagName(pTag)[0].Attributes["Id"].Value;
            reference.DigestMethod = SignedXml.XmlDsigSHA1Url;

            // Transforms run in the order added: enveloped-signature first, then inclusive
            // canonicalization without comments.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            XmlDsigC14NTransform t = new XmlDsigC14NTransform();
            reference.AddTransform(t);
            signedXml.AddReference(reference);

            // Cria o objeto com o certificado digital
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(x509));
            signedXml.KeyInfo = keyInfo;

            // This must come after the reference and KeyInfo are set.
            signedXml.ComputeSignature();
            // Acrescenta a assinatura digital ao documento XML
            XmlElement xmldsigSignature = signedXml.GetXml();
            // The signature becomes a sibling after the signed element, not a child of it.
            doc.GetElementsByTagName(pTag)[0].ParentNode.AppendChild(doc.ImportNode(xmldsigSignature, true));
        }
    } // class Assinatura
}
