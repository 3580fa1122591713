// Stand-in for System.Security.Cryptography.X509Certificates.X509Certificate2UI, whose SelectFromCollection
// and DisplayCertificate throw NotImplementedException under Mono. VelvaRix.csproj compiles it in only off
// Windows; in namespace VelvaRix it takes the place of the framework's class for Config.
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace VelvaRix
{
    static class X509Certificate2UI
    {
        /// <summary>
        /// Lists the subjects of the collection in a small dialog and gives back the one chosen, or an
        /// empty collection when the dialog is cancelled.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            Form f = new Form();
            f.Text = title;
            f.Width = 500;
            ListBox lista = new ListBox();
            lista.Dock = DockStyle.Fill;
            foreach (X509Certificate2 c in certificates) lista.Items.Add(c.Subject);
            lista.DoubleClick += (s, e) => { f.DialogResult = DialogResult.OK; };
            Button ok = new Button();
            ok.Text = "Ok";
            ok.Dock = DockStyle.Bottom;
            ok.DialogResult = DialogResult.OK;
            Label texto = new Label();
            texto.Text = message;
            texto.Dock = DockStyle.Top;
            f.Controls.Add(lista);
            f.Controls.Add(texto);
            f.Controls.Add(ok);
            f.AcceptButton = ok;

            X509Certificate2Collection escolhidos = new X509Certificate2Collection();
            if (f.ShowDialog() == DialogResult.OK && lista.SelectedIndex >= 0)
            {
                escolhidos.Add(certificates[lista.SelectedIndex]);
            }
            f.Dispose();
            return escolhidos;
        }

        /// <summary>
        /// Shows the certificate's subject, issuer, serial number and validity.
        /// </summary>
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            MessageBox.Show("Titular: " + certificate.Subject +
                "\nEmissor: " + certificate.Issuer +
                "\nNúmero de série: " + certificate.SerialNumber +
                "\nValidade: " + certificate.NotBefore + " a " + certificate.NotAfter, "Certificado");
        }
    }
}
