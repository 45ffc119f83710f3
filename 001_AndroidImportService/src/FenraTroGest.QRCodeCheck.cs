/*
 * Decides whether a document identified by Tipo, Numero and Ano needs a QR code, and if so
 * generates it with QRCode_Create and stores it in the document's table. It first reads the start
 * years from the general parameters, then the series configuration from TabTipoMov (or, failing
 * that, from MovProcessos), then the document row itself, all on connRead. The result is written
 * through connSave, inside the caller's transaction when one is given. It returns true when the
 * document is skipped or ends up with a non-empty code, and false when the series has no
 * validation code from the series start year onwards.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        //Faz atualizacao dos QRCodes dos movimentos
        public static bool QRCode_Check(string Tipo, string Numero, string Ano, SqlConnection connSave, SqlTransaction trans, SqlConnection connRead, bool ForcaGera)
        {
            // Set to true only at the end, when a non-empty code results; each early return
            // bypasses it and returns its own value.
            bool Ok = false;

            // One read command serves every query below and keeps the parameters added further
            // down. Each reader is closed before the next ExecuteReader, because a connection
            // without multiple active result sets allows only one open reader.
            SqlCommand MyConsRead = new SqlCommand();
            SqlCommand MyConsSave = new SqlCommand();

            try
            {
                // The start years are kept as strings and compared with CompareTo. For four-digit
                // years this matches numeric order. If the parameter row is missing they stay
                // empty, and any non-empty Ano compares above them, so nothing is skipped.
                string QRCode_AnoIniQRCode = "";
                string QRCode_AnoIniValidaSeries = "";

                string CodigoValidaAT = "";
                string TipoMovClassifica = "";

                int Autofacturacao = 0;
                string Modulo = "";

                int Considera_MB = 0;
                int Considera_IBAN = 0;
                int GuiaTransp = 0;

                string IBAN = "";

                string Tabela = "";
                string Estado = "";

                string QrCode = "";

                string EntidadeMB = "";
                string ReferenciaMB = "";
                decimal TotalDoc = 0;


                //Le parametros
                MyConsRead.Connection = connRead;
                MyConsRead.CommandText = "Select QRCode_AnoIniQRCode,QRCode_AnoIniValidaSeries from ParamGeral_OutrosDados With (NoLock)";
                SqlDataReader MyReadP = MyConsRead.ExecuteReader();
                if (MyReadP.Read())
                {
                    QRCode_AnoIniQRCode = MyReadP["QRCode_AnoIniQRCode"].ToString();
                    QRCode_AnoIniValidaSeries = MyReadP["QRCode_AnoIniValidaSeries"].ToString();
                }
                MyReadP.Close();

                //Se o ano for inferior ao inicial nao gera
                if (Ano.CompareTo(QRCode_AnoIniQRCode) < 0)
                {
                    return true;
                }

                StringBuilder MySQLP = new StringBuilder();
                MySQLP.AppendLine("Select TabTipoMov.Autofacturacao, TabTipoMov.Modulo, IsNull(Convert(varchar (1000), TabTipoMovSeriesAT.CodigoValidaAT),'') as CodigoValidaAT, ");
                MySQLP.AppendLine("TabTipoMov.TipoMovClassifica, TabTipoMov.GuiaTransp, IsNull(TabTipoMovSeriesAT.Considera_MB,0) as Considera_MB, IsNull(TabTipoMovSeriesAT.Considera_IBAN,0) as Considera_IBAN, ");
                MySQLP.AppendLine(" IsNull(TabTipoMovSeriesAT.IBAN,'') as IBAN");
                MySQLP.AppendLine("From TabTipoMov With (NoLock) ");
                MySQLP.AppendLine("Left Outer Join TabTipoMovSeriesAT With (NoLock) on TabTipoMovSeriesAT.Tipo = TabTipoMov.Codigo and TabTipoMovSeriesAT.Ano=@Ano ");
                MySQLP.AppendLine("Where TabTipoMov.Codigo=@Tipo ");
                // @Numero is not used by this first query, but it stays on the command for the
                // MovProcessos and document queries that reuse it.
                MyConsRead.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
                MyConsRead.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
                MyConsRead.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                MyConsRead.CommandText = MySQLP.ToString();
                SqlDataReader MyRead;
                // Assumed true until a TabTipoMov row for the type is found; in that case the
                // MovProcessos lookup is skipped.
                bool EhMovProcessos = true;
                MyRead = MyConsRead.ExecuteReader();
                if (MyRead.Read())
                {
                    EhMovProcessos = false;

                    Autofacturacao = MainMod.drint(MyRead["AutoFacturacao"]);
                    Modulo = MyRead["Modulo"].ToString();

                    CodigoValidaAT = MyRead["CodigoValidaAT"].ToString();
                    TipoMovClassifica = MyRead["TipoMovClassifica"].ToString();

                    Considera_MB = MainMod.drint(MyRead["Considera_MB"]);
                    Considera_IBAN = MainMod.drint(MyRead["Considera_IBAN"]);
                    IBAN = MyRead["IBAN"].ToString();
                    GuiaTransp = MainMod.drint(MyRead["GuiaTransp"]);
                }
                MyRead.Close();

                // For a type missing from TabTipoMov, the document itself is looked up in
                // MovProcessos. Modulo and Autofacturacao keep their defaults, and GuiaTransp is
                // forced to 0.
                if (EhMovProcessos)
                {
                    Tabela = "MovProcessos";
                    bool TemTipoMovClassifica = false;

                    //Ler informacao se for MovProcessos - nao tem informacao de autofacturacao, modulo e guia transporte
                    MySQLP = new StringBuilder();
                    MySQLP.AppendLine("Select MovProcessos.TipoMovClassifica,IsNull(Convert(varchar (1000), TabTipoMovSeriesAT.CodigoValidaAT),'') as CodigoValidaAT,  ");
                    MySQLP.AppendLine("IsNull(TabTipoMovSeriesAT.Considera_MB,0) as Considera_MB, IsNull(TabTipoMovSeriesAT.Considera_IBAN,0) as Considera_IBAN, IsNull(TabTipoMovSeriesAT.IBAN,'') as IBAN");
                    MySQLP.AppendLine("From MovProcessos With (NoLock) ");
                    MySQLP.AppendLine("Left Outer Join TabTipoMovSeriesAT With (NoLock) on TabTipoMovSeriesAT.Tipo=MovProcessos.Tipo and TabTipoMovSeriesAT.Ano=@Ano ");
                    MySQLP.AppendLine("Where MovProcessos.Tipo=@Tipo and MovProcessos.Numero=@Numero and MovProcessos.Ano=@Ano ");
                    MyConsRead.CommandText = MySQLP.ToString();
                    MyRead = MyConsRead.ExecuteReader();

                    if (MyRead.Read())
                    {
                        TemTipoMovClassifica = true;

                        CodigoValidaAT = MyRead["CodigoValidaAT"].ToString();
                        TipoMovClassifica = MyRead["TipoMovClassifica"].ToString();

                        Considera_MB = MainMod.drint(MyRead["Considera_MB"]);
                        Considera_IBAN = MainMod.drint(MyRead["Considera_IBAN"]);
                        IBAN = MyRead["IBAN"].ToString();
                        GuiaTransp = 0;
                    }
                    MyRead.Close();

                    // The type is in neither table, so there is nothing to generate and the call
                    // reports success.
                    if (!TemTipoMovClassifica)
                    {
                        //Sai se nao encontrou numa das tabelas
                        return true;
                    }
                }

                //Se nao tem classificacao ou for @@@ sai
                if (TipoMovClassifica.Equals("") || TipoMovClassifica.Equals("@@@"))
                {
                    return true;
                }

                //Para alem disto, se nao tem validacao devolve false (a nao ser que seja de ano anterior ao inicial das validacoes)
                if (CodigoValidaAT.Trim().Length == 0)
                {
                    if (Ano.CompareTo(QRCode_AnoIniValidaSeries) < 0)
                    {
                    } else
                    { 
                        return false;
                    }
                }

                StringBuilder MySQLI = new StringBuilder();
                StringBuilder MySQLT = new StringBuilder();

                //Se for faturas ou notas credito de clientes - Le campos dos Multibanco
                if (Modulo.Equals("CL") || Modulo.Equals("FC"))
                {
                    Tabela = "MovCliente";
                    MySQLI.AppendLine("IsNull((Select Entidade + SubEntidade from ConfigSibs  with(nolock) ),'') as EntidadeMB, ");
                    MySQLI.AppendLine("IsNull(Mov.ReferenciaMB,'') as ReferenciaMB, TotalDoc, IsNull(ECU4.Entidade_MB,'') as ECU4_Entidade_MB, ");
                    MySQLI.AppendLine("IsNull(ECU4.Referencia_MB,'') as ECU4_Referencia_MB, IsNull(ECU4.Valor,0) as ECU4_Valor ");
                    // The join matches only MBREF transactions where both entity and reference are
                    // non-empty, so a blank transaction never hides the document's own reference.
                    MySQLT.AppendLine("Left Outer Join ECU4_EPagamentos_Transactions as ECU4 With (NoLock) ");
                    MySQLT.AppendLine("on ECU4.Tipo = Mov.Tipo and ECU4.Numero =  Mov.Numero and ECU4.Ano = Mov.Ano ");
                    MySQLT.AppendLine("and ECU4.TransactionTipo='MBREF' and IsNull(ECU4.Entidade_MB,'') <> '' and IsNull(ECU4.Referencia_MB,'') <> '' ");
                }
                else
                    if (Modulo.Equals("FO") || Modulo.Equals("FF"))
                    {
                        Tabela = "MovFornece";
                        MySQLI.AppendLine("'' as EntidadeMB, ");
                        MySQLI.AppendLine("'' as ReferenciaMB, TotalDoc, '' as ECU4_Entidade_MB, ");
                        MySQLI.AppendLine("'' as ECU4_Referencia_MB, 0 as ECU4_Valor ");
                    }

                //Se nao tem tabela sai
                if (Tabela.Equals(""))
                {
                    return true;
                }

                StringBuilder MySQL = new StringBuilder();
                MySQL.AppendLine("Select Mov.QrCode, Mov.Estado, ");
                // Reached only for MovProcessos. Placeholder columns keep the same column names,
                // so the reading code below works for every table.
                if (MySQLI.Length == 0)
                {
                    MySQLI.AppendLine("'' as EntidadeMB, '' as ReferenciaMB, 0 as TotalDoc, '' as ECU4_Entidade_MB, '' as ECU4_Referencia_MB, 0 as ECU4_Valor ");
                }
                MySQL.AppendLine(MySQLI.ToString());
                // The table name is inserted into the text rather than passed as a parameter.
                // Tabela can only be one of the three names set above.
                MySQL.AppendFormat("from {0} as Mov With (NoLock) \r\n", Tabela);
                MySQL.AppendLine(MySQLT.ToString());
                MySQL.AppendLine("Where Mov.Tipo=@Tipo and Mov.Numero=@Numero and Mov.Ano=@Ano ");

                MyConsRead.CommandText = MySQL.ToString();
                SqlDataReader MyRead1 = MyConsRead.ExecuteReader();
                // If no document row is found, Estado and QrCode stay empty, so QRCode_Create is
                // still called below.
                if (MyRead1.Read())
                {
                    Estado = MyRead1["Estado"].ToString();
                    QrCode = MyRead1["QrCode"].ToString();

                    // Multibanco data is used only when the series has Considera_MB set to 1. The
                    // e-payment transaction (entity, reference, ECU4_Valor) takes precedence over
                    // the document's own ReferenciaMB with TotalDoc. If neither pair is complete,
                    // EntidadeMB and ReferenciaMB stay empty and TotalDoc stays 0.
                    if (Considera_MB == 1)
                    {
                        if (MyRead1["ECU4_Entidade_MB"].ToString().Trim().Length > 0 && MyRead1["ECU4_Referencia_MB"].ToString().Trim().Length > 0)
                        {
                            EntidadeMB = MyRead1["ECU4_Entidade_MB"].ToString().Trim();
                            ReferenciaMB = MyRead1["ECU4_Referencia_MB"].ToString().Trim();
                            TotalDoc = MainMod.drdecimal(MyRead1["ECU4_Valor"]);
                        }
                        else
                        {
                            if (MyRead1["EntidadeMB"].ToString().Trim().Length > 0 && MyRead1["ReferenciaMB"].ToString().Trim().Length > 0)
                            {
                                EntidadeMB = MyRead1["EntidadeMB"].ToString().Trim();
                                ReferenciaMB = MyRead1["ReferenciaMB"].ToString().Trim();
                                TotalDoc = MainMod.drdecimal(MyRead1["TotalDoc"]);
                            }
                        }
                    }
                }
                MyRead1.Close();

                // Writes go through a separate command and connection. It is enlisted in the
                // caller's transaction only when one is passed.
                MyConsSave.Connection = connSave; 
                if (trans != null)
                {
                    MyConsSave.Transaction = trans;
                }
                MyConsSave.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
                MyConsSave.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
                MyConsSave.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                // Added with an empty value so the parameter exists, then overwritten once a code
                // is generated.
                MyConsSave.Parameters.Add("@QRCode", SqlDbType.Text).Value = "";
                // An existing code is kept unless ForcaGera is set. In that case no update is
                // issued, and the stored code decides the result.
                if (QrCode.Trim().Length == 0 || ForcaGera)
                {
                    QrCode = QRCode_Create(connRead, Tipo, Numero, Ano, Modulo, CodigoValidaAT, Considera_MB, Considera_IBAN, IBAN,
                        Estado, Tabela, GuiaTransp, Autofacturacao, EntidadeMB, ReferenciaMB, TotalDoc);

                    MyConsSave.Parameters["@QRCode"].Value = QrCode;
                    MyConsSave.CommandText = String.Format("Update {0} Set QRCode=@QRCode Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ", Tabela);
                    int linhas = MyConsSave.ExecuteNonQuery();

                    // Documents with Estado "A" also have the code written to the matching Log_
                    // table, using the same key.
                    if (Estado.Equals("A"))
                    {
                        MyConsSave.CommandText = String.Format("Update Log_{0} Set QRCode=@QRCode Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ", Tabela);
                        MyConsSave.ExecuteNonQuery();
                    }
                }
                // Counts either a freshly generated code or the one already stored. An empty
                // result from QRCode_Create makes the method return false.
                if (QrCode.Length > 0)
                {
                    Ok = true;
                }
            }
            catch (Exception MyE)
            {
                // Any failure rolls back the caller's transaction before rethrowing, so the caller
                // must not commit or reuse it afterwards.
                if (trans != null)
                {
                    trans.Rollback();
                }

                throw MyE;
            }
            finally
            {
                // Runs on every path, including the early returns. Disposing the commands leaves
                // both connections open for the caller, who owns them.
                MyConsRead.Dispose();
                MyConsSave.Dispose();
            }

            return Ok;
        }
    }
}
