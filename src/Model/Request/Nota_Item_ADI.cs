/*
 * Holds an nAdicao entry with its sequence, cFabricante, vDescDI and nDraw. All five fields are
 * filled by one Add call, which does nothing without an nAdicao.
 */
using System;
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Item_ADI
    {

        [DataMember(EmitDefaultValue = false)]
        public string nAdicao { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int nSeqAdic { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string cFabricante { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public decimal? vDescDI { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int nDraw { get; set; }

        public void Add(string pnAdicao, int pnSeqAdic, string pcFabricante, decimal pvDescDI, int pnDraw)
        {

            // A null or empty pnAdicao skips every assignment, so all fields keep their earlier
            // values.
            if (String.IsNullOrEmpty(pnAdicao))
                return;

            // Only nAdicao is trimmed. pcFabricante is stored as given.
            this.nAdicao = pnAdicao.Trim();
            this.nSeqAdic = pnSeqAdic;
            this.cFabricante = pcFabricante;
            this.vDescDI = pvDescDI;
            this.nDraw = pnDraw;
        }
    }
}
