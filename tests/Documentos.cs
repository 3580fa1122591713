namespace VelvaRix.Tests
{
    /// <summary>The smallest XML files of each kind that the ERP drops, for the tests.</summary>
    static class Documentos
    {
        public const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
        public const string NsMDFe = "http://www.portalfiscal.inf.br/mdfe";

        // 44 digits: cUF, AAMM, CNPJ, modelo, série, número, tpEmis, código, DV
        public static string Chave(string modelo, int numero)
        {
            // Layout traced for Chave("58", 1): the fixed prefix gives 20 digits (cUF 35, AAMM
            // 2612, CNPJ 12345678000195), then "58", series "001", number "000000001", tpEmis "1",
            // code "00000001" and check digit "0", for 44 in all. The check digit is a fixed 0,
            // not calculated.
            return "35261212345678000195" + modelo + "001" + numero.ToString("D9") + "1" + numero.ToString("D8") + "0";
        }

        public static string MDFe(string chave, string cUF = "35")
        {
            return "<MDFe xmlns=\"" + NsMDFe + "\"><infMDFe Id=\"MDFe" + chave + "\" versao=\"3.00\"><ide><cUF>" + cUF +
                "</cUF><tpAmb>2</tpAmb><tpEmis>1</tpEmis></ide></infMDFe></MDFe>";
        }

        public static string NFe(string chave, string supl = "")
        {
            // mod is read from characters 20–21 of the key, which hold the modelo passed to Chave.
            // supl is appended after infNFe, inside NFe.
            return "<NFe xmlns=\"" + NsNFe + "\"><infNFe Id=\"NFe" + chave + "\" versao=\"4.00\"><ide><cUF>35</cUF><mod>" + chave.Substring(20, 2) +
                "</mod><tpAmb>2</tpAmb><tpEmis>1</tpEmis></ide></infNFe>" + supl + "</NFe>";
        }

        public static string ConsSit(string tipo, string chave)
        {
            return "<consSit" + tipo + " xmlns=\"" + (tipo == "MDFe" ? NsMDFe : NsNFe) + "\" versao=\"" + (tipo == "MDFe" ? "3.00" : "4.00") +
                "\"><tpAmb>2</tpAmb><xServ>CONSULTAR</xServ><ch" + tipo + ">" + chave + "</ch" + tipo + "></consSit" + tipo + ">";
        }

        private static string InfEvento(string tipo, string chave, string tpEvento)
        {
            // The Id is "ID" + tpEvento + key + "01", in step with nSeqEvento 1. dhEvento is a
            // fixed instant, not the time of the test.
            return "<infEvento Id=\"ID" + tpEvento + chave + "01\"><cOrgao>35</cOrgao><tpAmb>2</tpAmb><CNPJ>12345678000195</CNPJ><ch" + tipo + ">" + chave +
                "</ch" + tipo + "><dhEvento>2026-12-13T10:00:00-03:00</dhEvento><tpEvento>" + tpEvento + "</tpEvento><nSeqEvento>1</nSeqEvento>" +
                "<detEvento><xJust>Teste do evento</xJust></detEvento></infEvento>";
        }

        public static string EventoMDFe(string chave, string tpEvento)
        {
            return "<eventoMDFe xmlns=\"" + NsMDFe + "\" versao=\"3.00\">" + InfEvento("MDFe", chave, tpEvento) + "</eventoMDFe>";
        }

        public static string EnvEvento(string chave, string tpEvento)
        {
            return "<envEvento xmlns=\"" + NsNFe + "\" versao=\"1.00\"><idLote>1</idLote><evento versao=\"1.00\">" + InfEvento("NFe", chave, tpEvento) + "</evento></envEvento>";
        }

        public static string InutNFe(int numero)
        {
            // The number goes into the fixed-width Id as two digits, so only 0–99 keep the Id's
            // length. nNFIni and nNFFin carry the plain number.
            return "<inutNFe xmlns=\"" + NsNFe + "\" versao=\"4.00\"><infInut Id=\"ID352612345678000195550010000000" + numero.ToString("D2") + "0000000" + numero.ToString("D2") +
                "\"><tpAmb>2</tpAmb><xServ>INUTILIZAR</xServ><cUF>35</cUF><ano>26</ano><CNPJ>12345678000195</CNPJ><mod>55</mod><serie>1</serie><nNFIni>" + numero +
                "</nNFIni><nNFFin>" + numero + "</nNFFin><xJust>Teste de inutilizacao</xJust></infInut></inutNFe>";
        }
    }
}
