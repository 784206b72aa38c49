/*
 * Correction-letter event request; it has the same shape as Cancelar, with xCorrecao and xCondUso
 * in place of xJust.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class CartaCorrecao
    {
        public string chNFe { get; set; }
        public string dhEvento { get; set; }
        public string xCorrecao { get; set; }
        public string xCondUso { get; set; }
        public string tpEvento { get; set; }
        public string versao { get; set; }
        public int tpAmb { get; set; }

    }
}
