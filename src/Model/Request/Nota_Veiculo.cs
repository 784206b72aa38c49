/*
 * Holds placa, UF and RNTC. Unlike the other Add methods, this Add assigns all three as given,
 * nulls and empty strings included.
 */
namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Veiculo
    {
        public string placa { get; set; }

        public string UF { get; set; }

        public string RNTC { get; set; }

        public void Add(string placa, string UF, string RNTC)
        {
            this.placa = placa;
            this.UF = UF;
            this.RNTC = RNTC;
        }
    }
}
