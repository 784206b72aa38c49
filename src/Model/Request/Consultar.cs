/*
 * Query request for a note by number, series and CNPJ. The DevolveXml and GeraDanfe* flags are
 * strings here, not bools.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Consultar
    {
        public long nNF { get; set; }
        public string serie { get; set; }
        public string CNPJ { get; set; }
        public string DevolveXml { get; set; }
        public string GeraDanfe { get; set; }
        public string xversao { get; set; }
        public byte tpAmb { get; set; }
        public byte tpDanfe { get; set; }
        public string GeraDanfeHTML { get; set; }

    }
}
