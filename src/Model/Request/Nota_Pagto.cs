using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Beltaro.NFe.MIDe.Model.Request
{
    /// <summary>
    /// One payment entry on the invoice, with an optional list of card details.
    /// </summary>
    public class Nota_Pagto
    {
        public Nota_Pagto()
        {
            this.CardNFCeList = new List<Nota_Pagto_Cartao>();
        }

        [DataMember(EmitDefaultValue = false)]
        // Forma de Pagamento da NF-e: 0=Pagamento à Vista;1=Pagamento a Prazo;2=Outros
        public string indPag { get; set; }

        [DataMember(EmitDefaultValue = false)]
        // Meio de Pagamento
        // 01=Dinheiro
        // 02=Cheque
        // 03=Cartão de Crédito
        // 04=Cartão de Debito
        // 05=Crédito Loja
        // 10=Vale Alimentação
        // 11=Vale Refeição
        // 12=Vale Presente
        // 13=Vale Combustível
        // 15=Boleto Bancário
        // 90=Sem Pagamento
        // 99=Outros
        public string tPag { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public decimal? vPag { get; set; }

        
        public string xPag { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<Nota_Pagto_Cartao> CardNFCeList { get; set; }

        /// <summary>
        /// A zero payment value forces indPag to "0" (cash), overriding the value passed in.
        /// Example: Add("1", "90", 0, null) stores indPag "0".
        /// </summary>
        public void Add(string pindPag, string ptPag, decimal pvPag, string xPag)
        {
            this.indPag = pindPag;
            this.tPag = ptPag;
            this.vPag = pvPag;

            if (pvPag == 0)
                this.indPag = "0";

            this.xPag = xPag;
        }
    }
}
