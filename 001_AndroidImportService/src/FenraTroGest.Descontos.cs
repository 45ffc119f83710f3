/*
 * Resolves scanned or typed product codes to product records, and works out prices, discounts,
 * VAT-table equivalences and roundings for documents, all by querying SQL Server. The product-code
 * conversion is static and opens and closes its own connection from the given server, database,
 * user and password. The other methods run their commands on a connection the caller has already
 * opened, and leave it open. VerTabDescontos picks one discount-table record for a client and
 * product by date, time and period length, then reads the client and product rows on two extra
 * connections built from the instance's server settings. Arredonda_Valores applies the per-client
 * or per-supplier decimal settings, and CalculaValoresDescontos turns up to three percentages into
 * chained discount amounts.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Convenience overload for callers that only need the resolved product code. It supplies
        /// throwaway locals for every attribute, barcode and pricing output of the full overload
        /// and discards them.
        /// </summary>
        public static string ConverteCodigoProduto654321(string s, string db, string u, string p, string codigo)
        {
            string Lote = "";
            string Estacao = "";
            string Sexo = "";
            string Modelo = "";
            string Referencia = "";
            string Tamanho = "";
            string Comprimento = "";
            string Cor = "";
            string Fornece = "";
            Boolean encontrouCB = false;
            int CodBarrasActivaQuant = 0;
            decimal CodBarasQuant = 0;
            int Interatividade = 0;
            int Precario = 0;
            decimal PrecoDigitado = 0;
            return ConverteCodigoProduto654321(s, db, u, p, codigo, ref Lote, ref Estacao, ref Sexo, ref Referencia, ref Modelo, ref Tamanho, ref Comprimento, ref Cor, ref Fornece, ref encontrouCB, ref CodBarrasActivaQuant, ref CodBarasQuant, ref Interatividade, ref Precario, ref PrecoDigitado);
        }

        /// <summary>
        /// Overload for callers that want the article attributes and the barcode quantity settings
        /// but not the interactivity and price fields. Those three are passed as locals and
        /// dropped.
        /// </summary>
        public static string ConverteCodigoProduto654321(string s, string db, string u, string p, string codigo, ref string Lote, ref string Estacao, ref string Sexo, ref string Referencia, ref string Modelo, ref string Tamanho, ref string Comprimento, ref string Cor, ref string Fornece, ref Boolean encontrouCB, ref int CodBarrasActivaQuant, ref decimal CodBarasQuant)
        {
            Int32 Interatividade = 0;
            Int32 Precario = 0;
            decimal PrecoDigitado = 0;
            return ConverteCodigoProduto654321(s, db, u, p, codigo, ref Lote, ref Estacao, ref Sexo, ref Referencia, ref Modelo, ref Tamanho, ref Comprimento, ref Cor, ref Fornece, ref encontrouCB, ref CodBarrasActivaQuant, ref CodBarasQuant, ref Interatividade, ref Precario, ref PrecoDigitado);
        }

        /// <summary>
        /// Returns the product code for a scanned or typed code by trying three lookups in order:
        /// the movproduto barcode record (only for codes with the 654321 prefix), a direct match in
        /// Produtos, then ProdutosCodigosBarras. The first hit wins and the later lookups are
        /// skipped. When none match, the input code itself is returned. Output refs are written
        /// only by the lookup that succeeds, so on a miss the caller's initial values survive.
        /// </summary>
        public static string ConverteCodigoProduto654321(string s, string db, string u, string p, string codigo, ref string Lote, ref string Estacao, ref string Sexo, ref string Referencia, ref string Modelo, ref string Tamanho, ref string Comprimento, ref string Cor, ref string Fornece, ref Boolean encontrouCB, ref int CodBarrasActivaQuant, ref decimal CodBarasQuant, ref Int32 Interatividade, ref Int32 Precario, ref decimal PrecoDigitado)
        {
            string retProduto = "";
            // Only encontrouCB is reset here. It ends true only when the movproduto lookup
            // succeeds, never for the Produtos or ProdutosCodigosBarras paths.
            encontrouCB = false;

            // This connection belongs to the method and is closed before it returns. It is not the
            // caller's connection.
            SqlConnection connRead = new SqlConnection();
            connRead.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
            connRead.Open();

            SqlCommand sqlCom = new SqlCommand();
            sqlCom.Connection = connRead;

            if (codigo.StartsWith("654321"))
            {
                // Codigos 654321 -> artigo codificado**
                sqlCom.CommandText = "select top 1 Codigo,Lote,Estacao,Sexo,Referencia,Modelo,Tamanho,Comprimento,Cor,Fornece from movproduto with (nolock) where codigobarras=@CodigoBarras";
                sqlCom.Parameters.Add("@CodigoBarras", SqlDbType.VarChar, 40).Value = codigo;
                SqlDataReader rsDescp = sqlCom.ExecuteReader();
                // Only the first matching movproduto row is read. Its Codigo becomes the result
                // and its other columns fill the attribute refs.
                if (rsDescp.Read())
                {
                    encontrouCB = true;
                    retProduto = rsDescp["Codigo"].ToString();

                    Lote = rsDescp["Lote"].ToString();
                    Estacao = rsDescp["Estacao"].ToString();
                    Sexo = rsDescp["Sexo"].ToString();
                    Referencia = rsDescp["Referencia"].ToString();
                    Modelo = rsDescp["Modelo"].ToString();
                    Tamanho = rsDescp["Tamanho"].ToString();
                    Comprimento = rsDescp["Comprimento"].ToString();
                    Cor = rsDescp["Cor"].ToString();
                    Fornece = rsDescp["Fornece"].ToString();
                }
                rsDescp.Close();
            }

            // Reached for every code without the prefix, and for prefixed codes whose barcode has
            // no movproduto row.
            if (retProduto.Trim().Length == 0)
            {
                sqlCom.Parameters.Clear();
                // ZerarProduto is read from ParamGeral. When that table has no row, zerarProduto
                // stays 0 and the code is left as it is.
                sqlCom.CommandText = "Select ZerarProduto from ParamGeral  with(nolock) ";
                Int32 zerarProduto = 0;
                SqlDataReader Rsqry = sqlCom.ExecuteReader();
                if (Rsqry.Read())
                {
                    zerarProduto = MainMod.drint(Rsqry["ZerarProduto"]);
                }
                Rsqry.Close();
                
                if (zerarProduto == 1)
                {
                    // Only the value 1 enables this. The reworked code (MainMod.Zerar with width
                    // 15 and fill "0") is what both following lookups use. It is also what the
                    // method returns when nothing matches, so callers can get back a different
                    // string than they passed.
                    codigo = MainMod.Zerar(codigo, 15, "0");
                }

                sqlCom.Parameters.Clear();
                // A hit on any of the three columns returns the Produtos Codigo. If several rows
                // match, only the first one read is used.
                sqlCom.CommandText = "Select Codigo from Produtos  with(nolock) Where Codigo=@Codigo or CodigoProForneceExterno=@Codigo or CodigoProForneceLocal=@Codigo";
                sqlCom.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = codigo;
                Rsqry = sqlCom.ExecuteReader();
                if (Rsqry.Read())
                {
                    retProduto = Rsqry["Codigo"].ToString();
                }
                Rsqry.Close();

                // ProdutosCodigosBarras is searched only when Produtos had no match. Its
                // ProdutoBase becomes the result.
                if (retProduto.Trim().Length == 0)
                {
                    sqlCom.Parameters.Clear();
                    sqlCom.CommandText = "Select ProdutoBase, Interactividade, ActivaQuantidade, Quantidade, PrecoVenda, PrecoDigitado from ProdutosCodigosBarras with(nolock)  Where CodigoBarras=@Codigo";
                    sqlCom.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = codigo;
                    Rsqry = sqlCom.ExecuteReader();
                    if (Rsqry.Read())
                    {
                        retProduto = Rsqry["ProdutoBase"].ToString();
                        // These barcode settings, together with Interatividade, PrecoDigitado and
                        // Precario, are set only on this path. On any other outcome the refs keep
                        // their incoming values.
                        CodBarrasActivaQuant = MainMod.drint(Rsqry["ActivaQuantidade"]);
                        CodBarasQuant = MainMod.drdecimal(Rsqry["Quantidade"]);

                        //v.54.0
                        Interatividade = MainMod.drint(Rsqry["Interactividade"]);
                        PrecoDigitado = MainMod.drdecimal(Rsqry["PrecoDigitado"]);
                        // Precario comes from the PrecoVenda column, converted with drint.
                        Precario = MainMod.drint(Rsqry["PrecoVenda"]);
                    }
                    Rsqry.Close();
                    Rsqry.Dispose();
                }
            }

            //Se não encontrou o produto
            if (retProduto.Trim().Length == 0)
            {
                // Falls back to codigo, which may already be the ZerarProduto-adjusted form.
                retProduto = codigo;
            }
            connRead.Close();
            connRead.Dispose();
            return retProduto;
        }

        /// <summary>
        /// Returns the VAT-table equivalent for a client's VAT table, or an empty string when no
        /// mapping exists (not the original strTabIva). When a warehouse is given, a warehouse
        /// mapping from ArmazensIVAS is looked up first. A ClientesTabIVA row for the client then
        /// replaces it, so the client mapping takes precedence. Both lookups use the original
        /// strTabIva; the warehouse result is not fed into the client lookup.
        /// </summary>
        public string ClientesTabIva(SqlConnection connRead, string strCliente, string strTabIva, string strArmazem)
        {
            string retTabIva = "";

            SqlCommand sqlCom = new SqlCommand();
            sqlCom.Connection = connRead;

            // A blank or whitespace-only warehouse skips the ArmazensIVAS query entirely.
            if (strArmazem.Trim().Length > 0)
            {
                sqlCom.CommandText = "Select TabIvaEquivalencia from ArmazensIVAS With (NoLock) where Armazem=@Armazem and TabIva=@Tabiva";
                sqlCom.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = strArmazem;
                sqlCom.Parameters.Add("@TabIva", SqlDbType.VarChar, 2).Value = strTabIva;

                SqlDataReader rsDescp = sqlCom.ExecuteReader();
                if (rsDescp.Read())
                {
                    retTabIva = rsDescp["TabIvaEquivalencia"].ToString();
                }
                rsDescp.Close();
            }

            // Clearing is required because the warehouse branch already added @TabIva to this
            // command. Adding it a second time to the same collection would make the next query
            // fail.
            sqlCom.Parameters.Clear();
            sqlCom.CommandText = "Select TabIvaEquivalente from ClientesTabIVA With (NoLock) where Cliente=@Cliente and TabIva=@TabIva";
            sqlCom.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = strCliente;
            sqlCom.Parameters.Add("@TabIva", SqlDbType.VarChar, 2).Value = strTabIva;

            SqlDataReader rsDesc = sqlCom.ExecuteReader();
            // retTabIva is overwritten only when a client row exists; otherwise the warehouse
            // result, if any, is kept.
            if (rsDesc.Read())
            {
                retTabIva = rsDesc["TabIvaEquivalente"].ToString();
            }
            rsDesc.Close();

            return retTabIva;
        }

        /// <summary>
        /// Looks up a lot-specific sale price and reports whether one was found. preco is changed
        /// only when a row exists, so after a false return it still holds the caller's value.
        /// </summary>
        public bool ProdutoLotePreco(SqlConnection connRead, string armazem, string produto, string lote, ref decimal preco)
        {
            bool ret = false;

            SqlCommand sqlCom = new SqlCommand();
            sqlCom.Connection = connRead;

            // Rows for the given warehouse and rows with a blank Armazem both qualify. Sorting
            // Armazem descending puts any non-empty warehouse ahead of the blank one, so top 1
            // prefers the warehouse-specific price and falls back to the general one.
            sqlCom.CommandText = "Select top 1 PrecoVenda from TabProdutoLotePreco With (NoLock) where (Armazem=@Armazem or Armazem='') and Produto=@Produto and Lote=@Lote Order By Armazem desc";
            sqlCom.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = armazem;
            sqlCom.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
            sqlCom.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = lote;

            SqlDataReader rsDesc = sqlCom.ExecuteReader();
            if (rsDesc.Read())
            {
                ret = true;
                preco = MainMod.drdecimal(rsDesc["PrecoVenda"]);
            }
            rsDesc.Close();

            return ret;
        }

        /// <summary>
        /// Finds the single TabDescontos record that applies to the client and product for the
        /// given date, time, movement type, warehouse and optional promotion code, and returns its
        /// price or discounts through the out parameters. retPrecoValor reports the record kind (P
        /// price, D discount, T both) and retPrecario the price-list number used. retEncontrou is
        /// "S" or "N" followed by the record's date range. Data and Hora are compared as text
        /// against the stored columns, so they must use the same format. connRead must be open with
        /// no active reader.
        /// </summary>
        public bool VerTabDescontos(SqlConnection connRead, string Cliente, string Produto, string Armazem, string Data, out string retEncontrou, out decimal retPreco, out decimal retDesc1, out decimal retDesc2, out decimal retDesc3, out string retPrecoValor, out string retPrecario, string TipoMov, string Hora, out int retDescontoValor, string strCodigoPromo)
        {
            // ret is never set to false: the method returns true or throws. Callers learn whether
            // something applied from retEncontrou, not from the return value.
            bool ret = true;
            retPrecoValor = "";
            retEncontrou = "N";
            retPreco = 0;
            retDesc1 = 0;
            retDesc2 = 0;
            retDesc3 = 0;
            retPrecario = "";
            retDescontoValor = 0;
            string dt = "";
            string strCodP = "";
            // With a promotion code, only records with that Codigo count. The same fragment is
            // appended to both the count query and the detail query so they select the same rows.
            if (strCodigoPromo.Trim().Length > 0)
            {
                strCodP = " and Codigo=@CodigoPromo ";
            }

            SqlDataReader rsDesc = null;
            SqlConnection connRead2 = null;
            SqlConnection connRead3 = null;
            try
            {
                int Contagem = 0;

                SqlCommand sqlCom = new SqlCommand();
                sqlCom.Connection = connRead;

                sqlCom.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                sqlCom.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                StringBuilder strSql = new StringBuilder();
                // The count sizes the periodos list and lets the method stop early when no record
                // can apply.
                strSql.Append("Select IsNull(Count(NumRegisto),0) as Contagem from TabDescontos  with(nolock) Where Cliente=@Cliente and Produto=@Produto ");
                if (TipoMov.Trim().Length > 0)
                {
                    // Records with an empty Tipo apply to every movement type; otherwise Tipo must
                    // contain TipoMov somewhere in its text.
                    sqlCom.Parameters.Add("@TipoMov", SqlDbType.VarChar, 5).Value = String.Format("%{0}%", TipoMov);
                    strSql.Append(" and (Tipo='' or Tipo Like @TipoMov)");
                }
                if (Armazem.Trim().Length > 0)
                {
                    // Armazem holds warehouse codes, each followed by ';'. For warehouse "A1" the
                    // pattern is "%A1;%", which matches a stored "B2;A1;". A blank warehouse
                    // argument drops the filter, so every record qualifies.
                    sqlCom.Parameters.Add("@arm", SqlDbType.VarChar).Value = String.Format("%{0};%", Armazem);
                    strSql.Append(" and (Armazem Like @arm)");
                }
                if (strCodP.Length > 0)
                {
                    sqlCom.Parameters.Add("@CodigoPromo", SqlDbType.VarChar).Value = strCodigoPromo;
                }
                strSql.Append(strCodP);
                sqlCom.CommandText = strSql.ToString();

                Contagem = MainMod.drint(sqlCom.ExecuteScalar());
                // Early exit: retEncontrou stays "N" without any date suffix, because the suffix
                // is only added at the end of the method.
                if (Contagem <= 0)
                {
                    sqlCom.Dispose();
                    return ret;
                }
                // One entry is created per counted record, plus one spare. Entry linha is filled
                // from the linha-th row of the detail query. Rows that fit none of the cases below
                // keep whatever values a new TabDescontosArray has.
                List<TabDescontosArray> periodos = new List<TabDescontosArray>();
                for (int y = 0; y <= Contagem; y++)
                {
                    periodos.Add(new TabDescontosArray());
                }

                // The detail query repeats every filter of the count query, because the parameters
                // were cleared and the row positions must line up with the count.
                sqlCom.Parameters.Clear();
                sqlCom.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                sqlCom.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                strSql = new StringBuilder();
                strSql.Append("select NumRegisto, DataInicial, DataFinal, ControloQuant, HoraIni, HoraFim ");
                strSql.Append("from tabdescontos with (nolock) where cliente=@Cliente ");
                strSql.Append("and produto=@Produto ");
                if (TipoMov.Trim().Length > 0)
                {
                    sqlCom.Parameters.Add("@TipoMov", SqlDbType.VarChar, 5).Value = String.Format("%{0}%", TipoMov);
                    strSql.Append(" and (Tipo='' or Tipo Like @TipoMov) ");
                }
                if (Armazem.Trim().Length > 0)
                {
                    sqlCom.Parameters.Add("@arm", SqlDbType.VarChar).Value = String.Format("%{0};%", Armazem);
                    strSql.Append(" and (Armazem Like @arm)");
                }
                if (strCodP.Length > 0)
                {
                    sqlCom.Parameters.Add("@CodigoPromo", SqlDbType.VarChar).Value = strCodigoPromo;
                }
                strSql.Append(strCodP);
                // Newest start dates come first. The selection below only replaces a candidate
                // with a strictly shorter one, so among periods of equal length the one starting
                // latest wins.
                strSql.Append("Order By datainicial Desc");
                sqlCom.CommandText = strSql.ToString();

                int linha = 0;
                rsDesc = sqlCom.ExecuteReader();
                while (rsDesc.Read())
                {
                    // These are plain string comparisons: a date inside DataInicial..DataFinal
                    // (inclusive) qualifies only if both sides use the same sortable text format.
                    // A row with blank dates fails this test for any non-empty Data and is handled
                    // by the dateless case below.
                    if (Data.CompareTo(rsDesc["DataInicial"].ToString()) >= 0 && Data.CompareTo(rsDesc["DataFinal"].ToString()) <= 0)
                    {
                        // For Hora "14:30" and a 09:00–18:00 window the row qualifies. A
                        // 00:00–00:00 window passes here only when Hora itself is "00:00", which
                        // is why all-day rows get their own case next.
                        if (Hora.CompareTo(rsDesc["HoraIni"].ToString()) >= 0 && Hora.CompareTo(rsDesc["HoraFim"].ToString()) <= 0)
                        {
                            //v.36.0 - Verifica Datas e Horas
                            DateTime dataIni = Convert.ToDateTime(string.Format("{0} {1}", rsDesc["DataInicial"].ToString(),
                                rsDesc["HoraIni"].ToString()));
                            DateTime dataFim = Convert.ToDateTime(string.Format("{0} {1}", rsDesc["DataFinal"].ToString(), rsDesc["HoraFim"].ToString()));
                            TimeSpan duracao = dataFim - dataIni;
                            // The span from start date-and-time to end date-and-time is stored as
                            // whole days in zero and whole hours in dois, each rounded by
                            // ArredondaVal with arguments 0 and 3. The record number goes in um.
                            // The selection uses these spans to prefer the narrowest period.
                            periodos[linha].zero = MainMod.drint(MainMod.ArredondaVal((decimal)duracao.TotalDays, 0, 3));
                            periodos[linha].dois = MainMod.drint(MainMod.ArredondaVal((decimal)duracao.TotalHours, 0, 3));
                            periodos[linha].um = MainMod.drint(rsDesc["NumRegisto"]);
                        }
                        // HoraIni and HoraFim both "00:00" mean the whole day, so the span runs
                        // from 00:00 on the first day to 23:59 on the last. For a one-day period
                        // that is 23 h 59 min, about 0.999 days and 23.98 hours before rounding.
                        if (rsDesc["HoraIni"].ToString() == "00:00" && rsDesc["HoraFim"].ToString() == "00:00")
                        {
                            DateTime dataIni = Convert.ToDateTime(string.Format("{0} {1}", rsDesc["DataInicial"].ToString(), "00:00"));
                            DateTime dataFim = Convert.ToDateTime(string.Format("{0} {1}", rsDesc["DataFinal"].ToString(), "23:59"));
                            TimeSpan duracao = dataFim - dataIni;
                            periodos[linha].zero = MainMod.drint(MainMod.ArredondaVal((decimal)duracao.TotalDays, 0, 3));
                            periodos[linha].dois = MainMod.drint(MainMod.ArredondaVal((decimal)duracao.TotalHours, 0, 3));
                            periodos[linha].um = MainMod.drint(rsDesc["NumRegisto"]);
                        }
                    }
                    // Records with no dates and all-day hours still become candidates. With the
                    // dates blank the strings hold only a time, which DateTime parsing places on
                    // the current day. The span is therefore the same 23 h 59 min as a one-day
                    // period.
                    if (rsDesc["DataInicial"].ToString() == "" && rsDesc["DataFinal"].ToString() == "")
                    {
                        if (rsDesc["HoraIni"].ToString() == "00:00" && rsDesc["HoraFim"].ToString() == "00:00")
                        {
                            DateTime dataIni = Convert.ToDateTime(string.Format("{0} {1}", rsDesc["DataInicial"].ToString(), "00:00"));
                            DateTime dataFim = Convert.ToDateTime(string.Format("{0} {1}", rsDesc["DataFinal"].ToString(), "23:59"));
                            TimeSpan duracao = dataFim - dataIni;
                            periodos[linha].zero = MainMod.drint(MainMod.ArredondaVal((decimal)duracao.TotalDays, 0, 3));
                            periodos[linha].dois = MainMod.drint(MainMod.ArredondaVal((decimal)duracao.TotalHours, 0, 3));
                            periodos[linha].um = MainMod.drint(rsDesc["NumRegisto"]);
                        }   
                    }
                    // A record with ControloQuant above 0 is taken out of the running, whatever
                    // the date and time cases set. A zero of 0 fails the zero > 0 test and is not
                    // -1 either, and um is cleared, so the record is never chosen.
                    if (MainMod.drdecimal(rsDesc["controloquant"]) > 0)
                    {
                        periodos[linha].zero = 0;
                        periodos[linha].um = 0;
                        periodos[linha].dois = Int32.MaxValue;
                    }
                    
                    // linha advances for every row read, matched or not, which keeps the entries
                    // aligned with the query rows.
                    linha += 1;
                }
                rsDesc.Close();
                rsDesc.Dispose();
                //Verificar a lista para ver se existe algum registo sem datas ou se o valor dias passado a 0 dá preferencia ao que está a 0 senão verifica se ha alguma data sem tempo se não obtem o valor mais baixo na lista
                int menosDias = Int32.MaxValue;
                int menosHoras = Int32.MaxValue;
                int regExiste = 0;
                for (int y = 0; y < periodos.Count; y++)
                {
                    // A candidate needs a positive day count lower than the current best and also
                    // a lower hour count. An entry with zero 0 is never picked here.
                    if (periodos[y].zero != -1 && periodos[y].zero > 0 && periodos[y].zero < menosDias)
                    {
                        if (periodos[y].dois < menosHoras)
                        {
                            menosDias = periodos[y].zero;
                            menosHoras = periodos[y].dois;
                            regExiste = periodos[y].um;
                        }
                    }
                    // An entry whose zero is -1 is taken only while nothing has been chosen. A
                    // later entry that passes the test above still replaces it, because that test
                    // does not look at regExiste.
                    if (periodos[y].zero == -1 && regExiste == 0)
                    {
                        regExiste = periodos[y].um;
                    }
                }

                sqlCom.Parameters.Clear();
                // If no entry was chosen, regExiste is 0. Unless a record with NumRegisto 0
                // exists, the read below then finds nothing, leaving every output at its default
                // and retEncontrou as "N".
                sqlCom.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = regExiste;
                strSql = new StringBuilder();
                strSql.Append("select PrecoDesc, PrecoDigit, PrecoPro, Desc1Digit, Desc2Digit, Desc3Digit, ");
                strSql.Append("DescCli, DescPro, DataInicial, DataFinal, Modelo, DescontoValor ");
                strSql.Append("from tabdescontos with (nolock) where numregisto=@NumRegisto");
                sqlCom.CommandText = strSql.ToString();

                rsDesc = sqlCom.ExecuteReader();
                if (rsDesc.Read())
                {
                    dt = "";
                    // dt becomes "dd-MM/dd-MM-yyyy": the first five characters of the formatted
                    // start date (day and month), then the full end date. A record without a start
                    // date gives "/".
                    if (rsDesc["DataInicial"].ToString() != "")
                    {
                        dt = Convert.ToDateTime(rsDesc["DataInicial"].ToString()).ToString("dd-MM-yyyy");
                        dt = String.Format("{0}/{1}", dt.Trim().Substring(0, 5), Convert.ToDateTime(rsDesc["DataFinal"].ToString()).ToString("dd-MM-yyyy"));
                    }
                    else
                    {
                        dt = "/";
                    }
                    // The price and discount values are read through two additional connections
                    // because rsDesc is still open on connRead. A SqlConnection allows only one
                    // open data reader unless multiple active result sets are enabled. Both extra
                    // connections use the instance's server, database and credentials, not
                    // connRead's.
                    connRead2 = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
                    connRead2.Open();
                    SqlCommand sqlCom2 = new SqlCommand();
                    sqlCom2.Connection = connRead2;
                    sqlCom2.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = Cliente;
                    sqlCom2.CommandText = "select codigo,desconto1,desconto2,desconto3 from clientes  with (nolock) where codigo=@Cliente";
                    SqlDataReader rsDesc2 = sqlCom2.ExecuteReader();
                    rsDesc2.Read();

                    connRead3 = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
                    connRead3.Open();
                    SqlCommand sqlCom3 = new SqlCommand();
                    sqlCom3.Connection = connRead3;
                    sqlCom3.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    sqlCom3.CommandText = "Select DescontoVenda1, DescontoVenda2, DescontoVenda3, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7 from Produtos with(NoLock) Where Codigo=@Produto ";
                    SqlDataReader rsDesc3 = sqlCom3.ExecuteReader();
                    rsDesc3.Read();

                    // Price record: a non-empty precopro names one of the product's sale prices
                    // 1–7. Any other value leaves retPreco at 0 and retEncontrou at "N", even
                    // though retPrecario is set.
                    if (rsDesc["PrecoDesc"].ToString() == "P")
                    {
                        retPrecoValor = "P";
                        if (rsDesc["precopro"].ToString() != "")
                        {
                            retPrecario = rsDesc["precopro"].ToString();
                            if (retPrecario == "1")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda1"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "2")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda2"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "3")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda3"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "4")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda4"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "5")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda5"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "6")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda6"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "7")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda7"]);
                                retEncontrou = "S";
                            }
                        }
                        else
                        {
                            
                            // Without a price-list number, the typed price PrecoDigit is used, and
                            // zero counts as a valid price.
                            if (MainMod.drdecimal(rsDesc["PrecoDigit"]) >= 0)
                            {
                                retPreco = MainMod.drdecimal(rsDesc["PrecoDigit"]);
                                retEncontrou = "S";
                            }
                        }
                    }
                    // Discount record. The typed discounts Desc1Digit–Desc3Digit and DescontoValor
                    // are used only when neither descCli nor DescPro is filled. A filled descCli
                    // takes the client's three discounts; otherwise a filled DescPro takes the
                    // product's.
                    if (rsDesc["PrecoDesc"].ToString() == "D")
                    {

                        retPrecoValor = "D";
                        retDesc1 = 0;
                        retDesc2 = 0;
                        retDesc3 = 0;
                        retDescontoValor = 0;
                        if (rsDesc["descCli"].ToString() == "")
                        {
                            if (rsDesc["DescPro"].ToString() == "")
                            {
                                retEncontrou = "S";
                                retDesc1 = MainMod.drdecimal(rsDesc["Desc1Digit"]);
                                retDesc2 = MainMod.drdecimal(rsDesc["Desc2Digit"]);
                                retDesc3 = MainMod.drdecimal(rsDesc["Desc3Digit"]);
                                retDescontoValor = MainMod.drint(rsDesc["DescontoValor"]);
                            }
                        }
                        if (rsDesc["descCli"].ToString() != "")
                        {
                            retDesc1 = MainMod.drdecimal(rsDesc2["Desconto1"]);
                            retDesc2 = MainMod.drdecimal(rsDesc2["Desconto2"]);
                            retDesc3 = MainMod.drdecimal(rsDesc2["Desconto3"]);
                            retEncontrou = "S";
                        }
                        else if (rsDesc["descPro"].ToString() != "")
                        {
                            retDesc1 = MainMod.drdecimal(rsDesc3["DescontoVenda1"]);
                            retDesc2 = MainMod.drdecimal(rsDesc3["DescontoVenda2"]);
                            retDesc3 = MainMod.drdecimal(rsDesc3["DescontoVenda3"]);
                            retEncontrou = "S";
                        }
                        else
                        {
                        }
                    }
                    // Combined record: the price is chosen exactly as for "P", then the discounts
                    // are set as below.
                    if (rsDesc["PrecoDesc"].ToString() == "T")
                    {
                        retPrecoValor = "T";
                        if (rsDesc["precopro"].ToString() != "")
                        {
                            retPrecario = rsDesc["precopro"].ToString();
                            if (retPrecario == "1")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda1"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "2")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda2"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "3")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda3"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "4")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda4"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "5")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda5"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "6")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda6"]);
                                retEncontrou = "S";
                            }
                            else if (retPrecario == "7")
                            {
                                retPreco = MainMod.drdecimal(rsDesc3["PrecoVenda7"]);
                                retEncontrou = "S";
                            }
                        }
                        else
                        {
                            if (MainMod.drdecimal(rsDesc["PrecoDigit"]) >= 0)
                            {
                                retPreco = MainMod.drdecimal(rsDesc["PrecoDigit"]);
                                retEncontrou = "S";
                            }
                        }
                        retDesc1 = 0;
                        retDesc2 = 0;
                        retDesc3 = 0;
                        // Each typed discount is copied only when non-zero. Any non-zero one marks
                        // the record found, even if no price was resolved.
                        if (MainMod.drdecimal(rsDesc["desc1digit"]) != 0)
                        {
                            retDesc1 = MainMod.drdecimal(rsDesc["desc1digit"]);
                            retEncontrou = "S";
                        }
                        if (MainMod.drdecimal(rsDesc["desc2digit"]) != 0)
                        {
                            retDesc2 = MainMod.drdecimal(rsDesc["desc2digit"]);
                            retEncontrou = "S";
                        }
                        if (MainMod.drdecimal(rsDesc["desc3digit"]) != 0)
                        {
                            retDesc3 = MainMod.drdecimal(rsDesc["desc3digit"]);
                            retEncontrou = "S";
                        }
                        // Unlike the "D" case, DescontoValor is taken here regardless of the
                        // descCli and DescPro flags.
                        retDescontoValor = MainMod.drint(rsDesc["DescontoValor"]);
                        // Client or product discounts override the typed ones just set, with the
                        // client taking precedence over the product.
                        if (rsDesc["descCli"].ToString() != "")
                        {
                            retDesc1 = MainMod.drdecimal(rsDesc2["Desconto1"]);
                            retDesc2 = MainMod.drdecimal(rsDesc2["Desconto2"]);
                            retDesc3 = MainMod.drdecimal(rsDesc2["Desconto3"]);
                            retEncontrou = "S";
                        }
                        else if (rsDesc["descPro"].ToString() != "")
                        {
                            retDesc1 = MainMod.drdecimal(rsDesc3["DescontoVenda1"]);
                            retDesc2 = MainMod.drdecimal(rsDesc3["DescontoVenda2"]);
                            retDesc3 = MainMod.drdecimal(rsDesc3["DescontoVenda3"]);
                            retEncontrou = "S";
                        }
                        else
                        {
                        }
                    }
                    // The readers and the two extra connections opened for this record are
                    // released before rsDesc. connRead belongs to the caller and stays open.
                    rsDesc3.Close();
                    rsDesc3.Dispose();
                    sqlCom3.Dispose();
                    connRead3.Close();
                    connRead3.Dispose();

                    rsDesc2.Close();
                    rsDesc3.Dispose();
                    sqlCom2.Dispose();
                    connRead2.Close();
                    connRead2.Dispose();
                }
                rsDesc.Close();
                rsDesc.Dispose();
            }
            catch (Exception ex)
            {
                // On any failure, the reader and the extra connections opened here are released
                // and connRead is left to the caller. The exception is then rethrown so the caller
                // sees it.
                if (rsDesc != null && !rsDesc.IsClosed) rsDesc.Close();
                if (connRead2 != null) connRead2.Dispose();
                if (connRead3 != null) connRead3.Dispose();
                throw ex;
            }


            // The date suffix is appended only on this path: for example "S/" for a dateless
            // record, or "N" alone when nothing was read.
            retEncontrou = String.Format("{0}{1}", retEncontrou,dt);
            return ret;
        }

        /// <summary>
        /// Rounds a value using the decimal count and rounding mode configured on a client or
        /// supplier record for the given kind of amount. The value is first rounded to 4 decimals.
        /// If the entity row is not found, that 4-decimal value is returned.
        /// </summary>
        public decimal Arredonda_Valores(SqlConnection conn, string strCliFor, string strEntidade, decimal curValor_a_Arredondar, TipoArredondamento intTipoArredonda)
        {
            decimal curValor_Arredondado = 0;
            string strtabela = "";

            curValor_a_Arredondar = MainMod.ArredondaVal(curValor_a_Arredondar, 4);
            // Only "C" (either case) selects clients. Every other value, including an empty
            // string, selects the fornece table. The table name comes from these two literals
            // only.
            if (strCliFor.ToUpper() == "C")
            {
                strtabela = "clientes";
            }
            else
            {
                strtabela = "fornece";
            }
            curValor_Arredondado = curValor_a_Arredondar;


            SqlCommand sqlCom = new SqlCommand();
            sqlCom.Connection = conn;
            sqlCom.CommandText = string.Format("Select decvalor,arrevalor,decdesc,arredesc,deciva,arreiva,decmerlin,arremerlin,decdesclin,arredesclin,decivalin,arreivalin,decmergeral,arremergeral,decdescgeral,arredescgeral,decivageral,arreivageral,dectotalgeral,arretotalgeral from {0}  with(nolock)  where codigo=@codigo", strtabela);
            sqlCom.Parameters.Add("@codigo", SqlDbType.NVarChar, 10).Value = strEntidade;
            SqlDataReader rsCliFor = sqlCom.ExecuteReader();
            if (rsCliFor.Read())
            {
                object intvalarredondanumcasasdecimais = 0;
                object intvalarredondanumcasasdecimaistipoarredondamento = 0;
                // Each TipoArredondamento member listed maps to one pair of columns: the dec*
                // column gives the number of decimals and the matching arre* column the rounding
                // mode. A member not listed here leaves both at 0.
                if (intTipoArredonda == TipoArredondamento.Valor_Iliquido)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["decvalor"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arrevalor"];
                }
                else if (intTipoArredonda == TipoArredondamento.Valor_Desconto)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["decdesc"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arredesc"];
                }
                else if (intTipoArredonda == TipoArredondamento.Valor_IVA)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["deciva"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arreiva"];
                }
                else if (intTipoArredonda == TipoArredondamento.ValorProdutos_Iliquido)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["decmerlin"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arremerlin"];
                }
                else if (intTipoArredonda == TipoArredondamento.ValorProdutos_Desconto)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["decdesclin"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arredesclin"];
                }
                else if (intTipoArredonda == TipoArredondamento.ValorProdutos_IVA)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["decivalin"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arreivalin"];
                }
                else if (intTipoArredonda == TipoArredondamento.Total_Iliquido)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["decmergeral"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arremergeral"];
                }
                else if (intTipoArredonda == TipoArredondamento.Total_Desconto)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["decdescgeral"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arredescgeral"];
                }
                else if (intTipoArredonda == TipoArredondamento.Total_IVA)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["decivageral"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arreivageral"];
                }
                else if (intTipoArredonda == TipoArredondamento.Total_Total)
                {
                    intvalarredondanumcasasdecimais = rsCliFor["dectotalgeral"];
                    intvalarredondanumcasasdecimaistipoarredondamento = rsCliFor["arretotalgeral"];
                }
                int nDecArredonda = MainMod.drint(intvalarredondanumcasasdecimais);
                // The configured decimals are capped at m_gintCasaDec, and when capped the
                // record's mode is replaced by mode 1. Example: decvalor 4 with m_gintCasaDec 2
                // rounds to 2 decimals in mode 1, while decvalor 2 would use the record's
                // arrevalor mode.
                if (nDecArredonda > m_gintCasaDec)
                {
                    nDecArredonda = m_gintCasaDec;
                    curValor_Arredondado = MainMod.ArredondaVal(curValor_a_Arredondar, nDecArredonda, 1);
                }
                else
                    curValor_Arredondado = MainMod.ArredondaVal(curValor_a_Arredondar, nDecArredonda, intvalarredondanumcasasdecimaistipoarredondamento);
            }
            rsCliFor.Close();
            rsCliFor.Dispose();
            sqlCom.Dispose();
            return curValor_Arredondado;
        }

        /// <summary>
        /// Applies up to three percentage discounts in cascade, each taken on what is left after
        /// the previous ones. The three amounts come back through the out parameters at 4 decimals,
        /// and the method returns their sum rounded to numDecGeral. Example: 200 with 10, 5 and 10
        /// percent gives 20, then 9 on 180, then 17.1 on 171, for a total of 46.1.
        /// </summary>
        public decimal CalculaValoresDescontos(decimal valIliq, Int32 numDecGeral, decimal descPer1, decimal descPer2, decimal descPer3,
            out decimal descVal1, out decimal descVal2, out decimal descVal3)
        {

            // The base is rounded first, so every discount is computed on the base at the general
            // number of decimals.
            valIliq = MainMod.ArredondaVal(valIliq, numDecGeral, 1);

            descVal1 = MainMod.ArredondaVal(valIliq * descPer1 / 100, 4, 1);
            descVal2 = MainMod.ArredondaVal((valIliq - descVal1) * descPer2 / 100, 4, 1);
            descVal3 = MainMod.ArredondaVal((valIliq - (descVal1 + descVal2)) * descPer3 / 100, 4, 1);
            // A zero percentage yields a zero amount without affecting the others, since it
            // subtracts nothing from the base of the later steps.
            return MainMod.ArredondaVal(descVal1 + descVal2 + descVal3, numDecGeral, 1);

        }

    }
}
