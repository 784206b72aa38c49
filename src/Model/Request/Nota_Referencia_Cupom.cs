/*
 * Holds one ECF reference. Add sets it only when nCOO is non-zero.
 */
using System;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Referencia_Cupom
    {
         public string mod { get; set; }

        public int? nECF { get; set; }

        public int? nCOO { get; set; }

        public void Add(string mod, int nECF, int nCOO)
        {
            
            // When nCOO is non-zero, mod must not be null, because it is trimmed.
            if (nCOO != 0)
            {
                this.mod = mod.Trim();
                this.nECF = nECF;
                this.nCOO = nCOO;
            }

        }
    }
}
