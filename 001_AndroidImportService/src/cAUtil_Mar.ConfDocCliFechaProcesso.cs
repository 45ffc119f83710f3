/*
 * Closes the conference of one pre-invoice (the MovConferencia row for a PreFac type, number and
 * year). Unless that conference is already in state Z, each pre-invoice line is compared with the
 * quantities on the linked Pos document, and any unfilled remainder is posted as a new line on the
 * linked Neg document. Then, in one transaction on a second connection, the conference is marked Z
 * and identical Pos lines are merged into one line each. When the caller asks for state F, all of
 * the client's conferences in the separation zone must be in Z before the zone's Z rows become F.
 * A failure after posting deletes the posted Neg lines again. The return string is empty on
 * success, starts with "exp_" on an error and "inf_" when the zone stays open, or is the text
 * returned by a failed posting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {
        /// <summary>
        /// The four connection parts go through MainMod.ConnStrManual, util is stored as the
        /// conference user, and estado only matters when it equals "F". Every early exit returns a
        /// string instead of throwing, so callers have to inspect the prefix.
        /// </summary>
        public string AUtil_ConfDocCli_FechaProcesso(string i_pp, string i_ser, string i_db, string i_l, string i_p, string util, string prefac_tipo, string prefac_numero, string prefac_ano, string estado)
        {
            string MStr = "";
            // The access code is checked before any connection is created, so a wrong code costs
            // no database work.
            if (i_pp != "ACCESS_CODE_PLACEHOLDER")
                return "exp_invalid";
            bool Ok = true;
            // Conn carries the reads, the Neg postings and their clean-up deletes outside any
            // transaction. Conn1 carries only the transaction opened later, so rolling that back
            // does not undo the postings; the clean-up path removes them itself.
            var Conn = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            var Conn1 = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            var cmd = new SqlCommand();
            var cmd1 = new SqlCommand();
            // Stays null until BeginTransaction and is set back to null after a commit or
            // rollback, so the finally block rolls back only a transaction still in progress.
            SqlTransaction ThisTrans = null;

            try
            {
                Conn.Open();

                cmd.Connection = Conn;
                #region Propriedades do cliente
                string codCliente = "";
                string negTipo = "";
                string negNumero = "";
                string negAno = "";
                string posTipo = "";
                string posNumero = "";
                string posAno = "";
                string zonaSeparacao = "";
                string prodDiversos = "";
                string prodDiversos2 = "";
                // Never changed below; every posted Neg line receives 0 for this option.
                int opcaoLinha = 0;
                #endregion

                #region Leitura dos ParamGeral
                // emC becomes false when a lookup returns no row; the reader is closed before the
                // early return so cmd can run the next query.
                bool emC = true;
                string cenas = "";

                StringBuilder SQL = new StringBuilder();
                SQL.AppendLine("Select ParamGeral.ProdDiversos, ParamGeral.ProdDiversos2");
                SQL.AppendLine("From ParamGeral ");
                cmd.CommandText = SQL.ToString();
                SqlDataReader RsParamGeral = cmd.ExecuteReader();
                // Only the first ParamGeral row is read, and a table with no rows ends the call.
                if (RsParamGeral.Read())
                {
                    prodDiversos = RsParamGeral["ProdDiversos"].ToString();
                    prodDiversos2 = RsParamGeral["ProdDiversos"].ToString();
                }
                else
                    emC = false;
                RsParamGeral.Close();
                RsParamGeral.Dispose();
                if (!emC)
                    return "exp_Falha ao ler os Parâmetros Gerais";
                #endregion

                int ClienteIRS = 0;

                SQL = new StringBuilder();
                // The inner joins mean that a conference whose pre-invoice has no MovCliente row,
                // or whose client is missing from Clientes, is reported as not found. Only the
                // first matching row is read.
                SQL.AppendLine("Select MovConferencia.Neg_Tipo, MovConferencia.Neg_Numero, MovConferencia.Neg_Ano,");
                SQL.AppendLine("MovConferencia.Pos_Tipo, MovConferencia.Pos_Numero, MovConferencia.Pos_Ano, MovCliente.Codigo, Clientes.ClienteIRS, MovConferencia.ZonaSeparacao, MovConferencia.Estado ");
                SQL.AppendLine("from MovConferencia ");
                SQL.AppendLine("Inner Join MovCliente on MovCliente.Tipo = MovConferencia.PreFac_Tipo and MovCliente.Numero = MovConferencia.PreFac_Numero and MovCliente.Ano = MovConferencia.PreFac_Ano ");
                SQL.AppendLine("Inner Join Clientes on Clientes.Codigo = MovCliente.Codigo ");
                SQL.AppendLine("Where MovConferencia.PreFac_Tipo = @PreFac_Tipo and MovConferencia.PreFac_Numero = @PreFac_Numero and MovConferencia.PreFac_Ano = @PreFac_Ano ");
                cmd.CommandText = SQL.ToString();
                // These three parameters stay on cmd and are also bound by the pre-invoice line
                // query further down, which names the same placeholders.
                cmd.Parameters.Add("@PreFac_Tipo", SqlDbType.VarChar, 3).Value = prefac_tipo;
                cmd.Parameters.Add("@PreFac_Numero", SqlDbType.VarChar, 8).Value = prefac_numero;
                cmd.Parameters.Add("@PreFac_Ano", SqlDbType.VarChar, 4).Value = prefac_ano;

                RsParamGeral = cmd.ExecuteReader();
                if (RsParamGeral.Read())
                {
                    negTipo = RsParamGeral["Neg_Tipo"].ToString();
                    negNumero = RsParamGeral["Neg_Numero"].ToString();
                    negAno = RsParamGeral["Neg_Ano"].ToString();
                    posTipo = RsParamGeral["Pos_Tipo"].ToString();
                    posNumero = RsParamGeral["Pos_Numero"].ToString();
                    posAno = RsParamGeral["Pos_Ano"].ToString();
                    codCliente = RsParamGeral["Codigo"].ToString();
                    // ClienteIRS goes through MainMod.drint and is later passed to every posted
                    // line.
                    ClienteIRS = MainMod.drint(RsParamGeral["ClienteIRS"]);
                    zonaSeparacao = RsParamGeral["ZonaSeparacao"].ToString();
                    // cenas holds the conference's current Estado. A value of "Z" means the
                    // comparison and posting steps are skipped and only the transaction part runs.
                    cenas = RsParamGeral["Estado"].ToString();
                }
                else
                    emC = false;
                RsParamGeral.Close();
                RsParamGeral.Dispose();
                if (!emC)
                    return "exp_Documento de Pré-Fatura não encontrado!";

                // Both lists grow with each posting. Identifica drives the deletes on the error
                // path; NumRegistos receives the new record numbers.
                List<int> NumRegistos = new List<int>();
                List<string> Identifica = new List<string>();

                FenraTroGest GetData = new FenraTroGest();
                GetData.Init(i_ser, i_db, i_l, i_p, util, "");
                // The value returned by GetServerData is used as the date of every posted line and
                // as DataAUtil in the transaction.
                string ThisData = GetData.GetServerData(Conn, false);

                if (!cenas.Equals("Z"))
                {
                    // One entry per pre-invoice line: quant_prefac is its ordered quantity and
                    // quant_pos accumulates what the Pos document covers.
                    List<ContagensProdutos_Encerramento> contagens = new List<ContagensProdutos_Encerramento>();

                    SQL = new StringBuilder();
                    // Lines are ordered by Codigo and then NumRegisto, and that order decides
                    // which of several pre-invoice lines with the same key gets filled first.
                    SQL.AppendLine("Select MovProduto.Numregisto, MovProduto.Identifica, MovProduto.Tipo, MovProduto.Codigo, MovProduto.Descricao, MovProduto.QuantNormal, Produtos.Lote as ProLote, ");
                    SQL.AppendLine("Produtos.Referencia as ProRef, MovProduto.Lote, MovProduto.DataFabrico, MovProduto.DataValidade, ");
                    SQL.AppendLine("MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo, MovProduto.Cor, MovProduto.Tamanho, ");
                    SQL.AppendLine("MovProduto.Comprimento, MovProduto.Fornece, IsNull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber, IsNull(MovProdutoOutrosDados.UDI,'') as UDI, ");
                    SQL.AppendLine("Produtos.DispositivoMedic, Produtos.DispositivoMedicRepeteSerie, MovProduto.Preco, MovProduto.IvaTabela, MovProduto.IvaTaxa, MovProduto.Terceiro, ");
                    SQL.AppendLine("MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, MovProduto.ObsLinha, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.Vendedor, TabIva.Incluido as IvaInc, ");
                    SQL.AppendLine("MovProduto.Unidade, Produtos.Servico, Clientes.ClienteIRS, MovProduto.TaxaIRS, MovProduto.UPCusto, MovProduto.UpCompra, ");
                    SQL.AppendLine("MovProduto.OutUniCod, MovProduto.OutUniQuant, MovProduto.PVPAplicado, MovProduto.Promocao, ");
                    SQL.AppendLine("MovProduto.MC_Arm_Perc, MovProduto.MC_Arm_Valor, MovProduto.MC_Farm_Perc, MovProduto.MC_Farm_Valor, MovProduto.MC_Farm_Fee, ");
                    SQL.AppendLine("MovProduto.MC_Farm_INF, MovProduto.MC_Port1041, MovProduto.MC_PrecoBase, MovProduto.MC_ValorMargem, ");
                    SQL.AppendLine("MovProduto.MC_Escalao, MovProduto.MC_PVP, MovProduto.PrecoAplicado ");
                    SQL.AppendLine("from MovProduto With (NoLock)  ");
                    SQL.AppendLine("Inner join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo ");
                    // The inner joins on Produtos, Clientes and TabIva leave out any pre-invoice
                    // line whose product, third party or VAT table has no match, so such a line is
                    // never compared or posted.
                    SQL.AppendLine("Inner join Clientes With (NoLock) on Clientes.Codigo = MovProduto.Terceiro ");
                    SQL.AppendLine("Inner Join TabIva with (NoLock) on TabIva.Codigo = MovProduto.IvaTabela ");
                    SQL.AppendLine("Left Outer Join MovProdutoOutrosDados With (NoLock)  ");
                    SQL.AppendLine("    on MovProdutoOutrosDados.Tipo = MovProduto.Tipo and MovProdutoOutrosDados.Numero = MovProduto.Numero and MovProdutoOutrosDados.Ano = MovProduto.Ano and MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
                    SQL.AppendLine("Where  ");
                    // The @PreFac_ placeholders bind to the parameters added for the conference
                    // lookup, which are still on cmd.
                    SQL.AppendLine("(MovProduto.Tipo=@PreFac_Tipo and MovProduto.Numero=@PreFac_Numero and MovProduto.Ano=@PreFac_Ano) ");
                    SQL.AppendLine("Order By MovProduto.Codigo, MovProduto.NumRegisto ");
                    cmd.CommandText = SQL.ToString();

                    RsParamGeral = cmd.ExecuteReader();
                    while (RsParamGeral.Read())
                    {
                        ContagensProdutos_Encerramento obj = new ContagensProdutos_Encerramento();

                        // identificaPf is the pre-invoice line's own Identifica. A Pos line points
                        // to it through IdentificaRelacionado.
                        obj.identificaPf = RsParamGeral["Identifica"].ToString();
                        obj.codigo = RsParamGeral["Codigo"].ToString();
                        obj.descricao = RsParamGeral["Descricao"].ToString();
                        obj.armazem = RsParamGeral["Armazem"].ToString();
                        obj.localizacao = RsParamGeral["Localizacao"].ToString();
                        obj.preco = MainMod.drdecimal(RsParamGeral["Preco"]);
                        obj.precoAplicado = MainMod.drdecimal(RsParamGeral["PrecoAplicado"]);
                        obj.ivaTabela = RsParamGeral["IvaTabela"].ToString();
                        obj.ivaTaxa = MainMod.drdecimal(RsParamGeral["IvaTaxa"]);
                        obj.desc1 = MainMod.drdecimal(RsParamGeral["DescontoPer1"]);
                        obj.desc2 = MainMod.drdecimal(RsParamGeral["DescontoPer2"]);
                        obj.desc3 = MainMod.drdecimal(RsParamGeral["DescontoPer3"]);
                        obj.obsLinha = RsParamGeral["ObsLinha"].ToString();
                        obj.vendedor = RsParamGeral["Vendedor"].ToString();
                        obj.ivaInc = MainMod.drint(RsParamGeral["IvaInc"]);
                        obj.unidade = RsParamGeral["Unidade"].ToString();
                        obj.servico = MainMod.drint(RsParamGeral["Servico"]);
                        obj.taxaIRS = MainMod.drdecimal(RsParamGeral["TaxaIRS"]);
                        obj.outUniCod = RsParamGeral["OutUniCod"].ToString();
                        obj.outUniQuant = MainMod.drdecimal(RsParamGeral["OutUniQuant"]);
                        obj.pvp = RsParamGeral["PVPAplicado"].ToString();
                        obj.promocao = RsParamGeral["Promocao"].ToString();
                        obj.upcusto = MainMod.drdecimal(RsParamGeral["UPCusto"]);
                        obj.upcompra = MainMod.drdecimal(RsParamGeral["UpCompra"]);
                        obj.mc_arm_perc = MainMod.drdecimal(RsParamGeral["MC_Arm_Perc"]);
                        obj.mc_arm_valor = MainMod.drdecimal(RsParamGeral["MC_Arm_Valor"]);
                        obj.mc_farm_perc = MainMod.drdecimal(RsParamGeral["MC_Farm_Perc"]);
                        obj.mc_farm_valor = MainMod.drdecimal(RsParamGeral["MC_Farm_Valor"]);
                        obj.mc_farm_fee = MainMod.drdecimal(RsParamGeral["MC_Farm_Fee"]);
                        obj.mc_farm_inf = MainMod.drdecimal(RsParamGeral["MC_Farm_INF"]);
                        obj.mc_port1041 = MainMod.drdecimal(RsParamGeral["MC_Port1041"]);
                        obj.mc_precobase = MainMod.drdecimal(RsParamGeral["MC_PrecoBase"]);
                        obj.mc_valormargem = MainMod.drdecimal(RsParamGeral["MC_ValorMargem"]);
                        obj.mc_escalao = RsParamGeral["MC_Escalao"].ToString();
                        obj.mc_pvp = MainMod.drdecimal(RsParamGeral["MC_PVP"]);
                        // Only quant_prefac is set here; quant_pos is added to while the Pos lines
                        // are read.
                        obj.quant_prefac = MainMod.drdecimal(RsParamGeral["QuantNormal"]);

                        obj.lote = RsParamGeral["Lote"].ToString();
                        obj.dataFabrico = RsParamGeral["DataFabrico"].ToString();
                        obj.dataValidade = RsParamGeral["DataValidade"].ToString();
                        obj.estacao = RsParamGeral["Estacao"].ToString();
                        obj.sexo = RsParamGeral["Sexo"].ToString();
                        obj.referencia = RsParamGeral["Referencia"].ToString();
                        obj.modelo = RsParamGeral["Modelo"].ToString();
                        obj.cor = RsParamGeral["Cor"].ToString();
                        obj.tamanho = RsParamGeral["Tamanho"].ToString();
                        obj.comprimento = RsParamGeral["Comprimento"].ToString();
                        obj.fornece = RsParamGeral["Fornece"].ToString();
                        obj.saft_serialnumber = RsParamGeral["Saft_SerialNumber"].ToString();

                        contagens.Add(obj);
                    }
                    RsParamGeral.Close();
                    RsParamGeral.Dispose();


                    SQL = new StringBuilder();
                    // This is the same kind of line query, run on the Pos document. It also
                    // selects IdentificaRelacionado so a Pos line can be tied directly to a
                    // pre-invoice line.
                    SQL.AppendLine("Select MovProduto.Numregisto, MovProduto.Identifica, MovProduto.IdentificaRelacionado, MovProduto.Tipo, MovProduto.Codigo, MovProduto.Descricao, MovProduto.QuantNormal, Produtos.Lote as ProLote, Produtos.Referencia as ProRef, ");
                    SQL.AppendLine("MovProduto.Lote, MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo, MovProduto.Cor, MovProduto.Tamanho, ");
                    SQL.AppendLine("MovProduto.Comprimento, MovProduto.Fornece, IsNull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber, IsNull(MovProdutoOutrosDados.UDI,'') as UDI, ");
                    SQL.AppendLine("Produtos.DispositivoMedic, Produtos.DispositivoMedicRepeteSerie, MovProduto.Preco, MovProduto.IvaTabela, MovProduto.IvaTaxa, MovProduto.Terceiro, ");
                    SQL.AppendLine("MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, MovProduto.ObsLinha, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.Vendedor, TabIva.Incluido as IvaInc, ");
                    SQL.AppendLine("MovProduto.Unidade, Produtos.Servico, Clientes.ClienteIRS, MovProduto.TaxaIRS, MovProduto.UPCusto, MovProduto.UpCompra, ");
                    SQL.AppendLine("MovProduto.OutUniCod, MovProduto.OutUniQuant, MovProduto.PVPAplicado, MovProduto.Promocao, ");
                    SQL.AppendLine("MovProduto.MC_Arm_Perc, MovProduto.MC_Arm_Valor, MovProduto.MC_Farm_Perc, MovProduto.MC_Farm_Valor, MovProduto.MC_Farm_Fee, ");
                    SQL.AppendLine("MovProduto.MC_Farm_INF, MovProduto.MC_Port1041, MovProduto.MC_PrecoBase, MovProduto.MC_ValorMargem, ");
                    SQL.AppendLine("MovProduto.MC_Escalao,MC_PVP");
                    SQL.AppendLine("from MovProduto With (NoLock)  ");
                    SQL.AppendLine("Inner join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo ");
                    SQL.AppendLine("Inner join Clientes With (NoLock) on Clientes.Codigo = MovProduto.Terceiro ");
                    SQL.AppendLine("Inner Join TabIva with (NoLock) on TabIva.Codigo = MovProduto.IvaTabela ");
                    SQL.AppendLine("Left Outer Join MovProdutoOutrosDados With (NoLock)  ");
                    SQL.AppendLine("    on MovProdutoOutrosDados.Tipo = MovProduto.Tipo and MovProdutoOutrosDados.Numero = MovProduto.Numero and MovProdutoOutrosDados.Ano = MovProduto.Ano and MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
                    SQL.AppendLine("Where  ");
                    SQL.AppendLine("(MovProduto.Tipo=@Pos_Tipo and MovProduto.Numero=@Pos_Numero and MovProduto.Ano=@Pos_Ano) ");
                    SQL.AppendLine("Order By MovProduto.Codigo, MovProduto.NumRegisto ");
                    cmd.CommandText = SQL.ToString();
                    // The Pos parameters are added next to the PreFac ones, which stay on cmd
                    // unused by this query.
                    cmd.Parameters.Add("@Pos_Tipo", SqlDbType.VarChar, 3).Value = posTipo;
                    cmd.Parameters.Add("@Pos_Numero", SqlDbType.VarChar, 8).Value = posNumero;
                    cmd.Parameters.Add("@Pos_Ano", SqlDbType.VarChar, 4).Value = posAno;
                    RsParamGeral = cmd.ExecuteReader();
                    while (RsParamGeral.Read())
                    {
                        string cod = RsParamGeral["Codigo"].ToString();
                        string arm = RsParamGeral["Armazem"].ToString();
                        string loc = RsParamGeral["Localizacao"].ToString();
                        string lot = RsParamGeral["Lote"].ToString();
                        string ete = RsParamGeral["Estacao"].ToString();
                        string sex = RsParamGeral["Sexo"].ToString();
                        string ref1 = RsParamGeral["Referencia"].ToString();
                        string mod = RsParamGeral["Modelo"].ToString();
                        string cor = RsParamGeral["Cor"].ToString();
                        string tam = RsParamGeral["Tamanho"].ToString();
                        string cmp = RsParamGeral["Comprimento"].ToString();
                        string fnc = RsParamGeral["Fornece"].ToString();

                        StringBuilder sb = new StringBuilder();

                        // The key is the twelve attributes, each followed by ';', so code A1 in
                        // warehouse 01 with every other field empty gives "A1;01;;;;;;;;;;;".
                        // getChave() on a counted line has to produce the same text for a match.
                        sb.AppendFormat("{0};", cod);
                        sb.AppendFormat("{0};", arm);
                        sb.AppendFormat("{0};", loc);
                        sb.AppendFormat("{0};", lot);
                        sb.AppendFormat("{0};", ete);
                        sb.AppendFormat("{0};", sex);
                        sb.AppendFormat("{0};", ref1);
                        sb.AppendFormat("{0};", mod);
                        sb.AppendFormat("{0};", cor);
                        sb.AppendFormat("{0};", tam);
                        sb.AppendFormat("{0};", cmp);
                        sb.AppendFormat("{0};", fnc);

                        string chave = sb.ToString();

                        // lineQuant is the part of the Pos quantity still to place, and
                        // lineDiferenca holds whatever did not fit in the line just filled.
                        decimal lineQuant = MainMod.drdecimal(RsParamGeral["QuantNormal"]);
                        decimal lineDiferenca = 0;
                        int count = 0;
                        bool relacionado = false;

                        count = 0;
                        // The search stops at the first entry whose identificaPf equals the line's
                        // IdentificaRelacionado. It stops there even when the lote differs, in
                        // which case nothing is added and the key search is skipped.
                        for (; count < contagens.Count; count++)
                        {
                            ContagensProdutos_Encerramento obj = contagens[count];

                            if (obj.identificaPf.Equals(RsParamGeral["IdentificaRelacionado"].ToString()))
                            {
                                if (obj.lote.Equals(lot))
                                {
                                    // On this path a quantity above the linked line's remaining
                                    // amount is cut down to that amount, and the excess is not
                                    // placed on any other line.
                                    decimal contQuant = obj.quant_prefac - obj.quant_pos;

                                    if (lineQuant > contQuant)
                                    {
                                        lineDiferenca = (lineQuant - contQuant);
                                        lineQuant = contQuant;
                                    }

                                    obj.quant_pos += lineQuant;
                                }
                                relacionado = true;
                                break;
                            }
                        }

                        // The key search runs only for Pos lines with no linked pre-invoice line.
                        bool repetir = !relacionado;
                        while (repetir)
                        {
                            repetir = false;
                            count = 0;
                            for (; count < contagens.Count; count++)
                            {
                                ContagensProdutos_Encerramento obj = contagens[count];

                                // Only entries with the same key and a positive remaining amount
                                // take quantity, so a line that is already full is passed over on
                                // the next pass.
                                if (obj.getChave().Equals(chave) && (obj.quant_prefac - obj.quant_pos) > 0)
                                {
                                    decimal contQuant = obj.quant_prefac - obj.quant_pos;

                                    if (lineQuant > contQuant)
                                    {
                                        lineDiferenca = (lineQuant - contQuant);
                                        lineQuant = contQuant;
                                    }

                                    obj.quant_pos += lineQuant;
                                    // A Pos quantity that fitted completely ends the scan.
                                    if (lineDiferenca == 0)
                                        break;
                                }

                                // A leftover restarts the scan from the first entry with only that
                                // leftover. Example: a Pos line of 5 against same-key lines with 3
                                // and 4 remaining fills the first with 3, restarts with 2, skips
                                // the now full first entry and adds 2 to the second. A leftover
                                // that finds no entry with room is dropped when the scan ends.
                                if (lineDiferenca > 0)
                                {
                                    lineQuant = lineDiferenca;
                                    lineDiferenca = 0;
                                    repetir = true;
                                    break;
                                }
                            }
                        }
                    }
                    RsParamGeral.Close();
                    RsParamGeral.Dispose();

                    for (int i1 = 0; i1 < contagens.Count; i1++)
                    {
                        ContagensProdutos_Encerramento obj = contagens[i1];
                        // This is what is still uncovered. For example, a pre-invoice quantity of
                        // 10 with 7 covered by the Pos document and quant_neg 0 posts 3 on the Neg
                        // document.
                        decimal dife = obj.quant_prefac - obj.quant_pos - obj.quant_neg;

                        if (dife > 0)
                        {
                            int new1 = 0;
                            string identifica = "";
                            // Posts one line on the Neg document for this client, dated with
                            // ThisData, using the pre-invoice line's price, discounts, taxes and
                            // attributes and the uncovered quantity. The new record number and
                            // Identifica come back through the ref arguments, and a non-empty
                            // result is error text.
                            string res = GetData.LancaLinhaMovProComCalc("", negTipo, negNumero, ThisData, codCliente, obj.codigo, obj.armazem, dife, obj.preco, obj.desc1, obj.desc2, obj.desc3, obj.obsLinha, obj.localizacao, obj.lote, obj.dataValidade, obj.dataFabrico, obj.estacao, obj.sexo, obj.referencia, obj.modelo, obj.cor, obj.tamanho, obj.comprimento, obj.fornece, util, obj.vendedor, obj.ivaTabela, obj.ivaTaxa, obj.ivaInc, obj.unidade, obj.servico, opcaoLinha, ClienteIRS, obj.taxaIRS, obj.outUniCod, obj.outUniQuant, obj.pvp, obj.promocao, obj.upcusto, obj.upcompra, 0, 0, obj.saft_serialnumber, "", obj.mc_arm_perc, obj.mc_arm_valor, obj.mc_farm_perc, obj.mc_farm_valor, obj.mc_farm_fee, obj.mc_farm_inf, obj.mc_port1041, obj.mc_precobase, obj.mc_valormargem, obj.mc_escalao, obj.mc_pvp, "", "", "", "", "", "AUtil - Conferência e Separação de Mercadoria", "ST", false, ref new1, ref identifica, false, obj.precoAplicado);

                            // The results are recorded before res is checked, so the Identifica
                            // from a failed posting is also in the clean-up list.
                            NumRegistos.Add(new1);
                            Identifica.Add(identifica);

                            if (!res.Equals(""))
                            {
                                MStr = res;
                                // The first failed posting stops the loop. The non-empty MStr then
                                // sends control into the clean-up branch below.
                                break;
                            }
                        }
                    }
                }


                // This loop runs once on the error path and at most once through the transaction;
                // a failure in the transaction comes back once through the error path, which returns.
                while (true)
                {
                    // This runs on cmd over Conn, outside the transaction. Every Neg line posted
                    // in this call is removed from MovProduto, its taxes, its extra data and the
                    // MVO_Movimentos rows grouped under it, and the error text is returned.
                    if (MStr.Trim().Length > 0)
                    {
                        for (int i1 = 0; i1 < Identifica.Count; i1++)
                        {
                            // cmd still holds the PreFac and Pos parameters, so they are cleared
                            // before each Identifica is bound.
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = Identifica[i1];

                            cmd.CommandText = "Delete from MovProduto Where Identifica=@Identifica";
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = "Delete from ImpostosMovProduto Where Identifica = @Identifica";
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP = @Identifica";
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = "Delete from MVO_Movimentos Where IdentificaGrupo = @Identifica";
                            cmd.ExecuteNonQuery();
                        }

                        return MStr;
                    }
                    else
                    {
                        // With Ok true, an exception in the transaction below goes back to the
                        // top of the loop, where the Neg lines are removed before returning.
                        Ok = true;

                        // Conn1 is opened only here, so the paths that return earlier never open
                        // it.
                        Conn1.Open();

                        ThisTrans = Conn1.BeginTransaction();

                        cmd1.Connection = Conn1;
                        cmd1.Transaction = ThisTrans;

                        cmd1.Parameters.Add("@PreFac_Tipo", SqlDbType.VarChar, 3).Value = prefac_tipo;
                        cmd1.Parameters.Add("@PreFac_Numero", SqlDbType.VarChar, 8).Value = prefac_numero;
                        cmd1.Parameters.Add("@PreFac_Ano", SqlDbType.VarChar, 8).Value = prefac_ano;
                        // The conference row is set to Z first inside the transaction. Because of
                        // that, the zone counts run later in the same transaction already see this
                        // conference as Z.
                        cmd1.CommandText = "Update MovConferencia Set Estado=@Estado, DataAUtil = @Data, UtilizadorAUtil=@Util Where PreFac_Tipo=@PreFac_Tipo and PreFac_Numero=@PreFac_Numero and PreFac_Ano = @PreFac_Ano ";
                        cmd1.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = ThisData;
                        cmd1.Parameters.Add("@Util", SqlDbType.VarChar, 2).Value = util;
                        cmd1.Parameters.Add("@Estado", SqlDbType.VarChar, 1).Value = "Z";

                        try
                        {
                            cmd1.ExecuteNonQuery();


                            cmd1.Parameters.Clear();
                            cmd1.Parameters.Add("@PosTipo", SqlDbType.VarChar, 3).Value = posTipo;
                            cmd1.Parameters.Add("@PosNum", SqlDbType.VarChar, 8).Value = posNumero;
                            cmd1.Parameters.Add("@PosAno", SqlDbType.VarChar, 4).Value = posAno;

                            SQL = new StringBuilder();
                            // Pos lines that match in every listed column form one group with
                            // summed QuantNormal and OutUniQuant. The text columns are converted
                            // to varchar(8000) so they can take part in the GROUP BY.
                            SQL.AppendLine("Select distinct MovProduto.Codigo, MovProduto.Descricao, MovProduto.IvaTabela, MovProduto.IvaTaxa, MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, ");
                            SQL.AppendLine("MovProduto.Preco, MovProduto.PrecoAplicado, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.OutUniCod, MovProduto.Lote, MovProduto.DataValidade, MovProduto.DataFabrico, ");
                            SQL.AppendLine("MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo, MovProduto.Cor, MovProduto.Tamanho, MovProduto.Comprimento, MovProduto.Fornece, ");
                            SQL.AppendLine("MovProduto.TaxaIRS, MovProduto.Utilizador, Convert(varchar (8000), MovProduto.ObsLinha) as ObsLinha,  ");
                            SQL.AppendLine("IsNull(ConverT(varchar(8000), MovProdutoOutrosDados.UDI),'') as UDI, IsNull(Convert(Varchar(8000), MovProdutoOutrosDados.Saft_SerialNumber),'') as Saft_SerialNumber, ");
                            SQL.AppendLine("Sum(MovProduto.QuantNormal) as QuantNormal, Sum( MovProduto.OutUniQuant) as OutUniQuant ");
                            SQL.AppendLine("from MovProduto ");
                            SQL.AppendLine("Left Outer Join MovProdutoOutrosDados with (nolock) on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
                            SQL.AppendLine("Where MovProduto.Tipo=@PosTipo and MovProduto.Numero=@PosNum and MovProduto.Ano=@PosAno ");
                            SQL.AppendLine("Group By ");
                            SQL.AppendLine("MovProduto.Codigo, MovProduto.Descricao, MovProduto.IvaTabela, MovProduto.IvaTaxa, MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, ");
                            SQL.AppendLine("MovProduto.Preco, MovProduto.PrecoAplicado, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.OutUniCod, MovProduto.Lote, movProduto.DataValidade, MovProduto.DataFabrico,");
                            SQL.AppendLine("MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo, MovProduto.Cor, MovProduto.Tamanho, MovProduto.Comprimento, MovProduto.Fornece,");
                            SQL.AppendLine("MovProduto.TaxaIRS, MovProduto.Utilizador, Convert(varchar (8000), MovProduto.ObsLinha),");
                            SQL.AppendLine("IsNull(ConverT(varchar(8000), MovProdutoOutrosDados.UDI),''), IsNull(Convert(Varchar(8000), MovProdutoOutrosDados.Saft_SerialNumber),'')");
                            cmd1.CommandText = SQL.ToString();

                            // The groups are loaded completely into a DataTable before the loop,
                            // so cmd1 can be reused for the per-group queries and updates.
                            SqlDataAdapter Adp = new SqlDataAdapter(cmd1);
                            DataTable Table = new DataTable();
                            Adp.Fill(Table);
                            foreach (DataRow Rs in Table.Rows)
                            {
                                // A group whose total is exactly 1 is left as it is, whether it is
                                // one line of 1 or several lines that add up to 1.
                                if ((decimal)Rs["QuantNormal"] == 1)
                                {
                                    continue;
                                }


                                SQL = new StringBuilder();
                                // This fetches the individual lines behind one group, matching on
                                // the same columns, in NumRegisto order. The first row is the line
                                // that is kept.
                                SQL.AppendLine("Select MovProduto.NumRegisto, MovProduto.Identifica, MovProduto.DataSys from MovProduto ");
                                SQL.AppendLine("Left Outer Join MovProdutoOutrosDados with (nolock) on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
                                SQL.AppendLine("Where MovProduto.Tipo = @PosTipo ");
                                SQL.AppendLine("and MovProduto.Numero=@PosNum ");
                                SQL.AppendLine("and MovProduto.Ano=@PosAno ");
                                SQL.AppendLine("and MovProduto.Codigo=@Codigo");
                                SQL.AppendLine("and MovProduto.Descricao=@Descricao ");
                                SQL.AppendLine("and MovProduto.IvaTabela = @IvaTabela ");
                                SQL.AppendLine("and MovProduto.IvaTaxa=@IvaTaxa ");
                                SQL.AppendLine("and MovProduto.DescontoPer1 = @DescontoPer1 ");
                                SQL.AppendLine("and MovProduto.DescontoPer2 = @DescontoPer2 ");
                                SQL.AppendLine("and MovProduto.DescontoPer3 = @DescontoPer3 ");
                                SQL.AppendLine("and MovProduto.Preco = @Preco ");
                                SQL.AppendLine("and MovProduto.PrecoAplicado=@PrecoAplicado ");
                                SQL.AppendLine("and MovProduto.Armazem = @Armazem ");
                                SQL.AppendLine("and MovProduto.Localizacao=@Localizacao ");
                                SQL.AppendLine("and MovProduto.OutUniCod = @OutUniCod ");
                                SQL.AppendLine("and MovProduto.Lote = @Lote ");
                                SQL.AppendLine("and MovProduto.Estacao=@Estacao ");
                                SQL.AppendLine("and MovProduto.Sexo = @Sexo ");
                                SQL.AppendLine("and MovProduto.Referencia = @Referencia ");
                                SQL.AppendLine("and MovProduto.Modelo = @Modelo ");
                                SQL.AppendLine("and MovProduto.Cor = @Cor ");
                                SQL.AppendLine("and MovProduto.Tamanho = @Tamanho ");
                                SQL.AppendLine("and MovProduto.Comprimento = @Comprimento ");
                                SQL.AppendLine("and MovProduto.Fornece = @Fornece ");
                                SQL.AppendLine("and MovProduto.TaxaIRS = @TaxaIRS ");
                                SQL.AppendLine("and MovProduto.Utilizador=@Utilizador ");
                                SQL.AppendLine("and Convert(Varchar (8000), MovProduto.ObsLinha)=@ObsLinha ");
                                SQL.AppendLine("and IsNull(ConverT(varchar(8000), MovProdutoOutrosDados.UDI),'')=@UDI ");
                                SQL.AppendLine("and IsNull(Convert(Varchar(8000), MovProdutoOutrosDados.Saft_SerialNumber),'')=@Saft_SerialNumber ");
                                SQL.AppendLine("Order By MovProduto.NumRegisto ");
                                // Earlier steps cleared or replaced the parameters, so the whole
                                // set is rebuilt for every group.
                                cmd1.Parameters.Clear();
                                cmd1.Parameters.Add("@PosTipo", SqlDbType.VarChar, 3).Value = posTipo;
                                cmd1.Parameters.Add("@PosNum", SqlDbType.VarChar, 8).Value = posNumero;
                                cmd1.Parameters.Add("@PosAno", SqlDbType.VarChar, 4).Value = posAno;
                                cmd1.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Rs["Codigo"];
                                cmd1.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Rs["Descricao"];
                                cmd1.Parameters.Add("@IvaTabela ", SqlDbType.VarChar, 2).Value = Rs["IvaTabela"];
                                cmd1.Parameters.Add("@IvaTaxa", SqlDbType.Money).Value = Rs["IvaTaxa"];
                                cmd1.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = Rs["DescontoPer1"];
                                cmd1.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = Rs["DescontoPer2"];
                                cmd1.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = Rs["DescontoPer3"];
                                cmd1.Parameters.Add("@Preco", SqlDbType.Money).Value = Rs["Preco"];
                                cmd1.Parameters.Add("@PrecoAplicado", SqlDbType.Money).Value = Rs["PrecoAplicado"];
                                cmd1.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = Rs["Armazem"];
                                cmd1.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = Rs["Localizacao"];
                                cmd1.Parameters.Add("@OutUniCod", SqlDbType.VarChar, 3).Value = Rs["OutUniCod"];
                                cmd1.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = Rs["Lote"];
                                cmd1.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = Rs["Estacao"];
                                cmd1.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = Rs["Sexo"];
                                cmd1.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = Rs["Referencia"];
                                cmd1.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = Rs["Modelo"];
                                cmd1.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = Rs["Cor"];
                                cmd1.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = Rs["Tamanho"];
                                cmd1.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = Rs["Comprimento"];
                                cmd1.Parameters.Add("@Fornece", SqlDbType.VarChar, 10).Value = Rs["Fornece"];
                                cmd1.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = Rs["TaxaIRS"];
                                cmd1.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Rs["Utilizador"];
                                cmd1.Parameters.Add("@ObsLinha", SqlDbType.VarChar, 8000).Value = Rs["ObsLinha"];
                                cmd1.Parameters.Add("@UDI", SqlDbType.VarChar, 8000).Value = Rs["UDI"];
                                cmd1.Parameters.Add("@Saft_SerialNumber", SqlDbType.VarChar, 8000).Value = Rs["Saft_SerialNumber"];
                                cmd1.CommandText = SQL.ToString();

                                SqlDataAdapter AdpCont = new SqlDataAdapter(cmd1);
                                DataTable TblCont = new DataTable();
                                AdpCont.Fill(TblCont);

                                int i1 = 0;
                                foreach (DataRow RsEach in TblCont.Rows)
                                {
                                    // On the kept line, the old tax rows are deleted, the group
                                    // total is passed to ActualizaValoresMovproduto as its
                                    // quantity, and CalculaImpostosMovProduto recalculates its
                                    // taxes. The out totals are not used afterwards.
                                    if (i1 == 0)
                                    {
                                        cmd1.Parameters.Clear();
                                        cmd1.CommandText = "Delete from ImpostosMovProduto Where Identifica=@Identifica";
                                        cmd1.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = RsEach["Identifica"].ToString();
                                        cmd1.ExecuteNonQuery();

                                        decimal incTot = 0;
                                        decimal ilqTot = 0;
                                        decimal rteTot = 0;

                                        GetData.ActualizaValoresMovproduto(MainMod.drint(RsEach["NumRegisto"]), MainMod.drdecimal(Rs["QuantNormal"]), "C", "MovProduto", cmd1, Conn);
                                        GetData.CalculaImpostosMovProduto(Conn, cmd1, "C", codCliente, Rs["Codigo"].ToString(), MainMod.drint(RsEach["NumRegisto"]), posTipo, posNumero, posAno, Rs["Utilizador"].ToString(), MainMod.drDateTime(RsEach["DataSys"]), out incTot, out ilqTot, out rteTot);

                                        i1 = 1;
                                    }
                                    else
                                    {
                                        // Each further line first has its MVO_Movimentos rows
                                        // moved to the kept line's Identifica and is then removed
                                        // through EliminaLinhaMovPro inside the transaction.
                                        // Example: three lines of 2 become one line of 6.
                                        cmd1.Parameters.Clear();
                                        cmd1.Parameters.Add("@IdentificaBase", SqlDbType.VarChar, 40).Value = TblCont.Rows[0]["Identifica"].ToString();
                                        cmd1.Parameters.Add("@IdentificaLinha", SqlDbType.VarChar, 40).Value = RsEach["Identifica"].ToString();
                                        cmd1.CommandText = "Update MVO_Movimentos set IdentificaGrupo = @IdentificaBase Where IdentificaGrupo=@IdentificaLinha ";
                                        cmd1.ExecuteNonQuery();
                                        GetData.EliminaLinhaMovPro(cmd1.Connection, ThisTrans, Conn, MainMod.drint(RsEach["NumRegisto"]), "AUtil - Conf. Sep. Mercadoria", true, false);
                                    }
                                }
                            }

                            // Only the caller's estado "F" triggers the attempt to close the zone.
                            if (estado.Equals("F"))
                            {
                                int total = 0;
                                int total1 = 0;

                                // These parameters are added to whatever is left from the merge
                                // loop; the extra parameters go unused by the count queries.
                                cmd1.Parameters.Add("@ZonaSep", SqlDbType.VarChar, 50).Value = zonaSeparacao;
                                cmd1.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = codCliente;

                                StringBuilder sbb = new StringBuilder();
                                // total counts this client's conferences in the zone that are not
                                // in state T.
                                sbb.AppendLine("Select count(MovConferencia.numregisto) ");
                                sbb.AppendLine("from MovConferencia With (NoLock) ");
                                sbb.AppendLine("Inner Join MovCliente With (NoLock) on MovCliente.Tipo = MovConferencia.PreFac_Tipo and MovCliente.Numero = MovConferencia.PreFac_Numero and MovCliente.Ano = MovConferencia.PreFac_Ano ");
                                sbb.AppendLine("Where MovConferencia.ZonaSeparacao=@ZonaSep and MovCliente.Codigo=@Cliente and MovConferencia.Estado <> 'T'");
                                cmd1.CommandText = sbb.ToString();
                                try
                                {
                                    total = MainMod.drint(cmd1.ExecuteScalar());
                                }
                                catch { }

                                sbb = new StringBuilder();
                                sbb.AppendLine("Select count(MovConferencia.numregisto) ");
                                sbb.AppendLine("from MovConferencia With (NoLock) ");
                                sbb.AppendLine("Inner Join MovCliente With (NoLock) on MovCliente.Tipo = MovConferencia.PreFac_Tipo and MovCliente.Numero = MovConferencia.PreFac_Numero and MovCliente.Ano = MovConferencia.PreFac_Ano ");
                                // total1 counts this client's conferences in the zone that are in
                                // state Z, including the one set to Z earlier in this transaction.
                                sbb.AppendLine("Where MovConferencia.ZonaSeparacao=@ZonaSep and MovCliente.Codigo=@Cliente and MovConferencia.Estado = 'Z'");
                                cmd1.CommandText = sbb.ToString();
                                try
                                {
                                    total1 = MainMod.drint(cmd1.ExecuteScalar());
                                }
                                catch { }

                                // With 3 conferences not in T and all 3 in Z, the zone closes;
                                // with only 2 in Z, it stays open.
                                if (total == total1)
                                {
                                    // The counts are limited to this client, but this update
                                    // changes every Z conference in the zone, whatever the client.
                                    cmd1.CommandText = "Update MovConferencia Set Estado='F' Where Estado='Z' and ZonaSeparacao=@ZonaSep";
                                    cmd1.ExecuteNonQuery();

                                    cmd1.Parameters.Clear();
                                    cmd1.Parameters.Add("@Pos_Tipo", SqlDbType.VarChar, 3).Value = posTipo;
                                    cmd1.Parameters.Add("@Pos_Numero", SqlDbType.VarChar, 8).Value = posNumero;
                                    cmd1.Parameters.Add("@Pos_Ano", SqlDbType.VarChar, 4).Value = posAno;
                                    // Once the zone is closed, the Pos lines no longer point at
                                    // pre-invoice lines.
                                    cmd1.CommandText = "Update MovProduto Set IdentificaRelacionado='' Where Tipo=@Pos_Tipo and Numero=@Pos_Numero and Ano=@Pos_Ano ";
                                    cmd1.ExecuteNonQuery();
                                }
                                else
                                {
                                    // The transaction is still committed. This message comes back
                                    // through the final return because the break below leaves the
                                    // loop without entering the clean-up branch.
                                    MStr = "inf_A zona não foi encerrada por ainda existirem processos pendentes";
                                }
                            }

                            ThisTrans.Commit();
                            ThisTrans.Dispose();
                            ThisTrans = null;

                            // The break leaves the loop with MStr unchanged: empty on success, or
                            // the inf_ message.
                            break;
                        }
                        catch (Exception exTrans)
                        {
                            // Setting MStr makes the next pass of the loop take the clean-up
                            // branch.
                            MStr = string.Format("exp_{0}", exTrans.Message);
                            if (Ok)
                            {
                                // The transaction is undone first, so its locks do not block the
                                // removal of the Neg lines at the top of the loop.
                                ThisTrans.Rollback();
                                ThisTrans.Dispose();
                                ThisTrans = null;
                                continue;
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the transaction's own try, such as failed reads, a failed
                // posting call or a failed delete, return here with the exp_ prefix, and the
                // finally block still runs.
                return string.Format("exp_{0}", ex.Message);
            }
            finally
            {
                // A transaction still in progress is rolled back before the commands and
                // connections are released.
                if (ThisTrans != null)
                {
                    ThisTrans.Rollback();
                    ThisTrans.Dispose();
                }
                cmd1.Dispose();
                cmd.Dispose();
                // Each connection is closed only when it is open, so a connection that was never
                // opened is skipped.
                if (Conn.State == ConnectionState.Open)
                {
                    Conn.Close();
                    Conn.Dispose();
                }
                if (Conn1.State == ConnectionState.Open)
                {
                    Conn1.Close();
                    Conn1.Dispose();
                }
            }
            // Reached after a commit: an empty string on success or the inf_ message when the zone
            // stays open.
            return MStr;
        }
    }
}
