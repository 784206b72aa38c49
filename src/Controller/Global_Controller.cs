/*
 * Checks a connection string through Global_Reporitory and passes back its error flag, message and
 * connection string.
 */
using Beltaro.NFe.MIDe.Repository;
using System;

namespace Beltaro.NFe.MIDe.Controller
{
    public class Global_Controller
    {
        public bool bErro { get; set; }
        public string Retorno { get; set; }

        public string ConnectionString { get; set; }

        public Boolean ValidaConexao()
        {

            // Valida se a ConnectionString permite uma conexão com o banco de dados.

            Global_Reporitory vGlobal_Reporitory = new Global_Reporitory();
            vGlobal_Reporitory.ConnectionString = ConnectionString;

            bErro = vGlobal_Reporitory.ValidaConexao();
            if (bErro)
            {
                Retorno = vGlobal_Reporitory.Retorno;
            }
            // The connection string is copied back whether or not the check failed, so callers see
            // the repository's version either way. The return value is true on error.
            ConnectionString = vGlobal_Reporitory.ConnectionString;

            return bErro;

        }

    }
}
