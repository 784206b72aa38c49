/*
 * Plain request model for a cancellation event, carrying the key, event time, justification, event
 * type, version and environment.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Cancelar
    {
        public string chNFe { get; set; }
        public string dhEvento { get; set; }
        public string xJust { get; set; }
        public string tpEvento { get; set; }
        public string versao { get; set; }
        public int tpAmb { get; set; }

    }
}
