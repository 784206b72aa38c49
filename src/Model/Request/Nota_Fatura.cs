/*
 * Invoice totals held as nullable decimals, so they stay null until Add succeeds.
 */
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Fatura
    {
        [DataMember(EmitDefaultValue = false)]
        public string nFat { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vOrig { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vDesc { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal? vLiq { get; set; }

        public bool Add(string pnFat, decimal pvOrig, decimal pvDesc, decimal pvLiq)
        {
            // The check uses the sum, not each value: 0, 0, 0 is rejected, and so is 100, -100, 0,
            // leaving all fields unchanged.
            if ((pvOrig + pvDesc + pvLiq) == 0) return false;
            nFat = pnFat;
            vOrig = pvOrig;
            vDesc = pvDesc;
            vLiq = pvLiq;
            return true;
        }
    }
}
