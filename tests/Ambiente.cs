using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using VelvaRix;
using Xunit;

namespace VelvaRix.Tests
{
    [CollectionDefinition("VelvaRix")]
    public class Colecao : ICollectionFixture<Ambiente>
    {
    }

    /// <summary>
    /// What the program needs, made once for all tests in the HOME that the test command points at
    /// a fresh folder: a test certificate in Mono's store, the settings, the folder tree, and the
    /// SEFAZ stand-in on 127.0.0.1 with Servidor set to it.
    /// </summary>
    public class Ambiente : IDisposable
    {
        public readonly string Servidor;
        public readonly Sefaz.Servidor sefaz;

        public const string XsdConsSitMDFe =
            "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"http://www.portalfiscal.inf.br/mdfe\" elementFormDefault=\"qualified\">" +
            "<xs:element name=\"consSitMDFe\"><xs:complexType><xs:sequence>" +
            "<xs:element name=\"tpAmb\" type=\"xs:string\"/><xs:element name=\"xServ\" type=\"xs:string\"/>" +
            "<xs:element name=\"chMDFe\"><xs:simpleType><xs:restriction base=\"xs:string\"><xs:pattern value=\"[0-9]{44}\"/></xs:restriction></xs:simpleType></xs:element>" +
            "</xs:sequence><xs:attribute name=\"versao\" type=\"xs:string\" use=\"required\"/></xs:complexType></xs:element></xs:schema>";

        public Ambiente()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            // Never the user's own registry and certificate store: the test command gives a fresh HOME.
            Assert.False(Directory.Exists(Path.Combine(home, ".mono")), "HOME must be a fresh folder (see README)");

            X509Certificate2 certificado = null;
            for (int tentativa = 0; certificado == null || !certificado.HasPrivateKey; tentativa++)
            {
                // Mono does not load some keys from its store (a key number with a leading zero byte):
                // such a test key is made anew.
                Assert.True(tentativa < 10, "no test key that Mono loads");
                if (Directory.Exists(Path.Combine(home, ".config/.mono"))) Directory.Delete(Path.Combine(home, ".config/.mono"), true);
                Executar("openssl", "req -x509 -newkey rsa:2048 -keyout k.pem -out c.pem -days 30 -nodes -subj \"/CN=EMPRESA TESTE:12345678000195\"", home);
                InstalarCertificado("c", home);
                Executar("ln", "-s My .config/.mono/certs/MY", home);

                X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                certificado = store.Certificates[0];
            }
            Config.certificado = certificado;
            Config.drive = Path.Combine(home, "drive") + "/";

            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            Servidor = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            sefaz = Sefaz.Servidor.Iniciar(Servidor + "/");
            Config.servidor = Servidor;

            Config.Configuracao();
            File.WriteAllText(Config.path("MDFe\\SCHEMA\\consSitMDFe_v3.00.xsd"), XsdConsSitMDFe);
        }

        public void Dispose()
        {
            sefaz.Parar();
        }

        public static void Executar(string programa, string argumentos, string pasta)
        {
            ProcessStartInfo info = new ProcessStartInfo(programa, argumentos);
            info.WorkingDirectory = pasta;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process p = Process.Start(info);
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, programa + " " + argumentos);
        }

        /// <summary>Puts the certificate nome.pem, with the key k.pem, into the user's store in a form that Mono reads.</summary>
        public static void InstalarCertificado(string nome, string home)
        {
            Executar("openssl", "pkcs12 -export -macalg sha1 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -in " + nome + ".pem -inkey k.pem -out " + nome + ".pfx -passout pass:teste", home);
            Executar("certmgr", "-add -c -p teste My " + nome + ".pfx", home);
        }

        /// <summary>Runs acao and gives resposta to each window that it opens (a MessageBox); tells whether one opened.</summary>
        public static bool Responder(Action acao, DialogResult resposta)
        {
            ArrayList abertos = new ArrayList(Application.OpenForms);
            bool respondeu = false;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 300;
            timer.Tick += (s, e) =>
            {
                foreach (Form f in new ArrayList(Application.OpenForms))
                {
                    if (!abertos.Contains(f))
                    {
                        respondeu = true;
                        f.DialogResult = resposta;
                    }
                }
            };
            timer.Start();
            acao();
            timer.Stop();
            return respondeu;
        }

        /// <summary>Writes an input file where the ERP drops it.</summary>
        public static void Gravar(string relativo, string xml)
        {
            File.WriteAllText(Config.path(relativo), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + xml);
        }

        /// <summary>The fields of a result file RT(n).TXT, each value without its padding.</summary>
        public static Dictionary<string, string> RT(string relativo)
        {
            Dictionary<string, string> campos = new Dictionary<string, string>();
            foreach (string linha in File.ReadAllLines(Config.path(relativo), Encoding.GetEncoding("ISO-8859-1")))
            {
                int i = linha.IndexOf('=');
                campos[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).TrimEnd();
            }
            return campos;
        }
    }
}
