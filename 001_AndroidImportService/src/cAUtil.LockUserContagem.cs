using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace AndroidImportService {
  public partial class cAUtil {

    // Repeat: the built declarations of bgwLoadDB and tmrCheck_AUTIL_LockUser are in cAUtil.cs.
#if ORIGINAL_DUPLICATE
    private System.ComponentModel.BackgroundWorker bgwLoadDB;
    private System.Timers.Timer tmrCheck_AUTIL_LockUser;
#endif

    public string SQLToSQLite_AUtilTempTransf(string i_pp, string i_ser, string i_db, string i_l, string i_p, string envelope) {
      if (i_pp != "142536") return ("exp_" + "invalid");

      string str;
      System.Data.SqlClient.SqlConnection conn;
      string r, db_filename;

      str = "";

      conn = new System.Data.SqlClient.SqlConnection();
      conn.ConnectionString = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);
      try {
        conn.Open();
      } catch (Exception ex) {
        return ("exp_" +ex.Message);
      }

      DateTime startTime = DateTime.Now;

      while (true) {
        str = "";
        db_filename = "";

        r = CriaDBAutilTempTransf(i_db, i_l, ref db_filename);
        if (r.StartsWith("exp_")) {
          if (r.ToLower() == "exp_exists") {
            continue;
          } else {
            conn.Close();
            conn.Dispose();
            str = r;
            break;
          }
        }

        {
          var withBlock = new SqlCommand();
          withBlock.Connection = conn;

          var connLite = new System.Data.SQLite.SQLiteConnection(r);
          try {
            connLite.Open();
          } catch (Exception ex) {
            str = ("exp_" + ex.Message);
            break;
          }

          var cmdLite = new System.Data.SQLite.SQLiteCommand();
          cmdLite.Connection = connLite;
          try {
            cmdLite.CommandText = "PRAGMA journal_mode = OFF";
            cmdLite.ExecuteNonQuery();
            cmdLite.CommandText = "PRAGMA synchronous = 0";
            cmdLite.ExecuteNonQuery();
          } catch (Exception ex1) {
            cmdLite.Dispose();

            connLite.Close();
            connLite.Dispose();

            withBlock.Dispose();

            conn.Close();
            conn.Dispose();

            str = ("exp_" + ex1.Message);
            break;
          }
          cmdLite.Dispose();

          connLite.Close();
          connLite.Dispose();

          withBlock.Dispose();

          conn.Close();
          conn.Dispose();
        }

        string content_fname = db_filename.Substring(MainMod.GetServerBasePath().Length + 1);
        str = content_fname + "|" + MainMod.GetFileLength(db_filename);
        break;
      }

      return str;
    }


    public string AUtil_OL_UserCheckIn(string sqlServer, string dbName, string uid, string pwd, string utilizador) {
      string ret = "";
      int ix;

      ix = MainMod.m_lista_AUtil_UserLocks.Count - 1;
      while (ix >= 0) {
        try {
          MainMod.AUtil_UserLocks i;
          i = MainMod.m_lista_AUtil_UserLocks[ix];
          if (utilizador.Equals(i.utiliz)) {
            i.lastCheckin = DateTime.Now;
          }
        } catch (Exception ex) {
          ret = "exp_" + ex.Message;
        }
        ix--;
      }

      return ret;
    }

    private static bool IsInsideBasePath(string basePath, string path) {
      try {
        string root = Path.GetFullPath(basePath + "\\");
        if (!root.EndsWith("\\") && !root.EndsWith("/")) {
          root += "\\";
        }
        string full = Path.GetFullPath(path);
        return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
      } catch (Exception) {
        return false;
      }
    }

    private void AUtil_OL_KillLockUser(MainMod.AUtil_UserLocks loc) {
      SqlConnection conn;

      conn = loc.conn;

      SqlCommand cmd;

      cmd = new SqlCommand();
      cmd.Connection = conn;
      cmd.CommandText = "DROP TABLE [" + loc.tablename.Replace("]", "]]") + "] ";
      cmd.ExecuteNonQuery();

      conn.Close();
      conn.Dispose();

      if (MainMod.m_lista_AUtil_UserLocks.Count == 0) {
        tmrCheck_AUTIL_LockUser.Elapsed -= this.tmrCheck_AUTIL_LockUser_Elapsed;
      }

    }

    public string AUtil_OL_LockUser(string sqlServer, string dbName, string uid, string pwd, string utilizador) {
      string ret = "";
      bool jaExiste;

      jaExiste = false;

      SqlConnection conn;
      SqlCommand cmd;

      try {
        //do uso de outro utilizador
        conn = new SqlConnection();
        conn.ConnectionString = MainMod.ConnStrManual(sqlServer, "TempDB", uid, pwd);
        conn.Open();

        string nomedbsemcomcompany;
        string tablename;

        nomedbsemcomcompany = dbName.Substring(dbName.Length - 4, 4);

        tablename = "#" + "WELRANOR" + nomedbsemcomcompany + "_WelraNor_" + utilizador;

        cmd = new SqlCommand();
        cmd.CommandText = "Select MConta=IsNull(count(*),0) from SysObjects With (NoLock) Where name like @tablename and name not like @tablename + '[^_]%[_]%'";
        cmd.Parameters.AddWithValue("@tablename", tablename + "%");
        cmd.Connection = conn;

        SqlDataReader reader;

        reader = cmd.ExecuteReader();
        if (reader.Read()) {
          if (MainMod.drint(reader["MConta"]) > 0) {
            jaExiste = true;
          }

        }
        reader.Close();

        conn.Close();

        if (jaExiste) {
          ret = "exp_" + "Utilizador em Uso";

        } else {

          ret = "";

          conn = new SqlConnection();
          conn.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
          conn.Open();

          MainMod.AUtil_UserLocks ul;

          ul = new MainMod.AUtil_UserLocks(conn, utilizador, tablename);
          MainMod.m_lista_AUtil_UserLocks.Add(ul);

          cmd = new SqlCommand();
          cmd.Connection = conn;
          cmd.CommandText = "CREATE TABLE [" + tablename.Replace("]", "]]") + "] (  [NumRegisto] [numeric](18, 0) NOT NULL )";
          cmd.ExecuteNonQuery();

          cmd.CommandText = "INSERT INTO [" + tablename.Replace("]", "]]") + "] (NumRegisto) VALUES (1) ";
          cmd.ExecuteNonQuery();

          if (tmrCheck_AUTIL_LockUser == null) {
            tmrCheck_AUTIL_LockUser = new System.Timers.Timer(10 * 1000);
            tmrCheck_AUTIL_LockUser.Elapsed += tmrCheck_AUTIL_LockUser_Elapsed;

            tmrCheck_AUTIL_LockUser.Start();
          }
        }

      } catch (Exception ex) {
        ret = "exp_" + ex.Message;
      }
      return ret;
    }

    public string AUtil_OL_UnlockUser(string sqlServer, string dbName, string uid, string pwd, string utilizador) {
      string ret = "";
      int ix;
      SqlConnection conn;
      MainMod.AUtil_UserLocks ul;
      try {
        conn = new SqlConnection();
        conn.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
        conn.Open();

        ix = MainMod.m_lista_AUtil_UserLocks.Count - 1;
        while (ix >= 0) {
          try {
            ul = MainMod.m_lista_AUtil_UserLocks[ix];
            if (utilizador.Equals(ul.utiliz)) {
              AUtil_OL_KillLockUser(ul);
              MainMod.m_lista_AUtil_UserLocks.RemoveAt(ix);
            }
          } catch (Exception ex) {
            ret = "exp_" + ex.Message;
          }
          ix--;
        }

        conn.Close();
        conn.Dispose();

      } catch (Exception ex) {
        ret = "exp_" + ex.Message;
      }


      return ret;
    }

    private void tmrCheck_AUTIL_LockUser_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
      tmrCheck_AUTIL_LockUser.Stop();

      int ix;

      ix = MainMod.m_lista_AUtil_UserLocks.Count - 1;
      while (ix >= 0) {
        try {
          MainMod.AUtil_UserLocks lockUser;
          lockUser = MainMod.m_lista_AUtil_UserLocks[ix];

          if ((DateTime.Now - lockUser.lastCheckin).TotalSeconds > MainMod.Timeout_AUTIL_LockProcessos) {
            AUtil_OL_KillLockUser(lockUser);
            MainMod.m_lista_AUtil_UserLocks.RemoveAt(ix);
          }
        } catch (Exception) {
        }
        ix--;
      }

      tmrCheck_AUTIL_LockUser.Start();
    }

    public string AUTIL_ContagemExistencias2Dev(string i_pp, string i_ser, string i_db, string i_l, string i_p, string sl, string ul, string pl, string utilizador, string deviceid, string fornecedor, string grupo, string fam, string subfam, string situacao) {
      if (i_pp != "142536") return ("exp_" + "invalid");

      string str;
      string r;

      DateTime startTime = DateTime.Now;
      while (true) {
        str = "";

        r = CriaDBAUTILContagemExist(i_db, i_l, ref str, i_ser, i_db, i_l, i_p);
        if (r.StartsWith("exp_")) {
          if (r.ToLower() == "exp_exists") {
            continue;
          }
        }
        break;
      }

      if (r.StartsWith("exp_")) {
        return r;
      }

      cAUtil.bgwArgs_AUTIL_ContagemExist args;
      args = new cAUtil.bgwArgs_AUTIL_ContagemExist();
      args.connstrLite = r;

      args.i_db = i_db;
      args.i_l = i_l;
      args.i_p = i_p;
      args.i_pp = i_pp;
      args.i_ser = i_ser;
      args.db_filename = str;

      args.i_lser = sl;
      args.i_ll = ul;
      args.i_lp = pl;

      args.utilizador = utilizador;
      args.deviceid = deviceid;

      args.fornecedor = fornecedor;
      args.grupo = grupo;
      args.familia = fam;
      args.subfamilia = subfam;
      args.situacao = situacao;

      bgwLoadDB = new System.ComponentModel.BackgroundWorker();
      bgwLoadDB.DoWork += this.bgwLoadDB_DoWork_AUTILContagemExist;
      bgwLoadDB.RunWorkerAsync(args);

      if (MainMod.preparedb_erros == null) {
        MainMod.preparedb_erros = new Dictionary<string, string>();
      }

      string content_fname = str.Substring(0, str.Length-3);
      return (content_fname);
    }

    private string  AUTIL_ContagemExistencias2Dev0(string i_pp, string i_ser, string i_db, string i_l, string i_p, string sl, string ul, string pl, string connstrLite, string db_filename, string utilizador, string deviceid, string fornecedorexterno, string grupo, string fam, string subfam, string situacao) {
      string ret = "";

      SqlConnection conn;
      conn = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
      try {
        conn.Open();
      } catch (Exception ex) {
        return ("exp_" + ex.Message);
      }

      SqlConnection conn2;
      conn2 = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
      try {
        conn2.Open();
        conn2.Close();
      } catch (Exception ex) {
        return ("exp_" + ex.Message);
      }

      SqlCommand cmd;
      cmd = new SqlCommand();
      cmd.Connection = conn;
      cmd.CommandTimeout = MainMod.cmdTimeout;

      SQLiteConnection connlite;
      connlite = new SQLiteConnection(connstrLite);
      try {
        connlite.Open();
      } catch (Exception ex) {
        return ("exp_" + ex.Message);
      }

      SQLiteCommand cmdlite;
      cmdlite = new System.Data.SQLite.SQLiteCommand();
      cmdlite.Connection = connlite;
      try {
        cmdlite.CommandText = "PRAGMA journal_mode = OFF";
        cmdlite.ExecuteNonQuery();
        cmdlite.CommandText = "PRAGMA synchronous = 0";
        cmdlite.ExecuteNonQuery();
      } catch (Exception ex1) {
        cmdlite.Dispose();

        connlite.Close();
        connlite.Dispose();

        cmd.Dispose();

        conn.Close();
        conn.Dispose();
        return ("exp_" + ex1.Message);
      }

      StringBuilder sbSQL;

      SqlDataReader reader;
      System.Text.StringBuilder sbQry = new System.Text.StringBuilder();
      SQLiteCommand sLitecmd = new SQLiteCommand();

      // recolha produtos
      FenraTroGest Ws;
      Ws = new FenraTroGest();
      Ws.Init(i_ser, i_db, i_l, i_p, utilizador, "");

      sbSQL = new System.Text.StringBuilder();
      cmd = new SqlCommand();

      sbSQL.AppendLine("Select distinct PRDT.Codigo,PRDT.Descricao,MovProduto.Armazem,MovProduto.Localizacao,'' as Lote ");
      sbSQL.AppendLine("From MovProduto with (nolock) ");
      sbSQL.AppendLine("Inner Join Produtos as PRDT with (nolock) on PRDT.Codigo=MovProduto.Codigo ");
      sbSQL.AppendLine("Inner Join Armazens as Arm with (nolock) on Arm.Codigo=MovProduto.Armazem ");
      sbSQL.AppendLine("Where MovProduto.AfectaSTK<>'NA' and PRDT.Lote=0 and PRDT.Referencia='0' ");

      if (fornecedorexterno.Trim().Length > 0) {
        cmd.Parameters.Add("@forneceexterno", System.Data.SqlDbType.VarChar, 10).Value = fornecedorexterno;
        sbSQL.AppendLine(" and PRDT.ForneceExterno=@forneceexterno ");
      }
      if (grupo.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.Grupo=@grupo ");
        cmd.Parameters.Add("@grupo", System.Data.SqlDbType.VarChar, 3).Value = grupo;
      }
      if (fam.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.Familia=@familia ");
        cmd.Parameters.Add("@familia", System.Data.SqlDbType.VarChar, 3).Value = fam;
      }
      if (subfam.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.SubFamilia=@subfamilia ");
        cmd.Parameters.Add("@subfamilia", System.Data.SqlDbType.VarChar, 3).Value = subfam;
      }
      if (situacao.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.Situacao=@situacao ");
        cmd.Parameters.Add("@situacao", System.Data.SqlDbType.VarChar, 1).Value = situacao;
      }
      sbSQL.AppendLine("union all ");

      sbSQL.AppendLine("Select distinct PRDT.Codigo,PRDT.Descricao,MovProduto.Armazem,MovProduto.Localizacao,MovProduto.Lote ");
      sbSQL.AppendLine("From MovProduto with (nolock)  ");
      sbSQL.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo ");
      sbSQL.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem ");
      sbSQL.AppendLine("Where MovProduto.AfectaSTK<>'NA'  and MovProduto.Lote<>'' and PRDT.Lote=1  ");
      if (fornecedorexterno.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.ForneceExterno=@forneceexterno ");
      }
      if (grupo.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.Grupo=@grupo ");
      }
      if (fam.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.Familia=@familia ");
      }
      if (subfam.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.SubFamilia=@subfamilia ");
      }
      if (situacao.Trim().Length > 0) {
        sbSQL.AppendLine(" and PRDT.Situacao=@situacao ");
      }
      sbSQL.AppendLine("Order by PRDT.Codigo");

      cmd.Connection = conn;
      cmd.CommandText = sbSQL.ToString();
      cmd.CommandTimeout = MainMod.cmdTimeout;

      sLitecmd = new SQLiteCommand();
      sLitecmd.Connection = connlite;

      sLitecmd.Parameters.Clear();
      sLitecmd.Parameters.Add("@Codigo", DbType.String);
      sLitecmd.Parameters.Add("@Descricao", DbType.String);
      sLitecmd.Parameters.Add("@Armazem", DbType.String);
      sLitecmd.Parameters.Add("@Localizacao", DbType.String);
      sLitecmd.Parameters.Add("@Lote", DbType.String);
      sLitecmd.Parameters.Add("@Existencia", DbType.Decimal);

      sbQry = new System.Text.StringBuilder();
      sbQry.Append("Insert Into ProdutosRecolhaCF (");
      sbQry.Append("  Codigo, Descricao, Armazem, Localizacao, Lote, Existencia, Contagem ");
      sbQry.Append(") Values (");
      sbQry.Append("  @Codigo, @Descricao, @Armazem, @Localizacao, @Lote, @Existencia, 0 ");
      sbQry.Append(")");
      sLitecmd.CommandText = sbQry.ToString();


      try {
        reader = cmd.ExecuteReader();
        while (reader.Read()) {
          decimal existencia;
          existencia = Ws.SaldoProduto_STR_PRC(reader["Codigo"].ToString(), reader["Armazem"].ToString(), reader["Localizacao"].ToString(), reader["Lote"].ToString(), "", "", "", "", "", "", "", "", "", "", true);

          sLitecmd.Parameters["@Codigo"].Value = reader["Codigo"].ToString();
          sLitecmd.Parameters["@Descricao"].Value = reader["Descricao"].ToString();
          sLitecmd.Parameters["@Lote"].Value = reader["Lote"].ToString();
          sLitecmd.Parameters["@Armazem"].Value = reader["Armazem"].ToString();
          sLitecmd.Parameters["@Localizacao"].Value = reader["Localizacao"].ToString();
          sLitecmd.Parameters["@Existencia"].Value = existencia;
          sLitecmd.ExecuteNonQuery();
        }
        reader.Close();
        reader.Dispose();
      } catch (Exception ex) {
        ret = "exp_" + ex.Message;
      }

      connlite.Close();
      connlite.Dispose();

      cmd.Dispose();

      conn.Close();
      conn.Dispose();

      if (ret == "") {
        System.IO.File.Move(db_filename, db_filename.Substring(0, db_filename.Length-3));
      }

      return ret;
    }

    public string Autil_ContagemExistencias2SQL(int pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename, string utilizador) {
      string ret = "ok";

      if (pp == 0) {
        return "exp_" + "Não Autorizado";
      }

      #region Verificar Contrato - GES123

      try {
        FenraTroLic cwRenvoTia;
        cwRenvoTia = new FenraTroLic();
        LicencasMan.Licenca_File objLic;
        objLic = cwRenvoTia.LicInfo(154826, ls, lu, lp);

        LicencasMan.Aplicacao appRenvoTia;
        appRenvoTia = null;

        appRenvoTia = objLic.Lic.GetAplicacao("GES123");
        if (appRenvoTia != null) {
          if (appRenvoTia.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0) {
            return "exp_" + "Contrato Expirado a " + appRenvoTia.DataFimContrato;
          }
        } else {
          return "exp_" + "Aplicação não suportada!";
        }
      } catch (Exception ex) {
        return "exp_" + ex.Message;
      }

      #endregion
      return Autil_ContagemExistencias2SQL_AposLicenca(pp, s, db, u, p, did, db_filename, utilizador);
    }

    /// <summary>
    /// The work of Autil_ContagemExistencias2SQL once the licence has passed.
    /// </summary>
    internal string Autil_ContagemExistencias2SQL_AposLicenca(int pp, string s, string db, string u, string p, string did, string db_filename, string utilizador) {
      string ret = "ok";

      string str;
      str = MainMod.GetServerBasePath() + "\\" + db_filename;

      if (!IsInsideBasePath(MainMod.GetServerBasePath(), str)) {
        return "exp_" + "Ficheiro inválido";
      }

      MainMod.LimpaPlicasInSQLiteDB(str, "", "");

      System.Data.SqlClient.SqlConnection conn_LoteTempTransf, conn;
      System.Data.SQLite.SQLiteConnection connLite;
      FenraTroGest ws;

      conn_LoteTempTransf = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
      conn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
      connLite = new SQLiteConnection(MainMod.ConnStrDB(str));

      DateTime startTime = DateTime.Now;

      if (pp == 451263 || pp == 784512) {
        conn_LoteTempTransf.Open();
        connLite.Open();
        conn.Open();

        ws = new FenraTroGest();
        ws.Init(s, db, u, p, utilizador, "");

        SQLiteTransaction liteTrans;
        SqlTransaction trans;

        liteTrans = connLite.BeginTransaction();
        trans = conn_LoteTempTransf.BeginTransaction();

        try {
          SqlCommand cmd_sql2;
          cmd_sql2 = new SqlCommand();
          cmd_sql2.Connection = conn_LoteTempTransf;
          cmd_sql2.Transaction = trans;
          cmd_sql2.CommandText = "Select isnull(max(processo),0)+1 from pda_produtosrecolhacf with (nolock)";

          int processo;
          processo = MainMod.drint(cmd_sql2.ExecuteScalar());
          string Processo;
          Processo = MainMod.Zerar(processo.ToString(), 8, "0");

          string Data;

          Data = ws.GetServerData(conn, false);

          StringBuilder sbQry;
          SQLiteCommand cmdlite;
          sbQry = new StringBuilder();
          sbQry.Append("Select * from ProdutosRecolhaCF ");

          cmdlite = new SQLiteCommand();
          cmdlite.Connection = connLite;
          cmdlite.Transaction = liteTrans;
          cmdlite.CommandText = sbQry.ToString();

          SQLiteDataReader reader;
          reader = cmdlite.ExecuteReader();
          while (reader.Read()) {
            SqlCommand cmd;
            cmd = new SqlCommand();
            cmd.Connection = conn_LoteTempTransf;
            cmd.Transaction = trans;
            cmd.CommandText = "INSERT INTO pda_produtosrecolhacf " +
              "(Processo, Data, Produto, Armazem, Localizacao, Lote, Existencia, Contagem, Utilizador ) " +
              "VALUES ( @Processo, @Data, @Produto, @Armazem, @Localizacao, @Lote, @Existencia, @Contagem, @Utilizador) ";
            cmd.Parameters.Add("@Processo", SqlDbType.VarChar, 8);
            cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10);
            cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15);
            cmd.Parameters.Add("@Armazem", SqlDbType.VarChar, 3);
            cmd.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5);
            cmd.Parameters.Add("@Lote", SqlDbType.VarChar, 20);
            cmd.Parameters.Add("@Existencia", SqlDbType.Money);
            cmd.Parameters.Add("@Contagem", SqlDbType.Money);
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2);

            cmd.Parameters["@Processo"].Value = Processo;
            cmd.Parameters["@Data"].Value = Data;
            cmd.Parameters["@Produto"].Value = reader["Codigo"];
            cmd.Parameters["@Armazem"].Value = reader["Armazem"];
            cmd.Parameters["@Localizacao"].Value = reader["Localizacao"];
            cmd.Parameters["@Lote"].Value = reader["Lote"];
            cmd.Parameters["@Existencia"].Value = reader["Existencia"];
            cmd.Parameters["@Contagem"].Value = reader["Contagem"];
            cmd.Parameters["@Utilizador"].Value = utilizador;
            cmd.ExecuteNonQuery();
          }
          reader.Close();

          trans.Commit();
          liteTrans.Commit();
        } catch (Exception ex) {
          try {
            liteTrans.Rollback();
          } catch {
          }
          try {
            trans.Rollback();
          } catch {
          }

          ret = ex.Message;
        }
        connLite.Close();

        conn_LoteTempTransf.Close();
        conn.Close();

        connLite.Dispose();
        conn_LoteTempTransf.Dispose();
        conn.Dispose();

        if (ret == "ok") {
          try {
            System.IO.File.Delete(str);
          } catch {

          }
        }

      }

      return ret;
    }
  }
}
