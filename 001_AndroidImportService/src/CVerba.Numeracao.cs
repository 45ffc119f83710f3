/*
 * Works out the next document number for a movement type, raises that type's stored counter, and
 * writes one stock movement line, all on a connection or command the caller already holds.
 * ProximoNumTabTipoMov starts from the TabTipoMov counter for the type. Depending on that row's
 * flags and a ParamGeralDiv setting, it may instead continue from the highest number already
 * stored in the module's movement table for the same month or year. ActTipoMov raises the
 * TabTipoMov counter to a number that has been used and never lowers it. MeteNoMovPro inserts a
 * movproduto row and returns its identity, then optionally computes other taxes and stores SAFT
 * extra data for the same document.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace AndroidImportService
{
    partial class CVerba
    {

        /// <summary>
        /// Determina o próximo número de documento, consoante o seu TipoMovimento
        /// Ex: para id= C1, define o proximo numero da factura, em branco = vendas
        /// </summary>
        /// <param name="conn">Connecção já aberta à BD</param>
        /// <param name="trans">Uma transacção se necessário, previamente criada</param>
        public String ProximoNumTabTipoMov(SqlConnection conn, SqlTransaction trans, String strTipo, String strPData)
        {
            // Result starts empty and stays empty when TabTipoMov has no row for strTipo, because
            // neither later branch can then run: iIncrementaMes stays 0 and bControloHash stays
            // false.
            String sProxNumero = "";
            Int32 iIncrementaMes = 0;
            String mes = "";
            String sModulo = "";
            String sTabela = "";
            Boolean bControloHash = false;
            // Company-wide flag read once from ParamGeralDiv; only the value 1 sends
            // hash-controlled or copy-original types down the yearly numbering path below.
            Int32 iNaoAlteraNumerador = 0;
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // A null transaction is allowed and the command then runs outside any transaction;
                // every command created later in this method repeats the same check.
                if (trans != null)
                {
                    cmd.Transaction = trans;
                }
                cmd.CommandText = "Select NaoAlteraNumerador from ParamGeralDiv";
                iNaoAlteraNumerador = MainMod.drint(cmd.ExecuteScalar());
                // Reads the counter and the flags for this type. IsNull makes a missing
                // IncrementaMes read as 0, and With (NoLock) reads without taking shared locks, so
                // uncommitted changes can be seen.
                cmd.CommandText = "Select UltNumero,MIncrementaMes=IsNull(IncrementaMes,0),ControloHash,Modulo,CopiaDocumentoOriginal,CopiaDocumentoOriginal_Manual,CopiaDocumentoOriginal_Integrado from TabTipoMov With (NoLock) where Codigo=@Tipo";
                cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = strTipo;
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    // Next number is the counter plus one, e.g. UltNumero 41 gives "42", which
                    // then goes through MainMod.Zerar with width 8 and "0".
                    sProxNumero = Convert.ToString(MainMod.drint(dr["UltNumero"]) + 1);
                    sProxNumero = sProxNumero.Trim();
                    // Keeps only the last eight characters once the number grows past eight:
                    // UltNumero 99999999 gives "100000000", and Substring(1, 8) turns it into
                    // "00000000", so the number wraps round.
                    if (sProxNumero.Length > 8) // Se nao couber em 8, ciclar diretamente sem incrementar mes
                    {
                        sProxNumero = sProxNumero.Substring(sProxNumero.Length - 8, 8);
                    }
                    sProxNumero = MainMod.Zerar(sProxNumero, 8, "0");
                    sModulo = dr["Modulo"].ToString();
                    iIncrementaMes = MainMod.drint(dr["MIncrementaMes"]);
                    // A hash-controlled type never uses monthly numbering, whatever IncrementaMes
                    // says; this also stops the monthly and yearly branches below from both
                    // running.
                    if (MainMod.drint(dr["ControloHash"]) == 1)
                        iIncrementaMes = 0;
                    // Yearly numbering (bControloHash) is chosen only when the type is
                    // hash-controlled or copies the original document and the ParamGeralDiv flag
                    // is 1; otherwise bControloHash stays false.
                    if (MainMod.drint(dr["ControloHash"]) == 1 || MainMod.drint(dr["CopiaDocumentoOriginal"]) == 1)
                    {
                        if (iNaoAlteraNumerador == 1)   // Para AT Armazenista nao e para alterar nem incrementar mes dos numeradores no original
                        {
                            iIncrementaMes = 0;
                            bControloHash = true;
                        }
                    }
                }
                // Closed before any further query, because a connection without MARS allows only
                // one open reader at a time.
                dr.Close();
                if (iIncrementaMes == 1)
                {
                    // With a blank date the monthly branch is skipped and the counter-based number
                    // is returned.
                    if (strPData.Trim() != "")
                    {
                        // Maps the type's module to the movement table that stores its documents;
                        // a module not listed leaves sTabela empty, and the counter-based number
                        // stays unchanged.
                        if (sModulo == "CL" || sModulo == "FC")
                            sTabela = "MovCliente";
                        if (sModulo == "FO" || sModulo == "FF")
                            sTabela = "MovFornece";
                        if (sModulo == "ST")
                            sTabela = "MovProduto";
                        if (sModulo == "BA")
                            sTabela = "MovBanco";
                        if (sModulo == "CA")
                            sTabela = "MovCaixa";
                        if (sTabela.Trim() != "")
                        {
                            // Reset here so the result depends only on what the month query finds,
                            // not on the counter read earlier.
                            sProxNumero = "00000000";
                            cmd = new SqlCommand();
                            if (trans != null) cmd.Transaction = trans;
                            cmd.Connection = conn;
                            // The table name is put in with String.Format because it cannot be a
                            // parameter, and it can only be one of the five fixed names above. The
                            // first seven characters of strPData, i.e. yyyy-mm for a yyyy-mm-dd
                            // value, are matched against the start of each row's Data, and the
                            // highest Numero for this type in that month is taken.
                            cmd.CommandText = String.Format("Select Top 1 Numero From {0} with (NoLock) Where Tipo=@Tipo and substring(Data,1,7)=@data Order by Numero Desc ", sTabela);
                            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = strTipo;
                            // strPData must have at least seven characters here, or Substring
                            // throws ArgumentOutOfRangeException.
                            cmd.Parameters.Add("@data", System.Data.SqlDbType.VarChar, 7).Value = strPData.Substring(0, 7);
                            SqlDataReader drUltimo = cmd.ExecuteReader();
                            if (drUltimo.Read())
                            {
                                // Continues from the month's last stored number, with the same
                                // eight-character wrap and Zerar call as the counter path.
                                sProxNumero = Convert.ToString(MainMod.drint(drUltimo["Numero"]) + 1);
                                sProxNumero = sProxNumero.Trim();
                                if (sProxNumero.Length > 8) // Se nao couber em 8, ciclar diretamente sem incrementar mes
                                {
                                    sProxNumero = sProxNumero.Substring(sProxNumero.Length - 8, 8);
                                }
                                sProxNumero = MainMod.Zerar(sProxNumero, 8, "0");
                            }
                            else
                            {
                                // First document of the month: characters 5 and 6 of strPData (the
                                // month in yyyy-mm-dd) are followed by Zerar("1", 6, "0"), so each
                                // month's numbering begins with its month digits.
                                mes = strPData.Substring(5, 2);
                                mes = MainMod.Zerar(mes, 2, "0");
                                sProxNumero = String.Format("{0}{1}", mes, MainMod.Zerar("1", 6, "0"));
                            }
                            drUltimo.Close();
                            drUltimo.Dispose();
                        }
                    }
                }
                // Yearly path for hash-controlled or copy-original types under the ParamGeralDiv
                // flag. It cannot overlap the monthly path, because bControloHash is only set
                // together with iIncrementaMes = 0.
                if (bControloHash && strPData.Trim() != "")
                {
                    // Cleared so the same module-to-table mapping as above decides the table
                    // afresh for this lookup.
                    sTabela = "";
                    if (sModulo == "CL" || sModulo == "FC")
                        sTabela = "MovCliente";
                    if (sModulo == "FO" || sModulo == "FF")
                        sTabela = "MovFornece";
                    if (sModulo == "ST")
                        sTabela = "MovProduto";
                    if (sModulo == "BA")
                        sTabela = "MovBanco";
                    if (sModulo == "CA")
                        sTabela = "MovCaixa";
                    // Set before the table check, so an unmapped module yields "00000001" rather
                    // than the counter value; a mapped table with no row for the year yields it
                    // too.
                    sProxNumero = "00000001";
                    if (sTabela.Trim() != "")
                    {
                        cmd = new SqlCommand();
                        if (trans != null) cmd.Transaction = trans;
                        cmd.Connection = conn;
                        // Filters on the Ano column with the first four characters of strPData, so
                        // numbering restarts each year rather than each month; strPData needs at
                        // least four characters here.
                        cmd.CommandText = String.Format("Select Top 1 Numero From {0} with (NoLock) Where Tipo=@Tipo and Ano=@Ano Order by Numero Desc ", sTabela);
                        cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = strTipo;
                        cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = strPData.Substring(0, 4);
                        SqlDataReader drUltimo = cmd.ExecuteReader();
                        if (drUltimo.Read())
                        {
                            // The year's highest number plus one; the trim, the eight-character
                            // wrap and the Zerar call below apply both to this value and to the
                            // "00000001" default.
                            sProxNumero = Convert.ToString(MainMod.drint(drUltimo["Numero"]) + 1);
                        }
                        drUltimo.Close();
                        drUltimo.Dispose();
                        sProxNumero = sProxNumero.Trim();
                        if (sProxNumero.Length > 8) // Se nao couber em 8, ciclar diretamente sem incrementar mes
                        {
                            sProxNumero = sProxNumero.Substring(sProxNumero.Length - 8, 8);
                        }
                        sProxNumero = MainMod.Zerar(sProxNumero, 8, "0");
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace; the method adds no handling of its own.
                throw;
            }
            return sProxNumero;
        }

        /// <summary>
        /// Altera o tipo movimento com base no ultimo documento lancado
        /// </summary>
        /// <param name="conn">Connecção já aberta à BD</param>
        /// <param name="trans">Uma transacção se necessário, previamente criada</param>
        public void ActTipoMov(SqlConnection conn, SqlTransaction trans, String Tipo, String Numero)
        {
            // Keeps UltNumero as a high-water mark for the type: it is written only when the
            // number passed in is greater than the stored one.
            try
            {
                SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = conn;
                if (trans != null)
                {
                    cmd.Transaction = trans;
                }
                cmd.CommandText = "Select UltNumero from TabTipoMov Where Codigo=@TipoMov";
                cmd.Parameters.Add("@TipoMov", System.Data.SqlDbType.VarChar, 10).Value = Tipo;
                String sNumero = "";
                SqlDataReader drTipoMov = cmd.ExecuteReader();
                // With no TabTipoMov row, sNumero stays empty, so any non-empty Numero compares
                // greater and the update runs; it touches no rows, because its WHERE matches
                // nothing.
                if (drTipoMov.Read())
                {
                    sNumero = drTipoMov["UltNumero"].ToString();
                }
                drTipoMov.Close();
                // Compares strings, not integers, so the order is numeric only for numbers of
                // equal length, such as the eight-character numbers from ProximoNumTabTipoMov:
                // "00000042" is greater than "00000041". A Numero equal to or below the stored
                // value leaves it untouched.
                if (Numero.CompareTo(sNumero) > 0)
                {
                    // The command is reused, so @TipoMov from the select is still bound and serves
                    // the update's WHERE clause.
                    cmd.Parameters.Add("@UltNumero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
                    cmd.CommandText = "Update TabTipoMov Set UltNumero=@UltNumero Where Codigo=@TipoMov";
                    cmd.ExecuteNonQuery();
                }
                cmd.Dispose();
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Inserts one line into movproduto through the caller's command, using that command's
        /// connection and transaction as given, and returns the identity of the new row. Parameters
        /// are cleared first, so any that the caller left on cmd are discarded.
        /// </summary>
        public Int32 MeteNoMovPro(SqlCommand cmd, string Codigo, string Descricao, string Tipo,
            string Numero, string Ano, string Data, Decimal Preco, Decimal QuantNormal, string IvaTabela,
            Decimal IvaTaxa, Decimal ValorIva, Decimal DescontoPer1, Decimal DescontoPer2, Decimal DescontoPer3, Decimal DescontoPerGeral, Decimal ValDescontoGeral,
            Decimal ValDesconto1, Decimal ValDesconto2, Decimal ValDesconto3, Decimal TotalDesconto, Decimal ValDespesa, Decimal DespesaPer, string PVPAplicado, Decimal PrecoAplicado,
            Decimal PMCusto, Decimal UPCompra, Decimal UPCusto, Decimal Portes, string Terceiro, string CliFor, string Unidade, string Vendedor,
            string AfectaCli, string AfectaFor, string AfectaStk, string Caixa, string Aplic, string TipoGuia, string NumGuia, string DataGuia, 
            string ObsLinha, string Fechado, string ProdDiversos, string Localizacao, string Cambio, Decimal ValCambio,
            Int32 Sinal, string Utilizador, string DataSys, string NumOrdemGuias, Decimal QtyBase, Decimal ValorIliq, Decimal TaxaIRS, Decimal IncidIRS, Decimal ValorIRS,
            Int32 SelecFecha, string Identifica, Decimal CalculoFacturaDesconto, string Promocao, Decimal IvaCustos_Taxa, Decimal IvaCustos_Valor, string IdentificaRelacionado,
            string Hora, Int32 LancadoObs, string IdentificaProPrinc, string Ref0, string Ref1, string RefDtValidade, bool CalculaOutrosImp, 
            String SAFT_SerialNumber, string SAFT_ArcNo, out Decimal OutImpSomaIncIva, out Decimal OutImpSomaValIva, out Decimal OutImpValSomaSemIva)
        {
            // Out values must be assigned on every path; they stay 0 unless CalculaOutrosImp is
            // true and CalculaImpostosMovProduto sets them.
            OutImpSomaIncIva = 0;
            OutImpSomaValIva = 0;
            OutImpValSomaSemIva = 0;
            Int32 iMeteNoMovPro = -1;
            cmd.Parameters.Clear();
            System.Text.StringBuilder TxtSQLString = new System.Text.StringBuilder();
            // The column list and the VALUES list are matched by position, so a column added or
            // moved here needs its value at the same place below.
            TxtSQLString.Append("INSERT INTO movproduto ");
            TxtSQLString.Append("(Codigo, Descricao, Tipo, Numero, Ano, Data, Preco, QuantNormal, IvaTabela, IvaTaxa, ");
            TxtSQLString.Append("ValorIva, DescontoPer1, DescontoPer2, DescontoPer3, DescontoPerGeral, ValDescontoGeral, ValDesconto1, ");
            TxtSQLString.Append("ValDesconto2, ValDesconto3, TotalDesconto, ValDespesa, DespesaPer, PVPAplicado, PrecoAplicado, PMCusto,");
            TxtSQLString.Append("UPCompra, UPCusto, Portes, Terceiro, CliFor, Unidade, Vendedor, AfectaCli, AfectaFor, AfectaStk, Caixa,");
            TxtSQLString.Append("Aplic, TipoGuia, NumGuia, DataGuia, ObsLinha, Fechado, ProdDiversos, Localizacao, Cambio, ValCambio, ");
            TxtSQLString.Append("Sinal, Utilizador, DataSys, NumOrdemGuias, QtyBase, ValorIliq, TaxaIRS, IncidIRS, ValorIRS, SelecFecha,");
            TxtSQLString.Append("Identifica, CalculoFacturaDesconto, Promocao, IvaCustos_Taxa, IvaCustos_Valor, IdentificaRelacionado,Hora, ChaveDevolucao, ");
            TxtSQLString.Append("RestDataPedido, RestHoraPedido, RestNumeroPedido, GuiaRef, Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, Ref0, Ref1, ");
            TxtSQLString.Append("EntradaSaida, CodigoBarras, NumPontosTroca, HoraPontos, IDLinhaEnc, IDEnc, OutUniCod, OutUniQuant, IdentificaProPrinc, LancadoObs, ");
            TxtSQLString.Append("DataDisposicao, RefDtValidade, FitoFarmaceutico_Aplicador");
            TxtSQLString.Append(") ");
            TxtSQLString.Append("VALUES ");
            TxtSQLString.Append("(@Codigo, @Descricao, @Tipo, @Numero, @Ano, @Data, @Preco, @QuantNormal, @IvaTabela, @IvaTaxa,");
            TxtSQLString.Append("@ValorIva, @DescontoPer1, @DescontoPer2, @DescontoPer3, @DescontoPerGeral, @ValDescontoGeral, @ValDesconto1,");
            TxtSQLString.Append("@ValDesconto2, @ValDesconto3, @TotalDesconto, @ValDespesa, @DespesaPer, @PVPAplicado, @PrecoAplicado, @PMCusto,");
            TxtSQLString.Append("@UPCompra, @UPCusto, @Portes, @Terceiro, @CliFor, @Unidade, @Vendedor, @AfectaCli, @AfectaFor, @AfectaStk, @Caixa,");
            TxtSQLString.Append("@Aplic, @TipoGuia, @NumGuia, @DataGuia, @ObsLinha, @Fechado, @ProdDiversos, @Localizacao, @Cambio, @ValCambio, ");
            TxtSQLString.Append("@Sinal, @Utilizador, @DataSys, @NumOrdemGuias, @QtyBase, @ValorIliq, @TaxaIRS, @IncidIRS, @ValorIRS, @SelecFecha, ");
            TxtSQLString.Append("@Identifica, @CalculoFacturaDesconto, @Promocao, @IvaCustos_Taxa, @IvaCustos_Valor, @IdentificaRelacionado, @Hora, @ChaveDevolucao, ");
            // The columns from RestDataPedido on take existing parameters or constants instead of
            // new arguments. RestDataPedido repeats @Data, and RestHoraPedido and HoraPontos take
            // the first five characters of @Hora. Estado is 'N', stamped with getDate() and
            // @Utilizador, and EntradaSaida is the first character of @AfectaStk.
            TxtSQLString.Append("@Data, Substring(@Hora,1,5), '', '', 'N', getDate(), @Utilizador,  '', @Ref0, @Ref1, ");
            TxtSQLString.Append("Left(@AfectaStk,1), '', 0, Substring(@Hora,1,5), '', '', '', 0, @IdentificaProPrinc, @LancadoObs, ");
            TxtSQLString.Append("'', @RefDtValidade, ''");
            TxtSQLString.Append(") ");
            TxtSQLString.AppendLine("");
            // Runs in the same batch as the insert, so ExecuteScalar returns this value;
            // @@Identity is the last identity generated in the session, including any generated by
            // triggers.
            TxtSQLString.Append("Select @@Identity as NumReg");
            cmd.CommandText = TxtSQLString.ToString();
            cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 15).Value = Codigo;
            cmd.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar, 50).Value = Descricao;
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
            cmd.Parameters.Add("@Data", System.Data.SqlDbType.VarChar, 10).Value = Data;
            cmd.Parameters.Add("@Preco", System.Data.SqlDbType.Money).Value = Preco;
            cmd.Parameters.Add("@QuantNormal", System.Data.SqlDbType.Money).Value = QuantNormal;
            cmd.Parameters.Add("@IvaTabela", System.Data.SqlDbType.VarChar, 2).Value = IvaTabela;
            cmd.Parameters.Add("@IvaTaxa", System.Data.SqlDbType.Money).Value = IvaTaxa;
            cmd.Parameters.Add("@ValorIva", System.Data.SqlDbType.Money).Value = ValorIva;
            cmd.Parameters.Add("@DescontoPer1", System.Data.SqlDbType.Money).Value = DescontoPer1;
            cmd.Parameters.Add("@DescontoPer2", System.Data.SqlDbType.Money).Value = DescontoPer2;
            cmd.Parameters.Add("@DescontoPer3", System.Data.SqlDbType.Money).Value = DescontoPer3;
            cmd.Parameters.Add("@DescontoPerGeral", System.Data.SqlDbType.Money).Value = DescontoPerGeral;
            cmd.Parameters.Add("@ValDescontoGeral", System.Data.SqlDbType.Money).Value = ValDescontoGeral;
            cmd.Parameters.Add("@ValDesconto1", System.Data.SqlDbType.Money).Value = ValDesconto1;
            cmd.Parameters.Add("@ValDesconto2", System.Data.SqlDbType.Money).Value = ValDesconto2;
            cmd.Parameters.Add("@ValDesconto3", System.Data.SqlDbType.Money).Value = ValDesconto3;
            cmd.Parameters.Add("@TotalDesconto", System.Data.SqlDbType.Money).Value = TotalDesconto;
            cmd.Parameters.Add("@ValDespesa", System.Data.SqlDbType.Money).Value = ValDespesa;
            cmd.Parameters.Add("@DespesaPer", System.Data.SqlDbType.Money).Value = DespesaPer;
            cmd.Parameters.Add("@PVPAplicado", System.Data.SqlDbType.VarChar, 1).Value = PVPAplicado;
            cmd.Parameters.Add("@PrecoAplicado", System.Data.SqlDbType.Money).Value = PrecoAplicado;
            cmd.Parameters.Add("@PMCusto", System.Data.SqlDbType.Money).Value = PMCusto;
            cmd.Parameters.Add("@UPCompra", System.Data.SqlDbType.Money).Value = UPCompra;
            cmd.Parameters.Add("@UPCusto", System.Data.SqlDbType.Money).Value = UPCusto;
            cmd.Parameters.Add("@Portes", System.Data.SqlDbType.Money).Value = Portes;
            cmd.Parameters.Add("@Terceiro", System.Data.SqlDbType.VarChar, 10).Value = Terceiro;
            cmd.Parameters.Add("@CliFor", System.Data.SqlDbType.VarChar, 1).Value = CliFor;
            cmd.Parameters.Add("@Unidade", System.Data.SqlDbType.VarChar, 3).Value = Unidade;
            cmd.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
            cmd.Parameters.Add("@AfectaCli", System.Data.SqlDbType.VarChar, 2).Value = AfectaCli;
            cmd.Parameters.Add("@AfectaFor", System.Data.SqlDbType.VarChar, 2).Value = AfectaFor;
            cmd.Parameters.Add("@AfectaStk", System.Data.SqlDbType.VarChar, 2).Value = AfectaStk;
            cmd.Parameters.Add("@Caixa", System.Data.SqlDbType.VarChar, 2).Value = Caixa;
            cmd.Parameters.Add("@Aplic", System.Data.SqlDbType.VarChar, 2).Value = Aplic;
            cmd.Parameters.Add("@TipoGuia", System.Data.SqlDbType.VarChar, 3).Value = TipoGuia;
            cmd.Parameters.Add("@NumGuia", System.Data.SqlDbType.VarChar, 8).Value = NumGuia;
            cmd.Parameters.Add("@DataGuia", System.Data.SqlDbType.VarChar, 10).Value = DataGuia;
            cmd.Parameters.Add("@ObsLinha", System.Data.SqlDbType.Text).Value = ObsLinha;
            cmd.Parameters.Add("@Fechado", System.Data.SqlDbType.VarChar, 1).Value = Fechado;
            cmd.Parameters.Add("@ProdDiversos", System.Data.SqlDbType.VarChar, 1).Value = ProdDiversos;
            cmd.Parameters.Add("@Localizacao", System.Data.SqlDbType.VarChar, 5).Value = Localizacao;
            cmd.Parameters.Add("@Cambio", System.Data.SqlDbType.VarChar, 1).Value = Cambio;
            cmd.Parameters.Add("@ValCambio", System.Data.SqlDbType.Money).Value = ValCambio;
            cmd.Parameters.Add("@Sinal", System.Data.SqlDbType.SmallInt).Value = Sinal;
            cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = Utilizador;
            // DataSys arrives as a string and is converted by MainMod.drDateTime; the same
            // conversion is passed to CalculaImpostosMovProduto.
            cmd.Parameters.Add("@DataSys", System.Data.SqlDbType.DateTime).Value = MainMod.drDateTime(DataSys);
            cmd.Parameters.Add("@NumOrdemGuias", System.Data.SqlDbType.VarChar, 8).Value = NumOrdemGuias;
            cmd.Parameters.Add("@QtyBase", System.Data.SqlDbType.Money).Value = QtyBase;
            cmd.Parameters.Add("@ValorIliq", System.Data.SqlDbType.Money).Value = ValorIliq;
            cmd.Parameters.Add("@TaxaIRS", System.Data.SqlDbType.Money).Value = TaxaIRS;
            cmd.Parameters.Add("@IncidIRS", System.Data.SqlDbType.Money).Value = IncidIRS;
            cmd.Parameters.Add("@ValorIRS", System.Data.SqlDbType.Money).Value = ValorIRS;
            cmd.Parameters.Add("@SelecFecha", System.Data.SqlDbType.SmallInt).Value = SelecFecha;
            cmd.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = Identifica;
            cmd.Parameters.Add("@CalculoFacturaDesconto", System.Data.SqlDbType.Money).Value = CalculoFacturaDesconto;
            cmd.Parameters.Add("@Promocao", System.Data.SqlDbType.VarChar, 2).Value = Promocao;
            cmd.Parameters.Add("@IvaCustos_Taxa", System.Data.SqlDbType.Money).Value = IvaCustos_Taxa;
            cmd.Parameters.Add("@IvaCustos_Valor", System.Data.SqlDbType.Money).Value = IvaCustos_Valor;
            cmd.Parameters.Add("@IdentificaRelacionado", System.Data.SqlDbType.VarChar, 50).Value = IdentificaRelacionado;
            cmd.Parameters.Add("@Hora", System.Data.SqlDbType.VarChar, 8).Value = Hora;
            // ChaveDevolucao is always written empty; no argument feeds it.
            cmd.Parameters.Add("@ChaveDevolucao", System.Data.SqlDbType.VarChar, 20).Value = "";
            cmd.Parameters.Add("@IdentificaProPrinc", System.Data.SqlDbType.VarChar, 50).Value = IdentificaProPrinc;
            cmd.Parameters.Add("@LancadoObs", System.Data.SqlDbType.SmallInt).Value = LancadoObs;
            cmd.Parameters.Add("@Ref0", System.Data.SqlDbType.VarChar, 30).Value = Ref0;
            cmd.Parameters.Add("@Ref1", System.Data.SqlDbType.VarChar, 30).Value = Ref1;
            cmd.Parameters.Add("@RefDtValidade", System.Data.SqlDbType.VarChar, 10).Value = RefDtValidade;
            try
            {
                // NumReg from the trailing select, converted by MainMod.drint, becomes both the
                // return value and the row key handed to the tax calculation.
                iMeteNoMovPro = MainMod.drint(cmd.ExecuteScalar());
                if (CalculaOutrosImp)
                {
                    // Reuses cmd, so its text and parameters after this call are whatever
                    // CalculaImpostosMovProduto leaves; the SAFT block therefore clears the
                    // parameters and sets its own text.
                    CalculaImpostosMovProduto(cmd, CliFor, Terceiro, Codigo, iMeteNoMovPro, Tipo, "", Ano, Utilizador, MainMod.drDateTime(DataSys), out OutImpSomaIncIva, out OutImpSomaValIva, out OutImpValSomaSemIva);
                }
                // Se for preciso, inserir os dados adicionais do SAFT
                if (SAFT_SerialNumber.Trim().Length + SAFT_ArcNo.Trim().Length > 0)
                {
                    // SAFT_SerialNumber and SAFT_ArcNo must be non-null, since both are trimmed.
                    // The extra row is written when either is non-blank and is keyed by the
                    // document's Tipo, Numero and Ano plus the line's Identifica.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
                    cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
                    cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
                    cmd.Parameters.Add("@IdentificaMP", System.Data.SqlDbType.VarChar, 50).Value = Identifica;
                    cmd.Parameters.Add("@SAFT_SerialNumber", System.Data.SqlDbType.Text).Value = SAFT_SerialNumber;
                    cmd.Parameters.Add("@SAFT_ArcNo", System.Data.SqlDbType.Text).Value = SAFT_ArcNo;
                    cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = Utilizador;
                    System.Text.StringBuilder TxtSQLOutrosDados = new System.Text.StringBuilder();
                    TxtSQLOutrosDados.AppendLine("Insert Into MovProdutoOutrosDados (");
                    TxtSQLOutrosDados.AppendLine("Tipo, Numero, Ano, IdentificaMp, SAFT_SerialNumber, SAFT_ArcNo, SAFT_Reason, Utilizador, DataSys ");
                    TxtSQLOutrosDados.AppendLine(") values (");
                    // SAFT_Reason is stored empty, and DataSys takes the server time from
                    // getDate() rather than the DataSys argument.
                    TxtSQLOutrosDados.AppendLine("@Tipo, @Numero, @Ano, @IdentificaMp, @SAFT_SerialNumber, @SAFT_ArcNo, '', @Utilizador, getDate() ");
                    TxtSQLOutrosDados.AppendLine(")");
                    cmd.CommandText = TxtSQLOutrosDados.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return iMeteNoMovPro;
        }
    }
}
