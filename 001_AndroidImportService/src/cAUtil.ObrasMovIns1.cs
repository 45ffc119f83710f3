/*
 * Builds a SQLite file holding the data for one product and returns the whole file as a Base64
 * string, or a message starting with "exp_" on failure. The method works on one SQL Server
 * connection (cn) for nearly all reads, using one reader at a time; it uses a second connection
 * (cnM) while a reader holds cn, and a third (cn3) for an optional transaction. It then copies
 * stock rows per warehouse, lot or variant, the product record, its composition, its lots and the
 * unit list into SQLite tables through cn2. The commands cmd and cmd2 are reused from phase to
 * phase: each phase clears their parameters and replaces their text before its read loop. Every
 * exit closes the connections, rolls back the pending transaction when there is one, and returns a
 * string.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using Ionic.Zip;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Returns either Base64 text or an "exp_" message, so callers tell success from failure by
        /// that prefix. s, db, u and p build every server connection string here, numobra selects
        /// the client check, produto is the product to export, armazem is one or more warehouse
        /// codes separated by ';', and a non-blank identifica starts the MovProduto transaction
        /// below.
        /// </summary>
        public string AUTIL_Obras_Mov_Ins1_OL(string s, string db, string u, string p, string sl, string ul, string pl, string produto, string numobra, string utilizador, string vendedor, string data, string armazem, string identifica)
        {
          string err = "";
          // cn carries the client lookup, the ParamGeral and Produtos reads and every phase's main
          // reader. Each reader on it is closed before the next command runs on cn.
          SqlConnection cn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
          try { cn.Open(); } catch (Exception ex) { return "exp_" + ex.Message; }

          // cnM is opened and closed here only to prove it can connect before any work starts. It
          // is reopened later, once per product row, while a reader still holds cn.
          SqlConnection cnM = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
          try { cnM.Open(); cnM.Close(); }
          catch (Exception ex) { return "exp_" + ex.Message; }


          // The body returns on every path except one. The loop only runs again when the table
          // setup answers "exp_exists", and then it calls the setup again with the same arguments.
          while (true)
          {
              string fich = "";
              string res = "";
              // On success res is used as the SQLite connection string. fich receives the path of
              // the file that is read, encoded and deleted at the very end.
              res = this.CriaDBAutil_OL_Tables(cn, "recolha_obras_mov_ins1_ol", db, u, ref fich);
              if (res.StartsWith("exp_"))
              {
                  // The comparison ignores case, so "EXP_EXISTS" also causes a retry. Any other
                  // "exp_" answer closes cn and is passed back to the caller unchanged.
                  if (res.ToLower() == "exp_exists") continue;
                  cn.Close(); cn.Dispose();
                  return res;
              }
              SqlCommand cmd = new SqlCommand();
              cmd.Connection = cn;

              // Everything the method exports goes through this connection cn2, including the rows
              // the composition helper writes further down.
              SQLiteConnection cn2 = new SQLiteConnection(res);
              try { cn2.Open(); }
              catch (Exception ex) { return "exp_" + ex.Message; }
              SQLiteCommand cmd2 = new SQLiteCommand();
              cmd2.Connection = cn2;
              try
              {
                  cmd2.CommandText = "PRAGMA journal_mode = OFF";
                  cmd2.ExecuteNonQuery();
                  cmd2.CommandText = "PRAGMA synchronous = 0";
                  cmd2.ExecuteNonQuery();
              }
              catch (Exception ex)
              {
                  cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                  return "exp_" + ex.Message;
              }


              //Obter Cliente
              SqlCommand cmdCli = new SqlCommand();
              cmdCli.Connection = cn;
              // If the work has no row, vCli stays empty and the client check further down is
              // skipped. If there are several rows, only the first one read counts.
              cmdCli.CommandText = " Select Cliente from obras Where NumObra=@numob";
              cmdCli.Parameters.Add("@numob", SqlDbType.VarChar).Value = numobra;
              SqlDataReader drDSclien = cmdCli.ExecuteReader();
              string vCli = "";
              if (drDSclien.Read())
              {
                  vCli = drDSclien["Cliente"].ToString();
              }
              // The reader is closed here because MovimentaProdutoCliente later runs on the same
              // cn.
              drDSclien.Close(); drDSclien.Dispose();



              //Incluir Em MovProduto
              SqlTransaction Tran = null;
              // cn3 is separate from cn so that the MovProduto update can stay in its own open
              // transaction while cn goes on reading.
              SqlConnection cn3 = new SqlConnection();
              cn3.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
              cn3.Open();
              // Only a non-blank identifica begins a transaction, so Tran stays null otherwise.
              // That is why every rollback in this method checks Tran for null first.
              if (identifica.Trim().Length > 0)
              {
                  SqlCommand cmdS = new SqlCommand();
                  cmdS.CommandText = "Update MovProduto Set QuantNormal=0 Where identifica=@identifica";
                  cmdS.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;
                  cmdS.Connection = cn3;
                  // The transaction is never committed in this method. Every exit that reaches a
                  // rollback, including the normal end, undoes the QuantNormal=0 update. While it
                  // is pending, queries on other connections that use NOLOCK read uncommitted data
                  // and can see the zeroed rows.
                  Tran = cn3.BeginTransaction();
                  cmdS.Transaction = Tran;
                  cmdS.ExecuteNonQuery();
              }



              FenraTroGest CW;
              CW = new FenraTroGest();
              // CW is initialised with the same server credentials and the utilizador. All stock
              // balance and stock control decisions below go through it.
              CW.Init(s, db, u, p, utilizador, "");

              string vConvProduto = "";
              string vConvProduto2 = "";
              string vConvProduto3 = "";
              string vConvProduto4 = "";
              string vConvProduto5 = "";
              string vConvProduto6 = "";
              string vConvProduto7 = "";
              string vConvProduto8 = "";
              string vConvProduto9 = "";

              // ConverteCodigoProduto654321 sets vHabCodBarras and vCodBarrasQuant through ref.
              // They are then written, unchanged, into every Produtos row inserted into SQLite as
              // CodBarras_ActivaQuant and CodBarras_Quant.
              bool vHabConv = false;
              int vHabCodBarras = 0;
              decimal vCodBarrasQuant = 0;

              // A blank produto skips the conversion. When the conversion runs, its return value
              // replaces produto, and every later query and check uses that returned code.
              if (produto.Trim().Length > 0)
              {
                  //Verificar se é código de barras especial									
                  produto = FenraTroGest.ConverteCodigoProduto654321(s, db, u, p, produto, ref vConvProduto, ref vConvProduto2, ref vConvProduto3, ref vConvProduto4, ref vConvProduto5, ref vConvProduto6, ref vConvProduto7, ref vConvProduto8, ref vConvProduto9, ref vHabConv, ref vHabCodBarras, ref vCodBarrasQuant);
              }


              // The client check runs only when the work has a client. A false answer rolls back
              // any pending transaction, closes every connection and returns the Portuguese
              // message as an "exp_" error.
              if (vCli.Trim().Length > 0)
              {
                  bool result2;
                  result2 = MainMod.MovimentaProdutoCliente(cn, vCli, produto);
                  if (result2 == false)
                  {
                      if (Tran != null) Tran.Rollback();
                      cn3.Close(); cn3.Dispose();
                      cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                      return "exp_Não pode movimentar este produto para este cliente";
                  }
              }

              StringBuilder Strsel;
              StringBuilder Strsel2;
              Strsel = new StringBuilder();
              Strsel2 = new StringBuilder();


              // The ';' added at the end means a single code still splits cleanly. For example,
              // armazem "01;;02" becomes "01;;02;" and splits into ["01","","02",""]. That yields
              // " and ( MovProduto.Armazem=@armazem0 or  MovProduto.Armazem=@armazem2 ) ".
              string vStrInArmazens = armazem + ";";
              StringBuilder vLstContArmazens = new StringBuilder();
              char[] split = new char[] { ';' };
              string[] ArrayArmazens = vStrInArmazens.Split(split); //Podem vir armazens com ";"
              if (ArrayArmazens.Length > 0)
              {
                  vLstContArmazens.Append(" and (");
                  int vNumArmazens = 0;
                  for (int wc = 0; wc < ArrayArmazens.Length; wc++)
                  {
                      if (ArrayArmazens[wc].Trim().Length > 0)
                      {
                          // vNumArmazens only decides whether " or " is needed. The parameter
                          // suffix is the array index wc, so suffixes can skip numbers, as 0 and 2
                          // do in the example above.
                          if (vNumArmazens > 0) vLstContArmazens.Append(" or ");
                          vNumArmazens++;
                          vLstContArmazens.AppendFormat(" MovProduto.Armazem=@armazem{0}", wc);
                      }
                  }
                  vLstContArmazens.Append(" ) ");
                  // If no entry is non-blank, the filter text is emptied. The stock query then
                  // covers every warehouse instead of producing an empty " and ( ) ".
                  if (vNumArmazens == 0) vLstContArmazens.Length = 0;
              }


              // This first UNION branch covers products with neither lots nor references
              // (PRDT.Lote=0 and PRDT.Referencia='0'). It fills every lot and variant column with
              // '' and uses TipoProduto ''.
              Strsel.Append(" Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'' as Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornecedor ");
              // MCodigoBarras is the first non-empty barcode found on any MovProduto row of the
              // same code, or '' when there is none. Top 1 without an ORDER BY gives no fixed
              // choice when several barcodes exist.
              Strsel.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and IsNull(MP.CodigoBarras,'')<>''  ),'')");
              Strsel.Append(" From MovProduto with (nolock) ");
              Strsel.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
              Strsel.Append(" Inner Join Armazens as Arm on Arm.Codigo=MovProduto.Armazem   ");
              Strsel.Append(" Where MovProduto.Codigo=@produto and MovProduto.AfectaSTK<>'NA' and PRDT.Lote=0 and PRDT.Referencia='0'");
              Strsel.Append(vLstContArmazens.ToString());
              Strsel.Append(" union all");
              // This branch covers lot products (PRDT.Lote=1). It keeps only movements that have a
              // lot, returns MovProduto.Lote, marks the rows 'L', and looks up the barcode per
              // code and lot.
              Strsel.Append(" Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'L' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,MovProduto.Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornecedor ");
              Strsel.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and MP.Lote=Movproduto.Lote and IsNull(MP.CodigoBarras,'')<>'' ),'')");
              Strsel.Append(" From MovProduto with (nolock) ");
              Strsel.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
              Strsel.Append(" Inner Join Armazens as Arm on Arm.Codigo=MovProduto.Armazem   ");
              Strsel.Append(" Where MovProduto.Codigo=@produto and MovProduto.AfectaSTK<>'NA'  and MovProduto.Lote<>'' and PRDT.Lote=1");
              Strsel.Append(vLstContArmazens.ToString());
              Strsel.Append(" union all");
              // This branch covers products with references (PRDT.Referencia='1') and movements
              // that have a Chave. It marks the rows 'R' and returns all eight variant columns.
              // Its unnamed '' and MovProduto.Fornece take the column names Lote and Fornecedor
              // from the first branch, as UNION columns do, which is why the reader can ask for
              // dr["Fornecedor"].
              Strsel.Append(" Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'R' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'',MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece ");
              Strsel.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and  MP.Estacao=MovProduto.Estacao and MP.Sexo=MovProduto.Sexo and MP.Referencia=MovProduto.Referencia and MP.Modelo=MovProduto.Modelo and MP.Cor=MovProduto.Cor and MP.Tamanho=MovProduto.Tamanho and MP.Comprimento=MovProduto.Comprimento and MP.Fornece=MovProduto.Fornece and IsNull(MP.CodigoBarras,'')<>''  ),'')");
              Strsel.Append(" From MovProduto with (nolock) ");
              Strsel.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
              Strsel.Append(" Inner Join Armazens as Arm on Arm.Codigo=MovProduto.Armazem   ");
              Strsel.Append(" Where MovProduto.Codigo=@produto and MovProduto.AfectaSTK<>'NA' and MovProduto.Chave<>'' and PRDT.Referencia='1'");
              // The same warehouse filter text is added to all three branches, and all of them
              // share the @armazemN parameters added later.
              Strsel.Append(vLstContArmazens.ToString());


              // The order by is applied to the whole UNION result, so rows are grouped by product
              // and classification, then by TipoProduto ('' before 'L' before 'R').
              Strsel.Append(" order by PRDT.Codigo,PRDT.Descricao,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia, TipoProduto");

              DataTable DTParamGeral = new DataTable();
              SqlCommand CMDParamGeral = new SqlCommand();
              CMDParamGeral.Connection = cn;
              // ParamGeral is read once into a DataTable. Its first row supplies the global stock
              // control flags for every stock row in the loop below. A table with no rows makes
              // Rows[0] throw there, and that lands in the ProdutosInventario catch.
              CMDParamGeral.CommandText = "Select proddiversos,proddiversos2,ControlaQuant,controlaQuant_Diversos,controlaQuant_Servicos,controlaQuant_Portes from ParamGeral With (NoLock)";
              SqlDataAdapter daPG = new SqlDataAdapter(CMDParamGeral);
              daPG.Fill(DTParamGeral);

              DataTable DT = new DataTable();

              //Ir buscar os dados do Produtos                                
              SqlCommand CMD = new SqlCommand();
              CMD.Connection = cn;
              // DT serves two purposes: it is the existence check for produto, and it supplies the
              // description, VAT tables and OutUnidades for the placeholder inventory row.
              CMD.CommandText = "Select FormulaLote, ControlaDataValidade_Fabrico, descricao, TaxaIRS, Servico, OutUnidades, IvaTabVenda, IvaTaxaVenda, IvaTabCompra, DescontoVenda1, DescontoVenda2, DescontoVenda3, PrecoVenda1,PrecoVenda2,PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, UnidadeVenda, VendedorHabitual, CtrlExistencia from Produtos with(nolock) Where Codigo=@codigo";
              CMD.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
              SqlDataAdapter da = new SqlDataAdapter(CMD);
              da.Fill(DT);


              // An unknown product rolls back any pending update, closes everything and returns
              // "exp_Produto Inexistente". This happens before any stock row is written to SQLite.
              if (DT.Rows.Count == 0)
              {
                  if (identifica.Trim().Length > 0)
                  {
                      if (Tran != null) Tran.Rollback();
                  }

                  cn3.Close(); cn3.Dispose();
                  cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                  return "exp_Produto Inexistente";
              }



              //Selecionar Movimentos.
              cmd = new SqlCommand();
              cmd.Connection = cn;
              cmd.CommandText = Strsel.ToString();
              cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
              for (int wa = 0; wa < ArrayArmazens.Length; wa++)
              {
                  if (ArrayArmazens[wa].Trim().Length > 0)
                      cmd.Parameters.Add("@armazem" + wa, SqlDbType.VarChar).Value = ArrayArmazens[wa];
              }
              // The timeout comes from MainMod.cmdTimeout and applies to this command; each later
              // phase sets it again after changing the text.
              cmd.CommandTimeout = MainMod.cmdTimeout;



              //Preparar Comando para Inserir
              cmd2.Dispose();
              // cmd2 is rebuilt as a prepared-style insert. Its parameters are declared once, and
              // each row only assigns their values before ExecuteNonQuery.
              cmd2 = new SQLiteCommand();
              cmd2.Connection = cn2;
              cmd2.Parameters.Clear();
              cmd2.Parameters.Add("@Grupo", DbType.String);
              cmd2.Parameters.Add("@Familia", DbType.String);
              cmd2.Parameters.Add("@SubFamilia", DbType.String);
              cmd2.Parameters.Add("@TipoProduto", DbType.String);
              cmd2.Parameters.Add("@Codigo", DbType.String);
              cmd2.Parameters.Add("@CodigoBarras", DbType.String);
              cmd2.Parameters.Add("@Descricao", DbType.String);
              cmd2.Parameters.Add("@IvaTabVenda", DbType.String);
              cmd2.Parameters.Add("@IvaTabCompra", DbType.String);

              cmd2.Parameters.Add("@Armazem", DbType.String);
              cmd2.Parameters.Add("@Localizacao", DbType.String);
              cmd2.Parameters.Add("@Lote", DbType.String);
              cmd2.Parameters.Add("@Estacao", DbType.String);
              cmd2.Parameters.Add("@Sexo", DbType.String);
              cmd2.Parameters.Add("@Referencia", DbType.String);
              cmd2.Parameters.Add("@Modelo", DbType.String);
              cmd2.Parameters.Add("@Cor", DbType.String);
              cmd2.Parameters.Add("@Tamanho", DbType.String);
              cmd2.Parameters.Add("@Comprimento", DbType.String);
              cmd2.Parameters.Add("@Fornecedor", DbType.String);
              cmd2.Parameters.Add("@Existencia", DbType.Decimal);
              cmd2.Parameters.Add("@Identifica", DbType.String);

              cmd2.Parameters.Add("@CtrlExist", DbType.Int32);
              cmd2.Parameters.Add("@OutUnidades", DbType.Int32);

              Strsel2.Append("Insert Into ProdutosInventario (");
              Strsel2.Append("  OutUnidades, CtrlExist, IvaTabVenda, IvaTabCompra, Grupo, Familia, SubFamilia, TipoProduto, Codigo,Descricao, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornecedor,CodigoBarras,Existencia,Identifica,Inventariado ");
              Strsel2.Append(") Values (");
              // Inventariado is written as the literal 0 for every row, so it has no parameter.
              Strsel2.Append("  @OutUnidades, @CtrlExist, @IvaTabVenda, @IvaTabCompra, @Grupo, @Familia, @SubFamilia, @TipoProduto, @Codigo, @Descricao, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor, @CodigoBarras, @Existencia,@Identifica,0 ");
              Strsel2.Append(")");
              cmd2.CommandText = Strsel2.ToString();


              // RLeves records whether the UNION returned at least one row.
              // existProdutosInventario is only set inside the read loop.
              bool RLeves = false;
              int existProdutosInventario = 0;

              //Ciclo que percorre chave única do Produto, Armazem, Localizacao, Lote
              try
              {
                  // dr keeps cn busy for the whole loop. The balance and stock control calls go
                  // through CW, and the insert goes through cn2, so neither needs cn.
                  SqlDataReader dr = cmd.ExecuteReader();
                  while (dr.Read())
                  {
                      RLeves = true;
                      // The balance is computed for the full key of each row: code, warehouse,
                      // location, lot and the eight variant fields. Branches that do not use a
                      // field pass ''. The result is stored as Existencia.
                      decimal ValorSaldo = CW.SaldoProduto_STR_PRC(
                          dr["Codigo"].ToString(), dr["Armazem"].ToString(), dr["Localizacao"].ToString(),
                          dr["Lote"].ToString(), dr["Estacao"].ToString(), dr["Sexo"].ToString(), dr["Referencia"].ToString(),
                          dr["Modelo"].ToString(), dr["Cor"].ToString(), dr["Tamanho"].ToString(), dr["Comprimento"].ToString(),
                          dr["Fornecedor"].ToString(), "", "", true);

                      cmd2.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                      cmd2.Parameters["@CodigoBarras"].Value = dr["MCodigoBarras"].ToString();
                      cmd2.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                      cmd2.Parameters["@IvaTabVenda"].Value = dr["IvaTabVenda"].ToString();
                      cmd2.Parameters["@IvaTabCompra"].Value = dr["IvaTabCompra"].ToString();
                      cmd2.Parameters["@Grupo"].Value = dr["Grupo"].ToString();
                      cmd2.Parameters["@Familia"].Value = dr["Familia"].ToString();
                      cmd2.Parameters["@SubFamilia"].Value = dr["SubFamilia"].ToString();

                      cmd2.Parameters["@TipoProduto"].Value = dr["TipoProduto"].ToString();
                      cmd2.Parameters["@Lote"].Value = dr["Lote"].ToString();
                      cmd2.Parameters["@Estacao"].Value = dr["Estacao"].ToString();
                      cmd2.Parameters["@Sexo"].Value = dr["Sexo"].ToString();
                      cmd2.Parameters["@Referencia"].Value = dr["Referencia"].ToString();
                      cmd2.Parameters["@Modelo"].Value = dr["Modelo"].ToString();
                      cmd2.Parameters["@Cor"].Value = dr["Cor"].ToString();
                      cmd2.Parameters["@Tamanho"].Value = dr["Tamanho"].ToString();
                      cmd2.Parameters["@Comprimento"].Value = dr["Comprimento"].ToString();
                      cmd2.Parameters["@Fornecedor"].Value = dr["Fornecedor"].ToString();
                      cmd2.Parameters["@Armazem"].Value = dr["Armazem"].ToString();
                      cmd2.Parameters["@Localizacao"].Value = dr["Localizacao"].ToString();

                      cmd2.Parameters["@OutUnidades"].Value = dr["OutUnidades"].ToString();
                      cmd2.Parameters["@Existencia"].Value = ValorSaldo;
                      // Each inserted row gets a fresh GUID in upper case wrapped in braces, for
                      // example "{" followed by the 36 character GUID text and "}". Two rows of
                      // the same product never share an Identifica.
                      cmd2.Parameters["@Identifica"].Value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";


                      // The decision combines the row's warehouse flag (IgnoraCtrlExistencia), the
                      // ParamGeral flags and the product's ctrlexistencia, servico, portes and lot
                      // values. True is stored as CtrlExist 1 and false as 0.
                      bool AUTIL_AfectaSTK = CW.CtrlExistenciaProduto_semsql(dr["Codigo"].ToString(), dr["IgnoraCtrlExistencia"],
                          DTParamGeral.Rows[0]["proddiversos"], DTParamGeral.Rows[0]["proddiversos2"],
                          DTParamGeral.Rows[0]["ControlaQuant"], DTParamGeral.Rows[0]["controlaQuant_Diversos"],
                          DTParamGeral.Rows[0]["controlaQuant_Servicos"], DTParamGeral.Rows[0]["controlaQuant_Portes"],
                          dr["ctrlexistencia"], dr["servico"], dr["portes"], dr["Lote"]);

                      if (AUTIL_AfectaSTK == true)
                      {
                          existProdutosInventario = 1;
                          cmd2.Parameters["@CtrlExist"].Value = 1;
                      }
                      else
                      {
                          existProdutosInventario = 0;
                          cmd2.Parameters["@CtrlExist"].Value = 0;
                      }
                      cmd2.ExecuteNonQuery();
                  }
                  // The reader is closed before the OutUniCod lookups below run their own readers
                  // on cn.
                  dr.Close();
                  dr.Dispose();

                  // When the product has no qualifying movements, one placeholder row is still
                  // written so the product appears in the inventory. Because
                  // existProdutosInventario can only change inside the loop, it is still 0 here
                  // and the inner test always passes.
                  if (RLeves == false)
                  {
                      if (existProdutosInventario == 0)
                      {
                          cmd2.Parameters["@Codigo"].Value = produto;
                          cmd2.Parameters["@CodigoBarras"].Value = "";
                          cmd2.Parameters["@Descricao"].Value = DT.Rows[0]["Descricao"];
                          cmd2.Parameters["@IvaTabVenda"].Value = DT.Rows[0]["IvaTabVenda"];
                          cmd2.Parameters["@IvaTabCompra"].Value = DT.Rows[0]["IvaTabCompra"];
                          cmd2.Parameters["@Grupo"].Value = "";
                          cmd2.Parameters["@Familia"].Value = "";
                          cmd2.Parameters["@SubFamilia"].Value = "";
                          cmd2.Parameters["@TipoProduto"].Value = "";
                          cmd2.Parameters["@Lote"].Value = "";
                          cmd2.Parameters["@Estacao"].Value = "";
                          cmd2.Parameters["@Sexo"].Value = "";
                          cmd2.Parameters["@Referencia"].Value = "";
                          cmd2.Parameters["@Modelo"].Value = "";
                          cmd2.Parameters["@Cor"].Value = "";
                          cmd2.Parameters["@Tamanho"].Value = "";
                          cmd2.Parameters["@Comprimento"].Value = "";
                          cmd2.Parameters["@Fornecedor"].Value = "";
                          // The placeholder takes the raw armazem argument. With several
                          // warehouses that can be text such as "01;02", not a single code.
                          cmd2.Parameters["@Armazem"].Value = armazem;
                          cmd2.Parameters["@Localizacao"].Value = "0";
                          cmd2.Parameters["@OutUnidades"].Value = DT.Rows[0]["OutUnidades"];
                          cmd2.Parameters["@Existencia"].Value = 0;
                          cmd2.Parameters["@Identifica"].Value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                          cmd2.Parameters["@CtrlExist"].Value = 0;
                          cmd2.ExecuteNonQuery();
                      }
                  }


                  // This pass sees only the inventory rows written so far by this method. It
                  // covers the distinct code and warehouse pairs whose OutUnidades was stored as
                  // 1.
                  SQLiteCommand cmd2x = new SQLiteCommand();
                  cmd2x.Connection = cn2;
                  cmd2x.CommandText = "Select Distinct Codigo,Armazem from ProdutosInventario where OutUnidades=1 ";
                  SQLiteDataAdapter da2x = new SQLiteDataAdapter(cmd2x);
                  DataTable dtc2x = new DataTable();
                  da2x.Fill(dtc2x);

                  foreach (DataRow drw2x in dtc2x.Rows)
                  {
                      string outUniCod = "";
                      SqlCommand CMDD2x = new SqlCommand();
                      CMDD2x.Connection = cn;
                      CMDD2x.Parameters.Clear();
                      // The unit code comes from the newest movement, meaning the highest
                      // NumRegisto, for that code and warehouse. A pair with no movement leaves
                      // outUniCod empty.
                      CMDD2x.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and armazem=@armazem order by NumRegisto desc";
                      CMDD2x.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = drw2x["Codigo"];
                      CMDD2x.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = drw2x["Armazem"];
                      SqlDataReader drDD2x = CMDD2x.ExecuteReader();
                      if (drDD2x.Read())
                      {
                          outUniCod = drDD2x["OutUniCod"].ToString();
                      }
                      drDD2x.Close();

                      // A blank unit code leaves the SQLite rows as they are. A non-blank one is
                      // written to every inventory row of that code and warehouse at once.
                      if (outUniCod.Trim().Length > 0)
                      {
                          // cmd2x is reused for the update after the DataTable has been filled, so
                          // changing its text does not affect the rows being looped over.
                          cmd2x.Parameters.Clear();
                          cmd2x.CommandText = "Update ProdutosInventario set OutUniCod=@outunicod where Codigo=@codigo and Armazem=@armazem";
                          cmd2x.Parameters.Add("@codigo", DbType.String).Value = drw2x["Codigo"];
                          cmd2x.Parameters.Add("@armazem", DbType.String).Value = drw2x["Armazem"];
                          cmd2x.Parameters.Add("@outunicod", DbType.String).Value = outUniCod;
                          cmd2x.ExecuteNonQuery();
                      }
                  }
                  da2x.Dispose();
                  cmd2x.Dispose();
              }
              catch (Exception ex)
              {
                  // Any failure in the inventory phase, including the OutUniCod pass, rolls back,
                  // closes every connection and returns "exp_ProdutosInventario " followed by the
                  // exception message.
                  if (identifica.Trim().Length > 0)
                  {
                      if (Tran != null) Tran.Rollback();
                  }

                  cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                  cn3.Close(); cn3.Dispose();
                  return "exp_" + "ProdutosInventario" + " " + ex.Message;
              }



              Strsel = new StringBuilder();
              Strsel2 = new StringBuilder();

              // The product master query pulls Movimenta from TabSituacao and the VAT included
              // flag from TabIva through left joins. A missing situation or VAT row gives nulls
              // instead of dropping the product.
              Strsel.Append("Select TabSituacao.Movimenta, isnull(Produtos.Saft_SerialNumber,'') as Saft_SerialNumber, isnull(Produtos.Saft_SerialNumberT,'') as Saft_SerialNumberT, ");
              Strsel.Append("Produtos.Foto,Produtos.Observa, Produtos.Codigo, Produtos.Descricao, Produtos.Situacao, Produtos.Grupo, Produtos.Familia, Produtos.SubFamilia, ");
              Strsel.Append("Produtos.UnidadeCompra, ");
              Strsel.Append("Produtos.UnidadeVenda, Produtos.PrecoVenda1, Produtos.PrecoVenda2, Produtos.PrecoVenda3, Produtos.PrecoVenda4,Produtos.PrecoVenda5,Produtos.PrecoVenda6,Produtos.PrecoVenda7, ");
              Strsel.Append("Produtos.IvaTaxaVenda, Produtos.IvaTaxaCompra,Produtos.Lote,Produtos.Referencia,Produtos.CodigoProForneceExterno,Produtos.CodigoProForneceLocal, Produtos.Medic, Produtos.FormulaLote,Produtos.ControlaDataValidade_Fabrico,TabIva.Incluido ");
              Strsel.Append(" From Produtos with (nolock) ");
              Strsel.Append(" Left outer join TabIva on TabIva.Codigo=Produtos.IvaTabVenda ");
              Strsel.Append(" Left Outer Join TabSituacao on TabSituacao.Codigo=Produtos.Situacao ");
              Strsel.Append("Where Produtos.Codigo=@produto ");



              //Dados do Produto Mestre
              cmd.Parameters.Clear();
              cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
              cmd.CommandText = Strsel.ToString();
              cmd.CommandTimeout = MainMod.cmdTimeout;

              //Preparar Comando para Inserir
              cmd2.Parameters.Clear();
              cmd2.Parameters.Add("@Codigo", DbType.String);
              cmd2.Parameters.Add("@Descricao", DbType.String);
              cmd2.Parameters.Add("@Situacao", DbType.String);
              cmd2.Parameters.Add("@Grupo", DbType.String);
              cmd2.Parameters.Add("@Familia", DbType.String);
              cmd2.Parameters.Add("@SubFamilia", DbType.String);
              cmd2.Parameters.Add("@UnidadeCompra", DbType.String);
              cmd2.Parameters.Add("@UnidadeVenda", DbType.String);
              cmd2.Parameters.Add("@PrecoVenda1", DbType.Decimal);
              cmd2.Parameters.Add("@PrecoVenda2", DbType.Decimal);
              cmd2.Parameters.Add("@PrecoVenda3", DbType.Decimal);
              cmd2.Parameters.Add("@PrecoVenda4", DbType.Decimal);
              cmd2.Parameters.Add("@PrecoVenda5", DbType.Decimal);
              cmd2.Parameters.Add("@PrecoVenda6", DbType.Decimal);
              cmd2.Parameters.Add("@PrecoVenda7", DbType.Decimal);
              cmd2.Parameters.Add("@IvaTaxaVenda", DbType.Decimal);
              cmd2.Parameters.Add("@IvaTaxaCompra", DbType.Decimal);
              cmd2.Parameters.Add("@Lote", DbType.Int32);
              cmd2.Parameters.Add("@Referencia", DbType.Int32);
              cmd2.Parameters.Add("@CodigoProForneceExterno", DbType.String);
              cmd2.Parameters.Add("@CodigoProForneceLocal", DbType.String);
              cmd2.Parameters.Add("@Medic", DbType.Int32);
              cmd2.Parameters.Add("@FormulaLote", DbType.Int32);
              cmd2.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);
              cmd2.Parameters.Add("@IvaIncluido", DbType.Int32);
              cmd2.Parameters.Add("@ListaCtrlExistencia", DbType.String);
              cmd2.Parameters.Add("@Foto", DbType.Object);
              cmd2.Parameters.Add("@Observa", DbType.String);
              cmd2.Parameters.Add("@Saft_SerialNumber", DbType.String);
              cmd2.Parameters.Add("@Saft_SerialNumberT", DbType.String);
              cmd2.Parameters.Add("@Movimenta", DbType.Int32);
              // These two values are set once, when the parameter is created, and are not touched
              // in the loop. Every inserted product row therefore carries the result of the
              // barcode conversion done at the start.
              cmd2.Parameters.Add("@CodBarras_ActivaQuant", DbType.Int32).Value = vHabCodBarras;
              cmd2.Parameters.Add("@CodBarras_Quant", DbType.Decimal).Value = vCodBarrasQuant;

              Strsel2.Append("Insert Into Produtos (");
              Strsel2.Append("Codigo, Descricao, Situacao, Grupo, Familia, SubFamilia, ");
              Strsel2.Append("UnidadeCompra, ");
              Strsel2.Append("UnidadeVenda, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, ");
              Strsel2.Append("IvaTaxaVenda, IvaTaxaCompra,Lote,Referencia,CodigoProForneceExterno,CodigoProForneceLocal,Medic,FormulaLote,");
              Strsel2.Append("ControlaDataValidade_Fabrico,IvaIncluido,ListaCtrlExistencia, Foto, Observa, ");
              Strsel2.Append("Saft_SerialNumber, Saft_SerialNumberT, Movimenta, CodBarras_ActivaQuant, CodBarras_Quant  ");
              Strsel2.Append(") Values (");
              Strsel2.Append("@Codigo, @Descricao, @Situacao,@Grupo, @Familia, @SubFamilia, ");
              Strsel2.Append("@UnidadeCompra, ");
              Strsel2.Append("@UnidadeVenda, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda5, @PrecoVenda6, @PrecoVenda7, ");
              Strsel2.Append("@IvaTaxaVenda,  @IvaTaxaCompra, @Lote, @Referencia,@CodigoProForneceExterno,@CodigoProForneceLocal, ");
              Strsel2.Append("@Medic,@FormulaLote,@ControlaDataValidade_Fabrico,@IvaIncluido, @ListaCtrlExistencia, @Foto, @Observa, ");
              Strsel2.Append("@Saft_SerialNumber, @Saft_SerialNumberT, @Movimenta, @CodBarras_ActivaQuant, @CodBarras_Quant  ");
              Strsel2.Append(")");
              cmd2.CommandText = Strsel2.ToString();



              //Ciclo que percorre chave única do Produto
              try
              {
                  // Codigo is the lookup key, so this loop normally writes a single Produtos row
                  // into SQLite.
                  SqlDataReader dr = cmd.ExecuteReader();
                  while (dr.Read())
                  {
                      try
                      {
                          cmd2.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                          cmd2.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                          cmd2.Parameters["@Situacao"].Value = dr["Situacao"].ToString();
                          cmd2.Parameters["@Grupo"].Value = dr["Grupo"].ToString();
                          cmd2.Parameters["@Familia"].Value = dr["Familia"].ToString();
                          cmd2.Parameters["@SubFamilia"].Value = dr["SubFamilia"].ToString();
                          cmd2.Parameters["@UnidadeCompra"].Value = dr["UnidadeCompra"].ToString();
                          cmd2.Parameters["@UnidadeVenda"].Value = dr["UnidadeVenda"].ToString();

                          cmd2.Parameters["@PrecoVenda1"].Value = MainMod.drdecimal(dr["PrecoVenda1"]);
                          cmd2.Parameters["@PrecoVenda2"].Value = MainMod.drdecimal(dr["PrecoVenda2"]);
                          cmd2.Parameters["@PrecoVenda3"].Value = MainMod.drdecimal(dr["PrecoVenda3"]);
                          cmd2.Parameters["@PrecoVenda4"].Value = MainMod.drdecimal(dr["PrecoVenda4"]);
                          cmd2.Parameters["@PrecoVenda5"].Value = MainMod.drdecimal(dr["PrecoVenda5"]);
                          cmd2.Parameters["@PrecoVenda6"].Value = MainMod.drdecimal(dr["PrecoVenda6"]);
                          cmd2.Parameters["@PrecoVenda7"].Value = MainMod.drdecimal(dr["PrecoVenda7"]);
                          cmd2.Parameters["@IvaTaxaVenda"].Value = MainMod.drdecimal(dr["IvaTaxaVenda"]);
                          cmd2.Parameters["@IvaTaxaCompra"].Value = MainMod.drdecimal(dr["IvaTaxaCompra"]);
                          cmd2.Parameters["@Lote"].Value = MainMod.drint(dr["Lote"]);
                          cmd2.Parameters["@Referencia"].Value = MainMod.drint(dr["Referencia"]);
                          cmd2.Parameters["@CodigoProForneceExterno"].Value = dr["CodigoProForneceExterno"].ToString();
                          cmd2.Parameters["@CodigoProForneceLocal"].Value = dr["CodigoProForneceLocal"].ToString();
                          cmd2.Parameters["@Medic"].Value = dr["Medic"].ToString();
                          cmd2.Parameters["@FormulaLote"].Value = dr["FormulaLote"];
                          cmd2.Parameters["@ControlaDataValidade_Fabrico"].Value = dr["ControlaDataValidade_Fabrico"];
                          cmd2.Parameters["@IvaIncluido"].Value = dr["Incluido"];
                          cmd2.Parameters["@Observa"].Value = dr["Observa"];
                          cmd2.Parameters["@Saft_SerialNumber"].Value = dr["Saft_SerialNumber"];
                          cmd2.Parameters["@Saft_SerialNumberT"].Value = dr["Saft_SerialNumberT"];
                          cmd2.Parameters["@Movimenta"].Value = dr["Movimenta"];

                          // cn is still held by dr, so the control list is built on cnM. cnM is
                          // opened just before the call and closed right after, for each product
                          // row.
                          cnM.Open();
                          cmd2.Parameters["@ListaCtrlExistencia"].Value = CW.ListaCtrlExistenciaProduto(cnM, dr["Codigo"].ToString());
                          cnM.Close();

                          cmd2.ExecuteNonQuery();

                      }
                      catch (Exception ex)
                      {
                          // The inner catch closes the reader before it disposes the connections.
                          // It also closes cnM when the exception came while cnM was open, between
                          // its Open and its Close.
                          dr.Close();

                          if (identifica.Trim().Length > 0)
                          {
                              if (Tran != null) Tran.Rollback();
                          }

                          cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                          cn3.Close(); cn3.Dispose();
                          if (cnM.State == ConnectionState.Open) cnM.Close();
                          cnM.Dispose();

                          return "exp_" + "Produtos" + " " + ex.Message;
                      }
                  }
                  dr.Close();
              }
              catch (Exception ex)
              {
                  // This outer catch handles failures in ExecuteReader itself or in reading. It
                  // returns the same "exp_Produtos" prefix as the inner catch.
                  if (identifica.Trim().Length > 0)
                  {
                      if (Tran != null) Tran.Rollback();
                  }

                  cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                  cn3.Close(); cn3.Dispose();

                  return "exp_" + "Produtos" + " " + ex.Message;
              }


              //Registo de dados na tabela Composicao
              Strsel = new StringBuilder();
              Strsel2 = new StringBuilder();
              // The left join matches Composicao.Produto, so FormulaLote and
              // ControlaDataValidade_Fabrico come from the parent product and repeat on each of
              // its component rows.
              Strsel.Append("Select Produtos.FormulaLote, Produtos.ControlaDataValidade_Fabrico, Composicao.* ");
              Strsel.Append(" From Composicao with (nolock) ");
              Strsel.Append(" left outer join Produtos on Produtos.Codigo=Composicao.Produto");
              Strsel.Append(" Where Composicao.Produto=@produto  ");


              //Dados do Produto Mestre
              cmd.Parameters.Clear();
              cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
              cmd.CommandText = Strsel.ToString();
              cmd.CommandTimeout = MainMod.cmdTimeout;

              //Preparar Comando para Inserir
              cmd2.Parameters.Clear();
              cmd2.Parameters.Add("@Produto", DbType.String);
              cmd2.Parameters.Add("@ProdutoComp", DbType.String);
              cmd2.Parameters.Add("@Armazem", DbType.String);
              cmd2.Parameters.Add("@Quantidade", DbType.Double);
              cmd2.Parameters.Add("@Preco", DbType.String);
              cmd2.Parameters.Add("@PrecoValor", DbType.Double);
              cmd2.Parameters.Add("@ValorFinal", DbType.Double);
              cmd2.Parameters.Add("@Controla", DbType.String);
              cmd2.Parameters.Add("@Observa", DbType.String);
              cmd2.Parameters.Add("@PrecoVigora", DbType.Int32);
              cmd2.Parameters.Add("@InibirMensagemAviso", DbType.Int32);
              cmd2.Parameters.Add("@PrecoVigora_Comp", DbType.Int32);
              cmd2.Parameters.Add("@ArmazensConsiderar", DbType.String);
              cmd2.Parameters.Add("@DataInicial", DbType.String);
              cmd2.Parameters.Add("@DataFinal", DbType.String);
              cmd2.Parameters.Add("@QtyCtrl", DbType.Double);
              cmd2.Parameters.Add("@FormulaLote", DbType.Int32);
              cmd2.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);

              Strsel2.Append("Insert Into Composicao (");
              Strsel2.Append("Produto, ProdutoComp, FormulaLote, ControlaDataValidade_Fabrico, Armazem, Quantidade, Preco, PrecoValor, ValorFinal, Controla, Observa, PrecoVigora, InibirMensagemAviso, PrecoVigora_Comp, ArmazensConsiderar, DataInicial, DataFinal, QtyCtrl");
              Strsel2.Append(") Values (");
              Strsel2.Append("@Produto, @ProdutoComp, @FormulaLote, @ControlaDataValidade_Fabrico, @Armazem, @Quantidade, @Preco, @PrecoValor, @ValorFinal, @Controla, @Observa, @PrecoVigora, @InibirMensagemAviso, @PrecoVigora_Comp, @ArmazensConsiderar, @DataInicial, @DataFinal, @QtyCtrl ");
              Strsel2.Append(")");


              cmd2.CommandText = Strsel2.ToString();

              //Ciclo que percorre chave única do Produto
              try
              {
                  SqlDataReader dr = cmd.ExecuteReader();
                  while (dr.Read())
                  {
                      try
                      {
                          // The values are copied as the reader returns them, without conversion.
                          // Database nulls go into SQLite as they come from the server.
                          cmd2.Parameters["@Produto"].Value = dr["Produto"];
                          cmd2.Parameters["@ProdutoComp"].Value = dr["ProdutoComp"];
                          cmd2.Parameters["@Armazem"].Value = dr["Armazem"];
                          cmd2.Parameters["@Quantidade"].Value = dr["Quantidade"];
                          cmd2.Parameters["@Preco"].Value = dr["Preco"];
                          cmd2.Parameters["@PrecoValor"].Value = dr["PrecoValor"];
                          cmd2.Parameters["@ValorFinal"].Value = dr["ValorFinal"];
                          cmd2.Parameters["@Controla"].Value = dr["Controla"];
                          cmd2.Parameters["@Observa"].Value = dr["Observa"];
                          cmd2.Parameters["@PrecoVigora"].Value = dr["PrecoVigora"];
                          cmd2.Parameters["@InibirMensagemAviso"].Value = dr["InibirMensagemAviso"];
                          cmd2.Parameters["@PrecoVigora_Comp"].Value = dr["PrecoVigora_Comp"];
                          cmd2.Parameters["@ArmazensConsiderar"].Value = dr["ArmazensConsiderar"];
                          cmd2.Parameters["@DataInicial"].Value = dr["DataInicial"];
                          cmd2.Parameters["@DataFinal"].Value = dr["DataFinal"];
                          cmd2.Parameters["@QtyCtrl"].Value = dr["QtyCtrl"];
                          cmd2.Parameters["@FormulaLote"].Value = dr["FormulaLote"];
                          cmd2.Parameters["@ControlaDataValidade_Fabrico"].Value = dr["ControlaDataValidade_Fabrico"];
                          cmd2.ExecuteNonQuery();

                          // A component with no warehouse of its own uses the caller's armazem
                          // string. For example, a blank Armazem with armazem "01" sends "01;".
                          string vArms = dr["Armazem"].ToString();
                          if (vArms.Trim().Length == 0) vArms = armazem;
                          // For each component, the helper receives CW, the server credentials,
                          // the shared cn2 and the component code, with the warehouse text ending
                          // in ';' as this method builds it. It does not receive cn, which dr is
                          // still reading.
                          AUTIL_Obras_Mov_Ins1_OL_ProdutosInventario(CW, s, db, u, p, cn2, dr["produtoComp"].ToString(), vArms + ";");
                      }
                      catch (Exception ex)
                      {
                          // A failure on any one component stops the whole export with
                          // "exp_Composicao " and the message. Rows already inserted into SQLite
                          // stay there, because the inserts are not wrapped in a SQLite
                          // transaction.
                          dr.Close();

                          if (identifica.Trim().Length > 0)
                          {
                              if (Tran != null) Tran.Rollback();
                          }

                          cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                          cn3.Close(); cn3.Dispose();

                          return "exp_" + "Composicao" + " " + ex.Message;
                      }
                  }
                  dr.Close();
              }
              catch (Exception ex)
              {
                  if (identifica.Trim().Length > 0)
                  {
                      if (Tran != null) Tran.Rollback();
                  }

                  cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                  cn3.Close(); cn3.Dispose();

                  return "exp_" + "Composicao" + " " + ex.Message;
              }




              Strsel = new StringBuilder();
              Strsel2 = new StringBuilder();
              // The lots of the product are copied with their validity and manufacture dates.
              // TabLotes is filtered by Produto, so only this product's lots are exported.
              Strsel.Append("Select Codigo,Descricao,DataValidade,DataFabrico,Observa,Produto ");
              Strsel.Append("From TabLotes with (nolock) ");
              Strsel.Append("Where Produto=@produto  ");


              //Dados do Produto Mestre
              cmd.Parameters.Clear();
              cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
              cmd.CommandText = Strsel.ToString();
              cmd.CommandTimeout = MainMod.cmdTimeout;

              //Preparar Comando para Inserir
              cmd2.Parameters.Clear();
              cmd2.Parameters.Add("@Codigo", DbType.String);
              cmd2.Parameters.Add("@Descricao", DbType.String);
              cmd2.Parameters.Add("@DataValidade", DbType.String);
              cmd2.Parameters.Add("@DataFabrico", DbType.String);
              cmd2.Parameters.Add("@Observa", DbType.String);
              cmd2.Parameters.Add("@Produto", DbType.String);

              Strsel2.Append("Insert Into TabLotes (");
              Strsel2.Append("Codigo, Descricao,DataValidade, DataFabrico, Observa, Produto ");
              Strsel2.Append(") Values (");
              Strsel2.Append("@Codigo, @Descricao, @DataValidade, @DataFabrico, @Observa, @Produto ");
              Strsel2.Append(")");



              cmd2.CommandText = Strsel2.ToString();

              //Ciclo que percorre chave única do Produto
              try
              {
                  SqlDataReader dr = cmd.ExecuteReader();
                  while (dr.Read())
                  {
                      try
                      {
                          cmd2.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                          cmd2.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                          // The dates are sent as text from ToString. If these columns come back
                          // as DateTime values, the text follows the current culture of this
                          // process.
                          cmd2.Parameters["@DataValidade"].Value = dr["DataValidade"].ToString();
                          cmd2.Parameters["@DataFabrico"].Value = dr["DataFabrico"].ToString();
                          cmd2.Parameters["@Observa"].Value = dr["Observa"].ToString();
                          cmd2.Parameters["@Produto"].Value = dr["Produto"].ToString();
                          cmd2.ExecuteNonQuery();
                      }
                      catch (Exception ex)
                      {
                          dr.Close();

                          if (identifica.Trim().Length > 0)
                          {
                              if (Tran != null) Tran.Rollback();
                          }

                          cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                          cn3.Close(); cn3.Dispose();

                          return "exp_" + "TabLotes" + " " + ex.Message;
                      }
                  }
                  dr.Close();
              }
              catch (Exception ex)
              {
                  if (identifica.Trim().Length > 0)
                  {
                      if (Tran != null) Tran.Rollback();
                  }

                  cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                  cn3.Close(); cn3.Dispose();

                  return "exp_" + "TabLotes" + " " + ex.Message;
              }






              //Registo na tabela Unidades
              Strsel = new StringBuilder();
              Strsel2 = new StringBuilder();
              // Unlike the earlier phases, this query does not depend on produto: every unit with
              // NumRegisto above 0 is copied.
              Strsel.Append("Select Codigo, Descricao ");
              Strsel.Append("From OutUnidades with (nolock) ");
              Strsel.Append("Where NumRegisto>0 ");



              // The query takes no parameters, so clearing the leftover @produto is all that is
              // needed before the text is replaced.
              cmd.Parameters.Clear();
              cmd.Parameters.Clear();
              cmd.CommandText = Strsel.ToString();
              cmd.CommandTimeout = MainMod.cmdTimeout;

              //Preparar Comando para Inserir
              cmd2.Parameters.Clear();
              cmd2.Parameters.Add("@Codigo", DbType.String);
              cmd2.Parameters.Add("@Descricao", DbType.String);

              Strsel2.Append("Insert Into OutUnidades (");
              Strsel2.Append("Codigo, Descricao ");
              Strsel2.Append(") Values (");
              Strsel2.Append("@Codigo, @Descricao ");
              Strsel2.Append(")");


              cmd2.CommandText = Strsel2.ToString();

              //Ciclo que percorre chave única do Produto
              try
              {
                  SqlDataReader dr = cmd.ExecuteReader();
                  while (dr.Read())
                  {
                      try
                      {
                          cmd2.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                          cmd2.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                          cmd2.ExecuteNonQuery();
                      }
                      catch (Exception ex)
                      {
                          dr.Close();

                          if (identifica.Trim().Length > 0)
                          {
                              if (Tran != null) Tran.Rollback();
                          }

                          cn3.Close(); cn3.Dispose();
                          cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();

                          // A unit insert failure returns "exp_OutUnidades " with the message,
                          // after the same rollback and cleanup as the other phases.
                          return "exp_" + "OutUnidades" + " " + ex.Message;
                      }
                  }
                  dr.Close();
              }
              catch (Exception ex)
              {
                  if (identifica.Trim().Length > 0)
                  {
                      if (Tran != null) Tran.Rollback();
                  }

                  cmd2.Dispose(); cn2.Close(); cn2.Dispose(); cmd.Dispose(); cn.Close(); cn.Dispose();
                  cn3.Close(); cn3.Dispose();

                  return "exp_" + "OutUnidades" + " " + ex.Message;
              }





              // This is the normal end. The pending MovProduto update is rolled back here too, so
              // it never stays on the server.
              if (identifica.Trim().Length > 0)
              {
                  if (Tran != null) Tran.Rollback();
              }
              cn.Close(); cn.Dispose();

              
              cmd2.Dispose();
              // cn2 is closed before the file is read. That releases SQLite's hold on the file, so
              // the read sees everything written and the delete can succeed.
              cn2.Close();
              cn2.Dispose();
              cn3.Close();
              cn3.Dispose();




              //Converter em bytes para retornar
              //Ir buscar o auto gerado
              string deviceID = "";
              // The whole file goes into one array, so its length has to fit an Int32 for
              // Convert.ToInt32 and the array size.
              FileStream fs = File.Open(fich, FileMode.Open);
              Byte[] fBytes = new Byte[fs.Length];
              fs.Read(fBytes, 0, Convert.ToInt32(fs.Length));
              // The bytes are returned as Base64, which grows the size by a third and rounds up to
              // a multiple of 4 characters. For example, a 3000 byte file becomes 4000 characters.
              deviceID = Convert.ToBase64String(fBytes);
              fs.Close();
              try
              {
                  // Errors from the delete are ignored, so the data is still returned even when
                  // the file stays on disk.
                  File.Delete(fich);
              }
              catch (Exception crmEx)
              {
              }
              // The return value is the Base64 text of the file, even though the variable holding
              // it is named deviceID.
              return deviceID;
          }
        }
    }
}
