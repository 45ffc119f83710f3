/*
 * Builds or refreshes the SQL Server views and indexes that report product stock-control flags,
 * per-location stock balances and barcodes, running each statement on one reused command against a
 * connection the caller supplies. It first rewrites empty product references to '0'. It then
 * creates the miscellaneous-products view, which the control view reads, and then the control view
 * itself, so that order must be kept. After that it creates the stock-balance view, the barcode
 * view and the supporting indexes. Each statement runs in its own try/catch that swallows any
 * error, so an object that already exists, or any other failure, never stops the statements after
 * it.
 */
using System;
using System.Linq;
using System.Text;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Takes an already open connection and neither opens nor closes it. Every ExecuteNonQuery
        /// sits inside a try/catch, so a closed connection makes each statement fail silently
        /// instead of raising. The method returns nothing and reports no success or failure, so the
        /// caller cannot tell which objects were actually created.
        /// </summary>
        private void ProdutosInventario_UpdateDB(System.Data.SqlClient.SqlConnection connSQL)
        {
            System.Data.SqlClient.SqlCommand cmdSQL = new System.Data.SqlClient.SqlCommand();
            // The timeout comes from the shared MainMod.cmdTimeout value and applies to every
            // statement below, because the same command object is reused throughout.
            cmdSQL.CommandTimeout = MainMod.cmdTimeout;
            cmdSQL.Connection = connSQL;
            // After this update, products whose Referencia was empty carry '0'. The views below
            // filter on Referencia='0' or '1', so without this step those products would fall into
            // no branch at all.
            cmdSQL.CommandText = "Update Produtos Set Referencia='0' Where Referencia=''";
            try
            {
                // Any error from the update is ignored, and the view creation below goes ahead
                // anyway.
                cmdSQL.ExecuteNonQuery();
            }
            catch { }

            try
            {
                cmdSQL.CommandText = "Drop view v_AutilProdutosControlaQuant";
            }
            catch { }
            try
            {
                cmdSQL.CommandText = "Drop view v_AutilTransfExist";
            }
            catch { }
            try
            {
                cmdSQL.CommandText = "Drop view v_CodigosBarras";
            }
            catch { }

            // criar a view v_AutilProdutosDiversos
            StringBuilder sbSQL = new StringBuilder();

            // The view lists the product codes held in the two ProdDiversos columns of ParamGeral.
            // It is the source the control view uses to split these products from the rest.
            sbSQL.AppendLine("Create View v_AutilProdutosDiversos");
            sbSQL.AppendLine("as");
            // Empty values are left out of both selects. Union (not Union All) removes a code that
            // appears in both columns, so it yields one row. For example, ProdDiversos='X' and
            // ProdDiversos2='X' gives a single 'X'.
            sbSQL.AppendLine("Select ProdDiversos as Produto from ParamGeral Where ProdDiversos <> ''");
            sbSQL.AppendLine("Union");
            sbSQL.AppendLine("Select ProdDiversos2 as Produto from ParamGeral Where ProdDiversos2 <> ''");

            // This must run before the control view below is created, because that view joins to
            // v_AutilProdutosDiversos by name.
            cmdSQL.CommandText = sbSQL.ToString();
            try
            {
                // Create View fails when the view already exists. The empty catch makes a rerun
                // leave the existing definition in place rather than replace it.
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex)
            { }


            // v_AutilProdutosControlaQuant2
            sbSQL = new StringBuilder();
            // The view yields one row per product and warehouse pair, built by cross joining
            // Produtos with Armazens, with a CtrlExistencia value that is either a literal 0 or 1
            // or taken from ParamGeral. The five branches split products by the Lote,
            // CtrlExistencia and diverse status of the product, and by the IgnoraCtrlExistencia
            // flag of the warehouse.
            sbSQL.AppendLine("Create View v_AutilProdutosControlaQuant2 ");
            sbSQL.AppendLine("as   ");
            // The SQL "--" comments stay in the view text. They work only because AppendLine ends
            // each piece with a newline. Switching to Append would turn everything after the first
            // "--" into comment.
            sbSQL.AppendLine("--lotes   ");
            // Lot-tracked products always get 1, whatever the warehouse's IgnoraCtrlExistencia
            // flag says.
            sbSQL.AppendLine("Select Produtos.Codigo, Armazens.Codigo as Armazem, 1 as CtrlExistencia      ");
            sbSQL.AppendLine("from Produtos With (NoLock)        ");
            sbSQL.AppendLine("Cross Join Armazens with (nolock)     ");
            sbSQL.AppendLine("Where Produtos.Lote=1       ");
            sbSQL.AppendLine("   ");
            sbSQL.AppendLine("Union  ");
            sbSQL.AppendLine("-- produtos que não sejam lotes por armazem sem controlo de existencia   ");
            // Non-lot products in a warehouse with IgnoraCtrlExistencia=1 get 0, whatever the
            // product's own CtrlExistencia value is.
            sbSQL.AppendLine("Select Produtos.Codigo, Armazens.Codigo, 0 as CtrlExistencia   ");
            sbSQL.AppendLine("from Produtos With (NoLock)   ");
            sbSQL.AppendLine("Cross Join Armazens    ");
            sbSQL.AppendLine("Where Produtos.Lote = 0 and Armazens.IgnoraCtrlExistencia = 1   ");
            sbSQL.AppendLine("   ");
            sbSQL.AppendLine("union  ");
            sbSQL.AppendLine("-- produtos que não sejam lotes por armazem com controlo de existência   ");
            // Non-lot products marked CtrlExistencia='1' get 1 in warehouses that do not ignore
            // control.
            sbSQL.AppendLine("Select Produtos.Codigo, Armazens.Codigo as Armazem,  1 as CtrlExistencia   ");
            sbSQL.AppendLine("From Produtos   ");
            sbSQL.AppendLine("Cross Join Armazens    ");
            sbSQL.AppendLine("Where Produtos.Lote = 0 and Produtos.CtrlExistencia = '1' and Armazens.IgnoraCtrlExistencia=0   ");
            sbSQL.AppendLine("   ");
            sbSQL.AppendLine("union  ");
            sbSQL.AppendLine("--variáveis em função do paramgeral, não diversos   ");
            sbSQL.AppendLine("Select Produtos.Codigo, Armazens.Codigo as Armazem,     ");
            // Trace: if ControlaQuant='1' and Servico='1', the row takes controlaQuant_Servicos.
            // If Servico is not '1' but Portes='1', it takes controlaQuant_Portes. Otherwise it
            // takes Convert(int,'1') = 1. Any other ControlaQuant value gives 0. Servico is
            // checked before Portes.
            sbSQL.AppendLine("    (Case ParamGeral.ControlaQuant      ");
            sbSQL.AppendLine("        When '1' Then      ");
            sbSQL.AppendLine("            (Case       ");
            sbSQL.AppendLine("                When Produtos.Servico = '1' Then ParamGeral.controlaQuant_Servicos        ");
            sbSQL.AppendLine("                When Produtos.Portes = '1' Then ParamGeral.controlaQuant_Portes       ");
            sbSQL.AppendLine("                Else Convert(int, ParamGeral.ControlaQuant)       ");
            sbSQL.AppendLine("            End)       ");
            sbSQL.AppendLine("        ");
            sbSQL.AppendLine("        Else 0     ");
            sbSQL.AppendLine("    End)   ");
            sbSQL.AppendLine("as CtrlExistencia     ");
            sbSQL.AppendLine("from Produtos With (NoLock)        ");
            // The left join combined with "v_AutilProdutosDiversos.Produto Is null" in the Where
            // clause keeps only products that are not in the miscellaneous list. The inner join in
            // the next branch picks exactly those that are, so the two branches do not overlap.
            sbSQL.AppendLine("Left Outer Join v_AutilProdutosDiversos on v_AutilProdutosDiversos.Produto = Produtos.Codigo       ");
            // ParamGeral is cross joined so its columns can be read on every row. Each product and
            // warehouse row is multiplied by the number of ParamGeral rows.
            sbSQL.AppendLine("Cross Join ParamGeral       ");
            sbSQL.AppendLine("Cross Join Armazens With (NoLock)     ");
            sbSQL.AppendLine("Where Produtos.Lote=0  and Produtos.CtrlExistencia='0' and Armazens.IgnoraCtrlExistencia = 0 and v_AutilProdutosDiversos.Produto Is null   ");
            sbSQL.AppendLine("--produtos diversos    ");
            sbSQL.AppendLine("union   ");
            sbSQL.AppendLine("Select Produtos.Codigo, Armazens.Codigo as Armazem,     ");
            sbSQL.AppendLine("(Case ParamGeral.ControlaQuant      ");
            // For miscellaneous products the value is controlaQuant_Diversos when
            // ControlaQuant='1', and 0 otherwise. The service and carriage columns play no part
            // here.
            sbSQL.AppendLine("                    When '1' Then  Convert(int, ParamGeral.controlaQuant_Diversos)       ");
            sbSQL.AppendLine("                    else 0   ");
            sbSQL.AppendLine("End)   ");
            sbSQL.AppendLine("as CtrlExistencia     ");
            sbSQL.AppendLine("from Produtos With (NoLock)        ");
            sbSQL.AppendLine("Inner Join v_AutilProdutosDiversos on v_AutilProdutosDiversos.Produto = Produtos.Codigo       ");
            sbSQL.AppendLine("Cross Join ParamGeral       ");
            sbSQL.AppendLine("Cross Join Armazens With (NoLock)     ");
            sbSQL.AppendLine("Where Produtos.Lote=0  and Produtos.CtrlExistencia='0' and Armazens.IgnoraCtrlExistencia = 0   ");

            // The text is rebuilt in the same StringBuilder variable and sent through the same
            // command, so each statement replaces the previous CommandText.
            cmdSQL.CommandText = sbSQL.ToString();
            try
            {
                // If a view this one depends on failed to be created, this statement fails too,
                // and the error is swallowed like the others.
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex)
            { }


            // a view para a leitura
            // v_AutilTransfExist2
            sbSQL = new StringBuilder();
            // The view gives stock per product, warehouse and location, broken down further by
            // lot, by the eight variant attributes (Estacao to Fornece), or by serial number,
            // depending on the product's flags. Every branch returns the same fifteen columns in
            // the same order, which Union requires.
            sbSQL.AppendLine("Create view v_AutilTransfExist2  ");
            sbSQL.AppendLine("as   ");
            sbSQL.AppendLine(" -- drop view v_AutilTransfExist2 ");

            sbSQL.AppendLine("--lotes que não sejam dispositivos médicos   ");
            // The trailing "--" comment hides the rest of this line only. The newline added by
            // AppendLine ends it before the next column list.
            sbSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.Lote, --TabLotes.DataFabrico, TabLotes.DataValidade, ");
            sbSQL.AppendLine("--MovProduto.DataFabrico, MovProduto.DataValidade,     ");
            // Columns that do not apply to a branch are filled with '' so that all branches line
            // up column for column.
            sbSQL.AppendLine("'' as Estacao,'' as Sexo, '' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece, '' as SAFT_SerialNumber, '' as UDI,     ");
            // Existencia is the sum of QuantNormal over moves with afectastk 'E+' or 'S-', minus
            // the sum over moves with 'E-' or 'S+'. These are counted for the same product,
            // warehouse, location and lot. Example: E+ 10 and S- 2 against E- 3 and S+ 4 gives
            // (10+2)-(3+4) = 5.
            sbSQL.AppendLine("(IsNull((Select Sum(Mp.QuantNormal) from MovProduto as MP With (NoLock)      ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao ");
            sbSQL.AppendLine("    and MP.Lote = MovProduto.Lote     ");
            sbSQL.AppendLine("    --and Mp.DataFabrico = MovProduto.DataFabrico      ");
            sbSQL.AppendLine("    --and Mp.DataValidade = MovProduto.DataValidade     ");
            sbSQL.AppendLine("    and (afectastk='E+' or afectastk='S-')     ");
            // Sum returns NULL when no move matches, and IsNull turns that into 0. A location with
            // only moves of the second kind therefore shows a negative balance rather than NULL.
            sbSQL.AppendLine("),0) -     ");
            sbSQL.AppendLine("IsNull((Select Sum(Mp.QuantNormal) from MovProduto as MP With (NoLock)      ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo     ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao    ");
            sbSQL.AppendLine("    and MP.Lote = MovProduto.Lote     ");
            sbSQL.AppendLine("    --and Mp.DataFabrico = MovProduto.DataFabrico      ");
            sbSQL.AppendLine("    --and Mp.DataValidade = MovProduto.DataValidade     ");
            sbSQL.AppendLine("    and (afectastk='E-' or afectastk='S+')      ");
            sbSQL.AppendLine("),0)     ");
            sbSQL.AppendLine(")     ");
            sbSQL.AppendLine("as Existencia     ");
            // The outer query walks MovProduto once per move, and Distinct collapses the repeats
            // so that each lot or location group yields one row. The balance itself comes from the
            // correlated subqueries, not from this row.
            sbSQL.AppendLine("from MovProduto With (NoLock)     ");
            sbSQL.AppendLine("Inner Join Produtos  With (NoLock) on Produtos.Codigo = MovProduto.Codigo      ");
            sbSQL.AppendLine("--Inner Join TabLotes With (NoLock) on TabLotes.Produto = MovProduto.Codigo and TabLotes.Codigo = MovProduto.Lote ");
            // This branch covers lot-tracked, non-reference, non-medical-device products. Grouping
            // is by lot only.
            sbSQL.AppendLine("Where Produtos.Lote = 1 and Produtos.Referencia='0' and Produtos.DispositivoMedic = 0     ");
            sbSQL.AppendLine("union     ");
            sbSQL.AppendLine("--referências que não sejam dispositivos médicos     ");
            // Reference products have no lot, so Lote is ''. Grouping uses all eight variant
            // attributes, so two moves that differ in any one of them, such as Cor, give separate
            // balance rows.
            sbSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, '' as Lote, --'' as DataFabrico, '' as DataValidade,     ");
            sbSQL.AppendLine("MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece, '' as SAFT_SerialNumber,  '' as UDI, ");
            sbSQL.AppendLine("(IsNull((Select Sum(Mp.QuantNormal) from MovProduto as MP With (NoLock)     ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo   ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem  ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao     ");
            sbSQL.AppendLine("    and MP.Estacao = MovProduto.Estacao   ");
            sbSQL.AppendLine("    and MP.Sexo = MovProduto.Sexo    ");
            sbSQL.AppendLine("    and MP.Referencia = MovProduto.Referencia  ");
            sbSQL.AppendLine("    and MP.Modelo = MovProduto.Modelo   ");
            sbSQL.AppendLine("    and MP.Cor = MovProduto.Cor     ");
            sbSQL.AppendLine("    and MP.Tamanho = MovProduto.Tamanho     ");
            sbSQL.AppendLine("    and MP.Comprimento = MovProduto.Comprimento     ");
            sbSQL.AppendLine("    and MP.Fornece = MovProduto.Fornece  ");
            sbSQL.AppendLine("    and (afectastk='E+' or afectastk='S-')    ");
            sbSQL.AppendLine("        ");
            sbSQL.AppendLine("),0) -     ");
            sbSQL.AppendLine("IsNull((Select Sum(Mp.QuantNormal) from MovProduto as MP With (NoLock)      ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo   ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem    ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao     ");
            sbSQL.AppendLine("    and MP.Estacao = MovProduto.Estacao  ");
            sbSQL.AppendLine("    and MP.Sexo = MovProduto.Sexo     ");
            sbSQL.AppendLine("    and MP.Referencia = MovProduto.Referencia   ");
            sbSQL.AppendLine("    and MP.Modelo = MovProduto.Modelo  ");
            sbSQL.AppendLine("    and MP.Cor = MovProduto.Cor  ");
            sbSQL.AppendLine("    and MP.Tamanho = MovProduto.Tamanho   ");
            sbSQL.AppendLine("    and MP.Comprimento = MovProduto.Comprimento   ");
            sbSQL.AppendLine("    and MP.Fornece = MovProduto.Fornece    ");
            sbSQL.AppendLine("    and (afectastk='E-' or afectastk='S+')   ");
            sbSQL.AppendLine("),0)  ");
            sbSQL.AppendLine(")     ");
            sbSQL.AppendLine("as Existencia     ");
            sbSQL.AppendLine("from MovProduto With (NoLock)     ");
            sbSQL.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo      ");
            // This branch covers reference products with Lote=0 that are not medical devices.
            sbSQL.AppendLine("Where Produtos.Lote = 0 and Produtos.Referencia='1' and Produtos.DispositivoMedic=0     ");
            sbSQL.AppendLine("union     ");
            sbSQL.AppendLine("--lotes que sejam dispositivos médicos com número de série no lançamento   ");
            sbSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.Lote, --TabLotes.DataFabrico, TabLotes.DataValidade, ");
            sbSQL.AppendLine("--MovProduto.DataFabrico, MovProduto.DataValidade,     ");
            sbSQL.AppendLine("'' as Estacao,'' as Sexo, '' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece,   ");
            // A move with no MovProdutoOutrosDados row gets '' as its serial and UDI, because the
            // left join yields NULL and IsNull replaces it.
            sbSQL.AppendLine("IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'') as SAFT_SerialNumber,  ");
            sbSQL.AppendLine("IsNull(convert(varchar (8000), MovProdutoOutrosDados.UDI),'') as UDI, ");
            sbSQL.AppendLine("(IsNull((Select Sum(Mp.QuantNormal)      ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)  ");
            // The subquery joins MPO on the same key as the outer query, so each move is matched
            // to its own serial number before filtering.
            sbSQL.AppendLine("    Left Outer Join MovProdutoOutrosDados as MPO With (NoLock) on MPO.IdentificaMP = MP.Identifica  ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao     ");
            sbSQL.AppendLine("    and MP.Lote = MovProduto.Lote     ");
            sbSQL.AppendLine("    --and Mp.DataFabrico = MovProduto.DataFabrico    ");
            sbSQL.AppendLine("    --and Mp.DataValidade = MovProduto.DataValidade    ");
            // Both sides are converted and NULL is replaced with '', so moves that have no serial
            // number match each other under ''. A plain NULL = NULL comparison would never match.
            // Each serial therefore gets its own balance within the lot.
            sbSQL.AppendLine("    and IsNull(convert(varchar (8000), MPO.Saft_SerialNumber),'') = IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'')  ");
            sbSQL.AppendLine("    and (afectastk='E+' or afectastk='S-')   ");
            sbSQL.AppendLine("),0) -     ");
            sbSQL.AppendLine("IsNull((Select Sum(Mp.QuantNormal)   ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)   ");
            sbSQL.AppendLine("    Left Outer Join MovProdutoOutrosDados as MPO With (NoLock) on MPO.IdentificaMP = MP.Identifica   ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo  ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao   ");
            sbSQL.AppendLine("    and MP.Lote = MovProduto.Lote     ");
            sbSQL.AppendLine("    --and Mp.DataFabrico = MovProduto.DataFabrico      ");
            sbSQL.AppendLine("    --and Mp.DataValidade = MovProduto.DataValidade  ");
            sbSQL.AppendLine("    and IsNull(convert(varchar (8000), MPO.Saft_SerialNumber),'') = IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'')     ");
            sbSQL.AppendLine("    and (afectastk='E-' or afectastk='S+')      ");
            sbSQL.AppendLine("),0)     ");
            sbSQL.AppendLine(")     ");
            sbSQL.AppendLine("as Existencia     ");
            sbSQL.AppendLine("from MovProduto With (NoLock)    ");
            sbSQL.AppendLine("Inner Join Produtos  With (NoLock) on Produtos.Codigo = MovProduto.Codigo     ");
            sbSQL.AppendLine("--Inner Join TabLotes With (NoLock) on TabLotes.Produto = MovProduto.Codigo and TabLotes.Codigo = MovProduto.Lote ");
            // This is a left join, so moves without extra data still appear, with an empty serial.
            sbSQL.AppendLine("Left Outer Join MovProdutoOutrosDados on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica     ");
            sbSQL.AppendLine(" ");
            // Only products with Saft_SerialNumber='NOLANCA' are split by serial. The next branch
            // takes every other value of that column, without the serial split.
            sbSQL.AppendLine("Where Produtos.Lote = 1 and Produtos.Referencia='0' and Produtos.DispositivoMedic = 1  and Produtos.Saft_SerialNumber='NOLANCA'   ");
            sbSQL.AppendLine("union     ");
            sbSQL.AppendLine("--lotes que sejam dispositivos médicos sem número de série no lançamento   ");
            // Here the serial and UDI are forced to '', and MovProdutoOutrosDados is not read at
            // all, so all serials of a lot add up into one balance.
            sbSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.Lote, --TabLotes.DataFabrico, TabLotes.DataValidade, ");
            sbSQL.AppendLine("--MovProduto.DataFabrico, MovProduto.DataValidade,     ");
            sbSQL.AppendLine("'' as Estacao,'' as Sexo, '' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece,   ");
            sbSQL.AppendLine("'' as SAFT_SerialNumber, '' as UDI, ");
            sbSQL.AppendLine("(IsNull((Select Sum(Mp.QuantNormal)   ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)   ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo    ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem    ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao     ");
            sbSQL.AppendLine("    and MP.Lote = MovProduto.Lote     ");
            sbSQL.AppendLine("    --and Mp.DataFabrico = MovProduto.DataFabrico  ");
            sbSQL.AppendLine("    --and Mp.DataValidade = MovProduto.DataValidade  ");
            sbSQL.AppendLine("    and (afectastk='E+' or afectastk='S-')     ");
            sbSQL.AppendLine("         ");
            sbSQL.AppendLine("),0) -     ");
            sbSQL.AppendLine("IsNull((Select Sum(Mp.QuantNormal)      ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)    ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo     ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao    ");
            sbSQL.AppendLine("    and MP.Lote = MovProduto.Lote     ");
            sbSQL.AppendLine("    --and Mp.DataFabrico = MovProduto.DataFabrico      ");
            sbSQL.AppendLine("    --and Mp.DataValidade = MovProduto.DataValidade     ");
            sbSQL.AppendLine("    and (afectastk='E-' or afectastk='S+')      ");
            sbSQL.AppendLine("),0)     ");
            sbSQL.AppendLine(")     ");
            sbSQL.AppendLine("as Existencia     ");
            sbSQL.AppendLine("from MovProduto With (NoLock)     ");
            sbSQL.AppendLine("Inner Join Produtos  With (NoLock) on Produtos.Codigo = MovProduto.Codigo   ");
            sbSQL.AppendLine("--Inner Join TabLotes With (NoLock) on TabLotes.Produto = MovProduto.Codigo and TabLotes.Codigo = MovProduto.Lote ");
            // The <> test drops rows where Produtos.Saft_SerialNumber is NULL, so such
            // medical-device lots fall into neither this branch nor the one above.
            sbSQL.AppendLine("Where Produtos.Lote = 1 and Produtos.Referencia='0' and Produtos.DispositivoMedic = 1  and Produtos.Saft_SerialNumber<>'NOLANCA'   ");
            sbSQL.AppendLine("union   ");
            sbSQL.AppendLine("--referências que sejam dispositivos médicos com número de série no lançamento   ");
            // This branch applies the same serial split as the lot branch, but groups by the eight
            // variant attributes plus the serial instead of by lot.
            sbSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, '' as Lote, --'' as DataFabrico, '' as DataValidade,    ");
            sbSQL.AppendLine("MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece, IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'') as SAFT_SerialNumber,  ");
            sbSQL.AppendLine("IsNull(convert(varchar (8000), MovProdutoOutrosDados.UDI),'') as UDI, ");
            sbSQL.AppendLine("(IsNull((Select Sum(Mp.QuantNormal)     ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)      ");
            sbSQL.AppendLine("    Left Outer Join MovProdutoOutrosDados as MPO With (NoLock) on MPO.IdentificaMP = MP.Identifica     ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo     ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao     ");
            sbSQL.AppendLine("    and MP.Estacao = MovProduto.Estacao     ");
            sbSQL.AppendLine("    and MP.Sexo = MovProduto.Sexo     ");
            sbSQL.AppendLine("    and MP.Referencia = MovProduto.Referencia     ");
            sbSQL.AppendLine("    and MP.Modelo = MovProduto.Modelo     ");
            sbSQL.AppendLine("    and MP.Cor = MovProduto.Cor    ");
            sbSQL.AppendLine("    and MP.Tamanho = MovProduto.Tamanho     ");
            sbSQL.AppendLine("    and MP.Comprimento = MovProduto.Comprimento ");
            sbSQL.AppendLine("    and MP.Fornece = MovProduto.Fornece     ");
            sbSQL.AppendLine("    and IsNull(convert(varchar (8000), MPO.Saft_SerialNumber),'') = IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'')     ");
            sbSQL.AppendLine("    and (afectastk='E+' or afectastk='S-')     ");
            sbSQL.AppendLine("         ");
            sbSQL.AppendLine("),0) -     ");
            sbSQL.AppendLine("IsNull((Select Sum(Mp.QuantNormal)     ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)    ");
            sbSQL.AppendLine("    Left Outer Join MovProdutoOutrosDados as MPO With (NoLock) on MPO.IdentificaMP = MP.Identifica     ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao ");
            sbSQL.AppendLine("    and MP.Estacao = MovProduto.Estacao     ");
            sbSQL.AppendLine("    and MP.Sexo = MovProduto.Sexo     ");
            sbSQL.AppendLine("    and MP.Referencia = MovProduto.Referencia     ");
            sbSQL.AppendLine("    and MP.Modelo = MovProduto.Modelo     ");
            sbSQL.AppendLine("    and MP.Cor = MovProduto.Cor     ");
            sbSQL.AppendLine("    and MP.Tamanho = MovProduto.Tamanho ");
            sbSQL.AppendLine("    and MP.Comprimento = MovProduto.Comprimento     ");
            sbSQL.AppendLine("    and MP.Fornece = MovProduto.Fornece    ");
            sbSQL.AppendLine("    and IsNull(convert(varchar (8000), MPO.Saft_SerialNumber),'') = IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'')     ");
            sbSQL.AppendLine("    and (afectastk='E-' or afectastk='S+')      ");
            sbSQL.AppendLine("),0)      ");
            sbSQL.AppendLine(")     ");
            sbSQL.AppendLine("as Existencia     ");
            sbSQL.AppendLine("from MovProduto With (NoLock)     ");
            sbSQL.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo     ");
            sbSQL.AppendLine("Left Outer Join MovProdutoOutrosDados on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica     ");
            // This branch covers reference medical-device products with
            // Saft_SerialNumber='NOLANCA'.
            sbSQL.AppendLine("Where Produtos.Lote = 0 and Produtos.Referencia='1' and Produtos.DispositivoMedic = 1  and Produtos.Saft_SerialNumber='NOLANCA'   ");
            sbSQL.AppendLine("union   ");
            sbSQL.AppendLine("--referências que sejam dispositivos médicos sem número de série no lançamento   ");
            sbSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, '' as Lote, --'' as DataFabrico, '' as DataValidade,     ");
            // Variant attributes are kept, but the serial and UDI are blanked, so the balance
            // covers all serials of each variant.
            sbSQL.AppendLine("MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece, '' as SAFT_SerialNumber,  '' as UDI, ");
            sbSQL.AppendLine("(IsNull((Select Sum(Mp.QuantNormal)    ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)    ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao     ");
            sbSQL.AppendLine("    and MP.Estacao = MovProduto.Estacao     ");
            sbSQL.AppendLine("    and MP.Sexo = MovProduto.Sexo     ");
            sbSQL.AppendLine("    and MP.Referencia = MovProduto.Referencia     ");
            sbSQL.AppendLine("    and MP.Modelo = MovProduto.Modelo     ");
            sbSQL.AppendLine("    and MP.Cor = MovProduto.Cor     ");
            sbSQL.AppendLine("    and MP.Tamanho = MovProduto.Tamanho ");
            sbSQL.AppendLine("    and MP.Comprimento = MovProduto.Comprimento     ");
            sbSQL.AppendLine("    and MP.Fornece = MovProduto.Fornece     ");
            sbSQL.AppendLine("    and (afectastk='E+' or afectastk='S-')     ");
            sbSQL.AppendLine("         ");
            sbSQL.AppendLine("),0) -     ");
            sbSQL.AppendLine("IsNull((Select Sum(Mp.QuantNormal)      ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)     ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao ");
            sbSQL.AppendLine("    and MP.Estacao = MovProduto.Estacao     ");
            sbSQL.AppendLine("    and MP.Sexo = MovProduto.Sexo     ");
            sbSQL.AppendLine("    and MP.Referencia = MovProduto.Referencia     ");
            sbSQL.AppendLine("    and MP.Modelo = MovProduto.Modelo     ");
            sbSQL.AppendLine("    and MP.Cor = MovProduto.Cor     ");
            sbSQL.AppendLine("    and MP.Tamanho = MovProduto.Tamanho     ");
            sbSQL.AppendLine("    and MP.Comprimento = MovProduto.Comprimento     ");
            sbSQL.AppendLine("    and MP.Fornece = MovProduto.Fornece     ");
            sbSQL.AppendLine("    and (afectastk='E-' or afectastk='S+')      ");
            sbSQL.AppendLine("),0)     ");
            sbSQL.AppendLine(")     ");
            sbSQL.AppendLine("as Existencia     ");
            sbSQL.AppendLine("from MovProduto With (NoLock)     ");
            sbSQL.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo      ");
            // This branch covers reference medical devices whose Saft_SerialNumber is not
            // 'NOLANCA'. As above, a NULL value matches neither branch.
            sbSQL.AppendLine("Where Produtos.Lote = 0 and Produtos.Referencia='1' and Produtos.DispositivoMedic = 1  and Produtos.Saft_SerialNumber<>'NOLANCA'   ");
            sbSQL.AppendLine("   ");
            sbSQL.AppendLine("union  ");
            sbSQL.AppendLine("--dispositivos médicos que não sejam lotes nem referências     ");
            // Medical devices that are neither lot nor reference products are grouped by location
            // and serial only.
            sbSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, '' as Lote, --'' as DataFabrico, '' as DataValidade,     ");
            sbSQL.AppendLine("'' as Estacao,'' as Sexo, '' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece,  ");
            sbSQL.AppendLine("IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'') as SAFT_SerialNumber,  IsNull(convert(varchar (8000), MovProdutoOutrosDados.UDI),'') as UDI,   ");
            sbSQL.AppendLine("(IsNull((Select Sum(Mp.QuantNormal)      ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)      ");
            sbSQL.AppendLine("    Left Outer Join MovProdutoOutrosDados as MPO With (NoLock) on MPO.IdentificaMP = MP.Identifica     ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao     ");
            sbSQL.AppendLine("    and IsNull(convert(varchar (8000), MPO.Saft_SerialNumber),'') = IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'')     ");
            sbSQL.AppendLine("    and (afectastk='E+' or afectastk='S-')     ");
            sbSQL.AppendLine("),0) -     ");
            sbSQL.AppendLine("IsNull((Select Sum(Mp.QuantNormal)      ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)     ");
            sbSQL.AppendLine("    Left Outer Join MovProdutoOutrosDados as MPO With (NoLock) on MPO.IdentificaMP = MP.Identifica     ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao     ");
            sbSQL.AppendLine("    and IsNull(convert(varchar (8000), MPO.Saft_SerialNumber),'') = IsNull(convert(varchar (8000), MovProdutoOutrosDados.Saft_SerialNumber),'')     ");
            sbSQL.AppendLine("    and (afectastk='E-' or afectastk='S+')      ");
            sbSQL.AppendLine("),0)     ");
            sbSQL.AppendLine(")     ");
            sbSQL.AppendLine("as Existencia     ");
            sbSQL.AppendLine("from MovProduto With (NoLock)     ");
            sbSQL.AppendLine("Inner Join Produtos  With (NoLock) on Produtos.Codigo = MovProduto.Codigo      ");
            sbSQL.AppendLine("Left Outer Join MovProdutoOutrosDados on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica     ");
            // This branch selects medical devices with no lot and Referencia='0'.
            // Saft_SerialNumber is not tested here, so the serial split applies to every such
            // device.
            sbSQL.AppendLine("Where Produtos.Lote = 0 and Produtos.Referencia='0' and Produtos.DispositivoMedic = 1     ");
            sbSQL.AppendLine("--os restantes     ");
            sbSQL.AppendLine("union     ");
            // The final branch takes plain products (no lot, no reference, not a medical device)
            // and gives one balance per product, warehouse and location. The left join to MPO in
            // its subqueries adds no filter. Products with Lote=1 and Referencia='1' match none of
            // the branches of this view.
            sbSQL.AppendLine("Select distinct Produtos.Codigo, MovProduto.Armazem, MovProduto.Localizacao, '' as Lote, --'' as DataFabrico, '' as DataValidade,     ");
            sbSQL.AppendLine("'' as Estacao,'' as Sexo, '' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornece, ''  as SAFT_SerialNumber,  '' as UDI, ");
            sbSQL.AppendLine("(IsNull((Select Sum(Mp.QuantNormal)      ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)      ");
            sbSQL.AppendLine("    Left Outer Join MovProdutoOutrosDados as MPO With (NoLock) on MPO.IdentificaMP = MP.Identifica     ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao ");
            sbSQL.AppendLine("    and (afectastk='E+' or afectastk='S-')     ");
            sbSQL.AppendLine("),0) -     ");
            sbSQL.AppendLine("IsNull((Select Sum(Mp.QuantNormal)      ");
            sbSQL.AppendLine("    from MovProduto as MP With (NoLock)     ");
            sbSQL.AppendLine("    Left Outer Join MovProdutoOutrosDados as MPO With (NoLock) on MPO.IdentificaMP = MP.Identifica     ");
            sbSQL.AppendLine("    Where MP.Codigo = Produtos.Codigo      ");
            sbSQL.AppendLine("    and MP.Armazem = MovProduto.Armazem     ");
            sbSQL.AppendLine("    and MP.Localizacao = MovProduto.Localizacao ");
            sbSQL.AppendLine("    and (afectastk='E-' or afectastk='S+')      ");
            sbSQL.AppendLine("),0)     ");
            sbSQL.AppendLine(")     ");
            sbSQL.AppendLine("as Existencia     ");
            sbSQL.AppendLine("from MovProduto With (NoLock)     ");
            sbSQL.AppendLine("Inner Join Produtos  With (NoLock) on Produtos.Codigo = MovProduto.Codigo      ");
            sbSQL.AppendLine("Where Produtos.Lote = 0 and Produtos.Referencia='0' and Produtos.DispositivoMedic = 0      ");


            // This statement runs only after the control view attempt. It does not depend on the
            // views created above.
            cmdSQL.CommandText = sbSQL.ToString();
            try
            {
                // The view reads only base tables, so a failure here comes from its own text or
                // from the view already existing.
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex)
            { }



            // criar indice para a v_AutilTransfExist2
            // [ix_autil_CodbaCodEsSxRefMoCoTaCoFo]

            try
            {
                sbSQL = new StringBuilder();
                // The index covers CodigoBarras followed by Codigo and the eight variant columns,
                // which are the columns the barcode view and the reference grouping filter on.
                sbSQL.AppendLine("CREATE NONCLUSTERED INDEX [ix_autil_CodbaCodEsSxRefMoCoTaCoFo] ON [dbo].[MovProduto]");
                sbSQL.AppendLine("(");
                sbSQL.AppendLine("   [CodigoBarras] ASC,");
                sbSQL.AppendLine("   [Codigo] ASC,");
                sbSQL.AppendLine("   [Estacao] ASC,");
                sbSQL.AppendLine("   [Sexo] ASC,");
                sbSQL.AppendLine("   [Referencia] ASC,");
                sbSQL.AppendLine("   [Modelo] ASC,");
                sbSQL.AppendLine("   [Cor] ASC,");
                sbSQL.AppendLine("   [Tamanho] ASC,");
                sbSQL.AppendLine("   [Comprimento] ASC,");
                sbSQL.AppendLine("   [Fornece] ASC ");
                sbSQL.AppendLine(")");

                cmdSQL.CommandText = sbSQL.ToString();
                // No parameters are ever added to this command, and CommandType stays Text
                // throughout. These two calls leave it in that state before the index statement
                // runs.
                cmdSQL.Parameters.Clear();
                cmdSQL.CommandType = System.Data.CommandType.Text;
                // If the index already exists, SQL Server raises an error that the catch swallows,
                // so reruns are harmless to this step.
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex)
            { }


            // criar indice para produtos 
            try
            {
                sbSQL = new StringBuilder();
                // This index covers Referencia and Lote of Produtos, the two flags on which nearly
                // every view branch above filters.
                sbSQL.AppendLine("CREATE NONCLUSTERED INDEX [ix_autil_relo] ON [dbo].[Produtos]");
                sbSQL.AppendLine("(");
                sbSQL.AppendLine("    [Referencia] ASC,");
                sbSQL.AppendLine("    [Lote] ASC ");
                sbSQL.AppendLine(")");

                cmdSQL.CommandText = sbSQL.ToString();
                cmdSQL.Parameters.Clear();
                cmdSQL.CommandType = System.Data.CommandType.Text;
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex)
            { }

            try
            {
                // criar uma vista para os códigos de barras
                sbSQL = new StringBuilder();
                // The view maps product codes to the barcodes seen on their moves. Lot or variant
                // columns are filled in only for the product type they apply to, and '' otherwise,
                // so the three branches can be joined with Union.
                sbSQL.AppendLine("Create View v_CodigosBarras20241126  ");
                sbSQL.AppendLine("as     ");
                sbSQL.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,     ");
                sbSQL.AppendLine("'' as Lote,     ");
                sbSQL.AppendLine("'' as Estacao, '' as Sexo, '' as Referencia, '' as Modelo,  '' as Cor, '' as Tamanho,     ");
                sbSQL.AppendLine("'' as Comprimento, '' as Fornece     ");
                sbSQL.AppendLine("from MovProduto With (NoLock)    ");
                sbSQL.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo  ");
                // Plain products contribute code and barcode only. Moves with an empty
                // CodigoBarras are skipped in every branch.
                sbSQL.AppendLine("Where Produtos.Lote=0 and Produtos.Referencia='0' and MovProduto.CodigoBarras <> '' ");
                sbSQL.AppendLine("Union    ");
                sbSQL.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,     ");
                sbSQL.AppendLine("MovProduto.Lote,     ");
                sbSQL.AppendLine("'' as Estacao, '' as Sexo, '' as Referencia, '' as Modelo,  '' as Cor, '' as Tamanho,    ");
                sbSQL.AppendLine("'' as Comprimento, '' as Fornece    ");
                sbSQL.AppendLine("from MovProduto With (NoLock)    ");
                sbSQL.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo  ");
                // For lot products each distinct (code, barcode, lot) combination gives a row. One
                // barcode used on several lots therefore appears once per lot.
                sbSQL.AppendLine("Where Produtos.Lote=1 and Produtos.Referencia='0' and MovProduto.CodigoBarras <> ''   ");
                sbSQL.AppendLine("Union    ");
                sbSQL.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,     ");
                sbSQL.AppendLine("'' as Lote,     ");
                sbSQL.AppendLine("MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo,  MovProduto.Cor, MovProduto.Tamanho,    ");
                sbSQL.AppendLine("MovProduto.Comprimento, MovProduto.Fornece    ");
                sbSQL.AppendLine("from MovProduto With (NoLock)    ");
                sbSQL.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo  ");
                // Reference products keep the eight variant attributes. The Where clauses of the
                // three branches do not overlap, so no row comes from two branches.
                sbSQL.AppendLine("Where  Produtos.Lote=0 and Produtos.Referencia='1'   and MovProduto.CodigoBarras <> ''    ");

                cmdSQL.CommandText = sbSQL.ToString();
                cmdSQL.Parameters.Clear();
                cmdSQL.CommandType = System.Data.CommandType.Text;
                cmdSQL.ExecuteNonQuery();

            }
            catch (Exception ex)
            { }

            // index para MovProduto
            try
            {
                // The key columns start with Codigo, Localizacao and AfectaStk, matching the
                // correlated subquery filters in the stock view. The INCLUDE list carries
                // QuantNormal and the join keys, so those sums can be read from the index. An
                // existing index makes this fail silently.
                cmdSQL.CommandText = "CREATE NONCLUSTERED INDEX Ix_CoLoAfNrArLtDtFabEstSeReMoCoTaCoFo on MovProduto (Codigo,  Localizacao, AfectaStk, NumRegisto, Armazem, Lote, DataFabrico, DataValidade, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece) INCLUDE(QuantNormal,Chave,Identifica,CodigoBarras) ";
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex)
            { }

            // index para produtos
            try
            {
                // This is a wide index on Produtos over the flag and descriptive columns that the
                // views filter on. As with the others, its error is swallowed if it already
                // exists.
                cmdSQL.CommandText = "CREATE NONCLUSTERED INDEX Ix_CoSnReDmLtOuCeSrPoDeIvIcGrFaSfDm on Produtos (Codigo, Saft_SerialNumber, Referencia, DispositivoMedic, Lote, OutUnidades,  CtrlExistencia, Servico, Portes, Descricao, IvaTabVenda, IvaTabCompra, Grupo, Familia ,SubFamilia, DispositivoMedicRepeteSerie) ";
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex)
            { }

            // Only the command is disposed. The connection stays open and remains with the caller.
            cmdSQL.Dispose();


        }

    }
}
