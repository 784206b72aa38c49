using System;

namespace Beltaro.NFe.MIDe.Model.Request
{
    /// <summary>
    /// Holds one NFP reference. Add copies each value only when it is non-empty or non-zero, so the
    /// fields it skips stay null.
    /// </summary>
    public class Nota_Referencia_NFP
    {

        public string cUF { get; set; }
        
        public string AAMM { get; set; }

        public string xCPF { get; set; }
        
        public string IE { get; set; }

        public int? mod { get; set; }

        public string serie { get; set; }

        public long? nNF { get; set; }

        /// <summary>
        /// Blank or zero arguments keep whatever an earlier Add stored, and pCPF lands in xCPF.
        /// Add("A", "", null, null, 0, "B", 0) sets only cUF and serie.
        /// </summary>
        public void Add(string pcUF, string pAAMM, string pCPF, string pIE, int pmod, string pserie, long pnNF)
        {

            if (!String.IsNullOrEmpty(pcUF))
                cUF = pcUF;

            if (!String.IsNullOrEmpty(pAAMM))
                AAMM = pAAMM;

            if (!String.IsNullOrEmpty(pCPF))
                xCPF= pCPF;

            if (!String.IsNullOrEmpty(pIE))
                IE = pIE;

            if (pmod != 0)
                mod = pmod;

            if (!String.IsNullOrEmpty(pserie))
                serie = pserie;

            if (pnNF != 0)
                nNF = pnNF;

        }
    }
}
