/*
 * Merges a newly imported MovTrocas record into an earlier open record that matches it, when both
 * are for the same product, date, warehouse, location, batch and user. It reads the new row, scans
 * candidate rows newest first, and stops at the first one whose remaining compared columns are all
 * equal. It skips the merge when both linked MovProduto ids of a pair already have
 * MovProdutoOutrosDados rows. Otherwise, in one transaction on conn, it adds the quantities,
 * recomputes discounts and VAT on the surviving MovTrocas and MovProduto rows, and repoints
 * MVO_Movimentos groups to the surviving ids. It then passes the new record number to
 * AUtil_OL_DevolucoesFornecedores_DelTrocas inside that transaction and commits, or rolls back and
 * rethrows.
 */
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System;

namespace AndroidImportService
{
	internal partial class cAUtil_Alv
	{
		/// <summary>
		/// conn must already be open, because it runs ExecuteReader and BeginTransaction without
		/// opening. The method returns without writing anything when the record is missing, when no
		/// candidate fully matches, or when the MovProdutoOutrosDados check finds both ids of a
		/// pair.
		/// </summary>
		private void CheckTrocas_Duplicados_Acumula(FenraTroGest eurogest, string sqlServer, string dbName, string uid, string pwd, SqlConnection conn, int numreg_movtrocas, string utilizador, string vendedor_pda)
		{
			// This second connection is used only for ResultaCampo and Arredonda_Valores lookups,
			// so those reads run outside the transaction later opened on conn.
			SqlConnection conn2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
			DataTable dt = new DataTable();
			SqlCommand com = new SqlCommand();
			com.Connection = conn;
			com.CommandText = "Select * from movtrocas with (nolock) Where NumRegisto=@numregisto";
			com.Parameters.Add("@numregisto",SqlDbType.Int).Value = numreg_movtrocas;

			SqlDataAdapter da = new SqlDataAdapter(com);
			da.Fill(dt);
			int numreg=0;
			string codigo = "";
			string lote = "";
			string armz = "";
			string localiz = "";
			string identifica_mp="";
			string identifica_mp_cli = "";
			decimal pmc=0;
			decimal quantidade=0;
			decimal pmc2 = 0;
			// No row for the given NumRegisto means there is nothing to merge.
			if (dt.Rows.Count ==0)
				return;
			codigo=dt.Rows[0]["Codigo"].ToString();
			lote = dt.Rows[0]["lote"].ToString();
			armz=dt.Rows[0]["armazem"].ToString();
			localiz=dt.Rows[0]["localizacao"].ToString();
			identifica_mp =dt.Rows[0]["IdentificaMP"].ToString();
			identifica_mp_cli=dt.Rows[0]["IdentificaMP_cli"].ToString();
			pmc = MainMod.drdecimal(dt.Rows[0]["PMCusto"]);
			com.Parameters.Clear();
			// The query excludes the new record itself and keeps only open rows (Fechado='N').
			// Ordering by NumRegisto descending makes the first full match the most recent
			// candidate.
			com.CommandText = "Select * from movtrocas with (nolock) Where  NumRegisto<>@nr and Codigo=@produto and data=@data and armazem=@armazem and localizacao=@localizacao and lote=@lote and Fechado='N' and utilizador=@utiliz ORDER BY NumRegisto DESC";
			com.Parameters.Add("@nr",SqlDbType.Int).Value = numreg_movtrocas;	
			com.Parameters.Add("@produto",SqlDbType.VarChar).Value = codigo;	
			com.Parameters.Add("@lote",SqlDbType.VarChar).Value =lote;	
			com.Parameters.Add("@armazem",SqlDbType.VarChar).Value = armz;	
			com.Parameters.Add("@localizacao",SqlDbType.VarChar).Value =localiz;	
			com.Parameters.Add("@utiliz",SqlDbType.VarChar).Value =dt.Rows[0]["utilizador"].ToString();
			com.Parameters.Add("@data",SqlDbType.VarChar).Value = dt.Rows[0]["Data"].ToString();
			SqlDataReader rd=com.ExecuteReader();
			bool iguais=false;
			string identifica_mp_write="";
			string identifica_mp_cli_write = "";
			decimal  quantidade_write=0;
			// Each candidate starts out marked as equal and loses that mark at its first differing
			// column. numreg and the *_write values therefore always describe the last candidate
			// read, which is the matching one whenever iguais is still true after the loop.
			while (rd.Read())
			{
				iguais = true;
				numreg=MainMod.drint(rd["NumRegisto"]);
				identifica_mp_write=rd["IdentificaMP"].ToString();
				identifica_mp_cli_write=rd["IdentificaMP_Cli"].ToString();
				// The surviving quantity is the sum of both rows; for example, a candidate with 3
				// and a new row with 2 gives 5.
				quantidade_write=MainMod.drdecimal(rd["QuantNormal"]) + MainMod.drdecimal(dt.Rows[0]["QuantNormal"]);
				// The skipped columns are ids, the system date, cost, quantity and derived value
				// and total columns, so only the remaining columns decide whether two rows match.
				// Some names appear twice in the list, and the repeated checks change nothing.
				for (int a=0;a<rd.FieldCount;a++)
				{
					string nomec=rd.GetName(a);
					if (nomec.ToLower().Equals("numregisto"))
						continue;
					if (nomec.ToLower().Equals("datasys"))
						continue;
					if (nomec.ToLower().Equals("identificamp"))
						continue;
					if (nomec.ToLower().Equals("identificamp_cli"))
						continue;
					if (nomec.ToLower().Equals("valoriva"))
						continue;
					if (nomec.ToLower().Equals("valdescontogeral"))
						continue;
					if (nomec.ToLower().Equals("valdesconto1"))
						continue;
					if (nomec.ToLower().Equals("valdesconto2"))
						continue;
					if (nomec.ToLower().Equals("valdesconto3"))
						continue;
					if (nomec.ToLower().Equals("totaldesconto"))
						continue;
					if (nomec.ToLower().Equals("totaliliq"))
						continue;
					if (nomec.ToLower().Equals("totaldesc"))
						continue;
					if (nomec.ToLower().Equals("totaliva"))
						continue;
					if (nomec.ToLower().Equals("totaldoc"))
						continue;
					if (nomec.ToLower().Equals("tabivadoc"))
						continue;
					if (nomec.ToLower().Equals("versaoapp"))
						continue;
					if (nomec.ToLower().Equals("identificamp"))
						continue;
					if (nomec.ToLower().Equals("identificamp_cli"))
						continue;
					if (nomec.ToLower().Equals("pmcusto"))
						continue;
					if (nomec.ToLower().Equals("totaliliq"))
						continue;
					if (nomec.ToLower().Equals("totaldesc"))
						continue;
					if (nomec.ToLower().Equals("totaliva"))
						continue;
					if (nomec.ToLower().Equals("totaldoc"))
						continue;
					if (nomec.ToLower().Equals("chaveliga_id"))
						continue;
					if (nomec.ToLower().Equals("quantnormal"))
						continue;
					// object.Equals on the boxed values also compares types, and DBNull equals
					// DBNull, so two null cells count as equal. Both rows come from the same
					// table, so the column name always exists in dt.
					if (!dt.Rows[0][nomec].Equals(rd[nomec]))
					{
						iguais=false;
						break;
					}
				}
				if (iguais)
				{
					break; // so nos interessa o primeiro
				}

			}
			rd.Close();
			rd.Dispose();
			// Reached with false either when there were no candidates or when every candidate
			// differed in some column.
			if (!iguais)
			{
				return;
			}
			com.Parameters.Clear();
			// Counts MovProdutoOutrosDados rows for the new and the surviving IdentificaMP. The
			// merge stops only if both have rows; then the same test runs for the IdentificaMP_Cli
			// pair.
			com.CommandText = "Select count(*) from MovProdutoOutrosDados Where IdentificaMP=@identifica";
			com.Parameters.Add("@identifica", SqlDbType.VarChar).Value = identifica_mp;
			int testeexiste = MainMod.drint(com.ExecuteScalar());
			com.Parameters["@identifica"].Value = identifica_mp_write;
			int testeexiste2 = MainMod.drint(com.ExecuteScalar());
			if (testeexiste >0 && testeexiste2>0)
				return;
			com.Parameters["@identifica"].Value = identifica_mp_cli;
			testeexiste = MainMod.drint(com.ExecuteScalar());
			com.Parameters["@identifica"].Value = identifica_mp_cli_write;
			testeexiste2 = MainMod.drint(com.ExecuteScalar());
			if (testeexiste > 0 && testeexiste2 > 0)
				return;

			// This is always true here, because the false case returned above.
			if (iguais)
			{
				conn2.Open();
				// The cost is read from the new movement's MovProduto row before the transaction
				// starts; it is later written onto the surviving MovProduto row.
				pmc2 = MainMod.drdecimal(eurogest.ResultaCampo("MovProduto", "PMCusto", "Identifica",identifica_mp, "", conn2));
				conn2.Close();
				// Every write from here on goes through conn under tr, so a failure anywhere
				// undoes all of them.
				SqlTransaction tr = conn.BeginTransaction();
				try
				{
					conn2.Open();

					decimal viliq = 0, vd1 = 0, vd2 = 0, vd3 = 0, td = 0, vi = 0;
					// Worked cascade: quantity 5 at price 10 gives viliq 50 after supplier
					// rounding. With discounts of 10%, 10% and 0%, vd1 is 5, vd2 is (50-5)*0.10 =
					// 4.5, vd3 is 0, and td is 9.5 before rounding. With IvaTaxa 23, vi is
					// (50-9.5)*0.23 = 9.315, which is then rounded by the VAT rule.
					viliq = eurogest.Arredonda_Valores(conn2, "F", dt.Rows[0]["Fornece"].ToString(), quantidade_write * MainMod.drdecimal(dt.Rows[0]["Preco"]), FenraTroGest.TipoArredondamento.ValorProdutos_Iliquido);
					vd1 = MainMod.ArredondaVal(viliq * (MainMod.drdecimal(dt.Rows[0]["DescontoPer1"]) / 100), 4);
					vd2 = MainMod.ArredondaVal((viliq - vd1) * (MainMod.drdecimal(dt.Rows[0]["DescontoPer2"]) / 100), 4);
					vd3 = MainMod.ArredondaVal((viliq - (vd1 + vd2)) * (MainMod.drdecimal(dt.Rows[0]["DescontoPer3"]) / 100), 4);
					td = vd1 + vd2 + vd3;
					td = eurogest.Arredonda_Valores(conn2, "F", dt.Rows[0]["Fornece"].ToString(), td, FenraTroGest.TipoArredondamento.ValorProdutos_Desconto);
					vi = (viliq - td) * (MainMod.drdecimal(dt.Rows[0]["IvaTaxa"]) / 100);
					vi = eurogest.Arredonda_Valores(conn2, "F", dt.Rows[0]["Fornece"].ToString(), vi, FenraTroGest.TipoArredondamento.ValorProdutos_IVA);
					
					
					// ADO.NET refuses to run a command on a connection with a pending local
					// transaction unless the command is enlisted in it.
					com.Transaction = tr;
					com.Parameters.Clear();
					StringBuilder s = new StringBuilder();
					s.Append("Update MovTrocas Set ");
					s.Append(" QuantNormal=@quant, ");
					s.Append(" ValDesconto1=@vd1, ");
					s.Append(" ValDesconto2=@vd2, ");
					s.Append(" ValDesconto3=@vd3, ");
					s.Append(" TotalDesconto=@td, ");
					s.Append(" ValorIva=@vi ");
					s.Append(" Where NumRegisto=@nr ");
					com.CommandText = s.ToString();
					// numreg is the surviving candidate's record, not numreg_movtrocas.
					com.Parameters.Add("@nr",SqlDbType.Int).Value = numreg;
					com.Parameters.Add("@quant", SqlDbType.Decimal).Value = quantidade_write;
					com.Parameters.Add("@vd1", SqlDbType.Decimal).Value = vd1;
					com.Parameters.Add("@vd2", SqlDbType.Decimal).Value = vd2;
					com.Parameters.Add("@vd3", SqlDbType.Decimal).Value = vd3;
					com.Parameters.Add("@td", SqlDbType.Decimal).Value = td;
					com.Parameters.Add("@vi", SqlDbType.Decimal).Value = vi;
					com.ExecuteNonQuery();

					com.Parameters.Clear();
					s = new StringBuilder();
					// The surviving IdentificaMP row gets the same values plus ValorIliq and the
					// cost read through conn2.
					s.Append("Update MovProduto Set ");
					s.Append(" QuantNormal=@quant, ");
					s.Append(" ValDesconto1=@vd1, ");
					s.Append(" ValDesconto2=@vd2, ");
					s.Append(" ValDesconto3=@vd3, ");
					s.Append(" TotalDesconto=@td, ");
					s.Append(" ValorIliq=@viliq, ");
					s.Append(" ValorIva=@vi, ");
					s.Append(" PMCusto=@pmc ");
					s.Append(" Where Identifica=@identificaMP ");
					com.CommandText = s.ToString();
					com.Parameters.Add("@identificaMP", SqlDbType.VarChar).Value = identifica_mp_write;
					com.Parameters.Add("@quant", SqlDbType.Decimal).Value = quantidade_write;
					com.Parameters.Add("@vd1", SqlDbType.Decimal).Value = vd1;
					com.Parameters.Add("@vd2", SqlDbType.Decimal).Value = vd2;
					com.Parameters.Add("@vd3", SqlDbType.Decimal).Value = vd3;
					com.Parameters.Add("@td", SqlDbType.Decimal).Value = td;
					com.Parameters.Add("@vi", SqlDbType.Decimal).Value = vi;
					com.Parameters.Add("@viliq", SqlDbType.Decimal).Value = viliq;
					com.Parameters.Add("@pmc", SqlDbType.Decimal).Value = pmc2;
					com.ExecuteNonQuery();

					com.Parameters.Clear();
					s = new StringBuilder();
					// Movements grouped under the new record's product id move to the surviving
					// id, so they follow the merged row.
					s.Append("UPdate MVO_Movimentos set IdentificaGrupo=@identgrupo WHERE IdentificaGrupo=@identf_del");
					com.CommandText = s.ToString();
					com.Parameters.Add("@identf_del",SqlDbType.VarChar).Value=identifica_mp;
					com.Parameters.Add("@identgrupo", SqlDbType.VarChar).Value = identifica_mp_write;
					com.ExecuteNonQuery();
					DataTable dt_outros_dados = new DataTable();
					// The fresh command must be re-enlisted in conn and tr, for the same reason as
					// the first enlisting.
					com = new SqlCommand();
					com.Connection = conn;
					com.Transaction = tr;
					// The surviving IdentificaMP_Cli row is reread so that its own Preco, discount
					// rates, IvaTaxa and Fornece drive its recomputation. If that row is missing,
					// its update is skipped, but its groups are still repointed below.
					com.CommandText = "Select * from movproduto with (nolock) Where Identifica=@identifica_mp_cli";
					com.Parameters.Add("@identifica_mp_cli", SqlDbType.VarChar).Value = identifica_mp_cli_write;
					da = new SqlDataAdapter(com);
					da.Fill(dt_outros_dados);
					if (dt_outros_dados.Rows.Count > 0)
					{
						// This is the same cascade as before, with the percentages and rounding
						// supplier taken from this row; its PMCusto is left unchanged.
						viliq = eurogest.Arredonda_Valores(conn2, "F", dt_outros_dados.Rows[0]["Fornece"].ToString(), quantidade_write * MainMod.drdecimal(dt_outros_dados.Rows[0]["Preco"]), FenraTroGest.TipoArredondamento.ValorProdutos_Iliquido);
						vd1 = MainMod.ArredondaVal(viliq * (MainMod.drdecimal(dt_outros_dados.Rows[0]["DescontoPer1"]) / 100), 4);
						vd2 = MainMod.ArredondaVal((viliq - vd1) * (MainMod.drdecimal(dt_outros_dados.Rows[0]["DescontoPer2"]) / 100), 4);
						vd3 = MainMod.ArredondaVal((viliq - (vd1 + vd2)) * (MainMod.drdecimal(dt_outros_dados.Rows[0]["DescontoPer3"]) / 100), 4);
						td = vd1 + vd2 + vd3;
						td = eurogest.Arredonda_Valores(conn2, "F", dt_outros_dados.Rows[0]["Fornece"].ToString(), td, FenraTroGest.TipoArredondamento.ValorProdutos_Desconto);
						vi = (viliq - td) * (MainMod.drdecimal(dt_outros_dados.Rows[0]["IvaTaxa"]) / 100);
						vi = eurogest.Arredonda_Valores(conn2, "F", dt_outros_dados.Rows[0]["Fornece"].ToString(), vi, FenraTroGest.TipoArredondamento.ValorProdutos_IVA);
						com.Parameters.Clear();
						s = new StringBuilder();
						s.Append("Update MovProduto Set ");
						s.Append(" QuantNormal=@quant, ");
						s.Append(" ValDesconto1=@vd1, ");
						s.Append(" ValDesconto2=@vd2, ");
						s.Append(" ValDesconto3=@vd3, ");
						s.Append(" TotalDesconto=@td, ");
						s.Append(" ValorIliq=@viliq, ");
						s.Append(" ValorIva=@vi ");
						s.Append(" Where Identifica=@identificaMP_CLI ");
						com.CommandText = s.ToString();
						com.Parameters.Add("@identificaMP_CLI", SqlDbType.VarChar).Value = identifica_mp_cli_write;
						com.Parameters.Add("@quant", SqlDbType.Decimal).Value = quantidade_write;
						com.Parameters.Add("@vd1", SqlDbType.Decimal).Value = vd1;
						com.Parameters.Add("@vd2", SqlDbType.Decimal).Value = vd2;
						com.Parameters.Add("@vd3", SqlDbType.Decimal).Value = vd3;
						com.Parameters.Add("@td", SqlDbType.Decimal).Value = td;
						com.Parameters.Add("@vi", SqlDbType.Decimal).Value = vi;
						com.Parameters.Add("@viliq", SqlDbType.Decimal).Value = viliq;
						com.ExecuteNonQuery();
					}
					com.Parameters.Clear();
					s = new StringBuilder();
					s.Append("Update MVO_Movimentos set IdentificaGrupo=@identgrupo WHERE IdentificaGrupo=@identf_del");
					com.CommandText = s.ToString();
					// This repoints the groups of the client-side pair in the same way as the
					// IdentificaMP pair above.
					com.Parameters.Add("@identf_del", SqlDbType.VarChar).Value = identifica_mp_cli;
					com.Parameters.Add("@identgrupo", SqlDbType.VarChar).Value = identifica_mp_cli_write;
					com.ExecuteNonQuery();
					conn2.Close();

					// The transaction and connection are passed in so that this work commits or
					// rolls back together with the updates above. A result starting with "exp_"
					// signals failure; for example, "exp_abc" becomes an exception with the
					// message "abc".
					string resfl = AUtil_OL_DevolucoesFornecedores_DelTrocas(tr, conn, sqlServer, dbName, uid, pwd, numreg_movtrocas, utilizador, vendedor_pda, 1);
					if (resfl.StartsWith("exp_"))
					{
						conn2.Dispose();
						throw new Exception(resfl.Substring(4));
					}
					

					// The commit happens only after all updates and the call above have succeeded.
					tr.Commit();

				}
				catch (Exception ex)
				{
					// Rolling back undoes the MovTrocas, MovProduto and MVO_Movimentos updates and
					// any work the routine did under tr. The exception is then rethrown to the
					// caller.
					tr.Rollback();
					conn2.Dispose();
					throw ex;
				}


				
			}
		}
		
	}
}
