/*
 * Hands each NFC-e job to the NFe method of the same name, with the folder "NFC" and the NFC-e web
 * service. Files are read and written under NFC, and VerificaRetorno only finds work after
 * VerificaSaida has left receipt queries in NFC\TEMP.
 */
namespace VelvaRix
{
    /// <summary>
    /// The NFC-e jobs: NFe's code with the folder NFC and the NFC-e web services.
    /// </summary>
    class NFCe
    {
        public static void VerificaSaida()
        {
            NFe.VerificaSaida("NFC", Transmissao.Servico.NFCe);
        }

        public static void VerificaRetorno()
        {
            NFe.VerificaRetorno("NFC", Transmissao.Servico.NFCe);
        }

        public static void VerificaCancelamento()
        {
            NFe.VerificaCancelamento("NFC", Transmissao.Servico.NFCe);
        }

        public static void VerificaInutilizacao()
        {
            NFe.VerificaInutilizacao("NFC", Transmissao.Servico.NFCe);
        }

        public static void VerificaConsulta()
        {
            NFe.VerificaConsulta("NFC", Transmissao.Servico.NFCe);
        }

        public static void VerificaConsultaBusca()
        {
            NFe.VerificaConsultaBusca("NFC", Transmissao.Servico.NFCe);
        }

        public static void VerificaValidacao()
        {
            // No service is passed, because validation signs and checks the note without sending
            // anything.
            NFe.VerificaValidacao("NFC");
        }

        public static void VerificaCartaCorrecao()
        {
            NFe.VerificaCartaCorrecao("NFC", Transmissao.Servico.NFCe);
        }
    }
}
