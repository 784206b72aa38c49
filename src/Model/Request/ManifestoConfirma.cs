/*
 * Manifest-confirmation event request; it has the same fields as Cancelar plus the recipient's
 * CNPJDest.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class ManifestoConfirma
    {
        public string chNFe { get; set; }
        public string dhEvento { get; set; }
        public string xJust { get; set; }
        public string tpEvento { get; set; }
        public string versao { get; set; }
        public int tpAmb { get; set; }
        public string CNPJDest { get; set; }

    }
}
