/*
 * One document key entry from a manifest query. Values such as vNF, dhEmi and NSU are strings,
 * while nSeqEvento and Tipo are ints.
 */
namespace Beltaro.NFe.MIDe.Model.Response
{
    public class ChavesDestinacao
    {
        public string chNFe { get; set; }
        public string CNPJ { get; set; }
        public string xNome { get; set; }
        public string IE { get; set; }
        public string dhEmi { get; set; }
        public string cSitNFe { get; set; }
        public string XML_Autorizacao { get; set; }
        public string CPF { get; set; }
        public string tpNF { get; set; }
        public string vNF { get; set; }
        public string digVal { get; set; }
        public string dhRecbto { get; set; }
        public string nProt { get; set; }
        public string dhEvento { get; set; }
        public string tpEvento { get; set; }
        public int nSeqEvento { get; set; }
        public string xEvento { get; set; }
        public int Tipo { get; set; }
        public string NSU { get; set; }
    }
}
