/*
 * Serves a device's customer-invoice closing in three steps: a read-only screen setup, the closing
 * itself and the e-invoice options plus process number. The closing runs behind a licence check
 * inside one transaction. It picks the open document's selected lines and groups them into up to
 * six VAT slots. FechaDocumento then rounds totals, builds the hash, numbers the lines and writes
 * the header through MeteNoMovCli. Only after that are transport data and GDPR consent written and
 * the transaction committed. DadosCabecalho carries header data from the request to
 * FechaDocumento, and both it and FechaDocumento keep six slots aligned with the six VAT tables
 * MeteNoMovCli takes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// Closing of the customer invoice (FaturaCli1_Fecho_Ini, FaturaCli1_FechoDoc) and its
    /// e-invoice data. The document is closed the way the business class closes the seller's
    /// transport notes: totals by VAT table rounded by the customer's rules,
    /// number, hash (GeraHash), lines numbered and closed, header written by MeteNoMovCli,
    /// transport data, series counter.
    /// </summary>
    public partial class CWeFatLine
    {
        /// <summary>
        /// Data of the closing screen: next number of the type, whether the customer still has to
        /// give the GDPR consent, the simplified-invoice limits (ControlaLimitesFS over the open
        /// document), alternative addresses, shipping mode (PreparaDadosTransporte), EDI use and the
        /// order the lines came from. Answers the JSON of a FaturaCli1_Fecho_Ini.
        /// </summary>
        public string WeFatLine_FaturaCli1_Fecho_Ini(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador,
            string armazem, string tipo, string data, string cliente, string lstParamsControlaLimitsFS)
        {
            // Every query here passes null as the transaction, so the screen data is read without
            // taking part in any write.
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                FaturaCli1_Fecho_Ini ini = new FaturaCli1_Fecho_Ini();
                // The next number depends on the type and the date; a blank answer leaves
                // ProxNumTabTipoMov at its default instead of sending an empty string.
                string prox = eg.ProximoNumTabTipoMov(conn, null, tipo, MainMod.PData(data));
                if (prox.Trim().Length > 0)
                {
                    ini.ProxNumTabTipoMov = prox;
                }
                // Select * together with the Columns.Contains check lets a Clientes table without
                // an RGPD column pass; PedeRGPD then keeps its default.
                DataTable dtCli = LeTabela(conn, null, "Select * from Clientes with (nolock) Where Codigo=@cliente", Par("@cliente", SqlDbType.VarChar, 10, cliente));
                if (dtCli.Rows.Count > 0 && dtCli.Columns.Contains("RGPD"))
                {
                    // A stored RGPD of 0 means no consent yet, so the screen is asked to request
                    // it (PedeRGPD=1); any other value gives 0.
                    ini.PedeRGPD = MainMod.drint(dtCli.Rows[0]["RGPD"]) == 0 ? 1 : 0;
                }

                // The VAT summary of the open document feeds the simplified-invoice check: up to
                // six table codes fill the six slots, and extra entries beyond six are ignored.
                List<ResumoIvas> resumo = ResumoDoc(conn, eg, tipo, cliente, utilizador);
                string[] tabs = new string[6] { "", "", "", "", "", "" };
                for (int i = 0; i < resumo.Count && i < 6; i++)
                {
                    tabs[i] = resumo[i].TabIva;
                }
                // Document totals are taken from the first summary entry; with an empty summary
                // both are 0 and all six table slots stay blank.
                decimal totDoc = resumo.Count > 0 ? resumo[0].TOT_Tot : 0;
                decimal totIva = resumo.Count > 0 ? resumo[0].TOT_Iva : 0;
                FenraTroGest.Val_Msg_RET fs = eg.ControlaLimitesFS(conn, tipo, cliente, totDoc, totIva, tabs[0], tabs[1], tabs[2], tabs[3], tabs[4], tabs[5]);
                // Only a failed limit check (blnRet false) sends its message and the question to
                // the device; a null result leaves both fields unset.
                if (fs != null && !fs.blnRet)
                {
                    ini.FS_Mensagem = fs.Msg;
                    ini.FS_Converte = fs.Pergunta;
                }

                // Count(*) above zero becomes the flag 1, so the screen only learns that
                // alternative addresses exist, not how many.
                ini.TemMoradasAlt = MainMod.drint(LeValor(conn, null, "Select Count(*) from ClientesMoradas with (nolock) Where Cliente=@cliente", Par("@cliente", SqlDbType.VarChar, 10, cliente))) > 0 ? 1 : 0;
                FenraTroGest.CDadosTransporte dtr = eg.PreparaDadosTransporte(conn, armazem, cliente, tipo, MainMod.PData(data));
                // A null transport result gives an empty shipping mode rather than a null in the
                // JSON.
                ini.Expedicao = dtr == null ? "" : dtr.ModoExpedicao;

                FenraTroGest.Val_Msg_RET edi = eg.VerSeUsa_EDI(conn, tipo, cliente);
                ini.EDI = (edi != null && edi.blnRet) ? 1 : 0;

                // Top 1 without Order By returns the order number of any open line that has one;
                // lines without an order number are skipped by the IsNull filter.
                object numEnc = LeValor(conn, null, "Select Top 1 NumEncomenda from MovProduto with (nolock) Where " + WHERE_DOC_ABERTO + " and IsNull(NumEncomenda,'')<>''", ParsDoc(tipo, cliente, utilizador));
                if (numEnc != null && numEnc != DBNull.Value)
                {
                    ini.NumEncCli_CliMovEnc = numEnc.ToString();
                    // The EDI fields of that order are copied only when CliMovEnc has a row for
                    // it; otherwise only NumEncCli_CliMovEnc is filled.
                    DataTable dtEnc = LeTabela(conn, null, "Select NumEncCliente_EDI, CodigoFornecedor_EDI, EAN_Facturar_EDI from CliMovEnc with (nolock) Where NumEnc=@numenc",
                        Par("@numenc", SqlDbType.VarChar, 10, numEnc.ToString()));
                    if (dtEnc.Rows.Count > 0)
                    {
                        ini.NumEncCli_EDI = dtEnc.Rows[0]["NumEncCliente_EDI"].ToString();
                        ini.CodigoFornecedor_EDI = dtEnc.Rows[0]["CodigoFornecedor_EDI"].ToString();
                        ini.EAN_Facturar_EDI = dtEnc.Rows[0]["EAN_Facturar_EDI"].ToString();
                    }
                }
                // Every branch above only fills fields, so the answer is always this one object,
                // with defaults where a lookup found nothing.
                return ParaJson(ini);
            });
        }

        /// <summary>Customer and address data of a document header.</summary>
        private class DadosCabecalho
        {
            /// <summary>
            /// Every string field starts as "" so FechaDocumento can pass unset fields to
            /// MeteNoMovCli without null checks.
            /// </summary>
            public string Cliente = "";
            public string Nome = "";
            public string Morada = "";
            public string Local = "";
            public string CodPostal = "";
            public string Defere = "";
            public string Contribuinte = "";
            public string Pais = "";
            public string CodigoMorada = "";
            public string Data = "";
            public string Tipo = "";
            public string Numero = "";
            public string Ano = "";
            public string Vendedor = "";
            /// <summary>
            /// Number of days added to Data to give the due date in FechaDocumento; a value of 30
            /// puts the due date 30 days after the document date.
            /// </summary>
            public int CondPag = 0;
            public string PagaComo = "";
            public string ObsExtrato = "";
            public string ObsGeral = "";
            public decimal DescFinPerc = 0;
            public decimal DescFinVal = 0;
            public decimal Entregou = 0;
            public decimal DescontoPP = 0;
            /// <summary>
            /// "NA" marks a document that does not affect the customer's account; FechaDocumento
            /// then writes a saldo of 0 instead of the document total.
            /// </summary>
            public string Afecta = "NA";
            public string AfectaCaixa = "NA";
            public string Armazem = "";
            public string Matricula = "";
            public string Expedicao = "";
            public string CAE = "";
            public int SujeitoPassivo = 0;
            /// <summary>
            /// Exemption reasons by VAT slot: entry i applies to totals slot i in FechaDocumento
            /// and overrides the reason read from TabIva for that slot.
            /// </summary>
            public string[] MotivosIse = new string[6] { "", "", "", "", "", "" };
        }

        /// <summary>
        /// Header of a new document of the customer: its address data, date, type, year and number
        /// (the one sent, or the next of the type).
        /// </summary>
        private static DadosCabecalho NovoCabecalho(SqlConnection conn, SqlTransaction trans, FenraTroGest eg, string tipo, string numero, string pdata,
            string cliente, string nome, string morada, string local, string codpostal, string defere, string contribuinte, string pais, string codigomorada)
        {
            // Only address, date, type, year and number are set here; the caller fills the
            // remaining fields from the request and the document lines.
            DadosCabecalho cab = new DadosCabecalho();
            cab.Cliente = cliente;
            cab.Nome = nome;
            cab.Morada = morada;
            cab.Local = local;
            cab.CodPostal = codpostal;
            cab.Defere = defere;
            cab.Contribuinte = contribuinte;
            cab.Pais = pais;
            cab.CodigoMorada = codigomorada;
            cab.Data = pdata;
            cab.Tipo = tipo;
            // Year comes from the same parsed date that the header and the line numbering use, so
            // Numero and Ano stay consistent.
            cab.Ano = AnoDe(pdata);
            // A number sent by the device goes through MainMod.Zerar with width 8 and "0",
            // matching the VarChar(8) Numero parameters later; a null or blank number takes the
            // next number of the type for that date inside the transaction.
            cab.Numero = (numero ?? "").Trim().Length > 0 ? MainMod.Zerar(numero.Trim(), 8, "0") : eg.ProximoNumTabTipoMov(conn, trans, tipo, pdata);
            if (cab.Numero.Trim().Length == 0)
            {
                // Throwing here abandons the closing before any line or header is written.
                throw new Exception(string.Format("Tipo de movimento {0} sem numeração!", tipo));
            }
            return cab;
        }

        /// <summary>
        /// Numbers and closes the given lines and writes the document header: hash (GeraHash),
        /// MovProduto/MovProdutoOutrosDados/ImpostosMovProduto numbering, MeteNoMovCli, the
        /// control string of the business class and the series counter. Totals come in
        /// six VAT slots. Returns the document number as the tax authority shows it
        /// (Wellenor_GetNumDocAT_). The business class reads on connRead (conn holds the transaction).
        /// </summary>
        private static string FechaDocumento(SqlConnection conn, SqlTransaction trans, SqlConnection connRead, FenraTroGest eg, string utilizador, DadosCabecalho cab,
            List<FenraTroGest.TotaisIva> totais, decimal incidIRS, decimal valorIRS, string listaNumReg, string listaIdent)
        {
            // MeteNoMovCli takes exactly six VAT slots, so a seventh table cannot be stored and
            // the closing stops before anything is written.
            if (totais.Count > 6)
            {
                throw new Exception("Documento com mais do que seis taxas de Iva!");
            }
            // Padding with empty slots lets the loop and the MeteNoMovCli call index 0 to 5
            // without bounds checks.
            while (totais.Count < 6)
            {
                totais.Add(new FenraTroGest.TotaisIva());
            }
            decimal totIncid = 0, totDesc = 0, totIva = 0;
            for (int i = 0; i < 6; i++)
            {
                FenraTroGest.TotaisIva t = totais[i];
                // Each slot is rounded by the customer's rules before it is summed, so the header
                // totals equal the sum of the rounded slot values before their own total rounding.
                t.Incidencia = eg.Arredonda_Valores(connRead, "C", cab.Cliente, t.Incidencia, FenraTroGest.TipoArredondamento.Valor_Iliquido);
                t.Desconto = eg.Arredonda_Valores(connRead, "C", cab.Cliente, t.Desconto, FenraTroGest.TipoArredondamento.Valor_Desconto);
                t.Valor = eg.Arredonda_Valores(connRead, "C", cab.Cliente, t.Valor, FenraTroGest.TipoArredondamento.Valor_IVA);
                // A reason sent for slot i replaces the one from TabIva, and only for a used table
                // with a zero rate.
                if (t.Tabela.Length > 0 && t.Taxa == 0 && cab.MotivosIse[i].Trim().Length > 0)
                {
                    t.MotivoIse = cab.MotivosIse[i];
                }
                // A zero-rate table must end up with an exemption reason from the device or from
                // TabIva; otherwise the whole closing fails.
                if (t.Tabela.Length > 0 && t.Taxa == 0 && t.MotivoIse.Trim().Length == 0)
                {
                    throw new Exception(string.Format("Motivo de isenção não definido para a tabela de Iva {0}!", t.Tabela));
                }
                totIncid += t.Incidencia;
                totDesc += t.Desconto;
                totIva += t.Valor;
            }
            // The slot sums are rounded again with the total rounding kinds, which may differ from
            // the per-slot ones.
            totIncid = eg.Arredonda_Valores(connRead, "C", cab.Cliente, totIncid, FenraTroGest.TipoArredondamento.Total_Iliquido);
            totDesc = eg.Arredonda_Valores(connRead, "C", cab.Cliente, totDesc, FenraTroGest.TipoArredondamento.Total_Desconto);
            totIva = eg.Arredonda_Valores(connRead, "C", cab.Cliente, totIva, FenraTroGest.TipoArredondamento.Total_IVA);
            // Example: incidence 100.00, discount 10.00, VAT 20.70 and IRS withholding 0 give a
            // document total of 110.70; the withholding is subtracted, not added.
            decimal totDoc = eg.Arredonda_Valores(connRead, "C", cab.Cliente, totIncid - totDesc + totIva - valorIRS, FenraTroGest.TipoArredondamento.Total_Total);

            // The server date read on connRead serves as the system date for the hash, the load
            // and unload data and the header.
            string dataSys = eg.GetServerData(connRead, true);
            string qrAno = Convert.ToString(LeValor(conn, trans, "Select QRCode_AnoIniValidaSeries from ParamGeral_OutrosDados with (nolock)"));
            string classifica = Convert.ToString(LeValor(conn, trans, "Select TipoMovClassifica from TabTipoMov with (nolock) Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 3, cab.Tipo)));
            string modulo = Convert.ToString(LeValor(conn, trans, "Select Modulo from TabTipoMov with (nolock) Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 3, cab.Tipo)));
            // A type with no module defaults to "FC", and the same module goes to MeteNoMovCli and
            // GeraHashElsif_AntesWeFatLine.
            if (modulo.Trim().Length == 0)
            {
                modulo = "FC";
            }

            string hash, nota;
            int hashCtrl;
            // The hash depends on the final rounded total, number, date and IRS value, so it must
            // follow the rounding; its outputs hash, hashCtrl and nota go into the header below.
            FenraTroGest.GeraHash(conn, trans, MainMod.assembly, cab.Tipo, cab.Numero, cab.Data, dataSys, totDoc, "C", "", "", out hash, out hashCtrl, out nota, qrAno, valorIRS);

            // one set of parameters serves the three updates (each command frees them when done)
            SqlParameter[] parsNum = new SqlParameter[] {
                Par("@Tipo", SqlDbType.VarChar, 3, cab.Tipo), Par("@Numero", SqlDbType.VarChar, 8, cab.Numero), Par("@Ano", SqlDbType.VarChar, 4, cab.Ano),
                Par("@Data", SqlDbType.VarChar, 10, cab.Data), Par("@ListaNumReg", SqlDbType.VarChar, 8000, listaNumReg), Par("@ListaIdentifica", SqlDbType.VarChar, 8000, listaIdent) };
            // The lists hold entries such as "N:12;N:125;"; the delimiters keep NumRegisto 12 from
            // also matching 125 and keep 2 from matching 12. Selected lines become closed,
            // numbered and no longer selected.
            ExecutaSQL(conn, trans, "Update MovProduto Set Fechado='S', Numero=@Numero, Ano=@Ano, Data=@Data, SelecFecha=0 Where Charindex('N:' + Convert(varchar(15), NumRegisto) + ';', @ListaNumReg) > 0", parsNum);
            ExecutaSQL(conn, trans, "Update MovProdutoOutrosDados Set Numero=@Numero, Ano=@Ano Where CharIndex('I:' + IdentificaMp + ';', @ListaIdentifica) > 0", parsNum);
            // Only tax rows of this type that are still unnumbered are touched, so rows of already
            // closed documents keep their numbers.
            ExecutaSQL(conn, trans, "Update ImpostosMovProduto Set Numero=@Numero Where Numero='' and Tipo=@Tipo and CharIndex('I:' + Identifica + ';', @ListaIdentifica) > 0", parsNum);

            string carga = "", descarga = "";
            // A command bound to the transaction connection is built only to hand getCargaDescarga
            // the connection and transaction; carga and descarga come back by ref for the header.
            SqlCommand cmd = Comando(conn, trans, "");
            eg.getCargaDescarga(cmd, cab.Armazem, dataSys, utilizador, cab.Cliente, true, true, ref carga, ref descarga);
            cmd.Dispose();

            // A customer without a row leaves the withholding type and reason blank rather than
            // failing.
            DataTable dtCli = LeTabela(conn, trans, "Select TipoRetencao, MotivoRetencao from Clientes with (nolock) Where Codigo=@cliente", Par("@cliente", SqlDbType.VarChar, 10, cab.Cliente));
            string tipoRet = dtCli.Rows.Count > 0 ? dtCli.Rows[0]["TipoRetencao"].ToString() : "";
            string motivoRet = dtCli.Rows.Count > 0 ? dtCli.Rows[0]["MotivoRetencao"].ToString() : "";
            string ivaIseRegiao = Convert.ToString(LeValor(conn, trans, "Select Top 1 SAFT_IvaIseRegiao from ParamGeral with (nolock)"));
            // The due date is computed from the document date plus CondPag days, not from the
            // server date.
            string dataVenc = MainMod.PData(MainMod.drDateTime(cab.Data).AddDays(cab.CondPag));
            decimal saldo = cab.Afecta.Equals("NA") ? 0 : totDoc;

            // MeteNoMovCli receives the six slots position by position, so slot i of incidence,
            // discount, VAT, rate, table and reason always describe the same VAT table.
            eg.MeteNoMovCli(conn, trans,
                cab.Cliente, cab.Nome, cab.Morada, cab.Local, cab.CodPostal, cab.Defere, cab.Contribuinte, cab.Data, cab.Tipo, cab.Numero, cab.Ano, cab.Vendedor, cab.CondPag, dataVenc,
                cab.DescFinPerc, cab.DescFinVal, totIncid, totIva, totDoc, saldo, cab.Entregou, cab.Afecta, modulo, cab.PagaComo,
                totais[0].Incidencia, totais[1].Incidencia, totais[2].Incidencia, totais[3].Incidencia, totais[4].Incidencia, totais[5].Incidencia,
                totais[0].Desconto, totais[1].Desconto, totais[2].Desconto, totais[3].Desconto, totais[4].Desconto, totais[5].Desconto,
                totais[0].Valor, totais[1].Valor, totais[2].Valor, totais[3].Valor, totais[4].Valor, totais[5].Valor,
                totais[0].Taxa, totais[1].Taxa, totais[2].Taxa, totais[3].Taxa, totais[4].Taxa, totais[5].Taxa,
                totais[0].Tabela, totais[1].Tabela, totais[2].Tabela, totais[3].Tabela, totais[4].Tabela, totais[5].Tabela,
                cab.ObsExtrato, cab.ObsGeral, eg.gstrCambio, 1, utilizador, dataSys, totDesc, carga, descarga, 0,
                "", "", cab.Matricula, incidIRS, valorIRS, eg.gstrUtilizCaixa,
                0, 0, 0, 0, 0, 0, cab.CodigoMorada, cab.Expedicao, cab.Pais, cab.DescontoPP, 0, 0,
                hash, hashCtrl, nota, eg.gstrVersaoAPP, "", 0,
                totais[0].MotivoIse, totais[1].MotivoIse, totais[2].MotivoIse, totais[3].MotivoIse, totais[4].MotivoIse, totais[5].MotivoIse,
                cab.SujeitoPassivo, tipoRet, motivoRet, cab.CAE, ivaIseRegiao, cab.AfectaCaixa,
                true, true, cab.Armazem, classifica, qrAno);

            // This runs after MeteNoMovCli, once the header row for this type, number and year has
            // been written.
            FenraTroGest.GeraHashElsif_AntesWeFatLine(conn, trans, MainMod.assembly, modulo, cab.Tipo, cab.Numero, cab.Ano, true, 0, eg.gstrVersaoAPP);

            // UltNumero is only raised, never lowered: a number sent below the current counter
            // leaves it as is. The VarChar comparison orders correctly for equal-width numbers,
            // for example "00000123" < "00000124".
            ExecutaSQL(conn, trans, "Update TabTipoMov Set UltNumero=@numero Where Codigo=@codigo and UltNumero<@numero",
                Par("@numero", SqlDbType.VarChar, 8, cab.Numero), Par("@codigo", SqlDbType.VarChar, 3, cab.Tipo));
            // The answer combines the class from TabTipoMov with type, number and year, so callers
            // get the number in the tax authority's form rather than the internal one.
            return FenraTroGest.Wellenor_GetNumDocAT_(classifica, cab.Tipo, cab.Numero, cab.Ano);
        }

        /// <summary>
        /// Closes the user's open invoice (lines chosen with SelecFecha=1), after the licence check
        /// of the credentials sent: final discount (DescontoGeralDocAberto), taxpayer and
        /// exemption checks, number (the one sent or ProximoNumTabTipoMov), totals, hash, header
        /// (MeteNoMovCli), transport data sent by the device, GDPR consent; all in one
        /// transaction. Answers the document number as the tax authority shows it
        /// (Wellenor_GetNumDocAT_), or "exp_".
        /// </summary>
        public string WeFatLine_FaturaCli1_FechoDoc(string pp, string s, string db, string u, string p, string lic_s, string lic_u, string lic_p, string db3_prefix,
            string utilizador, string tipo, string data, string numero, string pagacomo, int condpag, string cae, string contribuinte, string cliente, string defere,
            string nome, string morada, string local, string codpostal, string pais, string rgpd, string sujeitopassivo, string data_inicio, string hora_inicio,
            string data_fim, string hora_fim, string data_recepcao, string data_entrega, decimal descfinalperc, decimal descfinalval, decimal totaldocumento,
            decimal entregou, decimal troco, string obsextrato, string obsgeral, string carga_armazem, string carga_armazemdescricao, string carga_localizacao,
            string carga_codpostal, string carga_rua, string carga_policia, string carga_morada, string carga_localidade, string carga_distrito, string carga_pais,
            string carga_expedicao, string carga_matricula, string descarga_armazem, string descarga_armazemdescricao, string descarga_localizacao,
            string descarga_codpostal, string descarga_rua, string descarga_policia, string descarga_morada, string descarga_localidade, string descarga_distrito,
            string descarga_pais, string descarga_entregaID, string tipo_FS_Venda, string tipo_FS_Recibo, string chave_motivo_ise_1, string chave_motivo_ise_2,
            string chave_motivo_ise_3, string chave_motivo_ise_4, string chave_motivo_ise_5, string chave_motivo_ise_6, string codigo_morada,
            string tipo_desconto_final, string banco, string conta_banco, string tipo_banco, string pagacomo_banco, string aordem_banco, string emissao_banco,
            string obsgerais_banco, string textolivre1_edi, string textolivre2_edi, string textolivre3_edi, string textolivre4_edi, string textolivre5_edi,
            string referencia1_edi, string referencia2_edi, string referencia3_edi, string referencia4_edi, string referencia5_edi, string refnumeroencomenda_edi,
            string refnumerofactura_edi, string departamento_edi, string numeroavisoexpedicao_edi, string codigolocalentrega_edi, string codigopais_edi,
            string formapagamento_edi, string tipodesconto_edi, string tipopercentagem_edi, string cargalocal_edi, string cargadata_edi, string descargalocal_edi,
            string descargadata_edi, string codigofornecedor_edi, string ean_facturar_edi, string atribs_autofac)
        {
            // The closing is wrapped in a lambda and run only through ComLicenca, after the
            // pass-phrase and licence credentials; msg => msg returns a licence message unchanged
            // as the answer.
            return ComLicenca(PassaPP(pp), lic_s, lic_u, lic_p, msg => msg, () => WeFatLine_FaturaCli1_FechoDoc_Licenciado(pp, s, db, u, p, lic_s, lic_u, lic_p, db3_prefix, utilizador, tipo, data, numero, pagacomo, condpag, cae, contribuinte, cliente, defere, nome, morada, local, codpostal, pais, rgpd, sujeitopassivo, data_inicio, hora_inicio, data_fim, hora_fim, data_recepcao, data_entrega, descfinalperc, descfinalval, totaldocumento, entregou, troco, obsextrato, obsgeral, carga_armazem, carga_armazemdescricao, carga_localizacao, carga_codpostal, carga_rua, carga_policia, carga_morada, carga_localidade, carga_distrito, carga_pais, carga_expedicao, carga_matricula, descarga_armazem, descarga_armazemdescricao, descarga_localizacao, descarga_codpostal, descarga_rua, descarga_policia, descarga_morada, descarga_localidade, descarga_distrito, descarga_pais, descarga_entregaID, tipo_FS_Venda, tipo_FS_Recibo, chave_motivo_ise_1, chave_motivo_ise_2, chave_motivo_ise_3, chave_motivo_ise_4, chave_motivo_ise_5, chave_motivo_ise_6, codigo_morada, tipo_desconto_final, banco, conta_banco, tipo_banco, pagacomo_banco, aordem_banco, emissao_banco, obsgerais_banco, textolivre1_edi, textolivre2_edi, textolivre3_edi, textolivre4_edi, textolivre5_edi, referencia1_edi, referencia2_edi, referencia3_edi, referencia4_edi, referencia5_edi, refnumeroencomenda_edi, refnumerofactura_edi, departamento_edi, numeroavisoexpedicao_edi, codigolocalentrega_edi, codigopais_edi, formapagamento_edi, tipodesconto_edi, tipopercentagem_edi, cargalocal_edi, cargadata_edi, descargalocal_edi, descargadata_edi, codigofornecedor_edi, ean_facturar_edi, atribs_autofac));
        }

        /// <summary>The invoice closing behind the licence check: the pass-phrase and the licence were checked by the caller.</summary>
        private string WeFatLine_FaturaCli1_FechoDoc_Licenciado(string pp, string s, string db, string u, string p, string lic_s, string lic_u, string lic_p, string db3_prefix,
            string utilizador, string tipo, string data, string numero, string pagacomo, int condpag, string cae, string contribuinte, string cliente, string defere,
            string nome, string morada, string local, string codpostal, string pais, string rgpd, string sujeitopassivo, string data_inicio, string hora_inicio,
            string data_fim, string hora_fim, string data_recepcao, string data_entrega, decimal descfinalperc, decimal descfinalval, decimal totaldocumento,
            decimal entregou, decimal troco, string obsextrato, string obsgeral, string carga_armazem, string carga_armazemdescricao, string carga_localizacao,
            string carga_codpostal, string carga_rua, string carga_policia, string carga_morada, string carga_localidade, string carga_distrito, string carga_pais,
            string carga_expedicao, string carga_matricula, string descarga_armazem, string descarga_armazemdescricao, string descarga_localizacao,
            string descarga_codpostal, string descarga_rua, string descarga_policia, string descarga_morada, string descarga_localidade, string descarga_distrito,
            string descarga_pais, string descarga_entregaID, string tipo_FS_Venda, string tipo_FS_Recibo, string chave_motivo_ise_1, string chave_motivo_ise_2,
            string chave_motivo_ise_3, string chave_motivo_ise_4, string chave_motivo_ise_5, string chave_motivo_ise_6, string codigo_morada,
            string tipo_desconto_final, string banco, string conta_banco, string tipo_banco, string pagacomo_banco, string aordem_banco, string emissao_banco,
            string obsgerais_banco, string textolivre1_edi, string textolivre2_edi, string textolivre3_edi, string textolivre4_edi, string textolivre5_edi,
            string referencia1_edi, string referencia2_edi, string referencia3_edi, string referencia4_edi, string referencia5_edi, string refnumeroencomenda_edi,
            string refnumerofactura_edi, string departamento_edi, string numeroavisoexpedicao_edi, string codigolocalentrega_edi, string codigopais_edi,
            string formapagamento_edi, string tipodesconto_edi, string tipopercentagem_edi, string cargalocal_edi, string cargadata_edi, string descargalocal_edi,
            string descargadata_edi, string codigofornecedor_edi, string ean_facturar_edi, string atribs_autofac)
        {
            // Validation reads go through connRead, while every write uses conn and trans, so
            // everything written here commits or fails as one unit.
            return ExecutaTransacao(s, db, u, p, utilizador, (eg, conn, trans, connRead) =>
            {
                string msg = "";
                // A blank taxpayer number skips validation, and the CAE is checked only when the
                // taxpayer check gave no message; the first message found is the answer.
                if ((contribuinte ?? "").Trim().Length > 0) msg = MsgVal(eg.ValidaContribuinte(connRead, pais, contribuinte, "C", cliente));
                if (msg.Length == 0 && (cae ?? "").Trim().Length > 0) msg = MsgVal(eg.ValidaCAE(connRead, cae));
                if (msg.Length > 0)
                {
                    // Returning here leaves before any line or header is written and without
                    // reaching the commit.
                    return msg;
                }

                string pdata = MainMod.PData(data);
                // The document-wide discount is applied only when a percentage or value was sent;
                // the copies go by ref, and the header later takes descfinalperc and descfinalval
                // as sent.
                if (descfinalperc != 0 || descfinalval != 0)
                {
                    decimal dPer = descfinalperc, dVal = descfinalval, dTot = totaldocumento;
                    msg = MsgVal(eg.DescontoGeralDocAberto(trans, conn, connRead, tipo, "", "", cliente, utilizador, ref dPer, ref dVal, ref dTot, totaldocumento));
                    if (msg.Length > 0)
                    {
                        return msg;
                    }
                }

                // Lines whose SelecFecha is NULL count as selected, just like 1. Ordering by
                // NumRegisto fixes which line is first and the order in which VAT tables fill the
                // slots.
                DataTable linhas = LeTabela(conn, trans, "Select NumRegisto, Identifica, Armazem, Vendedor, AfectaCli, Caixa, IvaTabela, IvaTaxa, ValorIliq, TotalDesconto, ValorIva, " +
                    "IsNull(IncidIRS,0) as IncidIRS, IsNull(ValorIRS,0) as ValorIRS from MovProduto Where " + WHERE_DOC_ABERTO + " and IsNull(SelecFecha,1)=1 Order By NumRegisto",
                    ParsDoc(tipo, cliente, utilizador));
                if (linhas.Rows.Count == 0)
                {
                    // The "exp_" prefix marks an error answer for the device, the same form the
                    // licence and validation paths use.
                    return "exp_Documento sem linhas para fechar!";
                }

                // NovoCabecalho throws when the type has no numbering, which ends the closing
                // inside the transaction.
                DadosCabecalho cab = NovoCabecalho(conn, trans, eg, tipo, numero, pdata, cliente, nome, morada, local, codpostal, defere, contribuinte, pais, codigo_morada);
                // Salesman, account and cash affectation, and warehouse all come from the first
                // selected line only; the other lines are not checked against it.
                cab.Vendedor = linhas.Rows[0]["Vendedor"].ToString();
                cab.CondPag = condpag;
                cab.PagaComo = pagacomo;
                cab.ObsExtrato = obsextrato;
                cab.ObsGeral = obsgeral;
                cab.DescFinPerc = descfinalperc;
                cab.DescFinVal = descfinalval;
                cab.Entregou = entregou;
                // Blank account or cash values become "NA", which FechaDocumento reads as not
                // affecting the customer's balance.
                cab.Afecta = linhas.Rows[0]["AfectaCli"].ToString().Trim().Length > 0 ? linhas.Rows[0]["AfectaCli"].ToString() : "NA";
                cab.AfectaCaixa = linhas.Rows[0]["Caixa"].ToString().Trim().Length > 0 ? linhas.Rows[0]["Caixa"].ToString() : "NA";
                cab.Armazem = linhas.Rows[0]["Armazem"].ToString();
                cab.Matricula = carga_matricula;
                cab.Expedicao = carga_expedicao;
                cab.CAE = cae;
                cab.SujeitoPassivo = MainMod.drint(sujeitopassivo);
                // Null reasons become "" so FechaDocumento can Trim them; the order of the six
                // reasons must match the slot order built below.
                cab.MotivosIse = new string[6] { chave_motivo_ise_1 ?? "", chave_motivo_ise_2 ?? "", chave_motivo_ise_3 ?? "", chave_motivo_ise_4 ?? "", chave_motivo_ise_5 ?? "", chave_motivo_ise_6 ?? "" };

                List<FenraTroGest.TotaisIva> totais = new List<FenraTroGest.TotaisIva>();
                StringBuilder listaNumReg = new StringBuilder();
                StringBuilder listaIdent = new StringBuilder();
                decimal incidIRS = 0, valorIRS = 0;
                foreach (DataRow dr in linhas.Rows)
                {
                    // These delimited lists are what FechaDocumento searches with CharIndex to
                    // number exactly these lines and their related rows.
                    listaNumReg.AppendFormat("N:{0};", dr["NumRegisto"]);
                    listaIdent.AppendFormat("I:{0};", dr["Identifica"]);
                    incidIRS += MainMod.drdecimal(dr["IncidIRS"]);
                    valorIRS += MainMod.drdecimal(dr["ValorIRS"]);
                    string tab = dr["IvaTabela"].ToString();
                    // Lines are grouped by VAT table code. The first line of a table fixes the
                    // slot's rate and its TabIva exemption reason, which Convert.ToString turns
                    // into "" when no row is found.
                    FenraTroGest.TotaisIva t = totais.Find(x => x.Tabela == tab);
                    if (t == null)
                    {
                        t = new FenraTroGest.TotaisIva();
                        t.Tabela = tab;
                        t.Taxa = MainMod.drdecimal(dr["IvaTaxa"]);
                        t.MotivoIse = Convert.ToString(LeValor(conn, trans, "Select MotivoIseIva from TabIva with (nolock) Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 3, tab)));
                        totais.Add(t);
                    }
                    // Incidence, discount and VAT are summed unrounded; rounding happens only in
                    // FechaDocumento.
                    t.Incidencia += MainMod.drdecimal(dr["ValorIliq"]);
                    t.Desconto += MainMod.drdecimal(dr["TotalDesconto"]);
                    t.Valor += MainMod.drdecimal(dr["ValorIva"]);
                }

                // Transport data must be written after this call, because the DadosTransporte row
                // is created while the header is written.
                string numDocAT = FechaDocumento(conn, trans, connRead, eg, utilizador, cab, totais, incidIRS, valorIRS, listaNumReg.ToString(), listaIdent.ToString());

                GravaDadosTransporte(conn, trans, cab.Tipo, cab.Numero, cab.Ano, data_inicio, hora_inicio, data_fim, hora_fim, data_recepcao, data_entrega,
                    carga_armazem, carga_armazemdescricao, carga_localizacao, carga_codpostal, carga_rua, carga_policia, carga_morada, carga_localidade, carga_distrito, carga_pais,
                    descarga_armazem, descarga_armazemdescricao, descarga_localizacao, descarga_codpostal, descarga_rua, descarga_policia, descarga_morada, descarga_localidade,
                    descarga_distrito, descarga_pais, descarga_entregaID);

                // Consent is stored only when the device sent a value, and the value is written as
                // a number.
                if ((rgpd ?? "").Trim().Length > 0)
                {
                    ExecutaSQL(conn, trans, "Update Clientes Set RGPD=@rgpd Where Codigo=@cliente", Par("@rgpd", SqlDbType.SmallInt, MainMod.drint(rgpd)), Par("@cliente", SqlDbType.VarChar, 10, cliente));
                }

                // This is the only commit on the closing path; every earlier return or exception
                // leaves it unreached.
                trans.Commit();
                return numDocAT;
            });
        }

        /// <summary>
        /// Writes the transport data the device sent on the document's DadosTransporte row (made by
        /// MeteNoMovCli); only the fields sent (not blank) are written.
        /// </summary>
        private static void GravaDadosTransporte(SqlConnection conn, SqlTransaction trans, string tipo, string numero, string ano,
            string data_inicio, string hora_inicio, string data_fim, string hora_fim, string data_recepcao, string data_entrega,
            string carga_armazem, string carga_armazemdescricao, string carga_localizacao, string carga_codpostal, string carga_rua, string carga_policia,
            string carga_morada, string carga_localidade, string carga_distrito, string carga_pais,
            string descarga_armazem, string descarga_armazemdescricao, string descarga_localizacao, string descarga_codpostal, string descarga_rua,
            string descarga_policia, string descarga_morada, string descarga_localidade, string descarga_distrito, string descarga_pais, string descarga_entregaID)
        {
            // Each entry pairs a column name with its parameter, so the SET clause and the
            // parameter list are built from the same data.
            List<KeyValuePair<string, SqlParameter>> campos = new List<KeyValuePair<string, SqlParameter>>();
            Action<string, int, string> add = (col, tam, val) =>
            {
                // Null or blank values are left out, so a field the device did not send keeps what
                // the header write stored.
                if ((val ?? "").Trim().Length > 0)
                {
                    campos.Add(new KeyValuePair<string, SqlParameter>(col, Par("@" + col, SqlDbType.VarChar, tam, val)));
                }
            };
            // Dates are normalised by MainMod.PData before the blank check, so only the normalised
            // form decides whether the field is written.
            add("Data_Inicio", 10, MainMod.PData(data_inicio));
            add("Hora_Inicio", 5, hora_inicio);
            add("Data_Fim", 10, MainMod.PData(data_fim));
            add("Hora_Fim", 5, hora_fim);
            add("Data_Recepcao", 10, MainMod.PData(data_recepcao));
            add("Data_Entrega", 10, MainMod.PData(data_entrega));
            add("Carga_Armazem", 3, carga_armazem);
            add("Carga_ArmazemDescricao", 50, carga_armazemdescricao);
            add("Carga_Localizacao", 30, carga_localizacao);
            add("Carga_CodPostal", 10, carga_codpostal);
            add("Carga_Rua", 50, carga_rua);
            add("Carga_Policia", 10, carga_policia);
            add("Carga_Morada", 50, carga_morada);
            add("Carga_Localidade", 50, carga_localidade);
            add("Carga_Distrito", 50, carga_distrito);
            add("Carga_Pais", 2, carga_pais);
            add("Descarga_Armazem", 3, descarga_armazem);
            add("Descarga_ArmazemDescricao", 50, descarga_armazemdescricao);
            add("Descarga_Localizacao", 30, descarga_localizacao);
            add("Descarga_CodPostal", 10, descarga_codpostal);
            add("Descarga_Rua", 50, descarga_rua);
            add("Descarga_Policia", 10, descarga_policia);
            add("Descarga_Morada", 50, descarga_morada);
            add("Descarga_Localidade", 50, descarga_localidade);
            add("Descarga_Distrito", 50, descarga_distrito);
            add("Descarga_Pais", 2, descarga_pais);
            add("Descarga_EntregaID", 255, descarga_entregaID);
            // With nothing sent there is no update at all, instead of an empty SET clause that
            // would be invalid SQL.
            if (campos.Count == 0)
            {
                return;
            }
            List<string> sets = new List<string>();
            List<SqlParameter> pars = new List<SqlParameter>();
            foreach (KeyValuePair<string, SqlParameter> c in campos)
            {
                // Each column becomes "Col=@Col", for example "Carga_Pais=@Carga_Pais", matching
                // the parameter named in add.
                sets.Add(string.Format("{0}=@{0}", c.Key));
                pars.Add(c.Value);
            }
            pars.Add(Par("@tipo", SqlDbType.VarChar, 3, tipo));
            pars.Add(Par("@numero", SqlDbType.VarChar, 8, numero));
            pars.Add(Par("@ano", SqlDbType.VarChar, 4, ano));
            // Column names come only from the fixed literals above, and every value, including the
            // key, goes in as a parameter in one update.
            ExecutaSQL(conn, trans, string.Format("Update DadosTransporte Set {0} Where Tipo=@tipo and Numero=@numero and Ano=@ano", string.Join(", ", sets.ToArray())), pars.ToArray());
        }

        /// <summary>
        /// E-invoice options of a document: the fixed-observation fields that apply to its class
        /// (invoice, debit or credit note, from TabTipoMov.TipoMovClassifica), the reference to
        /// the invoice, and whether the customer uses EDI (VerSeUsa_EDI). Answers the JSON of an
        /// eInvoice_Ini.
        /// </summary>
        public string WeFatLine_eInvoice_Ini(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador, string tipo, string numero,
            string data, string cliente, decimal totaldoc)
        {
            return Executa(pp, s, db, u, p, utilizador, (conn, eg) =>
            {
                eInvoice_Ini ini = new eInvoice_Ini();
                // A type without a row gives "" through Convert.ToString, which enables none of
                // the three fixed-observation fields.
                string classifica = Convert.ToString(LeValor(conn, null, "Select TipoMovClassifica from TabTipoMov with (nolock) Where Codigo=@codigo", Par("@codigo", SqlDbType.VarChar, 3, tipo)));
                ini.TipoMovClassifica = classifica;
                // Invoices, invoice-receipts and simplified invoices share the invoice observation
                // field; debit and credit notes each have their own.
                ini.txtObsFixaFAC_Enabled = (classifica.Equals("FT") || classifica.Equals("FR") || classifica.Equals("FS")) ? 1 : 0;
                ini.txtObsFixaND_Enabled = classifica.Equals("ND") ? 1 : 0;
                ini.txtObsFixaNC_Enabled = classifica.Equals("NC") ? 1 : 0;
                // The reference to the invoice is built only when a number was sent, using the
                // year taken from the date.
                if ((numero ?? "").Trim().Length > 0)
                {
                    ini.txtRef_Fatura_Text = FenraTroGest.Wellenor_GetNumDocAT_(classifica, tipo, numero, AnoDe(data));
                }
                FenraTroGest.Val_Msg_RET edi = eg.VerSeUsa_EDI(conn, tipo, cliente);
                // The EDI message is sent only when the customer uses EDI; otherwise the field is
                // "".
                ini.Tem_eInvoice_MSG = (edi != null && edi.blnRet) ? edi.Msg : "";
                return ParaJson(ini);
            });
        }

        /// <summary>
        /// Stores the process number of the document in the tables the operation names (BOCabs and
        /// MovProStk, field NumProcesso, keyed by Tipo/Numero/Ano). Answers "0", or "exp_".
        /// </summary>
        public string WeFatLine_FaturaCli1_eInvoice_Grava(string pp, string s, string db, string u, string p, string db3_prefix, string utilizador,
            string numprocesso, string tipo, string numero, string data)
        {
            return Executa(pp, s, db, u, p, conn =>
            {
                // The year comes from the date sent, so the key matches documents stored with
                // Tipo, Numero and Ano.
                string ano = AnoDe(data);
                return EmTransacao(conn, trans =>
                {
                    // Table names come from this fixed array only, and both updates use the same
                    // key in one transaction, so either both tables get the process number or
                    // neither does.
                    foreach (string tabela in new string[] { "BOCabs", "MovProStk" })
                    {
                        ExecutaSQL(conn, trans, string.Format("Update {0} Set NumProcesso=@numprocesso Where Tipo=@tipo and Numero=@numero and Ano=@ano", tabela),
                            Par("@numprocesso", SqlDbType.VarChar, 50, numprocesso), Par("@tipo", SqlDbType.VarChar, 3, tipo),
                            Par("@numero", SqlDbType.VarChar, 8, numero), Par("@ano", SqlDbType.VarChar, 4, ano));
                    }
                    // The commit follows both updates, so "0" is answered only after both are
                    // stored; a document missing from a table leaves that table unchanged without
                    // an error.
                    trans.Commit();
                    return "0";
                });
            });
        }
    }
}
