/*
 * Declares the SOAP operations this service exposes to mobile and desktop clients. Each
 * [OperationContract] method becomes one request-reply operation. Its action and its message
 * element names come from the method and parameter names, exactly as spelled and cased, so
 * renaming a method or a parameter, or changing a type, breaks clients already built against it.
 * Most operations repeat a group of four strings for a SQL Server, database, login and password,
 * such as s/db/u/p, sqlServer/dbName/uid/pwd or i_ser/i_db/i_l/i_p; many add a second three-string
 * group, and many start with a pp value. Bulk data travels as a byte[] inside one call, or through
 * the chunk operations SendFileChunk, GetFileChunk, GetFileChunk_New and GetUpdateChunk. Most
 * replies are strings; the rest are int, decimal, DataSet, a ListaEmpresas array or void.
 */
using System;
using System.Data;
using System.ServiceModel;

namespace AndroidImportService
{
	// Service contract of AndroidImport: one operation for each public method of the class (AndroidImport.cs).
	// Name and Namespace are the WCF defaults, written out: the devices call SOAP actions http://tempuri.org/IAndroidImport/<operation>.
	[ServiceContract(Name = "IAndroidImport", Namespace = "http://tempuri.org/")]
	public interface IAndroidImport
	{
		/// <summary>
		/// One of only two operations with no parameters, so a client can call it before it knows
		/// any server or database.
		/// </summary>
		[OperationContract]
		String ServiceVersion();

		/// <summary>
		/// The four QRecPoc operations pass i_ser/i_l/i_p with no database name, unlike the
		/// i_ser/i_db/i_l/i_p group used elsewhere.
		/// </summary>
		[OperationContract]
		string GetPostosOnline_QRecPoc(String i_ser, String i_l, String i_p);

		/// <summary>
		/// Same three leading strings as GetPostosOnline_QRecPoc, followed by the i_posto value.
		/// </summary>
		[OperationContract]
		string CheckPostoOnline_QRecPoc(String i_ser, String i_l, String i_p, String i_posto);

		/// <summary>
		/// qr_data travels as a string, not as a byte[], so its content must already be text on the
		/// client.
		/// </summary>
		[OperationContract]
		string RegistaRecolha_QRecPoc(String i_ser, String i_l, String i_p, String i_posto, String qr_data);

		/// <summary>
		/// dbname comes first here, ahead of the i_ser/i_l/i_p group, which reverses the usual
		/// server-then-database order.
		/// </summary>
		[OperationContract]
		string IntegraRecolhasOffline_QRecPoc(string dbname, String i_ser, String i_l, String i_p);

		/// <summary>
		/// Sizes go as ints (img, imgSize, ftSize), while appversion and androidversion close the
		/// list; SQLToSQLite_AWVendedor uses the same tail.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AVVendedor(string i_pp, string i_ser, string i_db, string i_l, string i_p, string vendedor, string deviceid, int img, int imgSize, int ftSize, string appversion, string androidversion);

		/// <summary>
		/// Takes dbvendasname where SQLToSQLite_AVVendedor takes the image and version arguments;
		/// i_pp is again a string.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AVVendedor_Reforco(string i_pp, string i_ser, string i_db, string i_l, string i_p, string vendedor, string deviceid, string dbvendasname);

		/// <summary>
		/// Takes no pp at all, only the connection strings, vendedor and deviceid; it has the same
		/// shape as AWVendedor_PodeImportar.
		/// </summary>
		[OperationContract]
		string AVVendedor_PodeImportar(string s, string db, string u, string p, string vendedor, string deviceid);

		/// <summary>
		/// pp is an int here but a string (i_pp) in SQLToSQLite_AVVendedor, so clients must send a
		/// number. db_filename comes without bytes.
		/// </summary>
		[OperationContract]
		string AVVendedor_DeviceToSQL(int pp, string assembly, string s, string db, string u, string p, string db_filename, string vendedor, string deviceid);

		/// <summary>
		/// In the AluSer operations pp is a String. This one ends with the licSrv/licUid/licPwd
		/// group after tec.
		/// </summary>
		[OperationContract]
		string AluSer_PrepareDB(String pp, String s, String db, String u, String p, String tec, String licSrv, String licUid, String licPwd);

		/// <summary>
		/// Same as AluSer_PrepareDB, with idequip added between tec and the licSrv group.
		/// </summary>
		[OperationContract]
		string AluSer_CheckPedidos(String pp, String s, String db, String u, String p, String tec, String idequip, String licSrv, String licUid, String licPwd);

		/// <summary>
		/// numregisto is sent as text, so any parsing to a number happens on the service side.
		/// </summary>
		[OperationContract]
		string AluSer_SetPedidoRead(String pp, String s, String db, String u, String p, String tec, String idequip, String numregisto);

		/// <summary>
		/// dt, hr and interv are separate strings, so the date and time format is whatever the
		/// client writes.
		/// </summary>
		[OperationContract]
		string AluSer_SetDatasPedido(String pp, String s, String db, String u, String p, String field, String numregisto, String dt, String hr, String interv);

		/// <summary>
		/// semprec and listapro are strings; AssemblyKeyp is passed last.
		/// </summary>
		[OperationContract]
		string AluSer_GeraGTR(String pp, String s, String db, String u, String p, String tipomov, String semprec, String numprocesso, String listapro, String AssemblyKeyp);

		/// <summary>
		/// Lat and Lon go as strings, so the decimal separator is not fixed by the contract, unlike
		/// xs:decimal parameters.
		/// </summary>
		[OperationContract]
		string AluSer_UpdateGPSPolo(String pp, String s, String db, String u, String p, String Polo, String Lat, String Lon);

		/// <summary>
		/// NumRegistoPedido is a string. Tecnico uses the string alias, which is the same wire type
		/// as String.
		/// </summary>
		[OperationContract]
		string AluSer_CheckPedidoEliminado(String pp, String s, String db, String u, String p, String NumRegistoPedido, string Tecnico);

		/// <summary>
		/// int DiasHistObjectivos sits between the connection group and db_filename. The licence
		/// group is followed by assembly.
		/// </summary>
		[OperationContract]
		string WEncoMovel_DeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, int DiasHistObjectivos, string db_filename, string licSrv, string licUid, string licPwd, string assembly);

		/// <summary>
		/// Drops DiasHistObjectivos and assembly compared with WEncoMovel_DeviceToSQL; the other
		/// parameters keep the same order.
		/// </summary>
		[OperationContract]
		string WEncoMovelInv_DeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, string db_filename, string licSrv, string licUid, string licPwd);

		/// <summary>
		/// db_data carries the whole file inside the message as base64. That text form is about a
		/// third larger: 3 MB of bytes becomes about 4 MB of text.
		/// </summary>
		[OperationContract]
		string DeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, int DiasHistObjectivos, string db_filename, byte[] db_data, string licSrv, string licUid, string licPwd);

		/// <summary>
		/// Like DeviceToSQL, minus DiasHistObjectivos, and the file also travels base64 in db_data.
		/// </summary>
		[OperationContract]
		string DeviceToSQLInv(int pp, string Vendedor, string s, string db, string u, string p, string db_filename, byte[] db_data, string licSrv, string licUid, string licPwd);

		/// <summary>
		/// cecnVend follows Vendedor, and the connection group uses the i_ prefixes.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_WEncoMovelInv(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p);

		/// <summary>
		/// Same order as SQLToSQLite_WEncoMovelInv (pp, Vendedor, cecnVend, then four connection
		/// strings), but without the i_ names.
		/// </summary>
		[OperationContract]
		string SQLToDeviceImg(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p);

		/// <summary>
		/// Shares its exact parameter list with SQLToDeviceImg, SQLToDeviceInv, MobVetSQLToDevice
		/// and VendedoresSQLToDevice.
		/// </summary>
		[OperationContract]
		string SQLToDevice(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p);

		/// <summary>
		/// Has no parameters, so it cannot pick a database by argument. Its reply is an array, so
		/// ListaEmpresas must be serializable by WCF for the call to succeed.
		/// </summary>
		[OperationContract]
		ListaEmpresas[] EmpresasWelraNorToVerba();

		/// <summary>
		/// Carries pp, ContCli and SupplierID only, with no server or login strings in the call.
		/// </summary>
		[OperationContract]
		string DadosEmpresaToVerba(string pp, string ContCli, string SupplierID);

		/// <summary>
		/// Same three-string shape as DadosEmpresaToVerba.
		/// </summary>
		[OperationContract]
		string SQLToVerba(string pp, string ContCli, string SupplierID);

		/// <summary>
		/// Same shape as SQLToDevice.
		/// </summary>
		[OperationContract]
		string SQLToDeviceInv(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p);

		/// <summary>
		/// Replies with an int rather than text. The connection order is server, login, password,
		/// database name, unlike the usual s/db/u/p.
		/// </summary>
		[OperationContract]
		int TemRecibosPorProcessar(string SQLServer, string SQLLogin, string SQLPwd, string SQLDBName, string vendedor, string codecn_vend, string codecn_forn);

		/// <summary>
		/// Same shape as SQLToSQLite_WEncoMovelInv.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_WEncoMovelImg(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p);

		/// <summary>
		/// Extends the WEncoMovel parameter list with devid, an ilic_s/ilic_l/ilic_p group, and the
		/// app and Android version strings.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_WEncoMovel(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p, string devid, string ilic_s, string ilic_l, string ilic_p, string appversion, string androidversion);

		/// <summary>
		/// Takes only i_pp and the four connection strings; the other AWGestPesa operations add
		/// their own values after these.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p);

		/// <summary>
		/// nemb is appended after the shared AWGestPesa prefix.
		/// </summary>
		[OperationContract]
		string DadosEmbalagens_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string nemb);

		/// <summary>
		/// Same parameter list as SQLToSQLite_AWGestPesa.
		/// </summary>
		[OperationContract]
		string PaletesDisponiveis_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p);

		/// <summary>
		/// npal comes before nemb; clients must keep that order, since the values are not
		/// distinguished by type.
		/// </summary>
		[OperationContract]
		string MontaPalete_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string npal, string nemb);

		/// <summary>
		/// npal is the only value after the shared AWGestPesa prefix.
		/// </summary>
		[OperationContract]
		string QuantidadesPalete_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string npal);

		/// <summary>
		/// i_numdiashist is an int, while the other values, including i_util, are strings.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AGLeitura(string i_pp, string i_ser, string i_db, string i_l, string i_p, string i_ls, string i_lu, string i_lp, int i_numdiashist, string i_util);

		/// <summary>
		/// The name is spelled DeviceTOSQL, and operation names are case-sensitive, so clients must
		/// use that exact casing. pp is a string here, and the file comes as byte[].
		/// </summary>
		[OperationContract]
		string DeviceTOSQL_AGLeitura(string pp, string s, string db, string u, string p, string db_filename, byte[] db_data, string utilizador, string i_ls, string i_lu, string i_lp);

		/// <summary>
		/// int pp, then connection and ls/lu/lp groups, then did and db_filename, with no byte[] in
		/// the call.
		/// </summary>
		[OperationContract]
		string Autil_ContagemExistencias2SQL(int pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename, string utilizador);

		/// <summary>
		/// The filters fornecedor, grupo, fam, subfam and situacao all go as strings.
		/// </summary>
		[OperationContract]
		string AUTIL_ContagemExistencias2Dev(string i_pp, string i_ser, string i_db, string i_l, string i_p, string sl, string ul, string pl, string utilizador, string deviceid, string fornecedor, string grupo, string fam, string subfam, string situacao);

		/// <summary>
		/// Takes no pp; two connection groups come before cliente.
		/// </summary>
		[OperationContract]
		string AUTIL_CheckCliente(String s, String db, String u, String p, String sl, String ul, String pl, String cliente);

		/// <summary>
		/// Only the connection strings and identifica.
		/// </summary>
		[OperationContract]
		string AUtil_Obras_RegistoExistente(String s, String db, String u, String p, String identifica);

		/// <summary>
		/// Only the connection strings and numobra.
		/// </summary>
		[OperationContract]
		string AUtil_Obras_IsEncerrada(String s, String db, String u, String p, String numobra);

		/// <summary>
		/// db_data travels base64 here too. identifica closes the list, after utilizador.
		/// </summary>
		[OperationContract]
		string AUtil_Obras_Mov_Ins_OL_Grava(String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl, String utilizador, String identifica);

		/// <summary>
		/// int pp comes last here, after id, whereas most other operations put pp first.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_Mov_DelLin_OL(String s, String db, String u, String p, String sl, String ul, String pl, String numobra, String utilizador, String id, int pp);

		/// <summary>
		/// data is a string, so its date format is up to the client.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_Mov_Ins1_OL(String s, String db, String u, String p, String sl, String ul, String pl, String produto, String numobra, String utilizador, String vendedor, String data, String armazem, String identifica);

		/// <summary>
		/// Like AUTIL_Obras_Mov_Ins1_OL without produto, data and armazem.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_Mov_Ins_OL(String s, String db, String u, String p, String sl, String ul, String pl, String numobra, String utilizador, String vendedor, String identifica);

		/// <summary>
		/// Only the two connection groups, numobra, utilizador and vendedor.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_Mov_OL(String s, String db, String u, String p, String sl, String ul, String pl, String numobra, String utilizador, String vendedor);

		/// <summary>
		/// int pp sits between the second connection group and numobra.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_OL_Del(String s, String db, String u, String p, String sl, String ul, String pl, int pp, String numobra, String utilizador);

		/// <summary>
		/// Start and expected dates and times travel as four separate strings. aguardarrequisicao
		/// is the only int.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_Adicionar_OL_Gravar(String s, String db, String u, String p, String sl, String ul, String pl, String modo, String numobra, String descricao, String datainicio, String horainicio, String dataprevista, String horaprevista, String vendedor, String tipoobra, String maquina, String maquinaano, String observacoes, String cliente, String desccliente, String utilizador, String numrequisicao, int aguardarrequisicao, String estadoobra, String responsavel);

		/// <summary>
		/// Only the connection groups, utilizador and vendedor.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_Adicionar_OL0(String s, String db, String u, String p, String sl, String ul, String pl, String utilizador, String vendedor);

		/// <summary>
		/// Same parameter list as AUTIL_Obras_Adicionar_OL0.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_Mov_OL1(String s, String db, String u, String p, String sl, String ul, String pl, String utilizador, String vendedor);

		/// <summary>
		/// Same parameter list as AUTIL_Obras_Adicionar_OL0.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_OL(String s, String db, String u, String p, String sl, String ul, String pl, String utilizador, String vendedor);

		/// <summary>
		/// ultnumobra is a string, umasoapenas an int, and the file travels as byte[].
		/// </summary>
		[OperationContract]
		string AUtil_Obras_SendObras(String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl, String utilizador, String ultnumobra, int umasoapenas);

		/// <summary>
		/// Takes only the four connection strings.
		/// </summary>
		[OperationContract]
		string AUtil_Obras_Sync0(String sqlServer, String dbName, String uid, String pwd);

		/// <summary>
		/// The user check-in, unlock and lock operations share this exact list; only the operation
		/// name differs.
		/// </summary>
		[OperationContract]
		string AUtil_OL_UserCheckIn(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_UserCheckIn.
		/// </summary>
		[OperationContract]
		string AUtil_OL_UnlockUser(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_UserCheckIn.
		/// </summary>
		[OperationContract]
		string AUtil_OL_LockUser(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Takes only the four connection strings.
		/// </summary>
		[OperationContract]
		string AUtil_OL_Armazens(String sqlServer, String dbName, String uid, String pwd);

		/// <summary>
		/// Here cliente precedes tipo, while AUtil_OL_RecolhaDocCli_Editar takes tipo before
		/// cliente.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDocCli_DelDoc(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String utilizador, String cliente, String tipo);

		/// <summary>
		/// The line is named by the identifica string, not by a numeric record.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDocCli_DelLin(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String utilizador, String identifica);

		/// <summary>
		/// The argument order is tipo, cliente, utilizador, which differs from
		/// RecolhaDocCli_DelDoc.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDocCli_Editar(String sqlServer, String dbName, String uid, String pwd, String tipo, String cliente, String utilizador);

		/// <summary>
		/// Mixes a base64 file with a decimal quantidade and an int clienteirs.
		/// </summary>
		[OperationContract]
		string AUtil_OL_Composicao2Srv(int pp, String s, String db, String u, String p, String db_filename, byte[] db_data, String utilizador, String vendedor, String tipo, String cliente, decimal quantidade, String armazem, int clienteirs);

		/// <summary>
		/// Amounts travel as xs:decimal, and the two cliproval flags as booleans. The WeFatLine
		/// line operations use int marcapreco/marcadesconto for the similar choice.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDocCli_Ins_GravaLinha(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String identifica, String tipomov, String cliente, String produto, String armazem, decimal quantidade, decimal preco, decimal d1, decimal d2, decimal d3, String observacoes, String localizacao, String lote, String loteDataValidade, String loteDataFabrico, String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento, String fornecedor, String utilizador, String vendedor, String tabiva, decimal taxaiva, int ivaincluido, String unidadevenda, int produtoservicos, int produtodiversos, int clienteirs, decimal clienteirstaxa, String outunicod, decimal outuniquant, String strPvp, String produtoempromocao, decimal pcusto, decimal pcompra, int atualizacustospdiversos, decimal descontopromocaovalor, String saft_serialnumber, String udi, decimal mc_arm_perc, decimal mc_arm_valor, decimal mc_farm_perc, decimal mc_farm_valor, decimal mc_farm_fee, decimal mc_farm_inf, decimal mc_port1041, decimal mc_precobase, decimal mc_valormargem, String mc_escalao, decimal mc_pvp, String codbarras_tipo, String codbarras_produto, String codbarras_numserie, String codbarras_datavalidade, String codbarras_numeronacional, bool cliproval_fixapreco, bool cliproval_fixadesc);

		/// <summary>
		/// quantidade is decimal here, so it travels as xs:decimal, independent of culture.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDocCli_Ins_1_Composicao(String sqlServer, String dbName, String uid, String pwd, String utilizador, String produto, decimal quantidade, String armazem, String cliente, String tipo);

		/// <summary>
		/// vendedor_pda sits between utilizador and identifica.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDocCli_Ins_1(String sqlServer, String dbName, String uid, String pwd, String tipomov, String cliente, String produto, String armazem, String utilizador, String vendedor_pda, String identifica);

		/// <summary>
		/// Only the connection strings and utilizador.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDocCli_Ins_0(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDocCli_Ins_0.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDocCli(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// tabela is the only value after the connection strings.
		/// </summary>
		[OperationContract]
		string AUtil_OL_PesquisaFiltros(String sqlServer, String dbName, String uid, String pwd, String tabela);

		/// <summary>
		/// letra comes before the filters, and obrascli is last. VAUtil_OL_PesquisaResult has no
		/// obrascli.
		/// </summary>
		[OperationContract]
		string AUtil_OL_PesquisaResult(String sqlServer, String dbName, String uid, String pwd, String tabela, String letra, String cod, String desc, String gru, String fam, String sub, String contrib, String utilizador, String obrascli);

		/// <summary>
		/// Same filters as AUtil_OL_PesquisaResult, without letra.
		/// </summary>
		[OperationContract]
		string AUtil_OL_PesquisaInit(String sqlServer, String dbName, String uid, String pwd, String tabela, String cod, String desc, String gru, String fam, String sub, String contrib, String utilizador, String obrascli);

		/// <summary>
		/// codexacto is a boolean. The warehouse list goes as the string lstarm.
		/// </summary>
		[OperationContract]
		string GetAUtilListaProdutos(String sqlServer, String dbName, String uid, String pwd, String Codigo, String Descricao, String sl, String ul, String pl, String utilizador, bool codexacto, string lstarm);

		/// <summary>
		/// Produto comes before the sl/ul/pl group.
		/// </summary>
		[OperationContract]
		string GetAUtilDadosProduto(String sqlServer, String dbName, String uid, String pwd, String Produto, String sl, String ul, String pl);

		/// <summary>
		/// int pp, then Data and AssemblyKeyp, then the connections and base64 file.
		/// </summary>
		[OperationContract]
		string AUtil_RecolhasDocCli(int pp, string Data, string AssemblyKeyp, String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl);

		/// <summary>
		/// Same parameter list as AUtil_RecolhasDocCli.
		/// </summary>
		[OperationContract]
		string AUtil_RecolhasDocFor(int pp, string Data, string AssemblyKeyp, String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl);

		/// <summary>
		/// Utilizador and Vendedor take the place of Data in the RecolhasDocCli layout.
		/// </summary>
		[OperationContract]
		string AUtil_RecolhasInventario(int pp, String Utilizador, String Vendedor, String AssemblyKeyp, String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl);

		/// <summary>
		/// Ends with int ctrlexist, which VAUtil_Transferencias does not have.
		/// </summary>
		[OperationContract]
		string AUtil_Transferencias(int pp, string Data, String Utilizador, string AssemblyKeyp, String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl, int ctrlexist);

		/// <summary>
		/// Only i_pp and the connection strings.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AUtilTempTransf(string i_pp, string i_ser, string i_db, string i_l, string i_p);

		/// <summary>
		/// UC, UT, UI, UFF, UFC, UOB, IMG, UETIQ and prodbloq are ints, and the warehouses go as
		/// one string.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AUtil(string i_pp, string i_ser, string i_db, string i_l, string i_p, int UC, int UT, int UI, int UFF, int UFC, int UOB, int IMG, string listaarmazens, int UETIQ, string appversion, string androidversion, string ls, string ll, string lp, string vendedor, string did, int prodbloq);

		/// <summary>
		/// All filters are strings, and clientearred comes before the sl/ul/pl group.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AUtil_Etiquetas_OL(string i_pp, string i_ser, string i_db, string i_l, string i_p, string armazem, string localizacao, string grupo, string familia, string subfamilia, string produto, string clientearred, String sl, String ul, String pl);

		/// <summary>
		/// quantlancar is a double (xs:double) rather than a decimal.
		/// </summary>
		[OperationContract]
		string AUTIL_Obras_OL_ValidaProdutoProducao(String s, String db, String u, String p, int pp, String numobra, String produto, double quantlancar, String idaltera);

		/// <summary>
		/// Table names, where and join clauses, and warehouses all go as list strings, together
		/// with opname and zip.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AUtil_OL_GetTabelasLista(string i_pp, string i_ser, string i_db, string i_l, string i_p, String sl, String ul, String pl, string listatab, string listatabwhere, string listatabinner, string listaarm, string opname, string zip);

		/// <summary>
		/// quantrecolher and quantmult are decimals. The prefac tipo/numero/ano triple uses
		/// strings.
		/// </summary>
		[OperationContract]
		string AUtil_ConfDocCli_RegistaLinha(string i_pp, string i_ser, string i_db, string i_l, string i_p, String util, String prefac_tipo, String prefac_numero, String prefac_ano, String pro_arm, String pro_loc, String produto, decimal quantrecolher, String lote, String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento, String fornece, String saft_serialnumber, String udi, String codbarras_tipo, String codbarras_produto, String codbarras_numserie, String codbarras_datavalidade, String codbarras_numeronacional, decimal quantmult);

		/// <summary>
		/// Connection strings, then cliente, produto, armazem, utilizador and vendedor_pda.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevolucoesFornecedores_1(String sqlServer, String dbName, String uid, String pwd, String cliente, String produto, String armazem, String utilizador, String vendedor_pda);

		/// <summary>
		/// produto, fornece and lote come before utilizador.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevolucoesFornecedores_UltObs(String sqlServer, String dbName, String uid, String pwd, String produto, String fornece, String lote, String utilizador);

		/// <summary>
		/// pvp is a decimal, while ivacompras is a string.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevolucoesFornecedores_CalcularPreco(String sqlServer, String dbName, String uid, String pwd, String produto, String ivacompras, decimal pvp, String utilizador);

		/// <summary>
		/// The dates go as strings. LancaComoProCasa is an int, and the five codbarras values come
		/// before utilizador.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevolucoesVerificaMVO(String sqlServer, String dbName, String uid, String pwd, String cliente, String fornecedor, String produto, String lote, String data_validade, String data_fabrico, int LancaComoProCasa, String codbarras_tipo, String codbarras_produto, String codbarras_numserie, String codbarras_datavalidade, String codbarras_numeronacional, String utilizador);

		/// <summary>
		/// Carries two groups of 13 values, FMC and CMC, each with 12 decimals and one Escalao
		/// string. MC_Hist_For and MC_Hist_Cli close the list as ints.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevolucoesFornecedores_Save(String sqlServer, String dbName, String uid, String pwd, String cliente, String fornecedor, String produto, String armazem, String localizacao, String lote, String data_validade, String data_fabrico, decimal quantidade, int LancaComoProCasa, decimal curDescP1_Vendas, decimal curDescP2_Vendas, decimal curDescP3_Vendas, decimal curPrecoVenda, decimal curPVP, decimal curPrecoCompra, decimal curDescC1, decimal curDescC2, decimal curDescC3, String ivacompras, String obslinha, String numDEVCliente, decimal curFMC_Arm_Valor, decimal curFMC_Arm_Perc, decimal curFMC_Farm_Valor, decimal curFMC_Farm_Perc, decimal curFMC_Farm_Fee, decimal curFMC_Farm_INF, decimal curFMC_Port1041, decimal curFMC_ValorMargem, decimal curFMC_PrecoBase, String strFMC_Escalao, decimal curFMC_PVP, decimal curFMC_PVPMax, decimal curFMC_PVA, decimal curCMC_Arm_Valor, decimal curCMC_Arm_Perc, decimal curCMC_Farm_Valor, decimal curCMC_Farm_Perc, decimal curCMC_Farm_Fee, decimal curCMC_Farm_INF, decimal curCMC_Port1041, decimal curCMC_ValorMargem, decimal curCMC_PrecoBase, String strCMC_Escalao, decimal curCMC_PVP, decimal curCMC_PVPMax, decimal curCMC_PVA, String codbarras_tipo, String codbarras_produto, String codbarras_numserie, String codbarras_datavalidade, String codbarras_numeronacional, String codbarras_udi, String utilizador, String vendedor_pda, decimal PrecoVendaCaixa, int MC_Hist_For, int MC_Hist_Cli);

		/// <summary>
		/// nr and eliminamov_stk are ints, the first before and the second after the user strings.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevolucoesFornecedores_DelTrocas(String sqlServer, String dbName, String uid, String pwd, int nr, String utilizador, String vendedor_pda, int eliminamov_stk);

		/// <summary>
		/// prefac tipo/numero/ano is followed by identifica, all as strings.
		/// </summary>
		[OperationContract]
		string AUtil_ConfDocCli_EliminaLinha(string i_pp, string i_ser, string i_db, string i_l, string i_p, String util, String prefac_tipo, String prefac_numero, String prefac_ano, String identifica);

		/// <summary>
		/// The lock, unlock and check-in operations for a process share this exact list.
		/// </summary>
		[OperationContract]
		string AUtil_OL_LockProcesso(String sqlServer, String dbName, String uid, String pwd, String opcao, String chaveProcesso);

		/// <summary>
		/// Same parameter list as AUtil_OL_LockProcesso.
		/// </summary>
		[OperationContract]
		string AUtil_OL_UnlockProcesso(String sqlServer, String dbName, String uid, String pwd, String opcao, String chaveProcesso);

		/// <summary>
		/// Same parameter list as AUtil_OL_LockProcesso.
		/// </summary>
		[OperationContract]
		string AUtil_OL_LockProcessoCheckIn(String sqlServer, String dbName, String uid, String pwd, String opcao, String chaveProcesso);

		/// <summary>
		/// zonasep follows the prefac triple and has no user string.
		/// </summary>
		[OperationContract]
		string AUtil_ConfDocCli_SetZonaSep(string i_pp, string i_ser, string i_db, string i_l, string i_p, String prefac_tipo, String prefac_numero, String prefac_ano, String zonasep);

		/// <summary>
		/// estado closes the list, after util and the prefac triple.
		/// </summary>
		[OperationContract]
		string AUtil_ConfDocCli_FechaProcesso(string i_pp, string i_ser, string i_db, string i_l, string i_p, String util, String prefac_tipo, String prefac_numero, String prefac_ano, String estado);

		/// <summary>
		/// agrup, armori and a base64 file come after util.
		/// </summary>
		[OperationContract]
		string AUtil_ConfTransfArm_FechaProcesso(string i_pp, string i_ser, string i_db, string i_l, string i_p, String sl, String ul, String pl, String util, String agrup, String armori, String db_filename, byte[] db_data);

		/// <summary>
		/// Only the connection strings and utilizador.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDevGuiasFor_0(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDevGuiasFor_0.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDevGuiasFor_Ins_0(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// localizacao is passed here, unlike AUtil_OL_RecolhaDocCli_Ins_1; fornece replaces
		/// cliente.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDevGuiasFor_Ins_1(String sqlServer, String dbName, String uid, String pwd, String tipomov, String fornece, String produto, String armazem, String localizacao, String utilizador, String identifica);

		/// <summary>
		/// Only quantidade and outuniquant are decimals. There are no price or discount parameters,
		/// unlike the RecolhaDocCli line operation.
		/// </summary>
		[OperationContract]
		string AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String identifica, String tipomov, String fornece, String produto, String armazem, decimal quantidade, String localizacao, String lote, String loteDataValidade, String loteDataFabrico, String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento, String ref_fornecedor, String utilizador, String outunicod, decimal outuniquant, String saft_serialnumber, String udi, String codbarras_tipo, String codbarras_produto, String codbarras_numserie, String codbarras_datavalidade, String codbarras_numeronacional);

		/// <summary>
		/// int pp first, and the line is named by identifica.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevGuiasFor_DelLin(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String utilizador, String identifica);

		/// <summary>
		/// fornece precedes tipo, as cliente does in RecolhaDocCli_DelDoc.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevGuiasFor_DelDoc(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String utilizador, String fornece, String tipo);

		/// <summary>
		/// tipo precedes fornece, as in RecolhaDocCli_Editar.
		/// </summary>
		[OperationContract]
		string AUtil_OL_DevGuiasFor_Editar(String sqlServer, String dbName, String uid, String pwd, String tipo, String fornece, String utilizador);

		/// <summary>
		/// lastDateSync is text, so its format is set by the client.
		/// </summary>
		[OperationContract]
		string AUtil_SincronizaDadosPro(int pp, String sqlServer, String dbName, String uid, String pwd, String lastDateSync, String listaArm, String deviceID);

		/// <summary>
		/// numRegisto is an int, tempoprevisto a decimal and checkcolisoes a boolean. The dates,
		/// times and yes/no fields go as strings.
		/// </summary>
		[OperationContract]
		string AUTIL_GravaEvento(int pp, String sqlServer, String dbName, String uid, String pwd, String utilizador, int numRegisto, String assunto, String descricao, String cliente, String fornece, String produto, String obra, String dataregisto, String dataevento, String horaevento, String dataaviso, String horaaviso, String inibirmensagensaviso, String eventoexecutado, String obsexecucao, String listautilaviso, decimal tempoprevisto, bool checkcolisoes);

		/// <summary>
		/// The event is named by the int numRegisto.
		/// </summary>
		[OperationContract]
		string AUTIL_DeleteEvento(int pp, String sqlServer, String dbName, String uid, String pwd, String utilizador, int numRegisto);

		/// <summary>
		/// lastdatacheck is text. utilaviso is passed before it.
		/// </summary>
		[OperationContract]
		string AUTIL_CheckEventos(int pp, string sqlserver, string dbname, string uid, string pwd, string utilaviso, string lastdatacheck);

		/// <summary>
		/// Same parameter list as AUTIL_CheckCliente.
		/// </summary>
		[OperationContract]
		string VAUTIL_CheckCliente(String s, String db, String u, String p, String sl, String ul, String pl, String cliente);

		/// <summary>
		/// Same parameter list as AUtil_OL_UserCheckIn.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_UserCheckIn(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_UnlockUser.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_UnlockUser(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_LockUser.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_LockUser(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Takes only the four connection strings, like AUtil_OL_Armazens.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_Localizacoes(String sqlServer, String dbName, String uid, String pwd);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDocCli_DelDoc.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_RecolhaDocCli_DelDoc(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String utilizador, String cliente, String tipo);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDocCli_DelLin.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_RecolhaDocCli_DelLin(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String utilizador, String identifica);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDocCli_Editar.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_RecolhaDocCli_Editar(String sqlServer, String dbName, String uid, String pwd, String tipo, String cliente, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_Composicao2Srv.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_Composicao2Srv(int pp, String s, String db, String u, String p, String db_filename, byte[] db_data, String utilizador, String vendedor, String tipo, String cliente, decimal quantidade, String armazem, int clienteirs);

		/// <summary>
		/// Compared with the AUtil line operation it has no armazem, lote, variant, mc_ or
		/// codbarras values; it carries ref0, ref1 and refdtvalidade instead.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_RecolhaDocCli_Ins_GravaLinha(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String identifica, String tipomov, String cliente, String produto, decimal quantidade, decimal preco, decimal d1, decimal d2, decimal d3, String observacoes, String localizacao, String ref0, String ref1, String refdtvalidade, String utilizador, String vendedor, String tabiva, decimal taxaiva, int ivaincluido, String unidadevenda, int produtoservicos, int produtodiversos, int clienteirs, decimal clienteirstaxa, String outunicod, decimal outuniquant, String strPvp, String produtoempromocao, decimal pcusto, decimal pcompra, int atualizacustospdiversos, decimal descontopromocaovalor, String saft_serialnumber, bool cliproval_fixapreco, bool cliproval_fixadesc);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDocCli_Ins_1_Composicao.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_RecolhaDocCli_Ins_1_Composicao(String sqlServer, String dbName, String uid, String pwd, String utilizador, String produto, decimal quantidade, String armazem, String cliente, String tipo);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDocCli_Ins_1.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_RecolhaDocCli_Ins_1(String sqlServer, String dbName, String uid, String pwd, String tipomov, String cliente, String produto, String armazem, String utilizador, String vendedor_pda, String identifica);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDocCli_Ins_0.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_RecolhaDocCli_Ins_0(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_RecolhaDocCli.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_RecolhaDocCli(String sqlServer, String dbName, String uid, String pwd, String utilizador);

		/// <summary>
		/// Same parameter list as AUtil_OL_PesquisaFiltros.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_PesquisaFiltros(String sqlServer, String dbName, String uid, String pwd, String tabela);

		/// <summary>
		/// Like AUtil_OL_PesquisaResult without the final obrascli.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_PesquisaResult(String sqlServer, String dbName, String uid, String pwd, String tabela, String letra, String cod, String desc, String gru, String fam, String sub, String contrib, String utilizador);

		/// <summary>
		/// Like AUtil_OL_PesquisaInit without obrascli.
		/// </summary>
		[OperationContract]
		string VAUtil_OL_PesquisaInit(String sqlServer, String dbName, String uid, String pwd, String tabela, String cod, String desc, String gru, String fam, String sub, String contrib, String utilizador);

		/// <summary>
		/// Has no codexacto or lstarm, unlike GetAUtilListaProdutos.
		/// </summary>
		[OperationContract]
		string GetVAUtilListaProdutos(String sqlServer, String dbName, String uid, String pwd, String Codigo, String Descricao, String sl, String ul, String pl, String utilizador);

		/// <summary>
		/// Has no sl/ul/pl group, unlike GetAUtilDadosProduto.
		/// </summary>
		[OperationContract]
		string GetVAUtilDadosProduto(String sqlServer, String dbName, String uid, String pwd, String Produto);

		/// <summary>
		/// Same parameter list as AUtil_RecolhasDocCli.
		/// </summary>
		[OperationContract]
		string VAUtil_RecolhasDocCli(int pp, string Data, string AssemblyKeyp, String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl);

		/// <summary>
		/// Same parameter list as AUtil_RecolhasDocFor.
		/// </summary>
		[OperationContract]
		string VAUtil_RecolhasDocFor(int pp, string Data, string AssemblyKeyp, String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl);

		/// <summary>
		/// Same parameter list as AUtil_RecolhasInventario.
		/// </summary>
		[OperationContract]
		string VAUtil_RecolhasInventario(int pp, String Utilizador, String Vendedor, String AssemblyKeyp, String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl);

		/// <summary>
		/// Ends at pl, without the ctrlexist int of AUtil_Transferencias.
		/// </summary>
		[OperationContract]
		string VAUtil_Transferencias(int pp, string Data, String Utilizador, string AssemblyKeyp, String s, String db, String u, String p, String db_filename, byte[] db_data, String sl, String ul, String pl);

		/// <summary>
		/// Same parameter list as SQLToSQLite_AUtilTempTransf.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_VAUtilTempTransf(string i_pp, string i_ser, string i_db, string i_l, string i_p);

		/// <summary>
		/// Uses listalocalizacoes and UET where the AUtil version uses listaarmazens and UETIQ, and
		/// it has no prodbloq.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_VAUtil(string i_pp, string i_ser, string i_db, string i_l, string i_p, int UC, int UT, int UI, int UFF, int UFC, int UOB, int IMG, string listalocalizacoes, int UET, string appversion, string androidversion, string ls, string ll, string lp, string vendedor, string did);

		/// <summary>
		/// Has no armazem and no sl/ul/pl group, unlike the AUtil labels operation.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_VAUtil_Etiquetas_OL(string i_pp, string i_ser, string i_db, string i_l, string i_p, string localizacao, string grupo, string familia, string subfamilia, string produto, string clientearred);

		/// <summary>
		/// Same parameter list as SQLToDevice.
		/// </summary>
		[OperationContract]
		string MobVetSQLToDevice(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p);

		/// <summary>
		/// Extends MobVetSQLToDevice with version strings, an ls/ll/lp group and did.
		/// </summary>
		[OperationContract]
		string MobVetSQLToDevice_new(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p, string appversion, string androidversion, string ls, string ll, string lp, string did);

		/// <summary>
		/// The file travels base64 in db_data, and the licence group comes last.
		/// </summary>
		[OperationContract]
		string MobVetDeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, string db_filename, byte[] db_data, string licSrv, string licUid, string licPwd);

		/// <summary>
		/// Same as MobVetDeviceToSQL but without db_data, so only db_filename names the file.
		/// </summary>
		[OperationContract]
		string MobVetDeviceToSQL_new(int pp, string Vendedor, string s, string db, string u, string p, string db_filename, string licSrv, string licUid, string licPwd);

		/// <summary>
		/// Replies with an int. Utilizador comes before the connection strings.
		/// </summary>
		[OperationContract]
		int MobVetTemDocumentosPorProcessar(string Utilizador, string s, string db, string u, string p);

		/// <summary>
		/// The document is given by tipo, numero and ano, followed by transactionID.
		/// </summary>
		[OperationContract]
		string Final_Pagamento_MBWAY(string pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string tipo, string numero, string ano, string transactionID);

		/// <summary>
		/// valor and both dates go as strings, so their format is set by the client.
		/// </summary>
		[OperationContract]
		string Referencia_MB(string pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string tipo, string numero, string datadoc, string datavalidade, string valor);

		/// <summary>
		/// telemovel and valor are the only values after did.
		/// </summary>
		[OperationContract]
		string Pagamento_MBWAY(string pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string telemovel, string valor);

		/// <summary>
		/// valor is a double (xs:double), while the original document is given by tipo_ori,
		/// numero_ori and ano_ori as strings.
		/// </summary>
		[OperationContract]
		string Devolucao(string pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, double valor, string tipo_ori, string numero_ori, string ano_ori);

		/// <summary>
		/// Same shape as AVVendedor_PodeImportar, with utilizador in place of vendedor.
		/// </summary>
		[OperationContract]
		string AWVendedor_PodeImportar(string s, string db, string u, string p, string utilizador, string deviceid);

		/// <summary>
		/// Adds an ls/lu/lp group before the int sizes, compared with SQLToSQLite_AVVendedor.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AWVendedor(string i_pp, string i_ser, string i_db, string i_l, string i_p, string utilizador, string deviceid, string ls, string lu, string lp, int img, int imgSize, int ftSize, string appversion, string androidversion);

		/// <summary>
		/// licsrv, licuid and licpwd come last, after dbvendasname.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AWVendedor_Reforco(string i_pp, string i_ser, string i_db, string i_l, string i_p, string utilizador, string deviceid, string dbvendasname, string licsrv, string licuid, string licpwd);

		/// <summary>
		/// transferepda2sql is an int and is the last parameter.
		/// </summary>
		[OperationContract]
		string AWVendedor_DeviceToSQL(int pp, string assembly, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename, string utilizador, int transferepda2sql);

		/// <summary>
		/// Same parameter list as SQLToSQLite_AWVendedor.
		/// </summary>
		[OperationContract]
		string SQLToSQLite_AWVendedor_Ev(string i_pp, string i_ser, string i_db, string i_l, string i_p, string utilizador, string deviceid, string ls, string lu, string lp, int img, int imgSize, int ftSize, string appversion, string androidversion);

		/// <summary>
		/// Two booleans close the list, and there is no utilizador, unlike AWVendedor_DeviceToSQL.
		/// </summary>
		[OperationContract]
		string AWVendedor_DeviceToSQL_Ev(int pp, string assembly, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename, bool shomsgcontinua, bool importa);

		/// <summary>
		/// ultnumobra is a string and follows utilizador.
		/// </summary>
		[OperationContract]
		string AWVendedor_ServicosToSQL(int pp, string assembly, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename, string utilizador, string ultnumobra);

		/// <summary>
		/// maq closes the list, after the ls/lu/lp group.
		/// </summary>
		[OperationContract]
		string GetHistoricoMaquina(string i_pp, string i_ser, string i_db, string i_l, string i_p, string deviceid, string ls, string lu, string lp, string maq);

		/// <summary>
		/// Its single parameter is named In, which is not a C# keyword because C# keywords are
		/// case-sensitive, so it appears as the element In.
		/// </summary>
		[OperationContract]
		string WELIC_IsAlive(string In);

		/// <summary>
		/// Returns void, but IsOneWay is not set, so the client still waits for the empty reply and
		/// receives any fault.
		/// </summary>
		[OperationContract]
		void WELIC_LicCheckIn(string terminalid);

		/// <summary>
		/// Also request-reply despite void, so a fault on logoff reaches the caller.
		/// </summary>
		[OperationContract]
		void WELIC_LicLogoff(string terminalid);

		/// <summary>
		/// mvnum is an int, and the reply is an int.
		/// </summary>
		[OperationContract]
		int WELIC_Init(string sqlServer, string dbName, string uid, string pwd, int mvnum, string assembly, string terminalid);

		/// <summary>
		/// Has no dbName. Both server groups (main and _lic) come before mvnum.
		/// </summary>
		[OperationContract]
		int WELIC_Init_App(string appexename, string appid, string sqlServer, string uid, string pwd, string sqlServer_lic, string uid_lic, string pwd_lic, int mvnum, string assembly, string terminalid);

		/// <summary>
		/// Same parameter list as WELIC_IsAlive.
		/// </summary>
		[OperationContract]
		string VLIC_IsAlive(string In);

		/// <summary>
		/// Same parameter list as WELIC_LicCheckIn, and it is also request-reply.
		/// </summary>
		[OperationContract]
		void VLIC_LicCheckIn(string terminalid);

		/// <summary>
		/// Same parameter list as WELIC_LicLogoff.
		/// </summary>
		[OperationContract]
		void VLIC_LicLogoff(string terminalid);

		/// <summary>
		/// Same parameter list as WELIC_Init.
		/// </summary>
		[OperationContract]
		int VLIC_Init(string sqlServer, string dbName, string uid, string pwd, int mvnum, string assembly, string terminalid);

		/// <summary>
		/// Has no database name; did and aid follow the login.
		/// </summary>
		[OperationContract]
		string CheckReg(string s, string u, string p, string did, string aid);

		/// <summary>
		/// Same as CheckReg with db added after s.
		/// </summary>
		[OperationContract]
		string CheckRegVerba(string s, string db, string u, string p, string did, string aid);

		/// <summary>
		/// StartIndex is an Int64, so offsets past 2,147,483,647 can be written. The bytes travel
		/// base64.
		/// </summary>
		[OperationContract]
		string SendFileChunk(string db_filename, Int64 StartIndex, int Length, byte[] data);

		/// <summary>
		/// Takes one string and replies with one string.
		/// </summary>
		[OperationContract]
		string Teste(string aa);

		/// <summary>
		/// mils is an Int32, so 2,147,483,647 is the largest value it can carry.
		/// </summary>
		[OperationContract]
		string Multi(Int32 mils);

		/// <summary>
		/// Same parameter list as SQLToDevice.
		/// </summary>
		[OperationContract]
		string VendedoresSQLToDevice(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p);

		/// <summary>
		/// The file comes base64 in db_data, with no licence group.
		/// </summary>
		[OperationContract]
		string VendedoresDeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, string db_filename, byte[] db_data);

		/// <summary>
		/// int pp and produto come before the connection strings.
		/// </summary>
		[OperationContract]
		string SQLToDevice1Img(int pp, string produto, string s, string db, string u, string p);

		/// <summary>
		/// int pp and a file name fn are the only parameters.
		/// </summary>
		[OperationContract]
		string CheckFile(int pp, string fn);

		/// <summary>
		/// Same parameter list as CheckFile.
		/// </summary>
		[OperationContract]
		string CheckFile_New(int pp, string fn);

		/// <summary>
		/// Same parameter list as CheckFile.
		/// </summary>
		[OperationContract]
		string CheckUpdateFile(int pp, string fn);

		/// <summary>
		/// The size comes back as a string rather than a number.
		/// </summary>
		[OperationContract]
		string GetFileSize(string db_filename);

		/// <summary>
		/// StartIndex is an Int32, so no offset past 2,147,483,647 can be asked for;
		/// GetFileChunk_New takes an Int64. The chunk returns as a string.
		/// </summary>
		[OperationContract]
		string GetFileChunk(string db_filename, Int32 StartIndex, Int32 Length);

		/// <summary>
		/// Int64 StartIndex lifts the limit of about 2 GiB that GetFileChunk has.
		/// </summary>
		[OperationContract]
		string GetFileChunk_New(string db_filename, Int64 StartIndex, Int32 Length);

		/// <summary>
		/// Also uses an Int64 StartIndex, and takes filename in place of db_filename.
		/// </summary>
		[OperationContract]
		string GetUpdateChunk(string filename, Int64 StartIndex, Int32 Length);

		/// <summary>
		/// Void yet request-reply, so the caller still learns of faults.
		/// </summary>
		[OperationContract]
		void KillFile(string db_filename);

		/// <summary>
		/// Takes only the four connection strings.
		/// </summary>
		[OperationContract]
		string CheckPassword(String sqlServer, String dbName, String uid, String pwd);

		/// <summary>
		/// Same parameter list as WeFatLine_CheckSrv_GetNomeEmpresa.
		/// </summary>
		[OperationContract]
		string CheckSrv_GetNomeEmpresa(string sqlServer, string dbName, string uid, string pwd);

		/// <summary>
		/// The device database travels base64 in db_data.
		/// </summary>
		[OperationContract]
		string DeviceDBToSRV(int pp, String s, String db, String u, String p, String db_filename, byte[] db_data);

		/// <summary>
		/// Same parameter list as WeFatLine_GetListaActualizacoes.
		/// </summary>
		[OperationContract]
		string GetListaActualizacoes(String sqlServer, String dbName, String uid, String pwd, String packagename, String packageversion);

		/// <summary>
		/// Has no connection strings; only appName and packageVersion.
		/// </summary>
		[OperationContract]
		string RequestDownload(String appName, String packageVersion);

		/// <summary>
		/// Same parameter list as RequestDownload.
		/// </summary>
		[OperationContract]
		string RequestDownload_New(String appName, String packageVersion);

		/// <summary>
		/// Takes three strings; requestedPar is the only extra one compared with WEG2_getPars.
		/// </summary>
		[OperationContract]
		string WEG_getPars(string p1, string p2, string requestedPar);

		/// <summary>
		/// Uses String where WEG2_getPars uses string; both are the same wire type.
		/// </summary>
		[OperationContract]
		string CRY_getPars(String p1, String p2);

		/// <summary>
		/// Same parameter list as CRY_getPars.
		/// </summary>
		[OperationContract]
		string VRB_getPars(String p1, String p2);

		/// <summary>
		/// Same parameter list as CRY_getPars.
		/// </summary>
		[OperationContract]
		string WEG2_getPars(string p1, string p2);

		/// <summary>
		/// Named srv/db/uid/pwd, in the usual server-then-database order.
		/// </summary>
		[OperationContract]
		string GestRendas_SQLToDevice(string i_pp, string srv, string db, string uid, string pwd);

		/// <summary>
		/// Has no database name; seluser and selpin follow the login.
		/// </summary>
		[OperationContract]
		string GestRendas_ChangePin(string i_pp, string srv, string uid, string pwd, string seluser, string selpin);

		/// <summary>
		/// db is present here, unlike GestRendas_ChangePin.
		/// </summary>
		[OperationContract]
		string GestRendas_GetPassword(string i_pp, string srv, string db, string uid, string pwd, string seluser);

		/// <summary>
		/// Two server groups, the second marked _l, come before the user, device and version
		/// strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_Lock_KeepAlive(String sqlserver, String sqllogin, String sqlpwd, String sqldbname, String sqlserver_l, String sqllogin_l, String sqlpwd_l, String utilizador, String device_id, String appversion, String androidversion, String nome_utilizador, String pre_chave_locks);

		/// <summary>
		/// Has no connection strings, only chave and device_id.
		/// </summary>
		[OperationContract]
		string WeFatLine_Lock_Delete(string chave, string device_id);

		/// <summary>
		/// chave comes before utilizador and device_id.
		/// </summary>
		[OperationContract]
		string WeFatLine_Lock_Create(string s, string db, string u, string p, string chave, string utilizador, string device_id);

		/// <summary>
		/// utilizador is the only parameter.
		/// </summary>
		[OperationContract]
		string WeFatLine_Utilizador_IsAlive(string utilizador);

		/// <summary>
		/// db3_prefix follows the connection strings, as in most WeFatLine read operations.
		/// </summary>
		[OperationContract]
		string WeFatLine_CP_DadosProduto(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string codigo);

		/// <summary>
		/// codigoexato is an int, whereas GetAUtilListaProdutos uses a boolean.
		/// </summary>
		[OperationContract]
		string WeFatLine_CP_ListaProdutos(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string produto, string descricao, string listaarmazens, int codigoexato, string grupo, string familia, string subfamilia);

		/// <summary>
		/// The document is given by tipo, numero and data as strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_eInvoice_Grava(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string numprocesso, string tipo, string numero, string data);

		/// <summary>
		/// totaldoc is a decimal here.
		/// </summary>
		[OperationContract]
		string WeFatLine_eInvoice_Ini(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string numero, string data, string cliente, decimal totaldoc);

		/// <summary>
		/// preco and totaldigitado are decimals, while promocao_preco_valor is text.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Calcula_Valor_Combustiveis(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string cliente, string produto, string tabiva, decimal preco, decimal totaldigitado, string promocao_preco_valor);

		/// <summary>
		/// deixaencomendaemaberto is the only int. The six ISE reason keys go as strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_EncCli1_FechoDoc(string pp, string s, string db, string u, string p, string lic_s, string lic_u, string lic_p, String db3_prefix, string utilizador, string data, string numeroencomenda, string maquina, string refinterna, string obsgeral, string contribuinte, string cliente, string defere, string nome, string morada, string local, string codpostal, string pais, string chave_motivo_ise_1, string chave_motivo_ise_2, string chave_motivo_ise_3, string chave_motivo_ise_4, string chave_motivo_ise_5, string chave_motivo_ise_6, string codigo_morada, int deixaencomendaemaberto, string refnumeroencomenda_edi, string codigofornecedor_edi, string ean_facturar_edi);

		/// <summary>
		/// Only cliente and data follow utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_EncCli1_Fecho_Ini(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string cliente, string data);

		/// <summary>
		/// totaldocumento and valdescpp go as text here, although WeFatLine_Recibos_Fecho_Ini takes
		/// them as decimals. calculasemiva is an int.
		/// </summary>
		[OperationContract]
		string WeFatLine_Recibos_FechoDoc(string pp, string s, string db, string u, string p, string lic_s, string lic_u, string lic_p, String db3_prefix, string utilizador, string data, string tipo, string numero, string pagacomo, string totaldocumento, string valdescpp, string cobrador, string vendedor, string armazem, string obsextrato, string obsgerais, string contribuinte, string cliente, string defere, string nome, string morada, string local, string codpostal, string pais, string carga_armazem, string carga_armazemdescricao, string carga_localizacao, string carga_codpostal, string carga_rua, string carga_policia, string carga_morada, string carga_localidade, string carga_distrito, string carga_pais, string carga_expedicao, string carga_matricula, string descarga_armazem, string descarga_armazemdescricao, string descarga_localizacao, string descarga_codpostal, string descarga_rua, string descarga_policia, string descarga_morada, string descarga_localidade, string descarga_distrito, string descarga_pais, string descarga_entregaID, string data_inicio, string hora_inicio, string data_fim, string hora_fim, string data_recepcao, string data_entrega, string motivo_ise, string codigomorada, string sujeitopassivo, string tipo_descpp, int calculasemiva, string banco, string conta_banco, string tipo_banco, string pagacomo_banco, string aordem_banco, string emissao_banco, string obsgerais_banco, string listadocumentos);

		/// <summary>
		/// tipo, cliente, armazem and data follow utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_Recibos_PreparaDadosTransporte(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string cliente, string armazem, string data);

		/// <summary>
		/// totaldoc and valdescpp are decimals, unlike the text values of
		/// WeFatLine_Recibos_FechoDoc.
		/// </summary>
		[OperationContract]
		string WeFatLine_Recibos_Fecho_Ini(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string cliente, decimal totaldoc, decimal valdescpp);

		/// <summary>
		/// cliente is the only value after utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_Recibos_Documentos(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string cliente);

		/// <summary>
		/// listaAtrib is one string after the document key.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_LancaAtribs(string pp, string s, string db, string u, string p, string utilizador, string cliente, string tipo, string numero, string data, string listaAtrib);

		/// <summary>
		/// Both the current and new client are strings; ano and formcaption close the list.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_MudaCliente_Doc(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string newcliente, string ano, string formcaption);

		/// <summary>
		/// descfinalperc, descfinalval and totaldocumento are decimals here but text in
		/// WeFatLine_FaturaCli1_FechoDoc.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_GetTotais_Descontos_Fim(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string cliente, string armazem, string data, string lista_selfecha, decimal descfinalperc, decimal descfinalval, decimal totaldocumento);

		/// <summary>
		/// condpag is the only int. Every amount, date, address and EDI value goes as a string.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_FechoDoc(string pp, string s, string db, string u, string p, string lic_s, string lic_u, string lic_p, String db3_prefix, string utilizador, string tipo, string data, string numero, string pagacomo, int condpag, string cae, string contribuinte, string cliente, string defere, string nome, string morada, string local, string codpostal, string pais, string rgpd, string sujeitopassivo, string data_inicio, string hora_inicio, string data_fim, string hora_fim, string data_recepcao, string data_entrega, string descfinalperc, string descfinalval, string totaldocumento, string entregou, string troco, string obsextrato, string obsgeral, string carga_armazem, string carga_armazemdescricao, string carga_localizacao, string carga_codpostal, string carga_rua, string carga_policia, string carga_morada, string carga_localidade, string carga_distrito, string carga_pais, string carga_expedicao, string carga_matricula, string descarga_armazem, string descarga_armazemdescricao, string descarga_localizacao, string descarga_codpostal, string descarga_rua, string descarga_policia, string descarga_morada, string descarga_localidade, string descarga_distrito, string descarga_pais, string descarga_entregaID, string tipo_FS_Venda, string tipo_FS_Recibo, string chave_motivo_ise_1, string chave_motivo_ise_2, string chave_motivo_ise_3, string chave_motivo_ise_4, string chave_motivo_ise_5, string chave_motivo_ise_6, string codigo_morada, string tipo_desconto_final, string banco, string conta_banco, string tipo_banco, string pagacomo_banco, string aordem_banco, string emissao_banco, string obsgerais_banco, string textolivre1_edi, string textolivre2_edi, string textolivre3_edi, string textolivre4_edi, string textolivre5_edi, string referencia1_edi, string referencia2_edi, string referencia3_edi, string referencia4_edi, string referencia5_edi, string refnumeroencomenda_edi, string refnumerofactura_edi, string departamento_edi, string numeroavisoexpedicao_edi, string codigolocalentrega_edi, string codigopais_edi, string formapagamento_edi, string tipodesconto_edi, string tipopercentagem_edi, string cargalocal_edi, string cargadata_edi, string descargalocal_edi, string descargadata_edi, string codigofornecedor_edi, string ean_facturar_edi, string atribs_autofac);

		/// <summary>
		/// afectacli and dataref are strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_GetDocumentos_Atrib(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string afectacli, string cliente, string dataref);

		/// <summary>
		/// mensagem closes the list, after cliente.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_PedeAutorizacaoLimiteCredito(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string mensagem);

		/// <summary>
		/// chkpropoe is an int, and the save key is tiposave, numerosave, anosave.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Grava_MovProGuias(string pp, string s, string db, string u, string p, string utilizador, string lista, int chkpropoe, string tiposave, string numerosave, string anosave);

		/// <summary>
		/// The date range goes as two strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_GetDocumentos_Guias(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string numero, string ano, string cliente, string dataini, string datafim);

		/// <summary>
		/// tipo and cliente follow utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_GetMovPro_Guias(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string cliente);

		/// <summary>
		/// tiporetencao is the last value.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_AnulaRetencaoFonte(string pp, string s, string db, string u, string p, string utilizador, string armazem, string tipo, string data, string cliente, string tiporetencao);

		/// <summary>
		/// lstParamsControlaLimitsFS is one string after cliente.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Fecho_Ini(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string armazem, string tipo, string data, string cliente, string lstParamsControlaLimitsFS);

		/// <summary>
		/// The line is named by the int numregisto.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Ins_AlteraProduto(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, int numregisto);

		/// <summary>
		/// lista_selfecha closes the list.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_GetTotais(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string cliente, string armazem, string data, string lista_selfecha);

		/// <summary>
		/// Quantity, price and the three discounts all go as strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_TotaisLinha(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string produto, string quant, string preco, string d1, string d2, string d3, string tabiva);

		/// <summary>
		/// The date range and produto are strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_GetDocsRefDev(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string cliente, string dataini, string datafim, string produto);

		/// <summary>
		/// Uses db3_name, not db3_prefix. numregisto is the only int. Every value to validate goes
		/// as a string.
		/// </summary>
		[OperationContract]
		string WeFatLine_Validacoes(string pp, string s, string db, string u, string p, String db3_name, string titulo, string utilizador, string tipo, string numero, string armazem, string cliente, string data, string valordoc, string tipodev, string numerodev, string anodev, string produto, string quantidade, string preco, string d1, string d2, string d3, string lote, string unidade, string contribuinte, string pais, string guia_tipo_t, string guia_numero_t, string guia_ano_t, string opcoes_a_validar, string descfin, string promocaoprecovalor, string cae, string motise1, string motise2, string motise3, string motise4, string motise5, string motise6, string fs_tipofatura, string fs_tiporecibo, int numregisto, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento, string fornece, string numenc);

		/// <summary>
		/// Only the connection strings, db3_prefix and utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli0_Ini(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador);

		/// <summary>
		/// Most names match FenraTroGest.LancaLinhaMovProComCalc_WeFatLine, where numregisto 0
		/// posts a new line and a non-blank tipodev builds the return key from anodev, numerodev
		/// and tipodev. Here quantities, prices, discounts, rates and pallets travel as text.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Ins_GravaLinha(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, int numregisto, String tipomov, String cliente, String produto, String descricaoproduto, String armazem, string quantidade, string preco, string d1, string d2, string d3, string cub1, string cub2, string cub3, string quantcub, string quantconvert, String observacoes, String localizacao, String lote, String loteDataValidade, String loteDataFabrico, String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento, String fornecedor, String utilizador, String vendedor, String tabiva, string taxaiva, int ivaincluido, String unidadevenda, int produtoservicos, int produtodiversos, int clienteirs, string clienteirstaxa, String outunicod, string outuniquant, String strPvp, String produtoempromocao, string pcusto, string pcompra, int atualizacustospdiversos, string promocaoprecovalor, String saft_serialnumber, String udi, String codbarras_tipo, String codbarras_produto, String codbarras_numserie, String codbarras_datavalidade, String codbarras_numeronacional, string paletes, string pecas, String tipodev, String numerodev, String anodev, int marcapreco, int marcadesconto, int act_precos_lote, string listacomposicao, string fitofarmaceutico_aplicador, string medida, string factor, string Saft_Reason, int edi, string edi_quantidadeporembalagem, string edi_tipoembalagem, string edi_tipodesconto, string edi_tipopercentagem);

		/// <summary>
		/// produto and lote follow utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Ins_PrecoLote(string pp, string s, string db, string u, string p, string utilizador, string produto, string lote);

		/// <summary>
		/// codpromocao closes the list.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Ins_VerProduto(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string produto, string armazem, string cliente, string tipo, string data, string codpromocao);

		/// <summary>
		/// listaQty and motivo are both strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_LancaImportDocs(string pp, string s, string db, string u, string p, string utilizador, string armazem, string tipo, string numero, string data, string cliente, string listaQty, string motivo);

		/// <summary>
		/// origem is an int, and d1 to d3 go as text.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_LancaDescontos(string pp, string s, string db, string u, string p, string utilizador, int origem, string tipo, string numero, string ano, string numenc, string cliente, string d1, string d2, string d3);

		/// <summary>
		/// listaBonus is one string.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_LancaBonus(string pp, string s, string db, string u, string p, string utilizador, int origem, string tipo, string numero, string ano, string numenc, string cliente, string listaBonus);

		/// <summary>
		/// numencom comes before the tipo, numero, ano document key.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_GetBonus(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, int origem, string numencom, string tipo, string numero, string ano, string cliente, string pdataref);

		/// <summary>
		/// The line is named by identifica, which comes before utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Elimina_Prod(string pp, string s, string db, string u, string p, string identifica, string utilizador);

		/// <summary>
		/// ignoraavisos is a boolean.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_Elimina_Doc(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, bool ignoraavisos);

		/// <summary>
		/// cliente, armazem and data follow tipo.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli1_GetDoc(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string tipo, string cliente, string armazem, string data);

		/// <summary>
		/// Has no db3_prefix; tipo comes before armazem.
		/// </summary>
		[OperationContract]
		string WeFatLine_FaturaCli0_V1(string pp, string s, string db, string u, string p, string utilizador, string tipo, string armazem, string cliente, string data);

		/// <summary>
		/// sql_cmds is one string after db3_prefix.
		/// </summary>
		[OperationContract]
		string Get_SQL_Data_DB3(string pp, string s, string db, string u, string p, String db3_prefix, string sql_cmds);

		/// <summary>
		/// The reply is a DataSet, carried with its schema and rows as XML. There is no db3_prefix.
		/// </summary>
		[OperationContract]
		DataSet Get_SQL_Data_XML(string pp, string s, string db, string u, string p, string sql_cmds);

		/// <summary>
		/// The login comes before pre_chave_locks and the s_l/u_l/p_l group.
		/// </summary>
		[OperationContract]
		string WeFatLine_Login(string pp, string s, string db, string u, string p, string login, string password, string pre_chave_locks, string s_l, string u_l, string p_l, string device_id, string appversion, string androidversion);

		/// <summary>
		/// The query goes as the string SQL, and the reply is a string.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetStringFieldValue(string pp, string s, string db, string u, string p, string SQL);

		/// <summary>
		/// papel is a string and ignoraavisos a boolean.
		/// </summary>
		[OperationContract]
		string WeFatLine_VerificacoesImpressao(string pp, string s, string db, string u, string p, string utilizador, string tipo, string numero, string ano, string papel, bool ignoraavisos);

		/// <summary>
		/// createpdf, filltables, impsaldoper, excvendapronto and directprinter are booleans.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetDadosExtracto(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, bool createpdf, bool filltables, string cliente, string dataini, string datafim, bool impsaldoper, bool excvendapronto, string printername, bool directprinter);

		/// <summary>
		/// createpdf, filltables, somovsutil and directprinter are booleans.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetDadosDiario(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, bool createpdf, bool filltables, string tipo, string dataini, string datafim, bool somovsutil, string printername, bool directprinter);

		/// <summary>
		/// decimais is an int, but the reply is a string.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetDecimalFieldValue(string pp, string s, string db, string u, string p, string SQL, int decimais);

		/// <summary>
		/// The reply is a decimal (xs:decimal) despite the operation's name.
		/// </summary>
		[OperationContract]
		decimal WeFatLine_GetIntFieldlValue(string pp, string s, string db, string u, string p, string SQL);

		/// <summary>
		/// tipo and cliente follow db3_prefix.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetDadosPrintDialog(string pp, string s, string db, string u, string p, String db3_prefix, string tipo, string cliente);

		/// <summary>
		/// directprinter and sendmail are booleans, while cambio goes as text.
		/// </summary>
		[OperationContract]
		string WeFatLine_PrintPDFDoc(string pp, string s, string db, string u, string p, string utilizador, string tipo, string numero, string data, string cliente, string papel, string printername, bool directprinter, bool sendmail, string cambio);

		/// <summary>
		/// pp is the only parameter.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetPrinters(string pp);

		/// <summary>
		/// somovsutil and the three print booleans sit among string filters.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetDadosPrestaContas(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, bool createpdf, bool filltables, string grupo, string familia, string subfamilia, string dataini, string datafim, bool somovsutil, string printername, bool directprinter);

		/// <summary>
		/// Only the connection strings, db3_prefix and utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetDadosTouchBase(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador);

		/// <summary>
		/// Has no db3_prefix.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetEstadoCliDiv(string pp, string s, string db, string u, string p, string utilizador);

		/// <summary>
		/// Replies with a DataSet carried as XML.
		/// </summary>
		[OperationContract]
		DataSet WeFatLine_Touch_TpEntTpMov(string pp, string s, string db, string u, string p, string clisel, string tiposel);

		/// <summary>
		/// Same parameters as WeFatLine_FaturaCli1_Ins_GravaLinha up to Saft_Reason, without the
		/// edi values. The reply is a DataSet rather than a string.
		/// </summary>
		[OperationContract]
		DataSet WeFatLine_FtTouch_GravaLinha(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, int numregisto, String tipomov, String cliente, String produto, String descricaoproduto, String armazem, string quantidade, string preco, string d1, string d2, string d3, string cub1, string cub2, string cub3, string quantcub, string quantconvert, String observacoes, String localizacao, String lote, String loteDataValidade, String loteDataFabrico, String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento, String fornecedor, String utilizador, String vendedor, String tabiva, string taxaiva, int ivaincluido, String unidadevenda, int produtoservicos, int produtodiversos, int clienteirs, string clienteirstaxa, String outunicod, string outuniquant, String strPvp, String produtoempromocao, string pcusto, string pcompra, int atualizacustospdiversos, string promocaoprecovalor, String saft_serialnumber, String udi, String codbarras_tipo, String codbarras_produto, String codbarras_numserie, String codbarras_datavalidade, String codbarras_numeronacional, string paletes, string pecas, String tipodev, String numerodev, String anodev, int marcapreco, int marcadesconto, int act_precos_lote, string listacomposicao, string fitofarmaceutico_aplicador, string medida, string factor, string Saft_Reason);

		/// <summary>
		/// tabpatamar, tabsubpatamar, their selections and ziplistaprodimg are all strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_FtTouch_GetDadosProdutos(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string cliente, String tabpatamar, string tabpatamarsel, string tabsubpatamar, string tabsubpatamarsel, string ziplistaprodimg, string armazem, string tipo);

		/// <summary>
		/// ziplistaprodimg closes the list.
		/// </summary>
		[OperationContract]
		string WeFatLine_FtTouch_GetDocAberto(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string cliente, string tipo, string ziplistaprodimg);

		/// <summary>
		/// The name starts We_FatLine, so clients must call it with that underscore. quant_inc is
		/// an int.
		/// </summary>
		[OperationContract]
		DataSet We_FatLine_FtTouch_IncrementaQuant(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string identifica, int quant_inc);

		/// <summary>
		/// Replies with a DataSet, while WeFatLine_FaturaCli1_Elimina_Prod replies with a string.
		/// </summary>
		[OperationContract]
		DataSet WeFatLine_FtTouch_EliminaLinha(string pp, string s, string db, string u, string p, string identifica, string utilizador, bool ignoraavisos);

		/// <summary>
		/// Replies with a DataSet.
		/// </summary>
		[OperationContract]
		DataSet WeFatLine_FtTouch_GetTiposConsulta(string pp, string s, string db, string u, string p, string utilizador);

		/// <summary>
		/// tipoft and tipogerar follow cliente.
		/// </summary>
		[OperationContract]
		string WeFatLine_FtTouch_GeraTalao(string pp, string s, string db, string u, string p, string sl, string ul, string pl, string utilizador, string cliente, string tipoft, string tipogerar);

		/// <summary>
		/// somovsutilact and the print booleans sit among string filters.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetDadosHistMovProCli(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, bool createpdf, bool filltables, string cliente, string produto, string dataini, string datafim, bool somovsutilact, string printername, bool directprinter);

		/// <summary>
		/// nrSelFecha and selFecha are ints, and the name starts We_FatLine.
		/// </summary>
		[OperationContract]
		DataSet We_FatLine_FtTouch_SelecFecha(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, int nrSelFecha, int selFecha);

		/// <summary>
		/// Void yet request-reply, so faults still reach the client.
		/// </summary>
		[OperationContract]
		void WeFatLine_DocAberto_RepoeQuant(string pp, string s, string db, string u, string p, string tipo, string cliente, string utilizador);

		/// <summary>
		/// Replies with a DataSet, and its four fields are strings.
		/// </summary>
		[OperationContract]
		DataSet WeFatLine_CriaCodPostal(string pp, string s, string db, string u, string p, string utilizador, string codigo, string descricao, string rua, string distrito);

		/// <summary>
		/// Replies with a DataSet and has no db3_prefix or lista_selfecha, unlike
		/// WeFatLine_FaturaCli1_GetTotais.
		/// </summary>
		[OperationContract]
		DataSet WeFatLine_GetTotaisDS(string pp, string s, string db, string u, string p, string utilizador, string tipo, string cliente, string data, string armazem);

		/// <summary>
		/// datapedido is text.
		/// </summary>
		[OperationContract]
		string WeFatLine_EncCli1_Ini(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string cliente, string numenc, string datapedido);

		/// <summary>
		/// numregisto is the only int.
		/// </summary>
		[OperationContract]
		string WeFatLine_EncCli1_Ins_VerProduto(string pp, string s, string db, string u, string p, String db3_prefix, string utilizador, string produto, string armazem, string cliente, string data, string numenc, int numregisto);

		/// <summary>
		/// Same parameter list as CheckSrv_GetNomeEmpresa.
		/// </summary>
		[OperationContract]
		string WeFatLine_CheckSrv_GetNomeEmpresa(string sqlServer, string dbName, string uid, string pwd);

		/// <summary>
		/// Same parameter list as GetListaActualizacoes.
		/// </summary>
		[OperationContract]
		string WeFatLine_GetListaActualizacoes(String sqlServer, String dbName, String uid, String pwd, String packagename, String packageversion);

		/// <summary>
		/// pro and arm follow utilizador.
		/// </summary>
		[OperationContract]
		string WeFatLine_EncCli1_Ins_GetExistArmProduto(string sqlServer, string dbName, string uid, string pwd, string utilizador, string pro, string arm);

		/// <summary>
		/// precofixo is the only int besides pp. Quantities, prices and discounts go as strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_EncCli1_Ins_GravaLinha(int pp, String sqlServer, String dbName, String uid, String pwd, String ls, String lu, String lp, int numregisto, string numenc, string dataenc, string dataentrega, string cliente, string produto, string descricaoproduto, string armazem, string quantidade, string preco, int precofixo, string d1, string d2, string d3, string cub1, string cub2, string cub3, string quantcub, string quantconvert, string paletes, string pecas, string numobra, string departamento, string observacoes, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento, string fornecedor, String utilizador, String vendedor, String tabiva, string taxaiva, String unidadevenda, String strPvp, String promocaoprecovalor, String listacomposicao);

		/// <summary>
		/// numRegisto is an int, while numEnc is a string.
		/// </summary>
		[OperationContract]
		string WeFatLine_EncCli1_EliminaLinha(int pp, String sqlServer, String dbName, String uid, String pwd, string utilizador, string numEnc, int numRegisto);

		/// <summary>
		/// filename, codigo, modo and cliTemplate are strings.
		/// </summary>
		[OperationContract]
		string WeFatLine_CriaCli(int pp, String sqlServer, String dbName, String uid, String pwd, string utilizador, string filename, string codigo, string modo, string cliTemplate);
	}
}
