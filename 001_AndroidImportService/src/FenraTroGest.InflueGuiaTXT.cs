/*
 * Builds a fixed-width text export of one sales document, identified by type, number and year: one
 * CAB header record, one DET record per non-bonus line whose product has an EDI_Produtos row, and
 * one TOT footer record. Each record is the 100 slots of E joined in order and ended with "¶\r\n".
 * Settings come from EDI_Config, and the header comes from MovCliente and several EDI tables.
 * Lines come from MovProduto, or from HistoricoGuias when MovProduto has no row for the document.
 * The caller's connection runs the main commands, while a cloned connection runs the queries
 * needed while a reader is open on the first.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Documentos a ser enviados para a Influe
        /// </summary>
        private string GerarFicheiro_Influe_GUIA_TXT(SqlConnection conn, string tipo, string numero, string ano)
        {

            // Collects every emitted record. It stays empty when MovCliente has no row for the
            // document, and that empty string is what the caller then receives.
            string FicheiroConteudo = "";

                bool jaExiste = false;
                // i is shared by every loop over E. c counts the non-bonus lines read, and it
                // supplies both the DET sequence number and the TOT count.
                int i = 0;
                int c = 0;
                string tabela = ""; //Tabela de onde obter os valores

                // CodEnc and ExportaNumeroComposto come from the first EDI_Config row. With no row
                // they stay empty and 0, and the header then uses Numero.
                string CodEnc = "";
                // Order number linked to the document. If neither movement table yields one it
                // stays empty, and the later CliMovEnc and EDI_MovEnc lookups still receive that
                // empty value.
                string NumEncomenda = "";
                int ExportaNumeroComposto = 0;
                // Each record is slots 1 to 100 joined in order, and index 0 is never read. The
                // reset loops empty every slot between records, so unset slots add nothing and no
                // stale value can leak into the next record.
                string[] E = new string[101];

                // Party type C. It is written straight into the EDI_MovEnc and EDI_ProdutosCliFor
                // query text as a literal, which is why that filter is not a parameter.
                const string destinatario = "C";

                #region Configurar
                // Kept for the whole method, because the line loop reads CriarProduto from its
                // first row again.
                DataTable dt_config = new DataTable();

                SqlDataReader SQLReader;
                SqlCommand SQLCmd = new SqlCommand();
                // Second connection built from conn's settings. The EDI_Produtos reader on conn
                // stays open while nested queries run. A connection without multiple active result
                // sets allows only one open reader, so those nested queries use conn2. It is
                // closed and disposed in the finally block, while conn is left as the caller gave
                // it.
                SqlConnection conn2 = (SqlConnection)((ICloneable)conn).Clone();

                try
                {
                    conn2.Open();
                    // All main commands run on conn, which is never opened here. The caller must
                    // pass it open, or the ExecuteReader calls fail.
                    SQLCmd.Connection = conn;

                    SQLCmd.CommandText = @" Select CodigoEAN, ExportaNumeroComposto, CriarProduto from EDI_Config With (NoLock) ";
                    //Adapter
                    SqlDataAdapter dat = new SqlDataAdapter(SQLCmd);
                    dat.Fill(dt_config);

                    DataRow dr_config;
                    if (dt_config.Rows.Count > 0)
                    {
                        dr_config = dt_config.Rows[0];
                        CodEnc = dr_config["CodigoEAN"].ToString();
                        ExportaNumeroComposto = MainMod.drint(dr_config["ExportaNumeroComposto"]);
                    }

                    // Source table for the lines. It switches to HistoricoGuias when MovProduto
                    // has no row for this document. The line query
                    // at 250 uses whichever table is chosen here.
                    tabela = "MovProduto";
                    SQLCmd.Parameters.Clear();
                    // Top 1 with this ORDER BY picks a row with a non-empty NumEncomenda when one
                    // exists, and otherwise any row of the document.
                    SQLCmd.CommandText = string.Format("Select Top 1 isnull(NumEncomenda,'') as NumEncomenda from {0} With (NoLock) where tipo=@tipo and Numero=@numero and Ano=@ano order by case when isnull(NumEncomenda,'')<>'' then 0 else 1 end", tabela);
                    SQLCmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                    SQLCmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                    SQLCmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
                    SQLReader = SQLCmd.ExecuteReader();
                    // Any row found keeps MovProduto, even one with an empty NumEncomenda. Only a
                    // complete absence of rows moves the later line queries to HistoricoGuias.
                    if (SQLReader.Read()) { NumEncomenda = SQLReader["NumEncomenda"].ToString(); } else { tabela = "HistoricoGuias"; }
                    SQLReader.Close();
                    if (tabela.ToLower().Equals("historicoguias"))//Não encontrou o documento nos movimentos
                    {
                        SQLCmd.Parameters.Clear();
                        // Here empty order numbers are filtered out in the WHERE clause, so
                        // NumEncomenda stays empty when the history has none.
                        SQLCmd.CommandText = string.Format("Select Top 1 NumEncomenda from {0} With (NoLock) where tipo=@tipo and Numero=@numero and Ano=@ano and isnull(NumEncomenda,'')<>''", tabela);
                        SQLCmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                        SQLCmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                        SQLCmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
                        SQLReader = SQLCmd.ExecuteReader();
                        if (SQLReader.Read()) { NumEncomenda = SQLReader["NumEncomenda"].ToString(); }
                        SQLReader.Close();
                    }
                    #endregion

                    //documento movimentos
                    DataTable dt = new DataTable();
                    SQLCmd.Parameters.Clear();
                    // Header source. Only the first row is used, and with no row nothing at all is
                    // emitted.
                    SQLCmd.CommandText = "Select * from MovCliente with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                    SQLCmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                    SQLCmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                    SQLCmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                    dat = new SqlDataAdapter(SQLCmd);
                    dat.Fill(dt);
                    if (dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.Rows[0];

                        #region cabeçalho

                        // The array starts filled with nulls, so every slot is set to an empty
                        // string before the header is built.
                        for (i = 1; i < E.Length; i++) { E[i] = ""; }

                        E[1] = "CAB"; //tipo de linha

                        // With ExportaNumeroComposto equal to 1 this field carries NumDocAT. Any
                        // other value, including 0 when EDI_Config has no row, uses Numero.
                        if (ExportaNumeroComposto == 1)
                        {
                            E[2] = MainMod.ZerarD(dr["NumDocAT"].ToString(), 35, " "); // Número do documento AT
                        }
                        else
                        {
                            E[2] = MainMod.ZerarD(dr["Numero"].ToString(), 35, " "); // Referência da meio da encomenda
                        }

                        DateTime tmpData = MainMod.drDateTime(dr["Data"]);

                        // Data is formatted only when the column holds text. Otherwise slot 3
                        // keeps its empty string and adds no characters to the header record.
                        if (dr["Data"].ToString().Length > 0)
                            E[3] = MainMod.ZerarD(tmpData.ToString("yyyyMMddHHmm"), 12, " "); //data da encomenda, ou seja, data do documento

                        // Blank delivery date by default. It is replaced just below only if
                        // DadosTransporte has a row for the document.
                        E[4] = MainMod.ZerarD("", 12, " ");//Data de entrega

                        SQLCmd.Parameters.Clear();
                        SQLCmd.CommandText = string.Format("Select Data_Inicio,Hora_Inicio from DadosTransporte With (NoLock) where tipo=@tipo and Numero=@numero and Ano=@ano ", tabela);
                        SQLCmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                        SQLCmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                        SQLCmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
                        SQLReader = SQLCmd.ExecuteReader();
                        if (SQLReader.Read())
                        {
                            // Separators are stripped so date and time join into one string. For
                            // example, if Data_Inicio has 8 digits once its dashes go and
                            // Hora_Inicio has 4 once its colons go, together they make the 12
                            // characters this field is given.
                            string data_inicio = SQLReader["Data_Inicio"].ToString().Replace("-", "");
                            string hora_inicio = SQLReader["Hora_Inicio"].ToString().Replace(":", "");
                            E[4] = MainMod.ZerarD(string.Format("{0}{1}", data_inicio, hora_inicio), 12, " "); //data de entrega
                        }
                        SQLReader.Close();

                        E[5] = MainMod.ZerarD("", 12, " ");//Data prevista de entrega
                        SQLCmd.Parameters.Clear();
                        // The expected delivery date comes from the order record keyed by the
                        // NumEncomenda found earlier. A missing row or an empty DataPrevista keeps
                        // slot 5 blank.
                        SQLCmd.CommandText = string.Format("Select DataPrevista from CliMovEnc With (NoLock) where numenc=@numenc ", tabela);
                        SQLCmd.Parameters.Add("@numenc", SqlDbType.VarChar).Value = NumEncomenda;
                        SQLReader = SQLCmd.ExecuteReader();
                        if (SQLReader.Read())
                        {
                            if (SQLReader["DataPrevista"].ToString().Length > 0)
                            {
                                tmpData = MainMod.drDateTime(SQLReader["DataPrevista"]);
                                E[5] = MainMod.ZerarD(tmpData.ToString("yyyyMMddHHmm"), 12, " ");
                            }
                        }
                        SQLReader.Close();

                        E[6] = MainMod.ZerarD("", 35, " ");//Departamento 
                        E[7] = MainMod.ZerarD(dr["Numero"].ToString().Trim(), 35, " ");//Ref EAN do Fornecedor
                        E[8] = MainMod.ZerarD(CodEnc, 35, " "); //REFERENCIA DO EMISSOR (1= CENTRALEAN; DE MOMENTO TEM DE IR ASSIM)
                        E[9] = MainMod.ZerarD("", 35, " ");//REFERENCIA DO DESTINATÁRIO
                        E[10] = MainMod.ZerarD("", 35, " ");//REFERENCIA DO FABRICANTE
                        E[11] = MainMod.ZerarD("", 35, " ");//Ocasião de compra
                        string buyerNAME = dr["Descricao"].ToString();
                        // Math.Min keeps Substring from throwing on names shorter than 35
                        // characters. A 50-character name keeps its first 35, and a 20-character
                        // name is passed whole.
                        E[12] = MainMod.ZerarD(buyerNAME.Substring(0, Math.Min(35, buyerNAME.Length)), 35, " ");//Descrição por Extenso da Referência EAN do Comprador

                        // Delivery-point slots start blank. They are replaced below only if
                        // EDI_MovEnc has a row for this customer and order number, and slot 16
                        // stays blank either way.
                        E[13] = MainMod.ZerarD("", 35, " ");//'Código EAN de Identificação dos Pontos de Venda
                        E[14] = MainMod.ZerarD("", 35, " ");//'Nome do Local Logístico (Ponto de Venda)
                        E[15] = MainMod.ZerarD("", 35, " ");//'Endereço-Ponto de Entrega
                        E[16] = MainMod.ZerarD("", 35, " ");//'Cod. Localização no País
                        E[17] = MainMod.ZerarD("", 35, " ");//'Localidade do Ponto de Venda
                        E[18] = MainMod.ZerarD("", 9, " ");//'Cod. Postal do Ponto de Venda
                        E[19] = MainMod.ZerarD("", 3, " ");//'Cod. País do Ponto de Venda

                        SQLCmd.Parameters.Clear();
                        SQLCmd.CommandText = "Select * from EDI_MovEnc With (NoLock)  Where CliFor='" + destinatario + @"' and Terceiro=@terceiro and Numero=@numero ";
                        SQLCmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = dr["Codigo"];
                        SQLCmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = NumEncomenda;
                        SQLReader = SQLCmd.ExecuteReader();
                        if (SQLReader.Read())
                        {
                            E[13] = MainMod.ZerarD(SQLReader["CodigoLocalEntrega"].ToString(), 35, " ");//'Código EAN de Identificação dos Pontos de Venda
                            E[14] = MainMod.ZerarD(SQLReader["NomeLocalEntrega"].ToString(), 35, " ");//'Nome do Local Logístico (Ponto de Venda)
                            E[15] = MainMod.ZerarD(SQLReader["MoradaLocalEntrega"].ToString(), 35, " ");//'Endereço-Ponto de Entrega
                            E[16] = MainMod.ZerarD("", 35, " ");//'Cod. Localização no País
                            E[17] = MainMod.ZerarD(SQLReader["LocalidadeLocalEntrega"].ToString(), 35, " ");//'Localidade do Ponto de Venda
                            E[18] = MainMod.ZerarD(SQLReader["CodigoPostalLocalEntrega"].ToString(), 9, " ");//'Cod. Postal do Ponto de Venda
                            E[19] = MainMod.ZerarD(SQLReader["CodigoPaisLocalEntrega"].ToString(), 3, " ");//'Cod. País do Ponto de Venda
                        }
                        SQLReader.Close();

                        E[20] = MainMod.ZerarD("", 35, " ");//Desconto1
                        E[21] = MainMod.ZerarD("", 35, " ");//Desconto2
                        E[22] = MainMod.ZerarD("", 35, " ");//Desconto3
                        E[23] = MainMod.ZerarD("", 35, " ");//Desconto4
                        E[24] = MainMod.ZerarD("", 35, " ");//Desconto5
                        E[25] = MainMod.ZerarD("", 35, " ");//Desconto6 
                        E[26] = MainMod.ZerarD("", 35, " ");//Desconto7
                        E[27] = MainMod.ZerarD("", 35, " ");//Desconto8
                        E[28] = MainMod.ZerarD("", 15, " ");//Valor Total dos Descontos
                        E[29] = MainMod.ZerarD("", 15, " ");//Valor Total da Cobrança
                        E[30] = MainMod.ZerarD("", 15, " ");//Valor Total do Frete
                        // ATCUD gets a 50-wide field. Slots 32 to 100 are never set in the header
                        // and stay empty.
                        E[31] = MainMod.ZerarD(dr["ATCUD"].ToString(), 50, " ");//Numero serie ATCUD

                        DataTable dt_EDIClientes = new DataTable();
                        SQLCmd.Parameters.Clear();
                        // Customer EDI setup is required. Without an EDI_Clientes row the method
                        // throws, and no text is returned.
                        SQLCmd.CommandText = "Select * from EDI_Clientes With (NoLock) Where Cliente=@terceiro ";
                        SQLCmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = dr["Codigo"];
                        dat = new SqlDataAdapter(SQLCmd);
                        dat.Fill(dt_EDIClientes);
                        if (dt_EDIClientes.Rows.Count > 0)
                        {
                            DataRow dr_EDIClientes = dt_EDIClientes.Rows[0];

                            // Slot 6 may be overwritten just below by EDI_MovTerceiro, so a
                            // document-level reference wins over this customer default.
                            E[6] = MainMod.ZerarD(dr_EDIClientes["RefNumeroEncomenda"].ToString().Trim(), 35, " ");
                            E[9] = MainMod.ZerarD(dr_EDIClientes["Cliente_EAN"].ToString().Trim(), 35, " ");//ean compra
                            E[11] = MainMod.ZerarD(dr_EDIClientes["Cliente_EAN"].ToString().Trim(), 35, " ");//ean deposito

                            // A billing EAN that is not blank after trimming replaces Cliente_EAN
                            // in both slot 9 and slot 11.
                            if (!string.IsNullOrEmpty(dr_EDIClientes["Cliente_EAN_Faturacao"].ToString().Trim()))
                            {
                                E[9] = MainMod.ZerarD(dr_EDIClientes["Cliente_EAN_Faturacao"].ToString().Trim(), 35, " ");
                                E[11] = MainMod.ZerarD(dr_EDIClientes["Cliente_EAN_Faturacao"].ToString().Trim(), 35, " ");
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format("Entidade não configurada [{0} - {1}]", dr["Codigo"], dr["descricao"]));
                        }


                        DataTable dt_MovTerceiro = new DataTable();
                        SQLCmd.Parameters.Clear();
                        // Optional per-document data. When a row exists it overrides slot 6 and
                        // fills slots 10 and 20, and slot 20 has been blank until now.
                        SQLCmd.CommandText = "Select * from EDI_MovTerceiro with (nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano ";
                        SQLCmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        SQLCmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        SQLCmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        dat = new SqlDataAdapter(SQLCmd);
                        dat.Fill(dt_MovTerceiro);
                        if (dt_MovTerceiro.Rows.Count > 0)
                        {
                            DataRow dr_MovTerceiro = dt_MovTerceiro.Rows[0];
                            E[6] = MainMod.ZerarD(dr_MovTerceiro["RefNumeroEncomenda"].ToString().Trim(), 35, " ");
                            E[10] = MainMod.ZerarD(dr_MovTerceiro["CodigoFornecedorEncCli"].ToString().Trim(), 35, " ");//Referência EAN do Fornecedor
                            E[20] = MainMod.ZerarD(dr_MovTerceiro["Departamento"].ToString().Trim(), 35, " ");//Departamento
                        }

                        // E[1] was set to CAB above, so the header is always written. The check
                        // mirrors the one used for the detail records.
                        if (E[1].Trim().Length > 0)
                        {
                            for (i = 1; i < E.Length; i++) FicheiroConteudo += E[i];
                            // Every record ends with the pilcrow marker followed by CR LF.
                            FicheiroConteudo += "¶\r\n";

                        }

                        // Cleared so that header values cannot appear in the first detail record.
                        for (i = 1; i < E.Length; i++) E[i] = "";
                        #endregion
                        #region Linhas

                        // Codes already seen in the loop, used so that only the first line of each
                        // product code receives the bonus quantity.
                        List<string> ean_produtos = new List<string>();
                        c = 0;
                        decimal quantBonus = 0;
                        //LINHAS
                        DataTable dt2 = new DataTable();
                        SQLCmd.Parameters.Clear();
                        // Only non-bonus lines become DET records, in NumRegisto order, and they
                        // are read from the table chosen earlier. Bonus lines are instead summed
                        // per product further down.
                        SQLCmd.CommandText = string.Format(@" Select Codigo,Descricao,NumEncomenda,RegiEncomenda,QuantNormal,Unidade,DataValidade,Lote,IvaTabela from {0} with(nolock) Where Bonus<>1 and Tipo=@tipo and Numero=@numero and Ano=@ano order by NumRegisto ", tabela);
                        SQLCmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                        SQLCmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                        SQLCmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                        dat = new SqlDataAdapter(SQLCmd);
                        dat.Fill(dt2);
                        if (dt2.Rows.Count > 0)
                        {
                            foreach (DataRow r in dt2.Rows)
                            {
                                //Validar se EAN/SKU do Produto existe na tabela: EDI_Produtos
                                #region Produtos
                                {
                                    SQLCmd.Parameters.Clear();
                                    SQLCmd.CommandText = "Select Produto from EDI_Produtos Where Produto=@pro ";
                                    SQLCmd.Parameters.Add("@pro", SqlDbType.VarChar).Value = r["Codigo"].ToString();
                                    bool bCriarProduto = false;
                                    SQLReader = SQLCmd.ExecuteReader();
                                    // When the product has no EDI_Produtos row, the CriarProduto
                                    // value in the first config row decides whether one is
                                    // inserted.
                                    if (!SQLReader.Read())
                                    {
                                        if (MainMod.drint(dt_config.Rows[0]["CriarProduto"]) == 1)
                                        {
                                            bCriarProduto = true;
                                        }
                                    }
                                    // The reader is closed before the insert, because
                                    // Insert_EDI_Produtos receives conn, and an open reader there
                                    // would block other commands without multiple active result
                                    // sets.
                                    SQLReader.Close();

                                    if (bCriarProduto)
                                    {
                                        Insert_EDI_Produtos(conn, r["Codigo"].ToString(), r["Codigo"].ToString());
                                    }
                                }


                                #endregion
                                // c is counted before the EDI_Produtos lookup. A line whose
                                // product has no row there therefore still uses up a sequence
                                // number and counts toward TOT, even though its DET record is not
                                // written.
                                c++;
                                jaExiste = false;
                                foreach (string s in ean_produtos)
                                {
                                    if (s.Equals(r["Codigo"].ToString()))
                                    {
                                        jaExiste = true; break;
                                    }
                                }
                                // The code is added on every pass, repeats included, since only
                                // its presence in the list is checked.
                                ean_produtos.Add(r["Codigo"].ToString());
                                quantBonus = 0;
                                // For example, product X on two normal lines, with bonus rows of 2
                                // and 3, gives a bonus of 5 on the first DET and 0 on the second,
                                // so the bonus total is reported once.
                                if (!jaExiste)
                                {
                                    //Só Ir buscar 1 vez quando é o código do produto repetido
                                    SQLCmd.Parameters.Clear();
                                    // Sums every bonus row of this product for the document, read
                                    // from the same table as the lines.
                                    SQLCmd.CommandText = string.Format(@"Select QuantNormal from {0} With (NoLock) where Bonus=1  and Codigo=@produto and Tipo=@tipo and Numero=@numero and ano=@ano ", tabela);
                                    SQLCmd.Parameters.Add("@produto", SqlDbType.VarChar).Value = r["codigo"];
                                    SQLCmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = tipo;
                                    SQLCmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = numero;
                                    SQLCmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = ano;
                                    SQLReader = SQLCmd.ExecuteReader();
                                    while (SQLReader.Read())
                                    {
                                        quantBonus += MainMod.drdecimal(SQLReader["QuantNormal"]);
                                    }
                                    SQLReader.Close();
                                }
                                string Cod = r["Codigo"].ToString();

                                SQLCmd.Parameters.Clear();
                                SQLCmd.CommandText = "Select * from EDI_Produtos with (nolock) where Produto=@pro ";
                                SQLCmd.Parameters.Add("@pro", SqlDbType.VarChar).Value = Cod;
                                SQLReader = SQLCmd.ExecuteReader();
                                // Only products with an EDI_Produtos row fill E. Otherwise E[1]
                                // stays empty and the record is skipped when records are written.
                                if (SQLReader.Read())
                                {
                                    E[1] = "DET";
                                    // The sequence number comes from c, given width 6 and 0 as
                                    // filler. On the third line read, c is 3.
                                    E[2] = MainMod.Zerar(c.ToString(), 6, "0");
                                    E[3] = MainMod.ZerarD(SQLReader["Produto_EAN"].ToString(), 35, " ");
                                    E[4] = MainMod.ZerarD("", 35, " ");

                                    // Uses conn2 because SQLReader is still open on conn, and
                                    // PackSize is read from it further down.
                                    SqlCommand SQLCmd2 = new SqlCommand();
                                    SQLCmd2.Connection = conn2;
                                    SQLCmd2.Parameters.Clear();
                                    SQLCmd2.CommandText = "Select * from EDI_ProdutosCliFor with (nolock) where Produto=@pro and CliFor='" + destinatario + "' and Terceiro=@terceiro";
                                    SQLCmd2.Parameters.Add("@pro", SqlDbType.VarChar).Value = Cod;
                                    SQLCmd2.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = dr["Codigo"].ToString();
                                    SqlDataReader SQLReader2 = SQLCmd2.ExecuteReader();
                                    if (SQLReader2.Read())
                                    {
                                        // Customer-specific equivalent code. It stays blank when
                                        // EDI_ProdutosCliFor has no row for this product and
                                        // customer.
                                        E[4] = MainMod.ZerarD(SQLReader2["ProdutoEquivalente"].ToString(), 35, " ");
                                    }
                                    SQLReader2.Close();

                                    E[5] = MainMod.ZerarD("", 35, " ");//Tipo de Descontos no Detalhe
                                    E[6] = MainMod.ZerarD(r["Descricao"].ToString().Substring(0, Math.Min(35, r["Descricao"].ToString().Length)), 35, " ");//Descrição produto
                                    E[7] = MainMod.ZerarD(r["NumEncomenda"].ToString(), 35, " ");//NÚMERO DA ENCOMENDA QUE FOI CONFIRMADO
                                    // Both quantities go through ValorToXML with 3 decimals, then
                                    // into a 15-wide field with 0 as filler.
                                    E[8] = MainMod.Zerar(ValorToXML(r["QuantNormal"], 3), 15, "0");//Quantidade Faturada Normal
                                    E[9] = MainMod.Zerar(ValorToXML(quantBonus, 3), 15, "0");//Quantidade Faturada Bonificada
                                    E[10] = MainMod.ZerarD(r["Unidade"].ToString(), 3, " ");//Código das Unidades de Medida
                                    // PackSize is read from the still-open EDI_Produtos reader,
                                    // which is why that reader is closed only after this block.
                                    E[11] = MainMod.ZerarD(SQLReader["PackSize"].ToString(), 15, " ");//Número de Unidades Base de Consumo/Carton
                                    E[12] = MainMod.ZerarD("", 3, " ");//Código Restante para Aplicação Futura
                                    // Dashes are removed from the expiry date text.
                                    E[13] = MainMod.ZerarD(r["DataValidade"].ToString().Replace("-", ""), 12, " ");//DataValidade
                                    E[14] = MainMod.ZerarD(r["Lote"].ToString(), 35, " ");//Número de Lote
                                    // Slots 15 to 19 default to blanks. Slots 15 to 17 may be
                                    // filled from the line's own order below, while 18 and 19
                                    // always stay blank.
                                    E[15] = MainMod.Zerar("", 35, " ");//NumePediPeteOriginal
                                    E[16] = MainMod.Zerar("", 12, " ");//DataPediPete
                                    E[17] = MainMod.Zerar("", 6, " ");//NúmeroOrdemPediPete
                                    E[18] = MainMod.Zerar("", 35, " ");//Número da Fatura na Qual Estava Contido o Tipo de Erro 
                                    E[19] = MainMod.Zerar("", 12, " ");//Data da Fatura 

                                    SQLCmd2.Parameters.Clear();
                                    // Each line looks up its own NumEncomenda, not the
                                    // document-level order number used in the header.
                                    SQLCmd2.CommandText = "Select DataPedido,NumEncCliente_EDI from CliMovEnc With (NoLock) Where NumEnc=@numenc";
                                    SQLCmd2.Parameters.Add("@numenc", SqlDbType.VarChar).Value = r["NumEncomenda"];
                                    SQLReader2 = SQLCmd2.ExecuteReader();
                                    if (SQLReader2.Read())
                                    {
                                        E[15] = MainMod.ZerarD(SQLReader2["NumEncCliente_EDI"].ToString(), 35, " ");//NumePediPeteOriginal
                                        if (SQLReader2["DataPedido"].ToString().Length > 0)
                                        {
                                            tmpData = MainMod.drDateTime(SQLReader2["DataPedido"]);
                                            E[16] = MainMod.ZerarD(tmpData.ToString("yyyyMMddHHmm"), 12, " ");//DataPediPete
                                        }
                                    }
                                    SQLReader2.Close();

                                    SQLCmd2.Parameters.Clear();
                                    // The line's position in its order is found by the order
                                    // number together with RegiEncomenda.
                                    SQLCmd2.CommandText = "Select NumOrdem from CliLinEnc With (NoLock) Where NumEnc=@numenc and NumRegi=@numregi";
                                    SQLCmd2.Parameters.Add("@numenc", SqlDbType.VarChar).Value = r["NumEncomenda"];
                                    SQLCmd2.Parameters.Add("@numregi", SqlDbType.Int).Value = r["RegiEncomenda"];
                                    SQLReader2 = SQLCmd2.ExecuteReader();
                                    if (SQLReader2.Read())
                                    {
                                        E[17] = MainMod.ZerarD(SQLReader2["NumOrdem"].ToString(), 6, " ");//NúmeroOrdemPediPete
                                    }
                                    SQLReader2.Close();
                                }
                                SQLReader.Close();

                                if (E[1].Trim().Length > 0)
                                {
                                    for (i = 1; i < E.Length; i++) FicheiroConteudo += E[i];
                                    FicheiroConteudo += "¶\r\n";
                                }

                                // Cleared after every line, whether written or skipped, so nothing
                                // carries into the next line or into the footer.
                                for (i = 1; i < E.Length; i++) E[i] = "";

                            }
                        }


                        #endregion

                        #region Rodapé
                        //RODAPÉ
                        E[1] = "TOT";
                        // TOT carries c, the count of non-bonus lines read, including lines
                        // skipped for lacking an EDI_Produtos row.
                        E[2] = MainMod.Zerar(c.ToString(), 6, "0");
                        if (E[1].Trim().Length > 0)
                        {
                            for (i = 1; i < E.Length; i++) FicheiroConteudo += E[i];
                            FicheiroConteudo += "¶\r\n";
                        }
                        for (i = 1; i < E.Length; i++) E[i] = "";
                        #endregion

                    }
                }
                catch (Exception X)
                {
                    // Any failure, including the unconfigured-customer exception, reaches the
                    // caller after the finally block has closed conn2.
                    throw X;
                }
                finally
                {
                    conn2.Close(); conn2.Dispose();
                }

            // Returns the CAB, DET and TOT records in that order, or an empty string when
            // MovCliente has no row for the document.
            return FicheiroConteudo;
        }
    }
}
