/*
 * Holds one NF reference made of cUF, AAMM, CNPJ, mod, serie and nNF. Add copies only the values
 * that are supplied.
 */
using System;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Referencia_NF
    {

        public string cUF { get; set; }
        
        public string AAMM { get; set; }
        
        public string CNPJ { get; set; }
        
        public string mod { get; set; }

        public int serie { get; set; }

        public long? nNF { get; set; }

        public void Add(string pcUF, string pAAMM, string pCNPJ, string pmod, int pserie, long pnNF)
        {

            if (!String.IsNullOrEmpty(pcUF))
                cUF = pcUF;

            if (!String.IsNullOrEmpty(pAAMM))
                AAMM = pAAMM;

            if (!String.IsNullOrEmpty(pCNPJ))
                CNPJ = pCNPJ;

            if (!String.IsNullOrEmpty(pmod))
                mod = pmod;

            // serie is assigned every time, so a 0 overwrites an earlier serie.
            serie = pserie;

            // A zero pnNF leaves nNF null, or at its earlier value.
            if (pnNF != 0)
                nNF = pnNF;

        }
    }
}
