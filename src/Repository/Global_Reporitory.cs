/*
 * Checks whether ConnectionString can open a SQL Server connection and, if not, retries once with
 * Windows integrated security against the same server and database. ValidaConexao returns bErro,
 * so true means neither attempt succeeded. After a failed first attempt, ConnectionString keeps
 * the rebuilt value even if the retry also fails.
 */
using Beltaro.NFe.MIDe.Model;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Beltaro.NFe.MIDe.Repository
{
    public class Global_Reporitory
    {
        public bool bErro { get; set; }
        public string Retorno { get; set; }
        public string ConnectionString { get; set; }

        public bool ValidaConexao()
        {
            SqlConnection conexao = null;
            try
            {
                conexao = new SqlConnection(ConnectionString);
                conexao.Open();
                bErro = false;
            }
            catch(Exception ex)
            {
                bErro = true;
                Retorno = "Modulo:[" + MethodBase.GetCurrentMethod().Name + " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")], O usuário que acessa o portal MID-e não está cadastrado na sua base de dados.\r\n Favor verificar documentação disponibilizada no portal da Beltaro para maiores informações! " + ex.Message;

                // Example: "Data Source=srv;Initial Catalog=db;User ID=u" yields
                // "Server=srv;Database=db;Integrated Security=true;". Keys are matched with
                // Contains and values taken after the first '=', and all other settings are
                // dropped.
                string[] div = ConnectionString.Split(';');
                string InitialCatalog = string.Empty;
                string DataSource = string.Empty;

                foreach (string linha in div)
                {
                    if (linha.Contains("Data Source"))
                        DataSource = linha.Split('=')[1];

                    if (linha.Contains("Initial Catalog"))
                        InitialCatalog = linha.Split('=')[1];
                }

                ConnectionString = "Server=" + DataSource + ";Database=" + InitialCatalog + ";Integrated Security=true;";

                try
                {
                    conexao = new SqlConnection(ConnectionString);
                    conexao.Open();
                    bErro = false;
                    // Retorno is cleared only when the fallback connects; if it fails, Retorno
                    // keeps the first error message.
                    Retorno = String.Empty;
                }
                catch (Exception)
                {
                    bErro = true;
                }

            }
            if (conexao != null)
            {
                conexao.Close();
            }

            return bErro;
        }
    }
}
