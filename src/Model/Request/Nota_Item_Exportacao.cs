/*
 * Holds one export entry. Add copies each value only when it is non-empty or non-zero, so the
 * fields it skips stay null.
 */
using System;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Item_Exportacao
    {

        public string nDraw { get; set; }

        public string nRE { get; set; }

        public string chNFe { get; set; }

        public decimal? qExport { get; set; }

        public void Add(string pnDraw, string pnRE, string pchNFe, decimal pqExport)
        {
            if (!String.IsNullOrEmpty(pnDraw))
                this.nDraw = pnDraw;

            if (!String.IsNullOrEmpty(pnRE))
                this.nRE = pnRE;

            if (!String.IsNullOrEmpty(pchNFe))
                this.chNFe = pchNFe;

            // A zero pqExport leaves qExport null, or at an earlier value, rather than setting 0.
            if (pqExport != 0)
                this.qExport = pqExport;
        }
    }
}
