namespace AndroidImportService
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.Data.SqlClient;
    using System.Text;
    using System.Timers;

    public partial class cVAUtil
    {
        // Repeat: the built declaration of tmrCheck_VAUTIL_LockUser is in cVAUtil.cs.
#if ORIGINAL_DUPLICATE
        private Timer tmrCheck_VAUTIL_LockUser;
#endif

        private string Etiquetas_InsertValues(ref SqlConnection connSQL, ref SQLiteConnection connSQLite, string localizacao, string grupo, string familia, string subfamilia, string produto, string clientearred, bool importaProdutosInventario)
        {
            if (localizacao == null)
            {
                localizacao = "";
            }
            if (grupo == null)
            {
                grupo = "";
            }
            if (familia == null)
            {
                familia = "";
            }
            if (subfamilia == null)
            {
                subfamilia = "";
            }
            if (produto == null)
            {
                produto = "";
            }
            if (clientearred == null)
            {
                clientearred = "";
            }
            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Etiq Where TabelaBase='P' Order By Codigo ", "Etiq", "", "");
            }
            catch (Exception exception6)
            {
                return string.Format("exp_{0} {1}", "Etiq", exception6.Message);
            }
            try
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("Select EtiqCampos.* ");
                builder.Append("from EtiqCampos ");
                builder.Append("Inner Join Etiq on Etiq.Codigo = EtiqCampos.Codigo ");
                builder.Append("Where Etiq.TabelaBase='P' ");
                builder.Append("Order By EtiqCampos.Codigo, EtiqCampos.PosY, EtiqCampos.PosX");
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, builder.ToString(), "EtiqCampos", "", "");
            }
            catch (Exception exception5)
            {
                return string.Format("exp_{0} {1}", "EtiqCampos", exception5.Message);
            }
            try
            {
                string insertedFields = ", ValOutrosImp, ValOutrosImp_SemIva,ValOutrosImp_ValorIva, DescricaoOutrosImpostos";
                string defaultInsertedValues = ", 0,0,0,''  ";
                StringBuilder builder2 = new StringBuilder();
                builder2.AppendLine("Select Produtos.* from Produtos");
                StringBuilder builder3 = new StringBuilder();
                if (localizacao.Trim().Length > 0)
                {
                    builder2.AppendLine("inner join v_ProdutosLocExistencia on v_ProdutosLocExistencia.Codigo = Produtos.Codigo ");
                    builder3.AppendFormat(" Where v_ProdutosLocExistencia.Localizacao='{0}' ", localizacao.Replace("'", "''"));
                }
                if (produto.Trim().Length > 0)
                {
                    if (builder3.Length == 0)
                    {
                        builder3.Append(" Where ");
                    }
                    else
                    {
                        builder3.Append(" and ");
                    }
                    builder3.AppendFormat(" Produtos.codigo='{0}' ", produto.Replace("'", "''"));
                }
                else
                {
                    if (grupo.Trim().Length > 0)
                    {
                        if (builder3.Length == 0)
                        {
                            builder3.Append(" Where ");
                        }
                        else
                        {
                            builder3.Append(" and ");
                        }
                        builder3.AppendFormat(" Produtos.Grupo='{0}' ", grupo.Replace("'", "''"));
                    }
                    if (familia.Trim().Length > 0)
                    {
                        if (builder3.Length == 0)
                        {
                            builder3.Append(" Where ");
                        }
                        else
                        {
                            builder3.Append(" and ");
                        }
                        builder3.AppendFormat(" Produtos.Familia='{0}' ", familia.Replace("'", "''"));
                    }
                    if (subfamilia.Trim().Length > 0)
                    {
                        if (builder3.Length == 0)
                        {
                            builder3.Append(" Where ");
                        }
                        else
                        {
                            builder3.Append(" and ");
                        }
                        builder3.AppendFormat(" Produtos.subfamilia='{0}' ", subfamilia.Replace("'", "''"));
                    }
                }
                builder2.Append(builder3.ToString());
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, builder2.ToString(), "EtiqProdutos", insertedFields, defaultInsertedValues, "", false);
                StringBuilder builder4 = new StringBuilder();
                builder4.AppendLine("Select Produtos.Codigo as Produto,  Produtos.IvaTabVenda, Produtos.IvaTaxaVenda, ");
                builder4.AppendLine("ProdutosImpostos.Codigo, ");
                builder4.AppendLine("ProdutosImpostos.ConvertePV1, ProdutosImpostos.ConvertePV2,  ");
                builder4.AppendLine("ProdutosImpostos.ConvertePV3, ProdutosImpostos.ConvertePV4, ");
                builder4.AppendLine("ProdutosImpostos.ValorUnitario, ProdutosImpostos.Factor1, ");
                builder4.AppendLine("ProdutosImpostos.Factor2, ProdutosImpostos.Factor2, ProdutosImpostos.Factor3,");
                builder4.AppendLine("ProdutosImpostos.ValorResulSujeitoIVA");
                builder4.AppendLine("from Produtos");
                builder4.AppendLine("Inner Join ProdutosImpostos on ProdutosImpostos.Produto = Produtos.Codigo");
                builder4.AppendLine("Order By Produtos.Codigo, ProdutosImpostos.Codigo ");
                SqlCommand command = new SqlCommand();
                command.Connection = connSQL;
                command.CommandText = builder4.ToString();
                string produtoAtual = "";
                StringBuilder descricaoImpostos = new StringBuilder();
                double valOutrosImp = 0.0;
                double valOutrosImpSemIva = 0.0;
                double valOutrosImpValorIva = 0.0;
                SQLiteCommand command2 = new SQLiteCommand();
                command2.Connection = connSQLite;
                command2.Parameters.Add("@Produto", DbType.String);
                command2.Parameters.Add("@ValOutrosImp", DbType.Double);
                command2.Parameters.Add("@ValOutrosImp_SemIva", DbType.Double);
                command2.Parameters.Add("@ValOutrosImp_ValorIva", DbType.Double);
                command2.Parameters.Add("@DescricaoOutrosImpostos", DbType.String);
                StringBuilder builder6 = new StringBuilder();
                builder6.AppendLine("Update EtiqProdutos Set ");
                builder6.AppendLine("  ValOutrosImp = @ValOutrosImp");
                builder6.AppendLine(", ValOutrosImp_SemIva = @ValOutrosImp_SemIva");
                builder6.AppendLine(", ValOutrosImp_ValorIva = @ValOutrosImp_ValorIva");
                builder6.AppendLine(", DescricaoOutrosImpostos = @DescricaoOutrosImpostos");
                builder6.AppendLine("where Codigo=@Produto");
                command2.CommandText = builder6.ToString();
                SqlDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    do
                    {
                        if (!reader["Produto"].ToString().Equals(produtoAtual))
                        {
                            if (produtoAtual.Trim().Length > 0)
                            {
                                command2.Parameters["@Produto"].Value = produtoAtual;
                                command2.Parameters["@ValOutrosImp"].Value = valOutrosImp;
                                command2.Parameters["@ValOutrosImp_SemIva"].Value = valOutrosImpSemIva;
                                command2.Parameters["@ValOutrosImp_ValorIva"].Value = valOutrosImpValorIva;
                                command2.Parameters["@DescricaoOutrosImpostos"].Value = descricaoImpostos.ToString();
                                command2.ExecuteNonQuery();
                            }
                            produtoAtual = reader["Produto"].ToString();
                            valOutrosImp = 0.0;
                            valOutrosImpSemIva = 0.0;
                            valOutrosImpValorIva = 0.0;
                            descricaoImpostos = new StringBuilder();
                        }
                        double valorUnitario = MainMod._drdouble(reader["ValorUnitario"]);
                        double valorImposto = 0.0;
                        if (valorUnitario > 0.0)
                        {
                            valorImposto = valorUnitario;
                        }
                        else
                        {
                            double factor1 = MainMod._drdouble(reader["Factor1"]);
                            double factor2 = MainMod._drdouble(reader["Factor2"]);
                            double factor3 = MainMod._drdouble(reader["Factor3"]);
                            if (((factor1 != 0.0) || (factor2 != 0.0)) || (factor3 != 0.0))
                            {
                                if (factor1 == 0.0)
                                {
                                    factor1 = 1.0;
                                }
                                if (factor2 == 0.0)
                                {
                                    factor2 = 1.0;
                                }
                                if (factor3 == 0.0)
                                {
                                    factor3 = 1.0;
                                }
                                valorImposto = factor1;
                                valorImposto *= factor2;
                                valorImposto *= factor3;
                                valorImposto = (double) MainMod.ArredondaVal((decimal) valorImposto, 4);
                            }
                        }
                        if (valorImposto != 0.0)
                        {
                            if (MainMod.drint(reader["ValorResulSujeitoIVA"]) == 1)
                            {
                                valOutrosImp += valorImposto;
                                double valorIva = 0.0;
                                valorIva = valorImposto * (MainMod._drdouble(reader["IvaTaxaVenda"]) / 100.0);
                                valorIva = (double) MainMod.ArredondaVal((decimal) valorIva, 4);
                                valOutrosImpValorIva += valorIva;
                            }
                            else
                            {
                                valOutrosImpSemIva += valorImposto;
                            }
                            if (descricaoImpostos.Length > 0)
                            {
                                descricaoImpostos.Append("/");
                            }
                            descricaoImpostos.Append(reader["Codigo"].ToString());
                        }
                    }
                    while (reader.Read());
                }
                reader.Close();
                if (produtoAtual.Trim().Length > 0)
                {
                    command2.Parameters["@Produto"].Value = produtoAtual;
                    command2.Parameters["@ValOutrosImp"].Value = valOutrosImp;
                    command2.Parameters["@ValOutrosImp_SemIva"].Value = valOutrosImpSemIva;
                    command2.Parameters["@ValOutrosImp_ValorIva"].Value = valOutrosImpValorIva;
                    command2.Parameters["@DescricaoOutrosImpostos"].Value = descricaoImpostos.ToString();
                    command2.ExecuteNonQuery();
                }
                reader.Dispose();
                command.Dispose();
                command2.Dispose();
            }
            catch (Exception exception4)
            {
                return string.Format("exp_{0} {1}", "EtiqProdutos", exception4.Message);
            }
            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from TabIva", "TabIva", "", "");
            }
            catch (Exception exception3)
            {
                return string.Format("exp_{0} {1}", "TabIva", exception3.Message);
            }
            try
            {
                CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Fornece", "Fornece", "", "");
            }
            catch (Exception exception2)
            {
                return string.Format("exp_{0} {1}", "Fornece", exception2.Message);
            }
            if (clientearred.Trim().Length > 0)
            {
                try
                {
                    CSQLSQLite.SQLiteBulkInsert(connSQL, connSQLite, "Select * from Clientes Where Diversos = '1' Order By Codigo ", "Clientes", "", "");
                }
                catch (Exception exception)
                {
                    return string.Format("exp_{0} {1}", "Etiq", exception.Message);
                }
            }
            return "";
        }

        public string SQLToSQLite_VAUtilTempTransf(string i_pp, string i_ser, string i_db, string i_l, string i_p)
        {
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }
            string filename = "";
            SqlConnection connSql = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSql.Open();
            }
            catch (Exception exception1)
            {
                return string.Format("exp_{0}", exception1.Message);
            }
            while (true)
            {
                filename = "";
                string filePathAndName = "";
                string outStr = this.CriaDBVAutilTempTransf(i_db, i_l, ref filePathAndName);
                if (outStr.StartsWith("exp_"))
                {
                    if (outStr.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    connSql.Close();
                    connSql.Dispose();
                    return outStr;
                }
                else
                {
                    SqlCommand commandSql = new SqlCommand();
                    commandSql.Connection = connSql;
                    SQLiteConnection connLite = new SQLiteConnection(outStr);
                    try
                    {
                        connLite.Open();
                    }
                    catch (Exception exception2)
                    {
                        return string.Format("exp_{0}", exception2.Message);
                    }
                    SQLiteCommand command2 = new SQLiteCommand();
                    command2.Connection = connLite;
                    try
                    {
                        command2.CommandText = "PRAGMA journal_mode = OFF";
                        command2.ExecuteNonQuery();
                        command2.CommandText = "PRAGMA synchronous = 0";
                        command2.ExecuteNonQuery();
                    }
                    catch (Exception exception3)
                    {
                        command2.Dispose();
                        connLite.Close();
                        connLite.Dispose();
                        commandSql.Dispose();
                        connSql.Close();
                        connSql.Dispose();
                        return string.Format("exp_{0}", exception3.Message);
                    }
                    command2.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    commandSql.Dispose();
                    connSql.Close();
                    connSql.Dispose();
                    filename = filePathAndName.Substring(MainMod.GetServerBasePath().Length + 1);
                    return string.Format("{0}|{1}", filename, MainMod.GetFileLength(filePathAndName));
                }
            }
        }

        public string SQLToSQLite_VAUtil_Etiquetas_OL(string i_pp, string i_ser, string i_db, string i_l, string i_p, string localizacao, string grupo, string familia, string subfamilia, string produto, string clientearred)
        {
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }
            string filename = "";
            SqlConnection connSql = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSql.Open();
            }
            catch (Exception exception1)
            {
                return string.Format("exp_{0}", exception1.Message);
            }
            while (true)
            {
                filename = "";
                string filePathAndName = "";
                string outStr = this.CriaDBVAutilEtiquetas(connSql, i_db, i_l, ref filePathAndName);
                if (outStr.StartsWith("exp_"))
                {
                    if (outStr.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    connSql.Close();
                    connSql.Dispose();
                    return outStr;
                }
                else
                {
                    SQLiteConnection connLite = new SQLiteConnection(outStr);
                    try
                    {
                        connLite.Open();
                    }
                    catch (Exception exception2)
                    {
                        return string.Format("exp_{0}", exception2.Message);
                    }
                    SQLiteCommand command2 = new SQLiteCommand();
                    command2.Connection = connLite;
                    try
                    {
                        CVerba verba = new CVerba();
                        verba.Init(i_ser, i_db, i_l, i_p, "SUPERVISOR", "");
                        command2.CommandText = "PRAGMA journal_mode = OFF";
                        command2.ExecuteNonQuery();
                        string str2 = this.Etiquetas_InsertValues(ref connSql, ref connLite, localizacao, grupo, familia, subfamilia, produto, clientearred, true);
                        if (str2.Trim().Length > 0)
                        {
                            return str2;
                        }
                        str2 = this.ProdutosInventario_InsertRegistos(connSql, connLite, verba, localizacao, grupo, familia, subfamilia, produto);
                        if (str2.Trim().Length > 0)
                        {
                            return str2;
                        }
                        command2.CommandText = "PRAGMA synchronous = 0";
                        command2.ExecuteNonQuery();
                    }
                    catch (Exception exception3)
                    {
                        command2.Dispose();
                        connLite.Close();
                        connLite.Dispose();
                        connSql.Close();
                        connSql.Dispose();
                        return string.Format("exp_{0}", exception3.Message);
                    }
                    command2.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    connSql.Close();
                    connSql.Dispose();
                    filename = filePathAndName.Substring(MainMod.GetServerBasePath().Length + 1);
                    return string.Format("{0}|{1}", filename, MainMod.GetFileLength(filePathAndName));
                }
            }
        }

        public string VAUtil_OL_UnlockUser(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string str = "";
            try
            {
                SqlConnection testConn = new SqlConnection { ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd) };
                testConn.Open();
                testConn.Close();
                testConn.Dispose();
                for (int i = MainMod.m_lista_VAUtil_UserLocks.Count - 1; i >= 0; i--)
                {
                    MainMod.VAUtil_UserLocks item = null;
                    try
                    {
                        item = MainMod.m_lista_VAUtil_UserLocks[i];
                        if (utilizador.Equals(item.utiliz))
                        {
                            this.VAUtil_OL_KillLockUser(item);
                            MainMod.m_lista_VAUtil_UserLocks.RemoveAt(i);
                        }
                    }
                    catch (Exception exception1)
                    {
                        str = string.Format("exp_{0}", exception1.Message);
                    }
                }
                return str;
            }
            catch (Exception exception2)
            {
                return string.Format("exp_{0}", exception2.Message);
            }
        }

        private void tmrCheck_VAUTIL_LockUser_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.tmrCheck_VAUTIL_LockUser.Stop();
            for (int i = MainMod.m_lista_VAUtil_UserLocks.Count - 1; i >= 0; i--)
            {
                MainMod.VAUtil_UserLocks item = null;
                try
                {
                    item = MainMod.m_lista_VAUtil_UserLocks[i];
                    if ((DateTime.Now - item.lastCheckin).TotalSeconds > MainMod.Timeout_VAUTIL_UserLocks)
                    {
                        this.VAUtil_OL_KillLockUser(item);
                        MainMod.m_lista_VAUtil_UserLocks.RemoveAt(i);
                    }
                }
                catch (Exception exception1)
                {
                    string message = exception1.Message;
                }
            }
            this.tmrCheck_VAUTIL_LockUser.Start();
        }

        public string VAUtil_OL_UserCheckIn(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string str = "";
            for (int i = MainMod.m_lista_VAUtil_UserLocks.Count - 1; i >= 0; i--)
            {
                MainMod.VAUtil_UserLocks item = null;
                try
                {
                    item = MainMod.m_lista_VAUtil_UserLocks[i];
                    if (utilizador.Equals(item.utiliz))
                    {
                        item.lastCheckin = DateTime.Now;
                    }
                }
                catch (Exception exception1)
                {
                    str = string.Format("exp_{0}", exception1.Message);
                }
            }
            return str;
        }

        private void VAUtil_OL_KillLockUser(MainMod.VAUtil_UserLocks loc)
        {
            SqlConnection conn = loc.conn;
            new SqlCommand { Connection = conn, CommandText = string.Format("DROP TABLE [{0}] ", loc.tablename.Replace("]", "]]")) }.ExecuteNonQuery();
            conn.Close();
            conn.Dispose();
            if (MainMod.m_lista_VAUtil_UserLocks.Count == 0)
            {
                this.tmrCheck_VAUTIL_LockUser.Elapsed -= new ElapsedEventHandler(this.tmrCheck_VAUTIL_LockUser_Elapsed);
            }
        }

        public string VAUtil_OL_LockUser(string sqlServer, string dbName, string uid, string pwd, string utilizador)
        {
            string str = "";
            bool flag = false;
            try
            {
                SqlCommand command;
                SqlDataReader reader;
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = MainMod.ConnStrManual(sqlServer, "TempDB", uid, pwd);
                conn.Open();
                string str2 = dbName.Substring(dbName.Length - 4, 4);
                string tablename = string.Format("#VERBA_{0}_{1}", str2, utilizador);
                string safeTableName = tablename.Replace("]", "]]");
                command = new SqlCommand();
                command.CommandText = string.Format("Select MConta=IsNull(count(*),0) from SysObjects With (NoLock)  Where name like '{0}%' and name not like '{0}%[^_]%[_]%'", tablename.Replace("'", "''"));
                command.Connection = conn;
                reader = command.ExecuteReader();
                if (reader.Read() && (MainMod.drint(reader["MConta"]) > 0))
                {
                    flag = true;
                }
                reader.Close();
                conn.Close();
                if (flag)
                {
                    return "exp_Utilizador em Uso";
                }
                str = "";
                SqlConnection conn2 = new SqlConnection();
                conn2.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                conn2.Open();
                MainMod.VAUtil_UserLocks item = new MainMod.VAUtil_UserLocks(conn2, utilizador, tablename);
                MainMod.m_lista_VAUtil_UserLocks.Add(item);
                command = new SqlCommand();
                command.Connection = conn2;
                command.CommandText = string.Format("CREATE TABLE [{0}] (  [NumRegisto] [numeric](18, 0) NOT NULL )", safeTableName);
                command.ExecuteNonQuery();
                command.CommandText = string.Format("INSERT INTO [{0}] (NumRegisto) VALUES (1) ", safeTableName);
                command.ExecuteNonQuery();
                if (this.tmrCheck_VAUTIL_LockUser == null)
                {
                    this.tmrCheck_VAUTIL_LockUser = new Timer(10000.0);
                    this.tmrCheck_VAUTIL_LockUser.Elapsed += new ElapsedEventHandler(this.tmrCheck_VAUTIL_LockUser_Elapsed);
                    this.tmrCheck_VAUTIL_LockUser.Start();
                }
            }
            catch (Exception exception1)
            {
                str = string.Format("exp_{0}", exception1.Message);
            }
            return str;
        }
    }
}
