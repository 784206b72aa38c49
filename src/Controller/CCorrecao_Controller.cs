/*
 * Loads a correction letter: the connection string in oParametros is cleaned, checked by
 * Global_Controller, and then handed with oParametros to CCorrecao_Repository, whose
 * oCartaCorrecao is returned. On any failure bErro is true, Retorno holds the message and the
 * result is null. oParametros must be set before the call.
 */
using Beltaro.NFe.MIDe.Model;
using Beltaro.NFe.MIDe.Model.Request;
using Beltaro.NFe.MIDe.Repository;
using System;
using System.Data.SqlClient;

namespace Beltaro.NFe.MIDe.Controller
{
    public class CCorrecao_Controller
    {

        public bool bErro { get; set; }

        public string Retorno { get; set; }

        public Parametros oParametros { get; set; }

        public CartaCorrecao Carregar_Correcao()
        {

            // Retorna os dados da Carta de Correção

            Util vUtil = new Util();
            // oParametros is dereferenced here, so a null oParametros throws before any validation
            // runs.
            oParametros.ConnectionString = vUtil.ConnectionStringLimpar(oParametros.ConnectionString);

            // Valida conexão
            Global_Controller vValidaConexao_Controller = new Global_Controller();
            vValidaConexao_Controller.ConnectionString = oParametros.ConnectionString;
            // ValidaConexao returns true on error, the opposite sense of the repository's Boolean
            // result below.
            bErro = vValidaConexao_Controller.ValidaConexao();
            if (bErro)
            {
                Retorno = vValidaConexao_Controller.Retorno;
                return null;
            }
            else
            {
               // The validator can hand back a different connection string, and that string is the
               // one the repository uses.
               oParametros.ConnectionString = vValidaConexao_Controller.ConnectionString;
            }


            CCorrecao_Repository vCCECorrecao_Repository = new CCorrecao_Repository();
            vCCECorrecao_Repository.oParametros = oParametros;

            Boolean vRetorno = vCCECorrecao_Repository.CartaCorrecao();
            if (!vRetorno)
            {
                bErro = true;
                Retorno = vCCECorrecao_Repository.Retorno;
                return null;
            }
            
            CartaCorrecao vCartaCorrecao = vCCECorrecao_Repository.oCartaCorrecao;

            return vCartaCorrecao;

        }
    }
}
