/*
 * Holds the header data of a fiscal note request as a flat set of mostly nullable properties, plus
 * child lists and objects for referenced notes, authorized downloaders, volumes, vehicle, items,
 * billing, installments, payments, export data and intermediary. The constructor creates every
 * child list and object up front, and InfIntermed gets its own field initializer, so a caller can
 * fill an instance by plain assignment and Add calls without null checks. Nullable scalars keep an
 * unset value apart from zero. Json.NET is the serializer in plain use, and INDPAG is kept out of
 * the JSON entirely.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Beltaro.NFe.MIDe.Model.Request
{
    // Summary:
    //     Classe das informações referentes ao cabecalho da nota
    public class Nota
    {
        /// <summary>
        /// Each child collection starts empty and each child object starts as a fresh instance.
        /// Code that appends items, or sets fields on veicTransp, DadosFat or exporta right after
        /// construction, therefore cannot hit a null reference. The setters are public, so any of
        /// these can still be replaced with null later, and code that reads them after a caller has
        /// reassigned them must check.
        /// </summary>
        public Nota()
        {
            // Stays an empty list when the note references no other note. These child members
            // carry no attribute, so Json.NET writes an unfilled list as an empty array rather
            // than leaving it out.
            NFrefList = new List<Nota_Referencia>();
            autXMLList = new List<Nota_Autorizado>();
            volList = new List<Nota_Volume>();
            // veicTransp, DadosFat and exporta are single objects, not lists. An unused one still
            // exists, with every field at its default.
            veicTransp = new Nota_Veiculo();
            // Items and payments live in separate lists. Nothing in this class ties a payment to
            // an item or checks that their sums match vNF.
            ItemNFCeList = new List<Nota_Item>();
            PagNFCeList = new List<Nota_Pagto>();
            DadosFat = new Nota_Fatura();
            DupList = new List<Nota_Fatura_Dup>();
            exporta = new Nota_Exporta();
        }

        /// <summary>
        /// JsonIgnore makes Json.NET skip INDPAG both when writing and when reading. A JSON payload
        /// cannot set it, so it only carries a value that code assigns in memory.
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string INDPAG { get; set; }

        // Summary:
        //     Informações da identificação da NF-e
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string natOp { get; set; }
        /// <summary>
        /// These DataMember attributes ask any serializer that honors EmitDefaultValue = false to
        /// drop a member left at its default. For the nullable members that default is null, so an
        /// explicit 0 still counts as a set value.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string TpDanfe { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string versao { get; set; }
        /// <summary>
        /// mod is int?, while most code fields below are byte?, so mod accepts values above 255 and
        /// the byte? fields do not. A JSON number outside 0 to 255 for a byte? member makes
        /// Json.NET fail the whole deserialization.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public int? mod { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string serie { get; set; }
        /// <summary>
        /// nNF is Int64?, so a note number above 2147483647 still fits. Null means the number was
        /// not supplied.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public Int64? nNF { get; set; }
        /// <summary>
        /// Date and time values are kept as strings, so no parsing, format check or time zone
        /// conversion happens here. Whatever text the caller sets is stored unchanged.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string dhEmi { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string dhSaiEnt { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? tpNF { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? idDest { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? tpImp { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? tpEmis { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? tpAmb { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? finNFe { get; set; }
        /// <summary>
        /// indFinal and indPres are strings, while the neighbouring indicator fields are byte?.
        /// They accept any text and are not range checked.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string indFinal { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string indPres { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string procEmi { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string verProc { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string dhCont { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xJust { get; set; }
        /// <summary>
        /// CNPJ and CPF are separate properties, and nothing stops both being filled or both being
        /// left null. The delivery and carrier pairs below work the same way.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string CNPJ { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string CPF { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? CRT { get; set; }

         [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string TIPOIDCONS { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string IDCONS { get; set; }

        // Summary:
        //     Informações do Destinatario da nota
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xNome { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? indIEDest { get; set; } 
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string IE { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string ISUF { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string email { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xLgr { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string nro { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xCpl { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xBairro { get; set; }
        /// <summary>
        /// cMun and cPais are int? codes, while xMun, UF, xPais and CEP are free strings. Nothing
        /// here checks that a code and its name agree.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public int? cMun { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xMun { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string UF { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string CEP { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public int? cPais { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xPais { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string fone { get; set; }

        // Summary:
        //     Informações de endereco de entrega
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string CNPJEntrega { get; set; }
        /// <summary>
        /// The Entrega fields are independent of the recipient address above. Nothing copies one
        /// block into the other, so a delivery address must be set field by field.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string CPFEntrega { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xLgrEntrega { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string nroEntrega { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xCplEntrega { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xBairroEntrega { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public int? cMunEntrega { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xMunEntrega { get; set; }
        /// <summary>
        /// Unlike UF in the recipient block, this name carries an x prefix, so code that maps one
        /// block onto the other must use these exact names.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xUFEntrega { get; set; }

        // Summary:
        //     Informações da transportadora
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public byte? modFrete { get; set; }
        /// <summary>
        /// The _transporta suffix keeps carrier data apart from the CNPJ, CPF, xNome, IE, xMun and
        /// UF properties of the same class. Setting the plain names does not fill the carrier
        /// block.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string CNPJ_transporta { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string CPF_transporta { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xNome_transporta { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string IE_transporta { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xEnder_transporta { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xMun_transporta { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string UF_transporta { get; set; }

        // Summary:
        //     Informações adicionais da nota
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string infCpl { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string infAdFisco { get; set; }

        // Summary:
        //     Totais da nota
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vBC { get; set; }
        /// <summary>
        /// Every total is decimal?, so amounts keep exact decimal digits and null marks a total
        /// that was not sent. This class never sums ItemNFCeList into these fields. For example,
        /// two items of 10.50 each leave vProd null until the caller sets it to 21.00.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vICMS { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vICMSDeson { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vFCPUFDest { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vICMSUFDest { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vICMSUFRemet { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vFCP { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vBCST { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vST { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vFCPST { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vFCPSTRet { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vProd { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vFrete { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vSeg { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vDesc { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vII { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vIPI { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vIPIDevol { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vPIS { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vCOFINS { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vOutro { get; set; }
        /// <summary>
        /// vNF and vTroco are single note-level values held beside the totals, not inside
        /// PagNFCeList. Change is given once per note however many payment entries there are.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vNF { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vTroco { get; set; }

        // Summary:
        //     Total de tributos
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vTotTrib { get; set; }

        // Summary:
        //     Totais dos serviços
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vServ { get; set; }
        /// <summary>
        /// The service totals form their own group. vPISServ and vCOFINSServ are not added into
        /// vPIS or vCOFINS by anything in this class.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vBCServ { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vISS { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vPISServ { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vCOFINSServ { get; set; }

        // Summary:
        //     Informações de compra
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xNEmp { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xPed { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string xCont { get; set; }

        // Summary:
        //     Valores Retidos
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vRetPIS { get; set; }
        /// <summary>
        /// Retained amounts are stored values with no computation or cross-check against vNF. A
        /// retained amount larger than the note total is accepted as is.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vRetCOFINS { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vRetCSLL { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vBCIRRF { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vIRRF { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vBCRetPrev { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public decimal? vRetPrev { get; set; }

        /// <summary>
        /// GeraDanfe and DevolveXml are plain bool rather than nullable, so an unset flag reads as
        /// false. A serializer that honors EmitDefaultValue = false would leave a false flag out of
        /// its output entirely.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public bool GeraDanfe { get; set; }

        // Summary:
        //     Lista de NF-es referenciadas
        public List<Nota_Referencia> NFrefList { get; set; }

        // Summary:
        //     Lista de CNPJ's ou CPF's com direito a download do xml/danfe
        public List<Nota_Autorizado> autXMLList { get; set; }
        /// <summary>
        /// This flag sits among the list properties, but it is a single value with the same default
        /// and omission behaviour as GeraDanfe.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public bool DevolveXml { get; set; }

        // Summary:
        //     Lista de volumes transportados
        public List<Nota_Volume> volList { get; set; }

        // Summary:
        //     Informações do veículo de transporte
        public Nota_Veiculo veicTransp { get; set; }

        // Summary:
        //     Lista de itens da NF-e
        public List<Nota_Item> ItemNFCeList { get; set; }

        // Summary:
        //     Informações da cobrança
        public Nota_Fatura DadosFat { get; set; }
        /// <summary>
        /// Installment entries are added here rather than on DadosFat. With no entries this stays
        /// an empty list, not null, unless a caller assigns null.
        /// </summary>
        public List<Nota_Fatura_Dup> DupList { get; set; }

        // Summary:
        //     Informações da forma de pagamento
        public List<Nota_Pagto> PagNFCeList { get; set; }

        // Summary:
        //     Informações da exportação para estrangeiros
        public Nota_Exporta exporta { get; set; }


        /// <summary>
        /// InfIntermed is a public field, not a property, and is created by its initializer rather
        /// than in the constructor. Json.NET still reads and writes public fields by default, but
        /// code that walks only properties through reflection will skip it.
        /// </summary>
        public InfIntermediador InfIntermed = new InfIntermediador();


        // Summary:
        //     Identificador do itermediador
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string indIntermed { get; set; }
    }
}
