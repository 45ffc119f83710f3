using System;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        /// <summary>
        /// True when the customer may move the product (see FenraTroGest.MovimentaProdutoCliente,
        /// which holds the rule).
        /// </summary>
        public static bool MovimentaProdutoCliente(SqlConnection conn, string cliente, string produto)
        {
            return new FenraTroGest().MovimentaProdutoCliente(conn, cliente, produto);
        }
    }
}
