/*
 * Note-level header data set in one call to Add, with further properties that Add does not touch
 * and that callers assign directly.
 */
using System;

namespace Beltaro.NFe.MIDe.Model.Request
{
    public class Nota_Parametros
    {

        public string ChaveAcesso { get; set; }
        public string Tipo_Doc { get; set; }
        public string Tipo_Doc_Chave { get; set; }
        public string Nome_CliFor { get; set; }
        public string CNPJ_Emitente { get; set; }
        public string UF_Emitente { get; set; }
        public string Cidade_Emitente { get; set; }
        public string AAMM_Emissao { get; set; }
        public string Tipo_Emissao { get; set; }  // "1 - Normal" / "4 - DPEC"
        public string Codigo_UF_IBGE { get; set; }
        public string Email_NFE { get; set; }
        public string Email_Destinatario { get; set; }
        public string Versao_Chave_NFE { get; set; }
        public int NF_Numero_Referenciada { get; set; }
        public string SerieOficial { get; set; }
        public string Tipo_Operacao { get; set; }
        public string Cod_Filial { get; set; }
        public string Codigo_Filial { get; set; }
        public bool Indica_Operacao_Final { get; set; }
        public byte FIN_Emissao { get; set; }
        public string Cod_Transacao { get; set; }
        public byte Qtde_Parcela { get; set; }
        public string CliFor_FilialNota { get; set; }
        /// <summary>
        /// Not set by Add, so it stays DateTime.MinValue unless it is assigned.
        /// </summary>
        public DateTime Data_Validade_CFOP_EXPE { get; set; }
        public string Valida_CFOP_EXPE { get; set; }
        /// <summary>
        /// Parameter names shadow the properties, hence the this. prefix. Every string except
        /// Cod_Transacao is trimmed, so a null in any of them throws NullReferenceException partway
        /// through, leaving the earlier properties already replaced. SerieOficial, FIN_Emissao,
        /// Qtde_Parcela, CliFor_FilialNota and both CFOP_EXPE properties are not written by Add.
        /// </summary>
        public void Add(string ChaveAcesso, string Tipo_Doc, string Tipo_Doc_Chave, string Nome_CliFor, string CNPJ_Emitente, string UF_Emitente, string Cidade_Emitente, string AAMM_Emissao, string Tipo_Emissao, string Codigo_UF_IBGE, string Email_NFE, string Email_Destinatario, string Versao_Chave_NFE, int NF_Numero_Referenciada, string Tipo_Operacao, string Cod_Filial, string Codigo_Filial, bool Indica_Operacao_Final, string Cod_Transacao)
        {
            this.ChaveAcesso = ChaveAcesso.Trim();
            this.Tipo_Doc = Tipo_Doc.Trim();
            this.Tipo_Doc_Chave = Tipo_Doc_Chave.Trim();
            this.Nome_CliFor = Nome_CliFor.Trim();
            this.CNPJ_Emitente = CNPJ_Emitente.Trim();
            this.UF_Emitente = UF_Emitente.Trim();
            this.Cidade_Emitente = Cidade_Emitente.Trim();
            this.AAMM_Emissao = AAMM_Emissao.Trim();
            this.Tipo_Emissao = Tipo_Emissao.Trim();
            this.Codigo_UF_IBGE = Codigo_UF_IBGE.Trim();
            this.Email_NFE = Email_NFE.Trim();
            this.Email_Destinatario = Email_Destinatario.Trim();
            this.Versao_Chave_NFE = Versao_Chave_NFE.Trim();
            this.NF_Numero_Referenciada = NF_Numero_Referenciada;
            this.Tipo_Operacao = Tipo_Operacao.Trim();
            this.Cod_Filial = Cod_Filial.Trim();
            this.Codigo_Filial = Codigo_Filial.Trim();
            this.Indica_Operacao_Final = Indica_Operacao_Final;
            // Cod_Transacao is stored as given, so it may be null or keep surrounding spaces.
            this.Cod_Transacao = Cod_Transacao;
        }
    }
}
