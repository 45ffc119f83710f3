/*
 * Copies selected SQL Server tables into a local SQLite database. Each section runs only when
 * pars.listatab contains the table's token wrapped in semicolons. When it runs, it builds a
 * SELECT, sometimes with join and where fragments taken from listainner and listawhere by
 * cAUtil.getWhereInnersFromPars. It then hands the SELECT to CSQLSQLite.SQLiteBulkInsert along
 * with both connections and the target SQLite table name.
 */
using System;
using System.Linq;
using System.Text;

namespace AndroidImportService
{
    partial class cAUtil_Alv
    {
        public void bgOL_GetTabelasLista_DoWork(System.Data.SqlClient.SqlConnection connSQL, System.Data.SQLite.SQLiteConnection connSQLite, bgPars_GetTabelasLista pars, String[] split, String[] listainner, String[] listawhere)
        {
            // These two strings are shared by all sections. Every section that uses them reassigns
            // both first, so no fragment leaks from one table into another.
            String where = "";
            String innerjoin = "";
            StringBuilder sb;


            //Armazens
            if (pars.listatab.Contains(";armazens;"))
            {
                // Passing the same key to both lists gives the join text and the filter text for
                // this table. If either is empty, AppendLine just adds a blank line.
                innerjoin = cAUtil.getWhereInnersFromPars(listainner, "armazens");
                where = cAUtil.getWhereInnersFromPars(listawhere, "armazens");
                sb = new StringBuilder();
                sb.AppendLine("Select Armazens.* ");
                sb.AppendLine("From Armazens");
                sb.AppendLine(innerjoin);
                sb.AppendLine(where);
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, sb.ToString(), "Armazens", "", "");
            }


            // localizações
            if (pars.listatab.Contains(";localizacao;"))
            {
                innerjoin = cAUtil.getWhereInnersFromPars(listainner, "localizacao");
                where = cAUtil.getWhereInnersFromPars(listawhere, "localizacao");
                sb = new StringBuilder();
                // DISTINCT collapses identical rows that a join fragment could repeat.
                sb.AppendLine("Select distinct Localizacao.* ");
                sb.AppendLine("From Localizacao");
                sb.AppendLine(innerjoin);
                sb.AppendLine(where);
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, sb.ToString(), "Localizacao", "", "");
            }


            //TabIva
            if (pars.listatab.Contains(";tabivac;"))
            {
                // The token is "tabivac", but the data goes into the TabIva table. Only rows whose
                // CompraVenda is 'C' are copied.
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from TabIva Where CompraVenda='C'", "TabIva", "","");
            }


            //ConfigTrocas
            if (pars.listatab.Contains(";configtrocas;"))
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from ConfigTrocas", "ConfigTrocas", "", "");
            }

            //paramgeral
            if (pars.listatab.Contains(";paramgeral;"))
            {
                // Only the AplicaControloMVO column is copied into ParamGeral.
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select AplicaControloMVO from ParamGeral", "ParamGeral", "", "");
            }


            //TabLotes
            if (pars.listatab.Contains(";tablotes;"))
            {
                where = cAUtil.getWhereInnersFromPars(listawhere, "tablotes");
                innerjoin = cAUtil.getWhereInnersFromPars(listainner, "tablotes");
                sb = new StringBuilder();
                // Observa and Saft_ArcNo are sent as empty strings instead of their stored values.
                sb.AppendLine("Select distinct TabLotes.Codigo, TabLotes.Descricao, TabLotes.DataValidade, TabLotes.DataFabrico, '' as Observa, TabLotes.Utilizador,  ");
                sb.AppendLine("TabLotes.DataSys, TabLotes.Produto, TabLotes.Bloqueado, '' as Saft_ArcNo ");
                sb.AppendLine("from TabLotes");
                sb.AppendLine(innerjoin);
                sb.AppendLine(where);
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, sb.ToString(), "TabLotes", "", "");
            }

            //movtrocas
            if (pars.listatab.Contains(";movtrocas;"))
            {
                // Only rows with Fechado='N' are copied, in NumRegisto order.
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from MovTrocas Where Fechado='N' Order by NumRegisto", "MovTrocas", "", "", "", true);
            }

            //clientecasa
            if (pars.listatab.Contains(";clientecasa;"))
            {
                sb = new StringBuilder();
                sb.Append("Select Codigo, Descricao, Grupo, Familia, SubFamilia from Clientes ");
                // The subquery reads ConfigTrocas on SQL Server. If that table is empty, no client
                // is copied. If it has several rows, SQL Server rejects the scalar subquery.
                sb.Append(" WHERE Codigo=(Select Cliente from ConfigTrocas) ");
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, sb.ToString(), "Clientes",  "", "", "", false);
            }

        }

    }
}
