using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace VelvaRix
{
    /// <summary>
    /// Checks a document against the XSD files of the SCHEMA folder of its kind (NFe, NFC, MDFe).
    /// </summary>
    class Validacao
    {
        private string mensagem = "";

        /// <summary>
        /// Only the files that declare the document's root element are used, each one on its own, and
        /// the document passes when one of them accepts it. A document that no file declares passes.
        /// </summary>
        public bool validaXML(XmlDocument doc, string tipo)
        {
            mensagem = "";
            bool declarado = false;
            foreach (string arquivo in Directory.GetFiles(Config.path(tipo + "\\SCHEMA"), "*.xsd"))
            {
                XmlSchema schema;
                using (XmlReader r = XmlReader.Create(arquivo))
                {
                    schema = XmlSchema.Read(r, null);
                }
                if ((schema.TargetNamespace ?? "") != doc.DocumentElement.NamespaceURI) continue;
                bool declara = false;
                foreach (XmlSchemaObject item in schema.Items)
                {
                    declara |= item is XmlSchemaElement && ((XmlSchemaElement)item).Name == doc.DocumentElement.LocalName;
                }
                if (!declara) continue;
                declarado = true;

                string erros = "";
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas.Add(null, arquivo);
                // One line, so that the message fits in a field of the RT file.
                settings.ValidationEventHandler += (s, e) => { erros += e.Message + " "; };
                using (XmlReader leitor = XmlReader.Create(new XmlNodeReader(doc), settings))
                {
                    while (leitor.Read()) { }
                }
                if (erros == "")
                {
                    mensagem = "";
                    return true;
                }
                mensagem += erros;
            }
            return !declarado;
        }

        public string getMessage()
        {
            return mensagem;
        }
    }
}
