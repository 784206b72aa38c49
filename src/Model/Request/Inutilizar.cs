/*
 * Request to void a number range. The bounds are longs and serie is an int, while Parametros holds
 * the numbers as ints and the series as a string.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Inutilizar
    {
        public int ano { get; set; }
        public string CNPJ { get; set; }
        public long nNFFin { get; set; }
        public long nNFIni { get; set; }
        public int serie { get; set; }
        public string xJust { get; set; }
        public string DevolveXml { get; set; }
        public byte tpAmb { get; set; }

    }
}
