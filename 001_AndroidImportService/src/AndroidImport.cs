/*
 * Implements the Android import web service. Most operations build a fresh worker object per call
 * (cAUtil, cWEncoMovel, CWeFatLine, cMobilVet and others) and return its string or DataSet
 * unchanged; the WeFatLine wrappers first decrypt incoming passwords with MainMod.BlowfishDecrypt
 * keyed by MainMod.assembly. Errors are mostly reported in the returned string, which then starts
 * with "exp_", rather than thrown. The logic in this class covers electronic-payment calls guarded
 * by two alternative license checks, a per-terminal license pool in MainMod's static lists that
 * timers prune every 30 seconds, lock keep-alive over MainMod.dic_locks, chunked file upload and
 * download mapped through CaminhoServidor or CaminhoActualizacao, and stored key components
 * returned re-encrypted with Blowfish. A pooled license must be refreshed through WELIC_LicCheckIn
 * or VLIC_LicCheckIn within MainMod.Timeout_Licencas_Segs, or a timer releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Mail;

using System.Data;
using System.Data.SQLite;
using System.Text.RegularExpressions;

using System.Threading;
using System.ServiceModel;

namespace AndroidImportService
{
	/// <summary>
	/// Implements the IAndroidImport contract. The only instance fields are two pruning timers and
	/// the license objects used last. The license pools are MainMod's static lists, so every
	/// instance reads, adds to and prunes the same entries. Each instance that calls an init method
	/// starts its own timer over those shared lists.
	/// </summary>
	public class AndroidImport : IAndroidImport
	{
		/// <summary>
		/// Created on the first WELIC_Init or WELIC_Init_App call of this instance and started with
		/// a 30-second interval. Its Elapsed handler removes stale entries from
		/// MainMod.m_listaLics.
		/// </summary>
		private System.Timers.Timer tmrCheckLics = null;
		/// <summary>
		/// Same role as tmrCheckLics, but created by VLIC_Init and pruning
		/// MainMod.m_listaLics_Verba instead.
		/// </summary>
		private System.Timers.Timer tmrCheckLicsVerba = null;

		/// <summary>
		/// Holds the FenraTroLic chosen by the latest WELIC_Init or WELIC_Init_App. That is the
		/// pooled object for the terminal when one exists, otherwise a new one, which joins the
		/// pool only if its initialisation returns a positive value.
		/// </summary>
		FenraTroLic weurolic;
		/// <summary>
		/// Holds the CVerbaLic chosen by the latest VLIC_Init. It is picked and pooled by the same
		/// rules as weurolic, but against MainMod.m_listaLics_Verba.
		/// </summary>
		CVerbaLic verbalic;

		#region Propriedades / Variáveis
		#endregion
		#region ServiceVersion
		/// <summary>
		/// Returns a fixed stamp in yyyyMMdd form. The same text goes to GetListaActualizacoes, to
		/// every CLock built by the lock methods and to WeFatLine_Login, so changing it changes the
		/// service version those calls receive.
		/// </summary>
		public String ServiceVersion()
		{
			// yyyyMMdd
			return "20260226";
		}
		#endregion

		#region AUTIL - REAPRO CONTOLADA
		/// <summary>
		/// Each method in this group builds a fresh CQRecPoc and returns its string unchanged, so
		/// no CQRecPoc instance state carries between calls. i_ser, i_l and i_p are forwarded in
		/// the same order by all four methods.
		/// </summary>
		public string GetPostosOnline_QRecPoc(String i_ser, String i_l, String i_p)
		{ return new CQRecPoc().GetPostosOnline_QRecPoc(i_ser, i_l, i_p); }

		/// <summary>
		/// Same credential triple plus the posto to check. The format of the answer is decided
		/// entirely by CQRecPoc.
		/// </summary>
		public string CheckPostoOnline_QRecPoc(String i_ser, String i_l, String i_p, String i_posto)
		{ return new CQRecPoc().CheckPostoOnline_QRecPoc(i_ser, i_l, i_p, i_posto); }

		/// <summary>
		/// Forwards the scanned qr_data text as received. No parsing or validation happens at this
		/// layer.
		/// </summary>
		public string RegistaRecolha_QRecPoc(String i_ser, String i_l, String i_p, String i_posto, String qr_data)
		{ return new CQRecPoc().RegistaRecolha_QRecPoc(i_ser, i_l, i_p, i_posto, qr_data); }

		/// <summary>
		/// Takes the database name as its first argument, ahead of the credentials, unlike the
		/// other three methods of the group.
		/// </summary>
		public string IntegraRecolhasOffline_QRecPoc(string dbname, String i_ser, String i_l, String i_p)
		{ return new CQRecPoc().IntegraRecolhasOffline_QRecPoc(dbname, i_ser, i_l, i_p); }
		#endregion

		#region AV - VENDEDORES
		/// <summary>
		/// Builds a new cAVVendedor per call and passes the image flag, the two size limits and the
		/// app and Android versions straight through. i_pp is a string here, while
		/// AVVendedor_DeviceToSQL takes its pp as an int.
		/// </summary>
		public string SQLToSQLite_AVVendedor(string i_pp, string i_ser, string i_db, string i_l, string i_p, string vendedor, string deviceid, int img, int imgSize, int ftSize, string appversion, string androidversion)
		{ return new cAVVendedor().SQLToSQLite(i_pp, i_ser, i_db, i_l, i_p, vendedor, deviceid, img, imgSize, ftSize, appversion, androidversion); }

		/// <summary>
		/// Variant that receives dbvendasname instead of the image options and version strings.
		/// Everything else goes unchanged to cAVVendedor.SQLToSQLite_Reforco.
		/// </summary>
		public string SQLToSQLite_AVVendedor_Reforco(string i_pp, string i_ser, string i_db, string i_l, string i_p, string vendedor, string deviceid, string dbvendasname)
		{ return new cAVVendedor().SQLToSQLite_Reforco(i_pp, i_ser, i_db, i_l, i_p, vendedor, deviceid, dbvendasname); }

		/// <summary>
		/// Verifica best efforts se pode importar
		/// </summary>
		/// <param name="s"></param>
		/// <param name="db"></param>
		/// <param name="u"></param>
		/// <param name="p"></param>
		/// <param name="vendedor"></param>
		/// <returns></returns>
		public string AVVendedor_PodeImportar(string s, string db, string u, string p, string vendedor, string deviceid)
		{ return new cAVVendedor().PodeImportar(s, db, u, p, vendedor, deviceid); }

		/// <summary>
		/// Upload direction of the same group. The device database is named only by db_filename, so
		/// no bytes travel with this call, and the assembly text is forwarded as given.
		/// </summary>
		public string AVVendedor_DeviceToSQL(int pp, string assembly, string s, string db, string u, string p, string db_filename, string vendedor, string deviceid)
		{ return new cAVVendedor().DeviceToSQL(pp, assembly, s, db, u, p, db_filename, vendedor, deviceid); }
		#endregion

		#region ALUGUER SERVICOS
		/// <summary>
		/// Every method of this group builds a new cAluSer and returns its string unchanged.
		/// PrepareDB and CheckPedidos also carry a second credential triple (licSrv, licUid,
		/// licPwd), separate from the s, db, u, p database login.
		/// </summary>
		public string AluSer_PrepareDB(String pp, String s, String db, String u, String p, String tec, String licSrv, String licUid, String licPwd)
		{ return new cAluSer().PrepareDB(pp, s, db, u, p, tec, licSrv, licUid, licPwd); }

		/// <summary>
		/// Adds the technician and the equipment id to the PrepareDB arguments. The meaning of the
		/// returned text is defined by cAluSer.CheckPedidos.
		/// </summary>
		public string AluSer_CheckPedidos(String pp, String s, String db, String u, String p, String tec, String idequip, String licSrv, String licUid, String licPwd)
		{ return new cAluSer().CheckPedidos(pp, s, db, u, p, tec, idequip, licSrv, licUid, licPwd); }

		/// <summary>
		/// numregisto stays a string. No conversion or check happens before cAluSer receives it.
		/// </summary>
		public string AluSer_SetPedidoRead(String pp, String s, String db, String u, String p, String tec, String idequip, String numregisto)
		{ return new cAluSer().SetPedidoRead(pp, s, db, u, p, tec, idequip, numregisto); }

		/// <summary>
		/// field selects which date is set, and dt, hr and interv are passed as text, so any format
		/// rules live in cAluSer.SetDatasPedido.
		/// </summary>
		public string AluSer_SetDatasPedido(String pp, String s, String db, String u, String p, String field, String numregisto, String dt, String hr, String interv)
		{ return new cAluSer().SetDatasPedido(pp, s, db, u, p, field, numregisto, dt, hr, interv); }

		/// <summary>
		/// listapro and AssemblyKeyp are forwarded unchanged, together with the movement type and
		/// the semprec flag.
		/// </summary>
		public string AluSer_GeraGTR(String pp, String s, String db, String u, String p, String tipomov, String semprec, String numprocesso, String listapro, String AssemblyKeyp)
		{ return new cAluSer().GeraGTR(pp, s, db, u, p, tipomov, semprec, numprocesso, listapro, AssemblyKeyp); }

		/// <summary>
		/// Latitude and longitude arrive as strings and reach cAluSer without numeric parsing.
		/// </summary>
		public string AluSer_UpdateGPSPolo(String pp, String s, String db, String u, String p, String Polo, String Lat, String Lon)
		{ return new cAluSer().UpdateGPSPolo(pp, s, db, u, p, Polo, Lat, Lon); }

		/// <summary>
		/// Only the request number and the technician are added to the database login.
		/// </summary>
		public string AluSer_CheckPedidoEliminado(String pp, String s, String db, String u, String p, String NumRegistoPedido, string Tecnico)
		{ return new cAluSer().CheckPedidoEliminado(pp, s, db, u, p, NumRegistoPedido, Tecnico); }
		#endregion

		#region TORDAREX VENDEDORES
		/// <summary>
		/// Each method of this group builds a new cWEncoMovel per call. This overload names the
		/// device database only by db_filename, and also forwards a license credential triple and
		/// the assembly text.
		/// </summary>
		public string WEncoMovel_DeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, int DiasHistObjectivos, string db_filename, string licSrv, string licUid, string licPwd, string assembly)
		{ return new cWEncoMovel().WEncoMovel_DeviceToSQL(pp, Vendedor, s, db, u, p, DiasHistObjectivos, db_filename, licSrv, licUid, licPwd, assembly); }

		/// <summary>
		/// Inventory counterpart of WEncoMovel_DeviceToSQL. It has no DiasHistObjectivos or
		/// assembly argument.
		/// </summary>
		public string WEncoMovelInv_DeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, string db_filename, string licSrv, string licUid, string licPwd)
		{ return new cWEncoMovel().WEncoMovelInv_DeviceToSQL(pp, Vendedor, s, db, u, p, db_filename, licSrv, licUid, licPwd); }

		/// <summary>
		/// Unlike WEncoMovel_DeviceToSQL, the device database travels inside the call. It comes as
		/// the db_data byte array, handed to cWEncoMovel together with its file name.
		/// </summary>
		public string DeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, int DiasHistObjectivos, string db_filename, byte[] db_data, string licSrv, string licUid, string licPwd)
		{ return new cWEncoMovel().DeviceToSQL(pp, Vendedor, s, db, u, p, DiasHistObjectivos, db_filename, db_data, licSrv, licUid, licPwd); }

		/// <summary>
		/// Inventory variant that also carries the database bytes in db_data.
		/// </summary>
		public string DeviceToSQLInv(int pp, string Vendedor, string s, string db, string u, string p, string db_filename, byte[] db_data, string licSrv, string licUid, string licPwd)
		{ return new cWEncoMovel().DeviceToSQLInv(pp, Vendedor, s, db, u, p, db_filename, db_data, licSrv, licUid, licPwd); }

		/// <summary>
		/// Download direction: returns whatever cWEncoMovel.SQLToSQLite_WEncoMovelInv produces for
		/// the seller and cecnVend.
		/// </summary>
		public string SQLToSQLite_WEncoMovelInv(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p)
		{ return new cWEncoMovel().SQLToSQLite_WEncoMovelInv(i_pp, Vendedor, cecnVend, i_ser, i_db, i_l, i_p); }

		/// <summary>
		/// Image download for a seller. The shape of the returned string is set by cWEncoMovel.
		/// </summary>
		public string SQLToDeviceImg(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
		{ return new cWEncoMovel().SQLToDeviceImg(pp, Vendedor, cecnVend, s, db, u, p); }

		public string SQLToDevice(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
		{ return new cWEncoMovel().SQLToDevice(pp, Vendedor, cecnVend, s, db, u, p); }

		/// <summary>
		/// Returns an array of ListaEmpresas rather than a string, so its result is structured by
		/// the contract itself.
		/// </summary>
		public ListaEmpresas[] EmpresasWelraNorToVerba()
		{ return new cWEncoMovel().EmpresasWelraNorToVerba(); }

		public string DadosEmpresaToVerba(string pp, string ContCli, string SupplierID)
		{ return new cWEncoMovel().DadosEmpresaToVerba(pp, ContCli, SupplierID); }

		/// <summary>
		/// Shares the pp, ContCli and SupplierID triple with DadosEmpresaToVerba, and its worker is
		/// built the same way.
		/// </summary>
		public string SQLToVerba(string pp, string ContCli, string SupplierID)
		{ return new cWEncoMovel().SQLToVerba(pp, ContCli, SupplierID); }

		public string SQLToDeviceInv(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
		{ return new cWEncoMovel().SQLToDeviceInv(pp, Vendedor, cecnVend, s, db, u, p); }

		/// <summary>
		/// Returns an int from cWEncoMovel. The SQL login comes in a different order here (server,
		/// login, password, database) from the other methods of this group.
		/// </summary>
		public int TemRecibosPorProcessar(string SQLServer, string SQLLogin, string SQLPwd, string SQLDBName, string vendedor, string codecn_vend, string codecn_forn)
		{ return new cWEncoMovel().TemRecibosPorProcessar(SQLServer, SQLLogin, SQLPwd, SQLDBName, vendedor, codecn_vend, codecn_forn); }

		/// <summary>
		/// Image-database counterpart of SQLToSQLite_WEncoMovel, without the license and version
		/// arguments.
		/// </summary>
		public string SQLToSQLite_WEncoMovelImg(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p)
		{ return new cWEncoMovel().SQLToSQLite_WEncoMovelImg(i_pp, Vendedor, cecnVend, i_ser, i_db, i_l, i_p); }

		/// <summary>
		/// Besides the database login, forwards the device id, a license triple and the app and
		/// Android versions, in that order.
		/// </summary>
		public string SQLToSQLite_WEncoMovel(
			string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db,
			string i_l, string i_p,
			// ZIP LICS
			string devid,
			string ilic_s, string ilic_l, string ilic_p,
			string appversion, string androidversion
		)
		{ return new cWEncoMovel().SQLToSQLite_WEncoMovel(i_pp, Vendedor, cecnVend, i_ser, i_db, i_l, i_p, devid, ilic_s, ilic_l, ilic_p, appversion, androidversion); }
		#endregion

		#region AW
		/// <summary>
		/// Each AW method builds a new CAWGestPesa per call. The methods that take nemb or npal
		/// forward those identifiers as text without checking them.
		/// </summary>
		public string SQLToSQLite_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p)
		{ return new CAWGestPesa().SQLToSQLite_AWGestPesa(i_pp, i_ser, i_db, i_l, i_p); }

		public string DadosEmbalagens_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string nemb)
		{ return new CAWGestPesa().DadosEmbalagens_AWGestPesa(i_pp, i_ser, i_db, i_l, i_p, nemb); }

		public string PaletesDisponiveis_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p)
		{ return new CAWGestPesa().PaletesDisponiveis_AWGestPesa(i_pp, i_ser, i_db, i_l, i_p); }

		/// <summary>
		/// Takes both the pallet number and the package number. Any rule linking them is enforced
		/// inside CAWGestPesa.
		/// </summary>
		public string MontaPalete_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string npal, string nemb)
		{ return new CAWGestPesa().MontaPalete_AWGestPesa(i_pp, i_ser, i_db, i_l, i_p, npal, nemb); }

		public string QuantidadesPalete_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string npal)
		{ return new CAWGestPesa().QuantidadesPalete_AWGestPesa(i_pp, i_ser, i_db, i_l, i_p, npal); }
		#endregion

		#region AGLeitura
		/// <summary>
		/// Gera uma base de dados no device a partir de dados no sql server remoto
		/// que serão para utilização db3
		/// </summary>
		/// <param name="i_pp"></param>
		/// <param name="i_ser"></param>
		/// <param name="i_db"></param>
		/// <param name="i_l"></param>
		/// <param name="i_p"></param>
		/// <returns></returns>
		public string SQLToSQLite_AGLeitura(string i_pp, string i_ser, string i_db, string i_l, string i_p, string i_ls, string i_lu, string i_lp, int i_numdiashist, string i_util)
		{ return new CAGLeitura().SQLToSQLite_AGLeitura(i_pp, i_ser, i_db, i_l, i_p, i_ls, i_lu, i_lp, i_numdiashist, i_util); }

		/// <summary>
		/// Upload direction for AGLeitura. The device database arrives as db_data bytes, and a
		/// license triple follows the utilizador argument.
		/// </summary>
		public string DeviceTOSQL_AGLeitura(string pp, string s, string db, string u, string p, string db_filename, byte[] db_data, string utilizador, string i_ls, string i_lu, string i_lp)
		{ return new CAGLeitura().DeviceTOSQL_AGLeitura(pp, s, db, u, p, db_filename, db_data, utilizador, i_ls, i_lu, i_lp); }
		#endregion

		#region AUtil
		/// <summary>
		/// Forwards pp as an int, together with a license triple, the device id and the device
		/// database file name. No bytes are carried in this call.
		/// </summary>
		public string Autil_ContagemExistencias2SQL(int pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename, string utilizador)
		{ return new cAUtil().Autil_ContagemExistencias2SQL(pp, s, db, u, p, ls, lu, lp, did, db_filename, utilizador); }

		/// <summary>
		/// Download direction of the stock count. The five listing filters at the end are passed
		/// through as text for cAUtil to apply.
		/// </summary>
		public string AUTIL_ContagemExistencias2Dev(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			string sl, string ul, string pl, /*credenciais da licença*/
			string utilizador, string deviceid,
			// listagem.
			string fornecedor, string grupo, string fam, string subfam, string situacao
		)
		{ return new cAUtil().AUTIL_ContagemExistencias2Dev(i_pp, i_ser, i_db, i_l, i_p, sl, ul, pl, utilizador, deviceid, fornecedor, grupo, fam, subfam, situacao); }
		#endregion

		#region AUtil Obras New
		/// <summary>
		/// Each method of the AUtil groups builds a new cAUtil, cAUtil_Mar or cAUtil_Alv per call
		/// and returns its string unchanged. None of them decrypts the password it receives; only
		/// the WeFatLine methods further down do that.
		/// </summary>
		public string AUTIL_CheckCliente(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String cliente
		)
		{ return new cAUtil().AUTIL_CheckCliente(s, db, u, p, sl, ul, pl, cliente); }

		/// <summary>
		/// Takes only the database login and the identifier to look up, with no license triple.
		/// </summary>
		public string AUtil_Obras_RegistoExistente(String s, String db, String u, String p,
		// registo a verificar
		String identifica
	)
		{ return new cAUtil().AUtil_Obras_RegistoExistente(s, db, u, p, identifica); }

		/// <summary>
		/// Same shape as AUtil_Obras_RegistoExistente, keyed by numobra instead of identifica.
		/// </summary>
		public string AUtil_Obras_IsEncerrada(String s, String db, String u, String p,
		// registo a verificar
		String numobra
	)
		{ return new cAUtil().AUtil_Obras_IsEncerrada(s, db, u, p, numobra); }

		/// <summary>
		/// Carries the device database bytes in db_data, together with the license triple, the user
		/// and identifica.
		/// </summary>
		public string AUtil_Obras_Mov_Ins_OL_Grava(
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
												String utilizador, String identifica
		)
		{ return new cAUtil().AUtil_Obras_Mov_Ins_OL_Grava(s, db, u, p, db_filename, db_data, sl, ul, pl, utilizador, identifica); }

		/// <summary>
		/// Here pp comes last, after id, while other methods of the group put it first.
		/// </summary>
		public string AUTIL_Obras_Mov_DelLin_OL(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String numobra, String utilizador, String id, int pp
		)
		{ return new cAUtil().AUTIL_Obras_Mov_DelLin_OL(s, db, u, p, sl, ul, pl, numobra, utilizador, id, pp); }

		/// <summary>
		/// Adds a single product line to a work order. Date and warehouse go through as text, so
		/// their format rules live in cAUtil.
		/// </summary>
		public string AUTIL_Obras_Mov_Ins1_OL(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String produto, String numobra, String utilizador, String vendedor, String data, String armazem, String identifica
		)
		{ return new cAUtil().AUTIL_Obras_Mov_Ins1_OL(s, db, u, p, sl, ul, pl, produto, numobra, utilizador, vendedor, data, armazem, identifica); }

		/// <summary>
		/// Same layout as AUTIL_Obras_Mov_Ins1_OL without the product, date and warehouse fields.
		/// </summary>
		public string AUTIL_Obras_Mov_Ins_OL(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String numobra, String utilizador, String vendedor, String identifica
		)
		{ return new cAUtil().AUTIL_Obras_Mov_Ins_OL(s, db, u, p, sl, ul, pl, numobra, utilizador, vendedor, identifica); }

		public string AUTIL_Obras_Mov_OL(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String numobra, String utilizador, String vendedor
		)
		{ return new cAUtil().AUTIL_Obras_Mov_OL(s, db, u, p, sl, ul, pl, numobra, utilizador, vendedor); }

		/// <summary>
		/// pp sits between the license triple and the work-order values in this signature.
		/// </summary>
		public string AUTIL_Obras_OL_Del(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			int pp,
			// variaveis
			String numobra, String utilizador
		)
		{ return new cAUtil().AUTIL_Obras_OL_Del(s, db, u, p, sl, ul, pl, pp, numobra, utilizador); }

		/// <summary>
		/// Forwards the whole work-order form as text, except aguardarrequisicao, which is an int.
		/// modo is forwarded with the rest.
		/// </summary>
		public string AUTIL_Obras_Adicionar_OL_Gravar(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String modo, String numobra, String descricao, String datainicio, String horainicio, String dataprevista, String horaprevista, String vendedor, String tipoobra, String maquina, String maquinaano, String observacoes,
			String cliente, String desccliente, String utilizador, String numrequisicao, int aguardarrequisicao, String estadoobra, String responsavel
		)
		{ return new cAUtil().AUTIL_Obras_Adicionar_OL_Gravar(s, db, u, p, sl, ul, pl, modo, numobra, descricao, datainicio, horainicio, dataprevista, horaprevista, vendedor, tipoobra, maquina, maquinaano, observacoes, cliente, desccliente, utilizador, numrequisicao, aguardarrequisicao, estadoobra, responsavel); }

		/// <summary>
		/// This method and the two listing methods below share the database login, the license
		/// triple, utilizador and vendedor.
		/// </summary>
		public string AUTIL_Obras_Adicionar_OL0(String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
									String utilizador, String vendedor)
		{ return new cAUtil().AUTIL_Obras_Adicionar_OL0(s, db, u, p, sl, ul, pl, utilizador, vendedor); }

		public string AUTIL_Obras_Mov_OL1(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String utilizador, String vendedor
		)
		{ return new cAUtil().AUTIL_Obras_Mov_OL1(s, db, u, p, sl, ul, pl, utilizador, vendedor); }



		public string AUTIL_Obras_OL(String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
									String utilizador, String vendedor)
		{ return new cAUtil().AUTIL_Obras_OL(s, db, u, p, sl, ul, pl, utilizador, vendedor); }



		#endregion

		#region AUtil New
		/// <summary>
		/// umasoapenas is an int flag forwarded as is, and ultnumobra is text. The device database
		/// arrives as db_data bytes.
		/// </summary>
		public string AUtil_Obras_SendObras(
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String utilizador, String ultnumobra, int umasoapenas
		)
		{ return new cAUtil().AUtil_Obras_SendObras(s, db, u, p, db_filename, db_data, sl, ul, pl, utilizador, ultnumobra, umasoapenas); }

		/// <summary>
		/// Takes only the database login.
		/// </summary>
		public string AUtil_Obras_Sync0(String sqlServer, String dbName, String uid, String pwd)
		{ return new cAUtil().AUtil_Obras_Sync0(sqlServer, dbName, uid, pwd); }

		/// <summary>
		/// UserCheckIn, UnlockUser and LockUser share one signature. Which state change each makes
		/// is decided in cAUtil.
		/// </summary>
		public string AUtil_OL_UserCheckIn(
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
			String utilizador
		)
		{ return new cAUtil().AUtil_OL_UserCheckIn(sqlServer, dbName, uid, pwd, utilizador); }

		public string AUtil_OL_UnlockUser(String sqlServer, String dbName, String uid, String pwd,
												String utilizador)
		{ return new cAUtil().AUtil_OL_UnlockUser(sqlServer, dbName, uid, pwd, utilizador); }

		public string AUtil_OL_LockUser(String sqlServer, String dbName, String uid, String pwd,
											String utilizador)
		{ return new cAUtil().AUtil_OL_LockUser(sqlServer, dbName, uid, pwd, utilizador); }

		/// <summary>
		/// Takes only the database login, with no user argument. The text returned is the warehouse
		/// answer built by cAUtil.
		/// </summary>
		public string AUtil_OL_Armazens(String sqlServer, String dbName, String uid, String pwd)
		{ return new cAUtil().AUtil_OL_Armazens(sqlServer, dbName, uid, pwd); }

		/// <summary>
		/// Deletes at document level, using cliente and tipo. The line-level counterpart is
		/// AUtil_OL_RecolhaDocCli_DelLin.
		/// </summary>
		public string AUtil_OL_RecolhaDocCli_DelDoc(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/

			String utilizador,
			String cliente, String tipo
		)
		{ return new cAUtil().AUtil_OL_RecolhaDocCli_DelDoc(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, utilizador, cliente, tipo); }

		/// <summary>
		/// Removes a single line named by identifica, under the same pp, login and license layout
		/// as the document delete.
		/// </summary>
		public string AUtil_OL_RecolhaDocCli_DelLin(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
							   String utilizador, String identifica
		)
		{ return new cAUtil().AUtil_OL_RecolhaDocCli_DelLin(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, utilizador, identifica); }

		/// <summary>
		/// Takes no license triple and no pp. The document is named by tipo and cliente for the
		/// given user.
		/// </summary>
		public string AUtil_OL_RecolhaDocCli_Editar(String sqlServer, String dbName, String uid, String pwd, String tipo, String cliente, String utilizador)
		{ return new cAUtil().AUtil_OL_RecolhaDocCli_Editar(sqlServer, dbName, uid, pwd, tipo, cliente, utilizador); }

		/// <summary>
		/// Apenas aglomera a componente na tabela pda_RecPro_Detalhe do Device no momento da edição da linha 
		/// </summary>
		/// <param name="pp"></param>
		/// <param name="s"></param>
		/// <param name="db"></param>
		/// <param name="u"></param>
		/// <param name="p"></param>
		/// <param name="db_filename"></param>
		/// <param name="db_data"></param>
		/// <param name="utilizador"></param>
		/// <param name="vendedor"></param>
		/// <param name="tipo"></param>
		/// <param name="cliente"></param>
		/// <param name="quantidade"></param>
		/// <param name="armazem"></param>
		/// <returns></returns>
		public string AUtil_OL_Composicao2Srv(
			int pp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String utilizador, String vendedor, String tipo, String cliente, decimal quantidade, String armazem, int clienteirs
		)
		{ return new cAUtil().AUtil_OL_Composicao2Srv(pp, s, db, u, p, db_filename, db_data, utilizador, vendedor, tipo, cliente, quantidade, armazem, clienteirs); }

		/// <summary>
		/// Forwards about seventy line values in declaration order. Quantities, prices and margins
		/// already arrive as decimals and the two cliproval flags as bools, so no parsing happens
		/// at this layer.
		/// </summary>
		public string AUtil_OL_RecolhaDocCli_Ins_GravaLinha(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
											String identifica,
			// fim identificador
											String tipomov, String cliente, String produto, String armazem,
			decimal quantidade,
			decimal preco, decimal d1, decimal d2, decimal d3,
			String observacoes, String localizacao, String lote, String loteDataValidade, String loteDataFabrico,
			String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento,
			String fornecedor, String utilizador, String vendedor, String tabiva, decimal taxaiva, int ivaincluido, String unidadevenda,
			int produtoservicos,
			int produtodiversos,
			int clienteirs,
			decimal clienteirstaxa,

			String outunicod,
			decimal outuniquant,
			String strPvp,
			String produtoempromocao,
			decimal pcusto,
			decimal pcompra,
			int atualizacustospdiversos,
			decimal descontopromocaovalor,

			String saft_serialnumber,

			String udi,

			decimal mc_arm_perc,
			decimal mc_arm_valor,
			decimal mc_farm_perc,
			decimal mc_farm_valor,
			decimal mc_farm_fee,
			decimal mc_farm_inf,
			decimal mc_port1041,
			decimal mc_precobase,
			decimal mc_valormargem,
			String mc_escalao,
			decimal mc_pvp,

			String codbarras_tipo,
			String codbarras_produto,
			String codbarras_numserie,
			String codbarras_datavalidade,
			String codbarras_numeronacional,

			bool cliproval_fixapreco,
			bool cliproval_fixadesc
		)
		{ return new cAUtil().AUtil_OL_RecolhaDocCli_Ins_GravaLinha(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, identifica, tipomov, cliente, produto, armazem, quantidade, preco, d1, d2, d3, observacoes, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor, utilizador, vendedor, tabiva, taxaiva, ivaincluido, unidadevenda, produtoservicos, produtodiversos, clienteirs, clienteirstaxa, outunicod, outuniquant, strPvp, produtoempromocao, pcusto, pcompra, atualizacustospdiversos, descontopromocaovalor, saft_serialnumber, udi, mc_arm_perc, mc_arm_valor, mc_farm_perc, mc_farm_valor, mc_farm_fee, mc_farm_inf, mc_port1041, mc_precobase, mc_valormargem, mc_escalao, mc_pvp, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional, cliproval_fixapreco, cliproval_fixadesc); }


		/// <summary>
		/// Each call creates its own cAUtil, so nothing carries from one step of a collection to
		/// the next through this class.
		/// </summary>
		public string AUtil_OL_RecolhaDocCli_Ins_1_Composicao(
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
								String utilizador, String produto, decimal quantidade, String armazem, String cliente, String tipo
		)
		{ return new cAUtil().AUtil_OL_RecolhaDocCli_Ins_1_Composicao(sqlServer, dbName, uid, pwd, utilizador, produto, quantidade, armazem, cliente, tipo); }

		/// <summary>
		/// identifica comes last, after the device seller; all values are text.
		/// </summary>
		public string AUtil_OL_RecolhaDocCli_Ins_1(
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
			String tipomov, String cliente, String produto, String armazem, String utilizador, String vendedor_pda
		// final variaveis
		, String identifica
	)
		{ return new cAUtil().AUtil_OL_RecolhaDocCli_Ins_1(sqlServer, dbName, uid, pwd, tipomov, cliente, produto, armazem, utilizador, vendedor_pda, identifica); }

		/// <summary>
		/// Takes only the login and the user.
		/// </summary>
		public string AUtil_OL_RecolhaDocCli_Ins_0(String sqlServer, String dbName, String uid, String pwd,
			// variaveis
													String utilizador)
		{ return new cAUtil().AUtil_OL_RecolhaDocCli_Ins_0(sqlServer, dbName, uid, pwd, utilizador); }

		/// <summary>
		/// Same signature as AUtil_OL_RecolhaDocCli_Ins_0, with a different cAUtil target.
		/// </summary>
		public string AUtil_OL_RecolhaDocCli(String sqlServer, String dbName, String uid, String pwd,
			// variaveis
													String utilizador)
		{ return new cAUtil().AUtil_OL_RecolhaDocCli(sqlServer, dbName, uid, pwd, utilizador); }
		
		/// <summary>
		/// tabela selects which filter list cAUtil returns; it is forwarded as text.
		/// </summary>
		public string AUtil_OL_PesquisaFiltros(String sqlServer, String dbName, String uid, String pwd,
	// variaveis
											String tabela)
		{ return new cAUtil().AUtil_OL_PesquisaFiltros(sqlServer, dbName, uid, pwd, tabela); }

		/// <summary>
		/// The search filters, including the starting letter, contrib and obrascli, are forwarded
		/// as text.
		/// </summary>
		public string AUtil_OL_PesquisaResult(String sqlServer, String dbName, String uid, String pwd,
			// variaveis
										String tabela, String letra, String cod, String desc, String gru, String fam, String sub, String contrib, String utilizador, String obrascli)
		{ return new cAUtil().AUtil_OL_PesquisaResult(sqlServer, dbName, uid, pwd, tabela, letra, cod, desc, gru, fam, sub, contrib, utilizador, obrascli); }

		/// <summary>
		/// Same filters as AUtil_OL_PesquisaResult, without the letter argument.
		/// </summary>
		public string AUtil_OL_PesquisaInit(String sqlServer, String dbName, String uid, String pwd,
			// variaveis
										String tabela, String cod, String desc, String gru, String fam, String sub, String contrib, String utilizador, String obrascli)
		{ return new cAUtil().AUtil_OL_PesquisaInit(sqlServer, dbName, uid, pwd, tabela, cod, desc, gru, fam, sub, contrib, utilizador, obrascli); }

		/// <summary>
		/// codexacto is a bool and lstarm is a list in text; both reach cAUtil unchanged.
		/// </summary>
		public string GetAUtilListaProdutos(
			String sqlServer, String dbName, String uid, String pwd,
			String Codigo, String Descricao, String sl, String ul, String pl, String utilizador, bool codexacto, string lstarm)
		{ return new cAUtil().GetAUtilListaProdutos(sqlServer, dbName, uid, pwd, Codigo, Descricao, sl, ul, pl, utilizador, codexacto, lstarm); }

		/// <summary>
		/// Takes the product code and a license triple after the database login.
		/// </summary>
		public string GetAUtilDadosProduto(String sqlServer, String dbName, String uid, String pwd,
												String Produto, String sl, String ul, String pl)
		{ return new cAUtil().GetAUtilDadosProduto(sqlServer, dbName, uid, pwd, Produto, sl, ul, pl); }
		#endregion

		#region AUtil ALL
		/// <summary>
		/// Upload of client documents. pp is an int, the date and AssemblyKeyp are text, and the
		/// device database arrives as db_data bytes.
		/// </summary>
		public string AUtil_RecolhasDocCli(
			int pp,
			string Data, string AssemblyKeyp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl/*credenciais da licenca em que está a correr*/

		)
		{ return new cAUtil().AUtil_RecolhasDocCli(pp, Data, AssemblyKeyp, s, db, u, p, db_filename, db_data, sl, ul, pl); }

		/// <summary>
		/// Supplier-document counterpart of AUtil_RecolhasDocCli, with the same argument order.
		/// </summary>
		public string AUtil_RecolhasDocFor(
			int pp,
			string Data, string AssemblyKeyp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl/*credenciais da licenca em que está a correr*/

		)
		{ return new cAUtil().AUtil_RecolhasDocFor(pp, Data, AssemblyKeyp, s, db, u, p, db_filename, db_data, sl, ul, pl); }

		/// <summary>
		/// Inventory upload. Utilizador and Vendedor come before AssemblyKeyp, and there is no Data
		/// argument.
		/// </summary>
		public string AUtil_RecolhasInventario(int pp, String Utilizador, String Vendedor,
			String AssemblyKeyp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl/*credenciais da licenca em que está a correr*/

		)
		{ return new cAUtil().AUtil_RecolhasInventario(pp, Utilizador, Vendedor, AssemblyKeyp, s, db, u, p, db_filename, db_data, sl, ul, pl); }

		/// <summary>
		/// Transfers also take ctrlexist, an int flag that comes last, after the license triple.
		/// </summary>
		public string AUtil_Transferencias(
			int pp,
			string Data, String Utilizador, string AssemblyKeyp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/

			int ctrlexist
		)
		{ return new cAUtil().AUtil_Transferencias(pp, Data, Utilizador, AssemblyKeyp, s, db, u, p, db_filename, db_data, sl, ul, pl, ctrlexist); }

		/// <summary>
		/// Gera uma base de dados no device a partir de dados no sql server remoto
		/// que serão para utilização db3
		/// </summary>
		/// <param name="i_pp"></param>
		/// <param name="i_ser"></param>
		/// <param name="i_db"></param>
		/// <param name="i_l"></param>
		/// <param name="i_p"></param>
		/// <returns></returns>
		public string SQLToSQLite_AUtilTempTransf(
			string i_pp, string i_ser, string i_db, string i_l, string i_p
		)
		{ return new cAUtil().SQLToSQLite_AUtilTempTransf(i_pp, i_ser, i_db, i_l, i_p, System.ServiceModel.OperationContext.Current.RequestContext.RequestMessage.Headers.Action); }

		/// <summary>
		/// Gera uma base de dados no device a partir de dados no sql server remoto
		/// que serão para utilização db3
		/// </summary>
		/// <param name="i_pp"></param>
		/// <param name="i_ser"></param>
		/// <param name="i_db"></param>
		/// <param name="i_l"></param>
		/// <param name="i_p"></param>
		/// <returns></returns>
		public string SQLToSQLite_AUtil(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			int UC, int UT, int UI, int UFF, int UFC, int UOB,
			int IMG, string listaarmazens, int UETIQ,
			// device app version e android version
			string appversion, string androidversion,
			// licS , L, P para determinar qual o Proteus
			string ls, string ll, string lp,
			// vendedor - necessário para controlo do cliente pendente
			string vendedor,
			// id do equipamento
			string did,
			// bloqueia venda controlada
			int prodbloq
		)
		{ return new cAUtil().SQLToSQLite_AUtil(i_pp, i_ser, i_db, i_l, i_p, UC, UT, UI, UFF, UFC, UOB, IMG, listaarmazens, UETIQ, appversion, androidversion, ls, ll, lp, vendedor, did, prodbloq); }

		/// <summary>
		/// Forwards the label filters and a license triple. clientearred is passed as text.
		/// </summary>
		public string SQLToSQLite_AUtil_Etiquetas_OL(
			string i_pp, string i_ser, string i_db, string i_l, string i_p, string armazem, string localizacao, string grupo, string familia, string subfamilia, string produto, string clientearred,
			// licenca 
			String sl, String ul, String pl
		)
		{ return new cAUtil().SQLToSQLite_AUtil_Etiquetas_OL(i_pp, i_ser, i_db, i_l, i_p, armazem, localizacao, grupo, familia, subfamilia, produto, clientearred, sl, ul, pl); }

		/// <summary>
		/// quantlancar is a double here, not a decimal like the other quantity arguments of the
		/// AUtil groups.
		/// </summary>
		public string AUTIL_Obras_OL_ValidaProdutoProducao(
			String s, String db, String u, String p,
			int pp, String numobra, String produto, double quantlancar, String idaltera
		)
		{ return new cAUtil().AUTIL_Obras_OL_ValidaProdutoProducao(s, db, u, p, pp, numobra, produto, quantlancar, idaltera); }

		/// <summary>
		/// The table list, its where and inner-join fragments, the warehouse list, opname and zip
		/// are all text handed to cAUtil unchanged.
		/// </summary>
		public string SQLToSQLite_AUtil_OL_GetTabelasLista(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			String sl, String ul, String pl,
			string listatab, string listatabwhere,
			string listatabinner, string listaarm,
			string opname, string zip
		)
		{ return new cAUtil().SQLToSQLite_AUtil_OL_GetTabelasLista(i_pp, i_ser, i_db, i_l, i_p, sl, ul, pl, listatab, listatabwhere, listatabinner, listaarm, opname, zip); }
		#endregion

		#region AUtil Mar New
		/// <summary>
		/// Builds a new cAUtil_Mar. quantrecolher and quantmult are decimals, and each barcode
		/// field travels as a separate string.
		/// </summary>
		public string AUtil_ConfDocCli_RegistaLinha(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			String util,
			String prefac_tipo, String prefac_numero, String prefac_ano, String pro_arm, String pro_loc,
			String produto, decimal quantrecolher,
			String lote, String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento, String fornece,

			String saft_serialnumber,

			String udi,

			String codbarras_tipo,
			String codbarras_produto,
			String codbarras_numserie,
			String codbarras_datavalidade,
			String codbarras_numeronacional,

			decimal quantmult
		)
		{ return new cAUtil_Mar().AUtil_ConfDocCli_RegistaLinha(i_pp, i_ser, i_db, i_l, i_p, util, prefac_tipo, prefac_numero, prefac_ano, pro_arm, pro_loc, produto, quantrecolher, lote, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornece, saft_serialnumber, udi, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional, quantmult); }

		#endregion

		#region AUtil Alv New
		/// <summary>
		/// This method uses cAUtil, while the UltObs, CalcularPreco, VerificaMVO and DelTrocas
		/// methods of the same group use cAUtil_Alv.
		/// </summary>
		public string AUtil_OL_DevolucoesFornecedores_1(
		String sqlServer, String dbName, String uid, String pwd,
		String cliente, String produto, String armazem, String utilizador, String vendedor_pda)
		{ return new cAUtil().AUtil_OL_DevolucoesFornecedores_1(sqlServer, dbName, uid, pwd, cliente, produto, armazem, utilizador, vendedor_pda); }

		/// <summary>
		/// Looks up by product, supplier and lot. All four values are text.
		/// </summary>
		public string AUtil_OL_DevolucoesFornecedores_UltObs(String sqlServer, String dbName, String uid, String pwd,
		String produto, String fornece, String lote, String utilizador)
		{ return new cAUtil_Alv().AUtil_OL_DevolucoesFornecedores_UltObs(sqlServer, dbName, uid, pwd, produto, fornece, lote, utilizador); }

		/// <summary>
		/// pvp is a decimal, while ivacompras stays text.
		/// </summary>
		public string AUtil_OL_DevolucoesFornecedores_CalcularPreco(String sqlServer, String dbName, String uid, String pwd, String produto, String ivacompras, decimal pvp, String utilizador)
		{ return new cAUtil_Alv().AUtil_OL_DevolucoesFornecedores_CalcularPreco(sqlServer, dbName, uid, pwd, produto, ivacompras, pvp, utilizador); }

		/// <summary>
		/// LancaComoProCasa is an int flag. The other values, including the barcode fields, are
		/// forwarded as text.
		/// </summary>
		public string AUtil_OL_DevolucoesVerificaMVO(String sqlServer, String dbName, String uid, String pwd,
			// variaveis
												String cliente, String fornecedor, String produto, String lote, String data_validade, String data_fabrico, int LancaComoProCasa,
												String codbarras_tipo,
													String codbarras_produto,
													String codbarras_numserie,
													String codbarras_datavalidade,
													String codbarras_numeronacional,
														String utilizador

		)
		{ return new cAUtil_Alv().AUtil_OL_DevolucoesVerificaMVO(sqlServer, dbName, uid, pwd, cliente, fornecedor, produto, lote, data_validade, data_fabrico, LancaComoProCasa, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional, utilizador); }

		/// <summary>
		/// Save goes through cAUtil rather than cAUtil_Alv. It forwards about sixty values in
		/// declaration order, including the two FMC and CMC margin blocks and the MC_Hist_For and
		/// MC_Hist_Cli int flags.
		/// </summary>
		public string AUtil_OL_DevolucoesFornecedores_Save(
		String sqlServer, String dbName, String uid, String pwd,
		String cliente, String fornecedor, String produto, String armazem, String localizacao, String lote, String data_validade, String data_fabrico,
		decimal quantidade, int LancaComoProCasa,
		// prova cliente
		decimal curDescP1_Vendas, decimal curDescP2_Vendas, decimal curDescP3_Vendas, decimal curPrecoVenda, decimal curPVP, decimal curPrecoCompra,
		decimal curDescC1, decimal curDescC2, decimal curDescC3,

		String ivacompras, String obslinha, String numDEVCliente,

		// DADOS PARA AUMENTAR A FIABILIDADE DO HISTORICO DE MOVIMENTOS
		//Estes dados sáo inseridos também no mov stk
		decimal curFMC_Arm_Valor, decimal curFMC_Arm_Perc,
		decimal curFMC_Farm_Valor, decimal curFMC_Farm_Perc, decimal curFMC_Farm_Fee, decimal curFMC_Farm_INF,
		decimal curFMC_Port1041,
		decimal curFMC_ValorMargem, //Valor da Margem Calculada
		decimal curFMC_PrecoBase, //Preço de Venda sem IVA com a Margem Calculada
		String strFMC_Escalao, //Escalão aplicado
		decimal curFMC_PVP, //Preço de Venda sem IVA
		decimal curFMC_PVPMax, //Preço de Venda Máximo sem IVA
		decimal curFMC_PVA, //PVP da Apresentação Escolhida

		decimal curCMC_Arm_Valor, decimal curCMC_Arm_Perc,
		decimal curCMC_Farm_Valor, decimal curCMC_Farm_Perc, decimal curCMC_Farm_Fee, decimal curCMC_Farm_INF,
		decimal curCMC_Port1041,
		decimal curCMC_ValorMargem, //Valor da Margem Calculada
		decimal curCMC_PrecoBase, //Preço de Compra sem IVA com a Margem Calculada
		String strCMC_Escalao, //Escalão aplicado
		decimal curCMC_PVP, //Preço de Compra sem IVA
		decimal curCMC_PVPMax, //Preço de Compra Máximo sem IVA
		decimal curCMC_PVA, //PVP da Apresentação Escolhida

		String codbarras_tipo,
		String codbarras_produto,
		String codbarras_numserie,
		String codbarras_datavalidade,
		String codbarras_numeronacional,
		String codbarras_udi,

		// user e device id
		String utilizador,
		String vendedor_pda,

		decimal PrecoVendaCaixa,
		int MC_Hist_For,
		int MC_Hist_Cli

	)
		{ return new cAUtil().AUtil_OL_DevolucoesFornecedores_Save(sqlServer, dbName, uid, pwd, cliente, fornecedor, produto, armazem, localizacao, lote, data_validade, data_fabrico, quantidade, LancaComoProCasa, curDescP1_Vendas, curDescP2_Vendas, curDescP3_Vendas, curPrecoVenda, curPVP, curPrecoCompra, curDescC1, curDescC2, curDescC3, ivacompras, obslinha, numDEVCliente, curFMC_Arm_Valor, curFMC_Arm_Perc, curFMC_Farm_Valor, curFMC_Farm_Perc, curFMC_Farm_Fee, curFMC_Farm_INF, curFMC_Port1041, curFMC_ValorMargem, curFMC_PrecoBase, strFMC_Escalao, curFMC_PVP, curFMC_PVPMax, curFMC_PVA, curCMC_Arm_Valor, curCMC_Arm_Perc, curCMC_Farm_Valor, curCMC_Farm_Perc, curCMC_Farm_Fee, curCMC_Farm_INF, curCMC_Port1041, curCMC_ValorMargem, curCMC_PrecoBase, strCMC_Escalao, curCMC_PVP, curCMC_PVPMax, curCMC_PVA, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional, codbarras_udi, utilizador, vendedor_pda, PrecoVendaCaixa, MC_Hist_For, MC_Hist_Cli); }



		/// <summary>
		/// Passes null for the first two parameters of
		/// cAUtil_Alv.AUtil_OL_DevolucoesFornecedores_DelTrocas, followed by the login, the record
		/// number nr and the eliminamov_stk flag.
		/// </summary>
		public string AUtil_OL_DevolucoesFornecedores_DelTrocas(String sqlServer, String dbName, String uid, String pwd,
													int nr, String utilizador, String vendedor_pda, int eliminamov_stk)
		{ return new cAUtil_Alv().AUtil_OL_DevolucoesFornecedores_DelTrocas(null, null, sqlServer, dbName, uid, pwd, nr, utilizador, vendedor_pda, eliminamov_stk); }

		#endregion

		#region AUtil Mar New
		/// <summary>
		/// Same i_pp and credential layout as AUtil_ConfDocCli_RegistaLinha. The line to remove is
		/// named by identifica within the invoice key.
		/// </summary>
		public string AUtil_ConfDocCli_EliminaLinha(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			String util, String prefac_tipo, String prefac_numero, String prefac_ano, String identifica)
		{ return new cAUtil_Mar().AUtil_ConfDocCli_EliminaLinha(i_pp, i_ser, i_db, i_l, i_p, util, prefac_tipo, prefac_numero, prefac_ano, identifica); }

		/// <summary>
		/// LockProcesso, UnlockProcesso and LockProcessoCheckIn share one signature (opcao and
		/// chaveProcesso). The lock state lives wherever cAUtil_Mar keeps it, not in this class.
		/// </summary>
		public string AUtil_OL_LockProcesso(
			String sqlServer, String dbName, String uid, String pwd,
			String opcao, String chaveProcesso)
		{ return new cAUtil_Mar().AUtil_OL_LockProcesso(sqlServer, dbName, uid, pwd, opcao, chaveProcesso); }

		public string AUtil_OL_UnlockProcesso(
			String sqlServer, String dbName, String uid, String pwd,
			String opcao, String chaveProcesso)
		{ return new cAUtil_Mar().AUtil_OL_UnlockProcesso(sqlServer, dbName, uid, pwd, opcao, chaveProcesso); }

		public string AUtil_OL_LockProcessoCheckIn(
			String sqlServer, String dbName, String uid, String pwd,
			String opcao, String chaveProcesso)
		{ return new cAUtil_Mar().AUtil_OL_LockProcessoCheckIn(sqlServer, dbName, uid, pwd, opcao, chaveProcesso); }

		/// <summary>
		/// Sets the separation zone for the invoice identified by prefac_tipo, prefac_numero and
		/// prefac_ano.
		/// </summary>
		public string AUtil_ConfDocCli_SetZonaSep(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			String prefac_tipo, String prefac_numero, String prefac_ano, String zonasep)
		{ return new cAUtil_Mar().AUtil_ConfDocCli_SetZonaSep(i_pp, i_ser, i_db, i_l, i_p, prefac_tipo, prefac_numero, prefac_ano, zonasep); }

		/// <summary>
		/// estado is forwarded as text with the invoice key, and util comes before the key.
		/// </summary>
		public string AUtil_ConfDocCli_FechaProcesso(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			String util, // Utilizador que está a DECLARAR que recolheu
			String prefac_tipo, String prefac_numero, String prefac_ano, String estado)
		{ return new cAUtil_Mar().AUtil_ConfDocCli_FechaProcesso(i_pp, i_ser, i_db, i_l, i_p, util, prefac_tipo, prefac_numero, prefac_ano, estado); }

		/// <summary>
		/// Closes a warehouse transfer using the device database bytes in db_data plus a license
		/// triple.
		/// </summary>
		public string AUtil_ConfTransfArm_FechaProcesso(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String util, String agrup, String armori, String db_filename, byte[] db_data
		)
		{ return new cAUtil_Mar().AUtil_ConfTransfArm_FechaProcesso(i_pp, i_ser, i_db, i_l, i_p, sl, ul, pl, util, agrup, armori, db_filename, db_data); }

		#endregion

		#region AUtil OL
		/// <summary>
		/// Inicializa devolução a favor do cliente.
		/// </summary>
		///<param name="sqlserver"></param>
		///<param name="dbname"></param>
		///<param name="uid"></param>
		///<param name="pwd"></param>
		///<param name="utilizador"></param>
		///<returns></returns>
		public string AUtil_OL_RecolhaDevGuiasFor_0(String sqlServer, String dbName, String uid, String pwd,
												String utilizador)
		{ return new cAUtil_Mar().AUtil_OL_RecolhaDevGuiasFor_0(sqlServer, dbName, uid, pwd, utilizador); }


		/// <summary>
		/// Start of the supplier-return collection. Each call builds its own cAUtil_Mar, so no
		/// state is shared with the later insert calls through this class.
		/// </summary>
		public string AUtil_OL_RecolhaDevGuiasFor_Ins_0(String sqlServer, String dbName, String uid, String pwd,
		// variaveis
													String utilizador)
		{ return new cAUtil_Mar().AUtil_OL_RecolhaDevGuiasFor_Ins_0(sqlServer, dbName, uid, pwd, utilizador); }

		/// <summary>
		/// Adds the movement type, supplier, product, warehouse and location, with identifica last.
		/// </summary>
		public string AUtil_OL_RecolhaDevGuiasFor_Ins_1(String sqlServer, String dbName, String uid, String pwd,
		// variaveis
												String tipomov, String fornece, String produto, String armazem, String localizacao, String utilizador,
		// final variaveis
		 String identifica
		)
		{ return new cAUtil_Mar().AUtil_OL_RecolhaDevGuiasFor_Ins_1(sqlServer, dbName, uid, pwd, tipomov, fornece, produto, armazem, localizacao, utilizador, identifica); }

		/// <summary>
		/// Line save for supplier returns. Only quantidade and outuniquant are decimals; every
		/// other field is text.
		/// </summary>
		public string AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
											String identifica,
			// fim identificador
											String tipomov, String fornece, String produto, String armazem, decimal quantidade,
			String localizacao, String lote, String loteDataValidade, String loteDataFabrico,
			String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento,
			String ref_fornecedor, String utilizador,

			String outunicod,
			decimal outuniquant,

			String saft_serialnumber,

			String udi,

			String codbarras_tipo,
			String codbarras_produto,
			String codbarras_numserie,
			String codbarras_datavalidade,
			String codbarras_numeronacional
		)
		{ return new cAUtil_Mar().AUtil_OL_RecolhaDevGuiasFor_Ins_GravaLinha(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, identifica, tipomov, fornece, produto, armazem, quantidade, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, ref_fornecedor, utilizador, outunicod, outuniquant, saft_serialnumber, udi, codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional); }


		/// <summary>
		/// Deletes one supplier-return line named by identifica.
		/// </summary>
		public string AUtil_OL_DevGuiasFor_DelLin(int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/

			String utilizador, String identifica
		)
		{ return new cAUtil_Mar().AUtil_OL_DevGuiasFor_DelLin(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, utilizador, identifica); }

		/// <summary>
		/// Deletes a whole supplier-return document named by fornece and tipo.
		/// </summary>
		public string AUtil_OL_DevGuiasFor_DelDoc(int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/

			String utilizador,
			String fornece, String tipo
		)
		{ return new cAUtil_Mar().AUtil_OL_DevGuiasFor_DelDoc(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, utilizador, fornece, tipo); }

		/// <summary>
		/// Takes no pp and no license triple.
		/// </summary>
		public string AUtil_OL_DevGuiasFor_Editar(String sqlServer, String dbName, String uid, String pwd, String tipo, String fornece, String utilizador)
		{ return new cAUtil_Mar().AUtil_OL_DevGuiasFor_Editar(sqlServer, dbName, uid, pwd, tipo, fornece, utilizador); }

		/// <summary>
		/// lastDateSync and listaArm are text, and deviceID comes last.
		/// </summary>
		public string AUtil_SincronizaDadosPro(int pp, String sqlServer, String dbName, String uid, String pwd, String lastDateSync, String listaArm, String deviceID)
		{ return new cAUtil_Mar().AUtil_SincronizaDadosPro(pp, sqlServer, dbName, uid, pwd, lastDateSync, listaArm, deviceID); }
		#endregion

		#region AUtil - Pendentes
		/// <summary>
		/// The event number is an int, dates and times are text, tempoprevisto is a decimal and
		/// checkcolisoes is a bool. All of them go to cAUtil_Mar in declaration order.
		/// </summary>
		public string AUTIL_GravaEvento(int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String utilizador,
			int numRegisto, String assunto, String descricao, String cliente, String fornece, String produto, String obra, String dataregisto, String dataevento, String horaevento, String dataaviso, String horaaviso,
			String inibirmensagensaviso,
			String eventoexecutado, String obsexecucao,
			String listautilaviso,
			decimal tempoprevisto,
			bool checkcolisoes
		)
		{ return new cAUtil_Mar().AUTIL_GravaEvento(pp, sqlServer, dbName, uid, pwd, utilizador, numRegisto, assunto, descricao, cliente, fornece, produto, obra, dataregisto, dataevento, horaevento, dataaviso, horaaviso, inibirmensagensaviso, eventoexecutado, obsexecucao, listautilaviso, tempoprevisto, checkcolisoes); }

		/// <summary>
		/// Deletes by numRegisto for the given user.
		/// </summary>
		public string AUTIL_DeleteEvento(int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String utilizador,
			int numRegisto)
		{ return new cAUtil_Mar().AUTIL_DeleteEvento(pp, sqlServer, dbName, uid, pwd, utilizador, numRegisto); }


		/// <summary>
		/// lastdatacheck is forwarded as text, so its format is cAUtil_Mar's concern.
		/// </summary>
		public string AUTIL_CheckEventos(int pp, string sqlserver, string dbname, string uid, string pwd, string utilaviso, string lastdatacheck)
		{ return new cAUtil_Mar().AUTIL_CheckEventos(pp, sqlserver, dbname, uid, pwd, utilaviso, lastdatacheck); }
		#endregion

		#region VAUtil Novo
		/// <summary>
		/// The VAUtil group mirrors the AUtil methods with cVAUtil workers. A new cVAUtil is built
		/// per call and, as in AUtil, passwords pass through unchanged.
		/// </summary>
		public string VAUTIL_CheckCliente(
			String s, String db, String u, String p,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String cliente
		)
		{ return new cVAUtil().VAUTIL_CheckCliente(s, db, u, p, sl, ul, pl, cliente); }

		/// <summary>
		/// User check-in for the VAUtil application; same signature as AUtil_OL_UserCheckIn.
		/// </summary>
		public string VAUtil_OL_UserCheckIn(
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
			String utilizador
		)
		{ return new cVAUtil().VAUtil_OL_UserCheckIn(sqlServer, dbName, uid, pwd, utilizador); }

		public string VAUtil_OL_UnlockUser(String sqlServer, String dbName, String uid, String pwd,
												String utilizador)
		{ return new cVAUtil().VAUtil_OL_UnlockUser(sqlServer, dbName, uid, pwd, utilizador); }

		public string VAUtil_OL_LockUser(String sqlServer, String dbName, String uid, String pwd,
											String utilizador)
		{ return new cVAUtil().VAUtil_OL_LockUser(sqlServer, dbName, uid, pwd, utilizador); }

		/// <summary>
		/// Returns locations rather than warehouses, and takes only the database login.
		/// </summary>
		public string VAUtil_OL_Localizacoes(String sqlServer, String dbName, String uid, String pwd)
		{ return new cVAUtil().VAUtil_OL_Localizacoes(sqlServer, dbName, uid, pwd); }

		/// <summary>
		/// Document delete keyed by cliente and tipo, as in the AUtil version.
		/// </summary>
		public string VAUtil_OL_RecolhaDocCli_DelDoc(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
							String utilizador,
							String cliente, String tipo
		)
		{ return new cVAUtil().VAUtil_OL_RecolhaDocCli_DelDoc(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, utilizador, cliente, tipo); }

		public string VAUtil_OL_RecolhaDocCli_DelLin(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
			String utilizador, String identifica
		)
		{ return new cVAUtil().VAUtil_OL_RecolhaDocCli_DelLin(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, utilizador, identifica); }

		public string VAUtil_OL_RecolhaDocCli_Editar(String sqlServer, String dbName, String uid, String pwd, String tipo, String cliente, String utilizador)
		{ return new cVAUtil().VAUtil_OL_RecolhaDocCli_Editar(sqlServer, dbName, uid, pwd, tipo, cliente, utilizador); }

		/// <summary>
		/// Apenas aglomera a componente na tabela pda_RecPro_Detalhe do Device no momento da edição da linha 
		/// </summary>
		public string VAUtil_OL_Composicao2Srv(
			int pp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String utilizador, String vendedor, String tipo, String cliente, decimal quantidade, String armazem, int clienteirs
		)
		{ return new cVAUtil().VAUtil_OL_Composicao2Srv(pp, s, db, u, p, db_filename, db_data, utilizador, vendedor, tipo, cliente, quantidade, armazem, clienteirs); }


		/// <summary>
		/// Narrower than the AUtil line save: it has no armazem, lot-date, barcode or margin
		/// fields, and uses ref0, ref1 and refdtvalidade instead.
		/// </summary>
		public string VAUtil_OL_RecolhaDocCli_Ins_GravaLinha(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/
											String identifica,
							// fim identificador
											String tipomov, String cliente, String produto,
			decimal quantidade,
			decimal preco, decimal d1, decimal d2, decimal d3,
			String observacoes, String localizacao, String ref0, String ref1, String refdtvalidade, String utilizador, String vendedor, String tabiva, decimal taxaiva, int ivaincluido, String unidadevenda,
			int produtoservicos,
			int produtodiversos,
			int clienteirs,
			decimal clienteirstaxa,

			String outunicod,
			decimal outuniquant,
			String strPvp,
			String produtoempromocao,
			decimal pcusto,
			decimal pcompra,
			int atualizacustospdiversos,
			decimal descontopromocaovalor,

			String saft_serialnumber,

			bool cliproval_fixapreco,
			bool cliproval_fixadesc
		)
		{ return new cVAUtil().VAUtil_OL_RecolhaDocCli_Ins_GravaLinha(pp, sqlServer, dbName, uid, pwd, sl, ul, pl, identifica, tipomov, cliente, produto, quantidade, preco, d1, d2, d3, observacoes, localizacao, ref0, ref1, refdtvalidade, utilizador, vendedor, tabiva, taxaiva, ivaincluido, unidadevenda, produtoservicos, produtodiversos, clienteirs, clienteirstaxa, outunicod, outuniquant, strPvp, produtoempromocao, pcusto, pcompra, atualizacustospdiversos, descontopromocaovalor, saft_serialnumber, cliproval_fixapreco, cliproval_fixadesc); }


		/// <summary>
		/// Component step with the same arguments as its AUtil counterpart.
		/// </summary>
		public string VAUtil_OL_RecolhaDocCli_Ins_1_Composicao(
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
								String utilizador, String produto, decimal quantidade, String armazem, String cliente, String tipo
		)
		{ return new cVAUtil().VAUtil_OL_RecolhaDocCli_Ins_1_Composicao(sqlServer, dbName, uid, pwd, utilizador, produto, quantidade, armazem, cliente, tipo); }

		public string VAUtil_OL_RecolhaDocCli_Ins_1(
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
			String tipomov, String cliente, String produto, String armazem, String utilizador, String vendedor_pda
		// final variaveis
		, String identifica
	)
		{ return new cVAUtil().VAUtil_OL_RecolhaDocCli_Ins_1(sqlServer, dbName, uid, pwd, tipomov, cliente, produto, armazem, utilizador, vendedor_pda, identifica); }

		public string VAUtil_OL_RecolhaDocCli_Ins_0(
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
													String utilizador)
		{ return new cVAUtil().VAUtil_OL_RecolhaDocCli_Ins_0(sqlServer, dbName, uid, pwd, utilizador); }

		public string VAUtil_OL_RecolhaDocCli(
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
													String utilizador)
		{ return new cVAUtil().VAUtil_OL_RecolhaDocCli(sqlServer, dbName, uid, pwd, utilizador); }

		/// <summary>
		/// Takes no obrascli argument, unlike AUtil_OL_PesquisaFiltros's sibling search methods.
		/// </summary>
		public string VAUtil_OL_PesquisaFiltros(String sqlServer, String dbName, String uid, String pwd,
											String tabela)
		{ return new cVAUtil().VAUtil_OL_PesquisaFiltros(sqlServer, dbName, uid, pwd, tabela); }

		/// <summary>
		/// Same filters as the AUtil search, without obrascli.
		/// </summary>
		public string VAUtil_OL_PesquisaResult(String sqlServer, String dbName, String uid, String pwd,
										String tabela, String letra, String cod, String desc, String gru, String fam, String sub, String contrib, String utilizador)
		{ return new cVAUtil().VAUtil_OL_PesquisaResult(sqlServer, dbName, uid, pwd, tabela, letra, cod, desc, gru, fam, sub, contrib, utilizador); }

		public string VAUtil_OL_PesquisaInit(String sqlServer, String dbName, String uid, String pwd,
										String tabela, String cod, String desc, String gru, String fam, String sub, String contrib, String utilizador)
		{ return new cVAUtil().VAUtil_OL_PesquisaInit(sqlServer, dbName, uid, pwd, tabela, cod, desc, gru, fam, sub, contrib, utilizador); }

		/// <summary>
		/// Takes no codexacto flag and no warehouse list, unlike GetAUtilListaProdutos.
		/// </summary>
		public string GetVAUtilListaProdutos(String sqlServer, String dbName, String uid, String pwd,
		String Codigo, String Descricao, String sl, String ul, String pl, String utilizador)
		{ return new cVAUtil().GetVAUtilListaProdutos(sqlServer, dbName, uid, pwd, Codigo, Descricao, sl, ul, pl, utilizador); }

		/// <summary>
		/// Takes no license triple, unlike GetAUtilDadosProduto.
		/// </summary>
		public string GetVAUtilDadosProduto(String sqlServer, String dbName, String uid, String pwd,
												String Produto)
		{ return new cVAUtil().GetVAUtilDadosProduto(sqlServer, dbName, uid, pwd, Produto); }
		#endregion

		#region VAUtil All
		/// <summary>
		/// Client-document upload, with the device database as db_data bytes.
		/// </summary>
		public string VAUtil_RecolhasDocCli(
			int pp,
			string Data, string AssemblyKeyp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl/*credenciais da licenca em que está a correr*/

		)
		{ return new cVAUtil().VAUtil_RecolhasDocCli(pp, Data, AssemblyKeyp, s, db, u, p, db_filename, db_data, sl, ul, pl); }

		public string VAUtil_RecolhasDocFor(
			int pp,
			string Data, string AssemblyKeyp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl/*credenciais da licenca em que está a correr*/

		)
		{ return new cVAUtil().VAUtil_RecolhasDocFor(pp, Data, AssemblyKeyp, s, db, u, p, db_filename, db_data, sl, ul, pl); }

		/// <summary>
		/// Inventory upload, with the same argument order as AUtil_RecolhasInventario.
		/// </summary>
		public string VAUtil_RecolhasInventario(int pp, String Utilizador, String Vendedor,
			String AssemblyKeyp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl/*credenciais da licenca em que está a correr*/

		)
		{ return new cVAUtil().VAUtil_RecolhasInventario(pp, Utilizador, Vendedor, AssemblyKeyp, s, db, u, p, db_filename, db_data, sl, ul, pl); }

		/// <summary>
		/// Has no ctrlexist argument, unlike AUtil_Transferencias.
		/// </summary>
		public string VAUtil_Transferencias(
			int pp,
			string Data, String Utilizador, string AssemblyKeyp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data,
			String sl, String ul, String pl/*credenciais da licenca em que está a correr*/

		)
		{ return new cVAUtil().VAUtil_Transferencias(pp, Data, Utilizador, AssemblyKeyp, s, db, u, p, db_filename, db_data, sl, ul, pl); }

		/// <summary>
		/// Gera uma base de dados no device a partir de dados no sql server remoto
		/// que serão para utilização db3
		/// </summary>
		/// <param name="i_pp"></param>
		/// <param name="i_ser"></param>
		/// <param name="i_db"></param>
		/// <param name="i_l"></param>
		/// <param name="i_p"></param>
		/// <returns></returns>
		public string SQLToSQLite_VAUtilTempTransf(
			string i_pp, string i_ser, string i_db, string i_l, string i_p
		)
		{ return new cVAUtil().SQLToSQLite_VAUtilTempTransf(i_pp, i_ser, i_db, i_l, i_p); }

		/// <summary>
		/// Gera uma base de dados no device a partir de dados no sql server remoto
		/// que serão para utilização db3
		/// </summary>
		/// <param name="i_pp"></param>
		/// <param name="i_ser"></param>
		/// <param name="i_db"></param>
		/// <param name="i_l"></param>
		/// <param name="i_p"></param>
		/// <returns></returns>
		public string SQLToSQLite_VAUtil(
			string i_pp, string i_ser, string i_db, string i_l, string i_p,
			int UC, int UT, int UI, int UFF, int UFC, int UOB,
			int IMG, string listalocalizacoes, int UET,
			// device app version e android version
			string appversion, string androidversion,
			// licS , L, P para determinar qual o Proteus
			string ls, string ll, string lp,
			// vendedor - necessário para controlo do cliente pendente
			string vendedor,
			// id do equipamento
			string did
		)
		{ return new cVAUtil().SQLToSQLite_VAUtil(i_pp, i_ser, i_db, i_l, i_p, UC, UT, UI, UFF, UFC, UOB, IMG, listalocalizacoes, UET, appversion, androidversion, ls, ll, lp, vendedor, did); }

		/// <summary>
		/// Unlike the AUtil label method, it takes no armazem and no license triple.
		/// </summary>
		public string SQLToSQLite_VAUtil_Etiquetas_OL(
			string i_pp, string i_ser, string i_db, string i_l, string i_p, string localizacao, string grupo, string familia, string subfamilia, string produto, string clientearred
		)
		{ return new cVAUtil().SQLToSQLite_VAUtil_Etiquetas_OL(i_pp, i_ser, i_db, i_l, i_p, localizacao, grupo, familia, subfamilia, produto, clientearred); }
		#endregion

		#region MobilVet
		/// <summary>
		/// Builds a new cMobilVet per call. This first version takes only the seller, cecnVend and
		/// the database login.
		/// </summary>
		public string MobVetSQLToDevice(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
		{ return new cMobilVet().SQLToDevice(pp, Vendedor, cecnVend, s, db, u, p); }

		/// <summary>
		/// The _new variant adds the app and Android versions, a license triple and the device id.
		/// </summary>
		public string MobVetSQLToDevice_new(
			// dados do sql
			string pp, string Vendedor, string cecnVend, string s, string db, string u, string p,
			// versão e android version do device
			string appversion, string androidversion,
			// dados da licença
			string ls, string ll, string lp, string did
		)
		{ return new cMobilVet().SQLToDevice_new(pp, Vendedor, cecnVend, s, db, u, p, appversion, androidversion, ls, ll, lp, did); }

		/// <summary>
		/// Carries the device database bytes in db_data.
		/// </summary>
		public string MobVetDeviceToSQL(
			int pp, string Vendedor, string s, string db, string u, string p,
			string db_filename, byte[] db_data,
			string licSrv, string licUid, string licPwd
		)
		{ return new cMobilVet().DeviceToSQL(pp, Vendedor, s, db, u, p, db_filename, db_data, licSrv, licUid, licPwd); }

		/// <summary>
		/// The _new variant names the device database only by file name, so no bytes are sent in
		/// this call.
		/// </summary>
		public string MobVetDeviceToSQL_new(
			int pp, string Vendedor, string s, string db, string u, string p,
			string db_filename,
			string licSrv, string licUid, string licPwd
		)
		{ return new cMobilVet().DeviceToSQL_new(pp, Vendedor, s, db, u, p, db_filename, licSrv, licUid, licPwd); }

		/// <summary>
		/// Returns an int. Utilizador comes first and the database login after it.
		/// </summary>
		public int MobVetTemDocumentosPorProcessar(string Utilizador, string s, string db, string u, string p)
		{ return new cMobilVet().TemDocumentosPorProcessar(Utilizador, s, db, u, p); }
		#endregion

		#region EPAGAMENTOS
		/// <summary>
		/// Attaches a document type, number and year to an existing transaction row matched by
		/// TransactionID. Returns an empty string on success, even when no row matched, because the
		/// affected-row count is not read. Any failure becomes "exp_" plus the exception message.
		/// </summary>
		public string Final_Pagamento_MBWAY(string pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string tipo, string numero, string ano, string transactionID)
		{
			// Stays empty unless the update throws.
			string result = "";

			// pp must equal this fixed text exactly. Any other value, null included, returns
			// "exp_invalid" before any connection is made.
			if (pp != "142536")
			{
				return "exp_invalid";
			}
			else
			{
				// The connection is opened inside the try, so a bad login is reported as an exp_
				// string instead of escaping the method.
				System.Data.SqlClient.SqlConnection oConnSQL = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));
				try
				{
					oConnSQL.Open();

					System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();

					cmd.Connection = oConnSQL;

					// Parameterised update: the caller's values never become part of the SQL text.
					cmd.CommandText = "Update ECU4_EPagamentos_Transactions set Tipo=@tipo, Numero=@numero, Ano=@ano WHERE TransactionID=@transactionid ";

					// Each parameter has a fixed length of 3, 8, 4 and 50 characters. SqlClient
					// sends at most that many, so a nine-character numero reaches the server cut
					// to eight.
					cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
					cmd.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = numero;
					cmd.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = ano;
					cmd.Parameters.Add("@transactionid", System.Data.SqlDbType.VarChar, 50).Value = transactionID;

					cmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					// The message is returned to the device rather than logged.
					result = string.Format("exp_{0}", ex.Message);
				}
				finally
				{
					// Close runs only when the connection is open, which covers a failed Open.
					// Dispose runs in every case.
					if (oConnSQL.State == System.Data.ConnectionState.Open)
						oConnSQL.Close();
					oConnSQL.Dispose();
				}
			}
			return result;
		}


		/// <summary>
		/// Requests a Multibanco payment reference for a document. License checks run first, and
		/// any failure returns an exp_ string. Only after they pass is cEPagamentos initialised and
		/// asked for the reference. The code, check digit and expiry come back as three fields,
		/// each followed by ';'.
		/// </summary>
		public string Referencia_MB(string pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string tipo, string numero, string datadoc, string datavalidade, string valor)
		{
			string result = "";

			// Filled by reference from Referencia_MB_WebS, and copied into the result only when
			// that call reports success.
			string newidcode = "";
			string newidcheckdigit = "";
			string expirationdate = "";

			// verificar licenciamento.
			try
			{
				// Both ls and lu null selects the CVerbaLic check against the document's own
				// database. If either one is set, the FenraTroLic path with the ls, lu, lp triple
				// is used instead.
				if (ls == null && lu == null)
				{
					// licenca verba
					string dataexpiralic = "";
					string liccontrato = "";

					try
					{
						CVerbaLic licverba = new CVerbaLic();

						// LicInfo returns false when the license cannot be read, and leaves its
						// explanation in liccontrato, which is then returned after exp_.
						if (licverba.LicInfo(s, u, p, db, ref liccontrato))
						{
							dataexpiralic = licverba.getDataExpiraContrato();

							// Dates are compared as yyyy-MM-dd text. The zero-padded year, month,
							// day order makes text order match date order. A contract ending
							// before today compares below zero and is refused, while one ending
							// today compares equal and passes.
							if (licverba.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
							{
								//expirado.
								return string.Format("exp_Contrato Expirado a {0}",licverba.getDataExpiraContrato());
							}

							// validar imei apenas para equipto especifico:
							if (!licverba.ExisteImeiApp("0", did))
							{
								// Reached when the device id is not registered for application
								// code "0" in the Verba license.
								return string.Format("exp_Equipamento não registado ( {0} )!", did);
							}

							// validar se a app tem o módulo activo
							if (!licverba.ExisteModulo("MBA"))
							{
								// A registered device can still be refused here when the license
								// lacks the MBA module.
								return string.Format("exp_Sem licenciamento ( {0} )!", "MBA");
							}
						}
						else
						{
							// falhou a ler licença.
							return string.Format("exp_{0}", liccontrato);
						}
					}
					catch (Exception ex)
					{
						// Any exception from the Verba check is reported with the text LicInfo
						// left in liccontrato, which is empty if the exception came before LicInfo
						// set it.
						return string.Format("exp_{0}\r\n{1}", ex.Message, liccontrato);
					}
				}
				else
				{
					// wgest
					FenraTroLic licw = new FenraTroLic();

					// The FenraTroLic path reads the license with a fixed first argument and the
					// caller's triple. Exceptions from this read fall through to the outer catch.
					LicencasMan.Licenca_File licinfo = licw.LicInfo(154826, ls, lu, lp);

					LicencasMan.Aplicacao infolic_prineriaSerice = null;
					// Looks up the application entry by a fixed code. A null result means the
					// license does not include it, and the call ends with "exp_Aplicação não
					// suportada!".
					infolic_prineriaSerice = licinfo.Lic.GetAplicacao("MBA123");
					// validar se a app tem o módulo activo
					if (infolic_prineriaSerice != null)
					{
						// Same yyyy-MM-dd text comparison as on the Verba path, applied to
						// DataFimContrato.
						if (infolic_prineriaSerice.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
						{
							// expirado a
							return string.Format("exp_Contrato Expirado a {0}",infolic_prineriaSerice.DataFimContrato);
						}
					}
					else
					{
						return "exp_Aplicação não suportada!";
					}

					// validar imei apenas para equipto especifico:
					if (!licinfo.Lic.ExisteImeiApp("MBA123", did))
					{
						// Device registration is checked against the same application code, after
						// the contract check.
						return string.Format("exp_Equipamento não registado ( {0} )!", did);
					}
				}
			}
			catch (Exception exlic)
			{
				// Catches anything the FenraTroLic branch throws, including a null licinfo or
				// licinfo.Lic, and returns it as an exp_ string.
				return string.Format("exp_{0}", exlic.Message);
			}

			// valor, pode ser zero porque é a entidade do cliente e não fica reservado.
			double idvalor = MainMod.drdouble(valor);

			// fazer actualização de base de dados.
			cEPagamentos epag = new cEPagamentos();
			// Reached only after every license check has passed, so a refused call never
			// initialises the payment worker.
			epag.Init("", s, db, u, p, MainMod.assembly, true);

			// A return of 1 means success. Any other value sends control to the error branch,
			// which reads epag.WebS_Exceptions.
			int ok = epag.Referencia_MB_WebS(tipo, numero, datadoc, idvalor, datavalidade, ref newidcode, ref newidcheckdigit, ref expirationdate);
			if (ok == 1)
			{
				// Example: code 123456789, check digit 7 and expiry X give "123456789;7;X;", with
				// a trailing separator the client must allow for.
				result = string.Format("{0};{1};{2};", newidcode, newidcheckdigit , expirationdate);
			}
			else
			{
				// exist erros.
				List<Exception> lstexceptions = epag.WebS_Exceptions;
				// Each collected exception message ends up on its own line, so an empty list
				// yields just "exp_".
				StringBuilder strb = new StringBuilder();
				foreach (Exception item in lstexceptions)
				{
					strb.AppendLine(item.Message);
				}

				result = string.Format("exp_{0}", strb.ToString());
			}

			return result;
		}

		/// <summary>
		/// Starts an MB WAY payment request for the phone number and amount, after the same
		/// two-path license checks as Referencia_MB. On success the new reference is returned
		/// followed by ';'. Otherwise the collected web-service errors come back after exp_.
		/// </summary>
		public string Pagamento_MBWAY(string pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, string telemovel, string valor)
		{
			string result = "";

			string newidref_mb = "";

			// verificar licenciamento.
			try
			{
				// Same selection as Referencia_MB: both ls and lu null means the CVerbaLic check,
				// otherwise FenraTroLic.
				if (ls == null && lu == null)
				{
					// licenca verba
					string dataexpiralic = "";
					string liccontrato = "";

					try
					{
						CVerbaLic licverba = new CVerbaLic();

						if (licverba.LicInfo(s, u, p, db, ref liccontrato))
						{
							dataexpiralic = licverba.getDataExpiraContrato();

							if (licverba.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
							{
								//expirado.
								return string.Format("exp_Contrato Expirado a {0}",licverba.getDataExpiraContrato());
							}

							// validar imei apenas para equipto especifico:
							if (!licverba.ExisteImeiApp("0", did))
							{
								// This message names MB WAY electronic payments, unlike the
								// generic text used by Referencia_MB.
								return string.Format("exp_Equipamento não registado para pagamentos eletrónicos (MBWAY) ( {0} )!", did);
							}

							// validar se a app tem o módulo activo
							if (!licverba.ExisteModulo("MBA"))
							{
								return string.Format("exp_Sem licenciamento ( {0} )!", "MBA");
							}
						}
					}
					catch (Exception ex)
					{
						return string.Format("exp_{0}\r\n{1}", ex.Message, liccontrato);
					}
				}
				else
				{
					// wgest
					FenraTroLic licw = new FenraTroLic();

					// Same license read with the fixed first argument as in Referencia_MB; its
					// exceptions reach the outer catch.
					LicencasMan.Licenca_File licinfo = licw.LicInfo(154826, ls, lu, lp);

					LicencasMan.Aplicacao infolic_prineriaSerice = null;
					infolic_prineriaSerice = licinfo.Lic.GetAplicacao("MBA123");
					// validar se a app tem o módulo activo
					if (infolic_prineriaSerice != null)
					{
						if (infolic_prineriaSerice.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
						{
							// expirado a
							return string.Format("exp_Contrato Expirado a {0}",infolic_prineriaSerice.DataFimContrato);
						}
					}
					else
					{
						return "exp_Aplicação não suportada!";
					}

					// validar imei apenas para equipto especifico:
					if (!licinfo.Lic.ExisteImeiApp("MBA123", did))
					{
						return string.Format("exp_Equipamento não registado para pagamentos eletrónicos (MBWAY) ( {0} )!", did);
					}
				}
			}
			catch (Exception exlic)
			{
				return string.Format("exp_{0}", exlic.Message);
			}

			// valor, pode ser zero porque é a entidade do cliente e não fica reservado.
			double idvalor = MainMod.drdouble(valor);

			// fazer actualização de base de dados.
			cEPagamentos epag = new cEPagamentos();
			epag.Init("", s, db, u, p, MainMod.assembly, true);

			// did, the phone number and the parsed amount go to the worker. newidref_mb is filled
			// by reference on success.
			int ok = epag.Pagamento_MBWAY_WebS(did, telemovel, idvalor, ref newidref_mb);
			if (ok == 1)
			{
				// Example: a reference ABC yields "ABC;".
				result = string.Format("{0};", newidref_mb);
			}
			else
			{
				// exist erros.
				List<Exception> lstexceptions = epag.WebS_Exceptions;
				StringBuilder strb = new StringBuilder();
				foreach (Exception item in lstexceptions)
				{
					strb.AppendLine(item.Message);
				}

				result = string.Format("exp_{0}", strb.ToString());
			}

			return result;
		}

		/// <summary>
		/// Refund of an earlier document identified by tipo_ori, numero_ori and ano_ori. The
		/// license checks repeat those of Pagamento_MBWAY. valor already arrives as a double and
		/// goes to Devolucao_WebS as received.
		/// </summary>
		public string Devolucao(string pp, string s, string db, string u, string p, string ls, string lu, string lp, string did, double valor, string tipo_ori, string numero_ori, string ano_ori)
		{
			string result = "";

			string newidref_mb = "";

			// verificar licenciamento.
			try
			{
				// Same two-path license selection as the other payment methods.
				if (ls == null && lu == null)
				{
					// licenca verba
					string dataexpiralic = "";
					string liccontrato = "";

					try
					{
						CVerbaLic licverba = new CVerbaLic();

						if (licverba.LicInfo(s, u, p, db, ref liccontrato))
						{
							dataexpiralic = licverba.getDataExpiraContrato();

							if (licverba.getDataExpiraContrato().CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
							{
								//expirado.
								return string.Format("exp_Contrato Expirado a {0}",licverba.getDataExpiraContrato());
							}

							// validar imei apenas para equipto especifico:
							if (!licverba.ExisteImeiApp("0", did))
							{
								return string.Format("exp_Equipamento não registado para pagamentos eletrónicos (MBWAY) ( {0} )!", did);
							}

							// validar se a app tem o módulo activo
							if (!licverba.ExisteModulo("MBA"))
							{
								return string.Format("exp_Sem licenciamento ( {0} )!", "MBA");
							}
						}
					}
					catch (Exception ex)
					{
						return string.Format("exp_{0}\r\n{1}", ex.Message, liccontrato);
					}
				}
				else
				{
					// wgest
					FenraTroLic licw = new FenraTroLic();

					LicencasMan.Licenca_File licinfo = licw.LicInfo(154826, ls, lu, lp);

					LicencasMan.Aplicacao infolic_prineriaSerice = null;
					infolic_prineriaSerice = licinfo.Lic.GetAplicacao("MBA123");
					// validar se a app tem o módulo activo
					if (infolic_prineriaSerice != null)
					{
						if (infolic_prineriaSerice.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
						{
							// expirado a
							return string.Format("exp_Contrato Expirado a {0}",infolic_prineriaSerice.DataFimContrato);
						}
					}
					else
					{
						return "exp_Aplicação não suportada!";
					}

					// validar imei apenas para equipto especifico:
					if (!licinfo.Lic.ExisteImeiApp("MBA123", did))
					{
						// On this path the message is the generic one, without the MB WAY wording
						// used on the Verba path of the same method.
						return string.Format("exp_Equipamento não registado ( {0} )!", did);
					}
				}
			}
			catch (Exception exlic)
			{
				return string.Format("exp_{0}", exlic.Message);
			}

			double idvalor = MainMod.drdouble(valor);

			// fazer actualização de base de dados.
			cEPagamentos epag = new cEPagamentos();
			epag.Init("", s, db, u, p, MainMod.assembly, true);

			// A return of 1 means success, with the refund reference filled in by reference and
			// returned followed by ';'.
			int ok = epag.Devolucao_WebS(valor, tipo_ori, numero_ori, ano_ori, ref newidref_mb);
			if (ok == 1)
			{
				result = string.Format("{0};", newidref_mb);
			}
			else
			{
				// exist erros.
				List<Exception> lstexceptions = epag.WebS_Exceptions;
				StringBuilder strb = new StringBuilder();
				foreach (Exception item in lstexceptions)
				{
					strb.AppendLine(item.Message);
				}

				// All collected exception messages, one per line, follow the exp_ prefix.
				result = string.Format("exp_{0}", strb.ToString());
			}

			return result;
		}
		#endregion

		#region AW Novo
		/// <summary>
		/// Builds a new cAwVendedor per call. utilizador takes the place that vendedor has in the
		/// AV group.
		/// </summary>
		public string AWVendedor_PodeImportar(string s, string db, string u, string p, string utilizador, string deviceid)
		{ return new cAwVendedor().PodeImportar(s, db, u, p, utilizador, deviceid); }

		/// <summary>
		/// Adds a license triple before the image options, unlike SQLToSQLite_AVVendedor.
		/// </summary>
		public string SQLToSQLite_AWVendedor(string i_pp, string i_ser, string i_db, string i_l, string i_p, string utilizador, string deviceid,
	// licS , L, P para determinar qual o Proteus
		string ls, string lu, string lp,
		int img, int imgSize, int ftSize,
		string appversion, string androidversion)
		{ return new cAwVendedor().SQLToSQLite(i_pp, i_ser, i_db, i_l, i_p, utilizador, deviceid, ls, lu, lp, img, imgSize, ftSize, appversion, androidversion); }

		/// <summary>
		/// Reforco variant that also carries a license triple after dbvendasname.
		/// </summary>
		public string SQLToSQLite_AWVendedor_Reforco(string i_pp, string i_ser, string i_db, string i_l, string i_p, string utilizador, string deviceid, string dbvendasname,
	string licsrv, string licuid, string licpwd)
		{ return new cAwVendedor().SQLToSQLite_Reforco(i_pp, i_ser, i_db, i_l, i_p, utilizador, deviceid, dbvendasname, licsrv, licuid, licpwd); }

		/// <summary>
		/// transferepda2sql is an int flag forwarded last, after the device database file name and
		/// user.
		/// </summary>
		public string AWVendedor_DeviceToSQL(int pp, string assembly, string s, string db, string u, string p,
													string ls, string lu, string lp, string did,
													string db_filename, string utilizador, int transferepda2sql)
		{ return new cAwVendedor().DeviceToSQL(pp, assembly, s, db, u, p, ls, lu, lp, did, db_filename, utilizador, transferepda2sql); }


		/// <summary>
		/// Uses cAwVendedor_Mar instead of cAwVendedor, with the same argument list as
		/// SQLToSQLite_AWVendedor.
		/// </summary>
		public string SQLToSQLite_AWVendedor_Ev(string i_pp, string i_ser, string i_db, string i_l, string i_p, string utilizador, string deviceid,
	// licS , L, P para determinar qual o Proteus
		string ls, string lu, string lp,
		int img, int imgSize, int ftSize,
		string appversion, string androidversion)
		{ return new cAwVendedor_Mar().SQLToSQLite_AWVendedor_Ev(i_pp, i_ser, i_db, i_l, i_p, utilizador, deviceid, ls, lu, lp, img, imgSize, ftSize, appversion, androidversion); }

		/// <summary>
		/// shomsgcontinua and importa are bools forwarded to cAwVendedor_Mar.DeviceToSQL_Ev.
		/// </summary>
		public string AWVendedor_DeviceToSQL_Ev(int pp, string assembly, string s, string db, string u, string p,
													string ls, string lu, string lp, string did,
													string db_filename, bool shomsgcontinua, bool importa)
		{ return new cAwVendedor_Mar().DeviceToSQL_Ev(pp, assembly, s, db, u, p, ls, lu, lp, did, db_filename, shomsgcontinua, importa); }

		/// <summary>
		/// ultnumobra is forwarded as text with the usual license triple and device id.
		/// </summary>
		public string AWVendedor_ServicosToSQL(int pp, string assembly, string s, string db, string u, string p,
													string ls, string lu, string lp, string did,
													string db_filename, string utilizador, string ultnumobra)
		{ return new cAwVendedor().ServicosToSQL(pp, assembly, s, db, u, p, ls, lu, lp, did, db_filename, utilizador, ultnumobra); }

		/// <summary>
		/// Machine history lookup through cAwVendedor_Mar; maq is passed as text.
		/// </summary>
		public string GetHistoricoMaquina(string i_pp, string i_ser, string i_db, string i_l, string i_p, string deviceid,
	// licS , L, P para determinar qual o Proteus
		string ls, string lu, string lp,
		string maq)
		{ return new cAwVendedor_Mar().GetHistoricoMaquina(i_pp, i_ser, i_db, i_l, i_p, deviceid, ls, lu, lp, maq); }

		#endregion

		#region TORDAREX Novo
		/// <summary>
		/// Echoes its argument so a client can check that the service answers.
		/// </summary>
		public string WELIC_IsAlive(string In)
		{
			return In;
		}

		/// <summary>
		/// WCF runs this operation inside a transaction scope and completes it automatically when
		/// no unhandled exception occurs.
		/// </summary>
		[OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
		public void WELIC_LicCheckIn(string terminalid)
		{
			// Scans from the start and stops at the first entry whose id equals terminalid. An
			// unknown terminal changes nothing and raises no error.
			for (int i = 0; i < MainMod.m_listaLics.Count; i++)
			{
				MainMod.ListaLics lic = MainMod.m_listaLics[i];
				if (lic.id == terminalid)
				{
					// Refreshing lastCheckin keeps the entry out of the timer's expiry test for
					// another MainMod.Timeout_Licencas_Segs seconds.
					lic.lastCheckin = DateTime.Now;
					break;
				}
			}
		}

		[OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
		public void WELIC_LicLogoff(string terminalid)
		{
			// Iterates backwards so RemoveAt does not shift entries still to be visited. Because
			// of the break, only the first match found from the end is released.
			for (int i = MainMod.m_listaLics.Count - 1; i >= 0; i--)
			{
				MainMod.ListaLics lic = MainMod.m_listaLics[i];
				if (lic.id == terminalid)
				{
					// KillReg and Disconnect run before the entry is removed, so an exception in
					// either leaves the entry in the list.
					lic.lic.KillReg();
					lic.lic.Disconnect();
					MainMod.m_listaLics.RemoveAt(i);
					break;
				}
			}
		}

		/// <summary>
		/// Gets or creates the license for a terminal and initialises it. A pooled terminal has its
		/// FenraTroLic initialised again. A new one joins MainMod.m_listaLics only when Init
		/// returns a positive value, and Init's result is what the caller receives. The first call
		/// on an instance also starts the 30-second pruning timer.
		/// </summary>
		public int WELIC_Init(string sqlServer, string dbName, string uid, string pwd, int mvnum, string assembly, string terminalid)
		{
			// -1 means there is no pooled entry for terminalid.
			int idx = -1;
			for (int i = 0; i < MainMod.m_listaLics.Count; i++)
			{
				MainMod.ListaLics lic = MainMod.m_listaLics[i];
				if (lic.id == terminalid)
				{
					idx = i;
					break;
				}
			}

			if (idx >= 0)
			{
				weurolic = MainMod.m_listaLics[idx].lic;
			}
			else
			{
				weurolic = new FenraTroLic();
			}

			int ok = 0;

			// Init receives fixed application identifiers together with the caller's mvnum,
			// server, credentials and terminal id.
			ok = weurolic.Init("", "WelraNor", "GES123", mvnum, sqlServer, uid, pwd, false, terminalid);

			// if lic was not in list and is OK then add it.
			if (idx < 0)
			{
				// Example: a new terminal whose Init returns 0 is not pooled. A later
				// WELIC_LicCheckIn for it finds nothing, and the next WELIC_Init starts again from
				// a fresh FenraTroLic.
				if (ok > 0)
				{
					MainMod.m_listaLics.Add(new MainMod.ListaLics(weurolic, terminalid));
				}
			}

			// inic timer to check licenses
			if (tmrCheckLics == null)
			{
				// 30000 ms means the list is scanned every 30 seconds. Entries expire after
				// MainMod.Timeout_Licencas_Segs without a check-in, so an entry can outlive that
				// limit by up to one interval.
				tmrCheckLics = new System.Timers.Timer(30000);
				tmrCheckLics.Elapsed += new System.Timers.ElapsedEventHandler(tmrCheckLics_Elapsed);
				tmrCheckLics.Start();
			}

			return ok;
		}

		/// <summary>
		/// Variant that initialises through Init_ConfigManual with a separate license-server login.
		/// A terminal already in the pool returns 1 at once without re-initialising. That early
		/// return also skips the timer start below, so a first call on an instance that hits it
		/// leaves tmrCheckLics unset.
		/// </summary>
		public int WELIC_Init_App(string appexename, string appid, string sqlServer, string uid, string pwd, string sqlServer_lic, string uid_lic, string pwd_lic, int mvnum, string assembly, string terminalid)
		{
			int idx = -1;
			for (int i = 0; i < MainMod.m_listaLics.Count; i++)
			{
				MainMod.ListaLics lic = MainMod.m_listaLics[i];
				if (lic.id == terminalid)
				{
					idx = i;
					break;
				}
			}

			if (idx >= 0)
			{
				weurolic = MainMod.m_listaLics[idx].lic;
			}
			else
			{
				weurolic = new FenraTroLic();
			}

			// ja existe na hashListaLics, termina.
			if (idx >= 0) return 1;

			// Reached only for a terminal not yet in the pool.
			int ok = 0;

			// 20250130 - para usar licenciamento manual.
			ok = weurolic.Init_ConfigManual("", appexename, appid, mvnum, sqlServer, uid, pwd, sqlServer_lic, uid_lic, pwd_lic,terminalid);

			// if lic was not in list and is OK then add it.
			if (idx < 0)
			{
				// After the early return idx is always negative here, so this block only depends
				// on ok.
				if (ok > 0)
				{
					MainMod.m_listaLics.Add(new MainMod.ListaLics(weurolic, terminalid));
				}
			}

			// inic timer to check licenses
			if (tmrCheckLics == null)
			{
				tmrCheckLics = new System.Timers.Timer(30000);
				tmrCheckLics.Elapsed += new System.Timers.ElapsedEventHandler(tmrCheckLics_Elapsed);
				tmrCheckLics.Start();
			}

			return ok;
		}

		/// <summary>
		/// Stops the timer while scanning so a slow pass cannot overlap the next Elapsed event,
		/// then restarts it at the end.
		/// </summary>
		void tmrCheckLics_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			tmrCheckLics.Stop();

			// Backward iteration keeps indexes valid across RemoveAt.
			for (int i = MainMod.m_listaLics.Count - 1; i >= 0; i--)
			{
				// Each entry is handled in its own try, so a failure on one entry is swallowed and
				// the scan continues. A failing KillReg leaves that entry for the next pass.
				try
				{
					MainMod.ListaLics lic = MainMod.m_listaLics[i];

					// Example: with a limit of 120 seconds, an entry last checked in 125 seconds
					// ago is released and removed, and one checked in 119 seconds ago stays.
					if ((DateTime.Now - lic.lastCheckin).TotalSeconds > MainMod.Timeout_Licencas_Segs)
					{
						lic.lic.KillReg();
						lic.lic.Disconnect();
						MainMod.m_listaLics.RemoveAt(i);
					}
				}
				catch { }
			}

			// The restart always runs, because every exception inside the loop is caught.
			tmrCheckLics.Start();
		}

		/// <summary>
		/// Verba counterpart of WELIC_IsAlive: returns its argument unchanged.
		/// </summary>
		public string VLIC_IsAlive(string In)
		{
			return In;
		}

		/// <summary>
		/// Runs in a WCF transaction scope, like WELIC_LicCheckIn.
		/// </summary>
		[OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
		public void VLIC_LicCheckIn(string terminalid)
		{
			// Same first-match refresh as WELIC_LicCheckIn, on the Verba list.
			for (int i = 0; i < MainMod.m_listaLics_Verba.Count; i++)
			{
				MainMod.ListaLicsVerba lic = MainMod.m_listaLics_Verba[i];
				if (lic.id == terminalid)
				{
					lic.lastCheckin = DateTime.Now;
					break;
				}
			}
		}

		[OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
		public void VLIC_LicLogoff(string terminalid)
		{
			// Same backward search, release and removal as WELIC_LicLogoff, on the Verba list.
			for (int i = MainMod.m_listaLics_Verba.Count - 1; i >= 0; i--)
			{
				MainMod.ListaLicsVerba lic = MainMod.m_listaLics_Verba[i];
				if (lic.id == terminalid)
				{
					lic.lic.KillReg();
					lic.lic.Disconnect();
					MainMod.m_listaLics_Verba.RemoveAt(i);
					break;
				}
			}
		}

		/// <summary>
		/// Verba counterpart of WELIC_Init. It reuses or creates a CVerbaLic, initialises it with
		/// the caller's database login and mvnum, pools a new one only when Init returns a positive
		/// value, and starts the Verba pruning timer once per instance.
		/// </summary>
		public int VLIC_Init(string sqlServer, string dbName, string uid, string pwd, int mvnum, string assembly, string terminalid)
		{
			int idx = -1;
			for (int i = 0; i < MainMod.m_listaLics_Verba.Count; i++)
			{
				MainMod.ListaLicsVerba lic = MainMod.m_listaLics_Verba[i];
				if (lic.id == terminalid)
				{
					idx = i;
					break;
				}
			}

			if (idx >= 0)
			{
				verbalic = MainMod.m_listaLics_Verba[idx].lic;
			}
			else
			{
				verbalic = new CVerbaLic();
			}

			int ok = 0;

			// Unlike the FenraTroLic Init, this call receives dbName directly.
			ok = verbalic.Init(sqlServer, dbName, uid, pwd, mvnum, terminalid);

			// if lic was not in list and is OK then add it.
			if (idx < 0)
			{
				if (ok > 0)
				{
					MainMod.m_listaLics_Verba.Add(new MainMod.ListaLicsVerba(verbalic, terminalid));
				}
			}

			// inic timer to check licenses
			if (tmrCheckLicsVerba == null)
			{
				// Same 30-second interval as the WELIC timer, with its own handler.
				tmrCheckLicsVerba = new System.Timers.Timer(30000);
				tmrCheckLicsVerba.Elapsed += new System.Timers.ElapsedEventHandler(tmrCheckLicsVerba_Elapsed);
				tmrCheckLicsVerba.Start();
			}

			return ok;
		}

		/// <summary>
		/// Same stop, backward scan and restart as tmrCheckLics_Elapsed, with the same
		/// MainMod.Timeout_Licencas_Segs limit applied to Verba entries.
		/// </summary>
		void tmrCheckLicsVerba_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			tmrCheckLicsVerba.Stop();

			for (int i = MainMod.m_listaLics_Verba.Count - 1; i >= 0; i--)
			{
				try
				{
					MainMod.ListaLicsVerba lic = MainMod.m_listaLics_Verba[i];

					if ((DateTime.Now - lic.lastCheckin).TotalSeconds > MainMod.Timeout_Licencas_Segs)
					{
						lic.lic.KillReg();
						lic.lic.Disconnect();
						MainMod.m_listaLics_Verba.RemoveAt(i);
					}
				}
				catch { }
			}

			tmrCheckLicsVerba.Start();
		}
		#endregion

		#region TORDAREX Antigo
		/// <summary>
		/// retorna se a licença está completamente autorizada para trabalhar.
		/// string v-todas(includes),v-pedidos,r-reforco,f-foto,
		/// </summary>
		/// <param name="s"></param>
		/// <param name="u"></param>
		/// <param name="p"></param>
		/// <param name="did"></param>
		/// <param name="aid"></param>
		/// <returns></returns>
		public string CheckReg(string s, string u, string p, string did, string aid)
		{
			// Stays empty unless the device check or the fixed-taxpayer case sets it to "1".
			string result = "";
			try
			{
				FenraTroLic licw = new FenraTroLic();

				// Reads the license with a fixed first argument and the s, u, p triple.
				LicencasMan.Licenca_File licinfo = licw.LicInfo(154826, s, u, p);

				// A device id registered for application aid gives "1".
				if (licinfo.Lic.ExisteImeiApp(aid, did))
				{
					result = "1";
				}
				else
				{
					// contribuinte fixo, entra sempre.
					if (licinfo.Lic.Contribuinte.Equals("512042020"))
					{
						// A license whose Contribuinte equals the fixed value is accepted even for
						// an unregistered device.
						result = "1";
					}
					else
					{
						// erro imei app
						return string.Format("exp_O equipamento não está registado para trabalhar com esta aplicação!\nEfectue o registo para que possa trabalhar normalmente!\r\nID: {0}", did);
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions, including a failed license read, come back as exp_ strings instead
				// of propagating.
				return string.Format("exp_{0}", ex.Message);
			}

			return result;
		}

		/// <summary>
		/// Verba variant: reads the license from the database and checks that did is registered for
		/// aid. Unlike CheckReg, it has no fixed-taxpayer case.
		/// </summary>
		public string CheckRegVerba(string s, string db, string u, string p, string did, string aid)
		{
			string result = "";

			string licPlain = "";

			try
			{
				CVerbaLic licw = new CVerbaLic();
				// A false LicInfo ends with "exp_Não foi possível ler a licença" plus the text
				// LicInfo left in licPlain.
				if (licw.LicInfo(s, u, p, db, ref licPlain))
				{
					if (licw.ExisteImeiApp(aid, did))
					{
						result = "1";
					}
					else
					{
						// erro imei app
						return string.Format("exp_O equipamento não está registado para trabalhar com esta aplicação!\nEfectue o registo para que possa trabalhar normalmente!\r\nID: {0}", did);
					}
				}
				else
				{
					// falhou a ler lic/conectar
					return string.Format("exp_Não foi possível ler a licença {0}", licPlain);
				}
			}
			catch (Exception ex)
			{
				return string.Format("exp_{0}\r\n{1}", ex.Message, licPlain);
			}

			return result;
		}

		/// <summary>
		/// Writes one uploaded chunk at byte offset StartIndex in a file under the server base
		/// folder. Returns "0" on success or exp_ plus the message. Each call seeks before writing,
		/// so chunks may arrive in any order.
		/// </summary>
		public string SendFileChunk(string db_filename, Int64 StartIndex, int Length, byte[] data)
		{
			string result = "0";

			try
			{
				// CaminhoServidor throws UnauthorizedAccessException for names that resolve
				// outside the base folder. The catch below returns that as an exp_ string.
				db_filename = CaminhoServidor(db_filename);
				// OpenOrCreate lets the first chunk create the file and does not truncate an
				// existing one, so bytes beyond the furthest offset written stay in place.
				FileStream fs = new FileStream(db_filename, FileMode.OpenOrCreate);

				fs.Seek(StartIndex, System.IO.SeekOrigin.Begin);

				// The number of bytes written is data.Length.
				fs.Write(data, 0, data.Length);

				fs.Flush();
				fs.Close();
				fs.Dispose();
			}
			catch (Exception ex)
			{
				result = string.Format("exp_{0}", ex.Message);
			}

			return result;
		}

		/// <summary>
		/// Echo test: returns the argument unchanged.
		/// </summary>
		public string Teste(string aa)
		{
			return aa;
		}

		/// <summary>
		/// Returns the receipt time before and after sleeping mils milliseconds. With mils 2000,
		/// the two stamps differ by about two seconds.
		/// </summary>
		public string Multi(Int32 mils)
		{
			string resul = string.Format("Pedido recebido às: {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			System.Threading.Thread.Sleep(mils);
			resul = string.Format("{0}\r\n Pedido recebido às: {1}", resul, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			return resul;
		}

		/// <summary>
		/// Creates an empty SQLite file under the server base folder, named from the current time,
		/// db and v, and returns its connection string. Example: db EMP and v 07 give
		/// &lt;base&gt;\&lt;yyyy_MM_dd_HH_mm_ss&gt;_EMP_07.db3 and "Data Source=&lt;that
		/// path&gt;;". The full path also goes back through filecreated.
		/// </summary>
		private string CriaDatabaseVendedores(string v, string s, string db, ref string filecreated)
		{
			string path = MainMod.GetServerBasePath();

			string filename = string.Format("{0}\\{1}_{2}_{3}.db3",
				path, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"), db, v);

			// The caller receives the path even though it only asked for the connection string.
			filecreated = filename;

			// Create the connection: 
			string dsc = string.Format("Data Source={0};", filename);
			SQLiteConnection.CreateFile(filename);

			SQLiteConnection databaseConnection_SQLite = new SQLiteConnection(dsc);

			databaseConnection_SQLite.Open();

			SQLiteCommand sqlite_cmd = new SQLiteCommand(databaseConnection_SQLite);

			sqlite_cmd.CommandText = "PRAGMA journal_mode = OFF";
			sqlite_cmd.ExecuteNonQuery();
			sqlite_cmd.CommandText = "PRAGMA synchronous = 0";
			sqlite_cmd.ExecuteNonQuery();

			databaseConnection_SQLite.Close();
			databaseConnection_SQLite.Dispose();

			// retornar o ConnSQLite para a util
			return dsc;
		}

		/// <summary>
		/// Takes the seller lock, creates a server-side SQLite file for the seller, then releases
		/// the lock and returns an empty string. A failed connection or a refused lock returns an
		/// exp_ message instead.
		/// </summary>
		public string VendedoresSQLToDevice(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
		{
			string result = "";

			bool encontrado = false;

			System.Data.SqlClient.SqlConnection oConnSQLSrv = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));
			try
			{
				oConnSQLSrv.Open();
			}
			catch (Exception oex)
			{
				return string.Format("exp_{0}", oex.Message);
			}

			// LockVendedor is called with false here and with true at the end, bracketing the work
			// on the same open connection. A false result here means the seller is already busy,
			// and the connection is closed before returning.
			if (!MainMod.LockVendedor(oConnSQLSrv, db, Vendedor, false))
			{
				oConnSQLSrv.Close();
				oConnSQLSrv.Dispose();
				return "exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar";
			}
			else
			{
				DateTime dts = DateTime.Now;

				string dbfilecreated = "";
				// criar a base no servidor.  cria um file na raiz da bd3 mas pode dar problemas em varios threads.
				string ConnSQLite = CriaDatabaseVendedores(Vendedor, s, db, ref dbfilecreated);

				System.Data.SqlClient.SqlConnection oConnSrv = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));
				System.Data.SQLite.SQLiteConnection oConnSQLite = new System.Data.SQLite.SQLiteConnection(ConnSQLite);

				DateTime dte = DateTime.Now;

				oConnSrv.Dispose();
				oConnSQLite.Dispose();
				// Same connection and seller as the first call, now with true, before the
				// connection closes.
				MainMod.LockVendedor(oConnSQLSrv, db, Vendedor, true);
				oConnSQLSrv.Close();
				oConnSQLSrv.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Stores the uploaded device database under the server base folder. When pp matches, it
		/// compares the command stamp in the file's Config table with the one in PDA_Servico,
		/// replaces the server copy when the device's is greater, then deletes the file. Returns
		/// "0", or the bare exception message if writing the file failed.
		/// </summary>
		public string VendedoresDeviceToSQL(int pp, string Vendedor, string s, string db, string u, string p, string db_filename, byte[] db_data)
		{
			string result = "0";

			byte[] data = db_data;

			// This call is outside any try, so a name outside the base folder throws out of the
			// method.
			string filename = CaminhoServidor(db_filename);
			FileStream oFile;
			try
			{
				// FileMode.Create truncates an existing file, so a re-sent upload replaces the
				// previous one completely.
				oFile = new FileStream(filename, FileMode.Create);
				oFile.Write(data, 0, data.Length);
				oFile.Close();
			}
			catch (Exception ex)
			{
				// A write failure is recorded, but processing continues with whatever file is on
				// disk.
				result = ex.Message;
			}

			System.Data.SqlClient.SqlConnection oConnSQLSrv = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));
			System.Data.SQLite.SQLiteConnection oConnSQLite = new System.Data.SQLite.SQLiteConnection(MainMod.ConnStrDB(filename));

			DateTime dde = DateTime.Now;

			// The file is written before this check and only the matching branch deletes it, so a
			// call with another pp leaves the upload on disk.
			if (pp == 451263)
			{
				oConnSQLSrv.Open();

				oConnSQLite.Open();

				// ir buscar o que tá na tabela config
				string armazem = "";
				string Comando = "";
				string ComandoDev = "";
				string ComandoSrvd = "";
				string dblastcomandosrv = "";

				System.Data.SQLite.SQLiteCommand cmdlite = new System.Data.SQLite.SQLiteCommand();
				cmdlite.CommandText = "Select * from Config";
				cmdlite.Connection = oConnSQLite;
				System.Data.SQLite.SQLiteDataReader readerlite;

				readerlite = cmdlite.ExecuteReader();

				// Only the first Config row is read. With no row, armazem and Comando stay empty
				// and no replacement follows.
				if (readerlite.Read())
				{
					armazem = readerlite["armazem"].ToString();

					Comando = readerlite["Comando"].ToString();

					if (Comando.Trim().Length > 0)
					{
						// Only the text before the first ';' is compared. Example: Comando
						// "0005;A;B" gives "0005".
						string[] comandos_arr = Comando.Split(new char[] { ';' });
						ComandoDev = comandos_arr[0];
					}
				}

				readerlite.Close();

				System.Data.SqlClient.SqlCommand cmdsql = new System.Data.SqlClient.SqlCommand();
				cmdsql.Connection = oConnSQLSrv;
				cmdsql.CommandText = "Select Comando from PDA_Servico";
				System.Data.SqlClient.SqlDataReader readersql = cmdsql.ExecuteReader();

				// Same first-part extraction for the server's stored command.
				if (readersql.Read())
				{
					ComandoSrvd = readersql["Comando"].ToString();

					if (ComandoSrvd.Trim().Length > 0)
					{
						string[] comandos_arr = ComandoSrvd.Split(new char[] { ';' });
						dblastcomandosrv = comandos_arr[0];
					}
				}
				readersql.Close();
				readersql.Dispose();

				// This is a text comparison, not a numeric one. "0005" beats "0003", but "10"
				// sorts before "9", so the stamps only order correctly when they have the same
				// width. An empty server stamp lets any non-empty device stamp win.
				if (ComandoDev.CompareTo(dblastcomandosrv) > 0)
				{
					// A blank device Comando never clears the server row.
					if (Comando.Trim().Length > 0)
					{
						// apagar os comandos anteriores e escrever os recebidos
						cmdsql.CommandText = "Delete from PDA_Servico";
						// Every PDA_Servico row is deleted first, so after the insert the device's
						// full Comando text is the only row.
						cmdsql.ExecuteNonQuery();

						cmdsql.Parameters.Add("@Comando", System.Data.SqlDbType.Text).Value = Comando;

						cmdsql.CommandText = "Insert Into PDA_Servico (Comando) Values (@Comando)";
						cmdsql.ExecuteNonQuery();
					}
				}

				cmdsql.Dispose();

				System.Data.SQLite.SQLiteTransaction ttliteTran = oConnSQLite.BeginTransaction();

				System.Data.SqlClient.SqlTransaction tsrvTran = oConnSQLSrv.BeginTransaction();

				System.Data.SQLite.SQLiteCommand cmdliteins = new System.Data.SQLite.SQLiteCommand();
				System.Text.StringBuilder sb_sqls_teste = new System.Text.StringBuilder();

				oConnSQLite.Close();
				oConnSQLSrv.Close();
				oConnSQLite.Dispose();
				oConnSQLSrv.Dispose();

				// apagar o ficheiro
				try
				{
					// Deletion failures are ignored, so the file may stay in the base folder.
					File.Delete(filename);
				}
				catch { /* tentar apagar o ficheiro */ }
			}
			return result;
		}

		/// <summary>
		/// Returns a product's Foto column as base64 text. The result is an empty string when pp
		/// does not match, the product does not exist or Foto is null. A connection failure returns
		/// exp_ plus the message.
		/// </summary>
		public string SQLToDevice1Img(int pp, string produto, string s, string db, string u, string p)
		{
			string result = "";

			if (pp == 451263)
			{


				System.Data.SqlClient.SqlConnection oConnSQLSrv = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));
				try
				{
					oConnSQLSrv.Open();
				}
				catch (Exception oex)
				{
					return string.Format("exp_{0}", oex.Message);
				}

				// filtro

				System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();

				cmd.Connection = oConnSQLSrv;

				// Parameterised on Codigo. ExecuteScalar reads only the first column of the first
				// row.
				cmd.CommandText = "Select Foto from Produtos Where Codigo=@codigo ";

				cmd.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar).Value = produto;

				object ob = cmd.ExecuteScalar();

				cmd.Dispose();
				oConnSQLSrv.Close();
				oConnSQLSrv.Dispose();

				// as byte[] yields null both for a missing row and for a DBNull value, so both end
				// with the empty result.
				byte[] foto_byte = ob as byte[];

				if (foto_byte != null)
				{
					result = Convert.ToBase64String(foto_byte);
				}
			}
			return result;
		}

		/// <summary>
		/// Verifica se existe o ficheiro e se conseguiu criar 
		/// </summary>
		/// <param name="pp"></param>
		/// <returns></returns>
		public string CheckFile(int pp, string fn)
		{
			// Poll result: "0" means no recorded error and no file yet.
			string result = "0";

			// A recorded preparation error is returned once and then removed, so the next poll for
			// the same name goes on to the file check. This method expects MainMod.preparedb_erros
			// to exist; CheckFile_New creates it when it is null.
			if (MainMod.preparedb_erros.ContainsKey(fn))
			{
				result = string.Format("{0}", MainMod.preparedb_erros[fn]);
				MainMod.preparedb_erros.Remove(fn);
				return result;
			}

			if (File.Exists(fn))
			{
				// fn must begin with the server base path and one separator, and the rest is the
				// name returned. Example: base C:\Srv and fn C:\Srv\x.db3 give "x.db3|" followed
				// by the length from MainMod.GetFileLength.
				string fnn = fn.Substring(MainMod.GetServerBasePath().Length + 1);

				result = string.Format("{0}|{1}", fnn, MainMod.GetFileLength(fn));
			};

			return result;
		}

		/// <summary>
		/// Same polling contract as CheckFile, but it creates the error dictionary when missing and
		/// measures the file with GetFileLength_New.
		/// </summary>
		public string CheckFile_New(int pp, string fn)
		{
			string result = "0";

			if (MainMod.preparedb_erros == null)
			{
				MainMod.preparedb_erros = new Dictionary<string, string>();
			}

			if (MainMod.preparedb_erros.ContainsKey(fn))
			{
				result = string.Format("{0}", MainMod.preparedb_erros[fn]);
				MainMod.preparedb_erros.Remove(fn);
				return result;
			}

			if (File.Exists(fn))
			{
				string fnn = fn.Substring(MainMod.GetServerBasePath().Length + 1);
				result = string.Format("{0}|{1}", fnn, GetFileLength_New(fn));
			};

			return result;
		}

		/// <summary>
		/// Polling for update files. It returns fn unchanged, without stripping the base path,
		/// followed by '|' and the length.
		/// </summary>
		public string CheckUpdateFile(int pp, string fn)
		{
			string result = "0";

			if (MainMod.preparedb_erros.ContainsKey(fn))
			{
				result = string.Format("{0}", MainMod.preparedb_erros[fn]);
				MainMod.preparedb_erros.Remove(fn);
				return result;
			}

			if (File.Exists(fn))
			{
				result = string.Format("{0}|{1}", fn,GetFileLength_New(fn));
			};

			return result;
		}

		/// <summary>
		/// Opens the file to read its length. File.Open with only a FileMode asks for read-write
		/// access with no sharing, so it throws if another handle has the file open.
		/// </summary>
		private Int64 GetFileLength_New(string db_filename)
		{
			Int64 fl = 0;

			FileStream fs = File.Open(db_filename, FileMode.Open);

			fl = fs.Length;

			fs.Close();
			fs.Dispose();

			return fl;
		}

		/// <summary>
		/// Uses db_filename as given, without mapping it into the server base folder, and returns
		/// the length as decimal text. A missing file makes FileInfo.Length throw.
		/// </summary>
		public string GetFileSize(string db_filename)
		{
			FileInfo fi = new FileInfo(db_filename);
			return fi.Length.ToString();
		}

		/// <summary>
		/// Older chunk reader: encodes the whole file as base64 and returns Length characters of
		/// that text starting at StartIndex. Offsets therefore count base64 characters, not bytes.
		/// </summary>
		public string GetFileChunk(string db_filename, Int32 StartIndex, Int32 Length)
		{
			string result = "";

			// Outside any try: a name outside the base folder or a missing file throws to the
			// caller instead of returning exp_.
			db_filename = CaminhoServidor(db_filename);
			FileStream fs = File.Open(db_filename, FileMode.Open);

			byte[] data = new byte[fs.Length];
			fs.Read(data, 0, (Int32)fs.Length);

			// Example: a 6-byte file encodes to 8 characters. Chunks (0,4) and (4,4) rejoin to the
			// full text, and a request that runs past the end of the text makes Substring throw.
			result = Convert.ToBase64String(data);

			fs.Close();
			fs.Dispose();

			// Extract only the chunk that is to be transfered
			result = result.Substring(StartIndex, Length);

			return result;
		}

		/// <summary>
		/// Byte-offset chunk reader that opens the file on every call. It reads Length bytes from
		/// StartIndex and returns them as base64, or exp_ plus the message on failure.
		/// </summary>
		public string GetFileChunk_New(string db_filename, Int64 StartIndex, Int32 Length)
		{
			string result = "";

			// fica dentro do try, abre e fecha em cada transfere chunck.
			try
			{
				// 20250503 alteração para apk para não ir buscar a lado nenhum
				if (!db_filename.ToLower().Contains(".apk"))
				{
					// Names without .apk, in any letter case, are resolved in the server base
					// folder; .apk names go to the update folder.
					db_filename = CaminhoServidor(db_filename);
				}
				else
				{
					db_filename = CaminhoActualizacao(db_filename);
				}

				FileStream fs = File.Open(db_filename, FileMode.Open);

				// vai buscar os chuncks diretamente ao ficheiro
				byte[] data = new byte[Length];

				fs.Seek(StartIndex, System.IO.SeekOrigin.Begin);

				// The buffer always holds Length bytes. When fewer remain, its tail stays zero and
				// is still encoded. Example: a 10-byte file read from offset 8 with Length 4
				// returns bytes 8 and 9 plus two zeros, so the receiver must cut the data to the
				// size CheckFile_New reported.
				fs.Read(data, 0, (Int32)Length);
				result = Convert.ToBase64String(data);

				fs.Close();
				fs.Dispose();
			}
			catch (Exception ewwee)
			{
				result = string.Format("exp_{0}", ewwee.Message);
			}

			return result;
		}

		/// <summary>
		/// 25/07/2019 ir buscar updates do exe do cliente.
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="StartIndex"></param>
		/// <param name="Length"></param>
		/// <returns></returns>
		public string GetUpdateChunk(string filename, Int64 StartIndex, Int32 Length)
		{
			string result = "";
			
			// fica dentro do try, abre e fecha em cada transfere chunck.
			try
			{
				// Always resolved in the update folder, whatever the extension. Reading and
				// padding behave as in GetFileChunk_New.
				FileStream fs = File.Open(CaminhoActualizacao(filename), FileMode.Open);

				// vai buscar os chuncks diretamente ao ficheiro
				byte[] data = new byte[Length];

				fs.Seek(StartIndex, System.IO.SeekOrigin.Begin);

				fs.Read(data, 0, (Int32)Length);

				result = Convert.ToBase64String(data);

				fs.Close();
				fs.Dispose();
			}
			catch (Exception ewwee)
			{
				result = string.Format("exp_{0}", ewwee.Message);
			}
			
			return result;
		}

		/// <summary>
		/// Removes a file from the server base folder. File.Delete does nothing for a missing file,
		/// but a name outside the folder throws.
		/// </summary>
		public void KillFile(string db_filename)
		{
			db_filename = CaminhoServidor(db_filename);
			File.Delete(db_filename);
		}

		/// <summary>
		/// Joins the name to the server base path with a backslash and returns that combined path
		/// once CaminhoDentro accepts it.
		/// </summary>
		private static string CaminhoServidor(string nome)
		{
			string basePath = MainMod.GetServerBasePath();
			return CaminhoDentro(basePath, string.Format("{0}\\{1}", basePath, nome), nome);
		}

		// Os pacotes de actualização ficam em <settingsdir>\TempApk (RequestDownload_New).
		private static string CaminhoActualizacao(string nome)
		{
			// The name itself is the path checked, so it must resolve inside
			// <settingsdir>\TempApk. A bare file name is resolved against the process's current
			// directory and is refused unless that directory lies in the update folder.
			return CaminhoDentro(string.Format("{0}\\TempApk", MainMod.settingsdir), nome, nome);
		}

		/// <summary>
		/// Throws UnauthorizedAccessException unless caminho, fully resolved, lies strictly below
		/// pasta. With pasta C:\Srv: C:\Srv\a.db3 passes. C:\Srv\..\a.db3 resolves to C:\a.db3 and
		/// is refused. C:\Srv2\a.db3 fails because the root ends in a backslash. C:\Srv\ itself
		/// fails the length test. The original caminho is returned, not the resolved one.
		/// </summary>
		private static string CaminhoDentro(string pasta, string caminho, string nome)
		{
			string raiz = Path.GetFullPath(string.Format("{0}\\", pasta));
			string completo = Path.GetFullPath(caminho);
			if (completo.Length <= raiz.Length || !completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException(string.Format("Caminho inválido: {0}", nome));
			return caminho;
		}

		/// <summary>
		/// Opens and closes one connection with the given login. "ok" means the open succeeded;
		/// anything else is exp_ plus the message.
		/// </summary>
		public string CheckPassword(String sqlServer, String dbName, String uid, String pwd)
		{
			string result = "";
			System.Data.SqlClient.SqlConnection oConnSQLSrv = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
			try
			{
				oConnSQLSrv.Open();
				oConnSQLSrv.Close();
				result = "ok";
			}
			catch (Exception oex)
			{
				result = string.Format("exp_{0}", oex.Message);
			}
			oConnSQLSrv.Dispose();
			return result;
		}

		public string CheckSrv_GetNomeEmpresa(string sqlServer, string dbName, string uid, string pwd)
		{
			string result = "";

			System.Data.SqlClient.SqlConnection oConnSQLSrv = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
			try
			{
				oConnSQLSrv.Open();

				System.Data.SqlClient.SqlCommand cmdsql = new System.Data.SqlClient.SqlCommand();
				cmdsql.Connection = oConnSQLSrv;

				cmdsql.CommandText = "Select NomeEmpresa from ParamGeral ";

				// With no row, ExecuteScalar returns null and ToString throws, which the catch
				// turns into an exp_ string. A DBNull value gives an empty string, and with
				// several rows only the first is used.
				result = cmdsql.ExecuteScalar().ToString();

				cmdsql.Dispose();

				oConnSQLSrv.Close();
			}
			catch (Exception oex)
			{
				result = string.Format("exp_{0}", oex.Message);
			}
			oConnSQLSrv.Dispose();
			return result;
		}

		/// <summary>
		/// Stores the uploaded device database bytes under the server base folder when pp matches.
		/// Returns "0" on success or when pp differs. A write failure returns the bare exception
		/// message, without the exp_ prefix.
		/// </summary>
		public string DeviceDBToSRV(int pp,
			String s, String db, String u, String p,
			// device db3
			String db_filename, byte[] db_data)
		{
			string result = "0";

			if (pp == 451263)
			{
				byte[] data = db_data;

				FileStream oFile;
				try
				{
					// Inside the try, so a name outside the base folder comes back as the
					// exception message.
					string filename = CaminhoServidor(db_filename);
					oFile = new FileStream(filename, FileMode.Create);
					oFile.Write(data, 0, data.Length);
					oFile.Close();
				}
				catch (Exception ex)
				{
					result = ex.Message;
				}
			}
			return result;
		}

		/// <summary>
		/// The service's own version stamp is appended to the arguments passed to FuncoesTemp.
		/// </summary>
		public string GetListaActualizacoes(String sqlServer, String dbName, String uid, String pwd, String packagename, String packageversion)
		{ return FuncoesTemp.GetListaActualizacoes(sqlServer, dbName, uid, pwd, packagename, packageversion, ServiceVersion()); }

		/// <summary>
		/// Delegates with the app name and package version only; no database login is involved.
		/// </summary>
		public string RequestDownload(String appName, String packageVersion)
		{ return FuncoesTemp.RequestDownload(appName, packageVersion); }

		/// <summary>
		/// Same arguments as RequestDownload, handled by FuncoesTemp.RequestDownload_New.
		/// </summary>
		public string RequestDownload_New(String appName, String packageVersion)
		{ return FuncoesTemp.RequestDownload_New(appName, packageVersion); }
		#endregion

		#region Funções para Forcar Download Licenças TordaRex
		/// <summary>
		/// 
		/// </summary>
		/// <param name="p1">Pre carregamento encriptado com a chave de encriptaçao do assembly </param>
		/// <param name="p2">Pre carregamento encriptado com a chave de encriptaçao do assembly </param>
		/// <returns>Retorna encriptado com a chave de encriptaçao do Global CSP</returns>
		public string WEG_getPars(string p1, string p2, string requestedPar)
		{
			// p1, decrypted with the key text held in MainMod.GlobalCache, gives the password used
			// to decrypt the stored component.
			String keypass = MainMod.BlowfishDecrypt(p1, System.Text.Encoding.UTF8.GetString(MainMod.GlobalCache));

			int r = -1;
			try
			{
				// A requestedPar that is not an integer returns exp_ plus the parse message, and
				// p2 is then never read.
				r = int.Parse(requestedPar);
			}
			catch (Exception ex)
			{
				return string.Format("exp_{0}", ex.Message);
			}

			string retParValue = "";

			EncDec.clsEncriptaClass TestEncDec = new EncDec.clsEncriptaClass();

			// 0 to 7 select one stored component, in the order modulus, exponent, p, q, dp, dq,
			// inverseQ, d. Any other number leaves retParValue empty, and that empty text is still
			// encrypted and returned.
			if (r == 0)
				retParValue = TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.modulus, 475869);
			else if (r == 1)
				retParValue = TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.exponent, 475869);
			else if (r == 2)
				retParValue = TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.p, 475869);
			else if (r == 3)
				retParValue = TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.q, 475869);
			else if (r == 4)
				retParValue = TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.dp, 475869);
			else if (r == 5)
				retParValue = TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.dq, 475869);
			else if (r == 6)
				retParValue = TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.inverseQ, 475869);
			else if (r == 7)
				retParValue = TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.d, 475869);

			// p2, decrypted with the same GlobalCache key, becomes the key that protects the
			// answer.
			keypass = MainMod.BlowfishDecrypt(p2, System.Text.Encoding.UTF8.GetString(MainMod.GlobalCache));

			retParValue = MainMod.BlowfishEncrypt(retParValue, keypass);

			return retParValue;
		}

		/// <summary>
		/// Returns all eight CSSL components in one string. Each is decrypted with the password
		/// from p1, re-encrypted with the key from p2 and followed by "&lt;@&gt;", so splitting on
		/// "&lt;@&gt;" gives eight values and a trailing empty element.
		/// </summary>
		public string CRY_getPars(String p1, String p2)
		{
			String keypass = MainMod.BlowfishDecrypt(p1, System.Text.Encoding.UTF8.GetString(MainMod.GlobalCache));

			// p2 is replaced by its decrypted form and used as the response key for every
			// component.
			p2 = MainMod.BlowfishDecrypt(p2, System.Text.Encoding.UTF8.GetString(MainMod.GlobalCache));

			StringBuilder sb = new StringBuilder();

			EncDec.clsEncriptaClass TestEncDec = new EncDec.clsEncriptaClass();

			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CSSL.p_modulus, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CSSL.p_exponent, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CSSL.p_p, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CSSL.p_q, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CSSL.p_dp, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CSSL.p_dq, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CSSL.p_inverseQ, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CSSL.p_d, 475869), p2));

			return sb.ToString();
		}

		/// <summary>
		/// Same layout and component order as CRY_getPars, using the CVerba components.
		/// </summary>
		public string VRB_getPars(String p1, String p2)
		{
			String keypass = MainMod.BlowfishDecrypt(p1, System.Text.Encoding.UTF8.GetString(MainMod.GlobalCache));

			p2 = MainMod.BlowfishDecrypt(p2, System.Text.Encoding.UTF8.GetString(MainMod.GlobalCache));

			StringBuilder sb = new StringBuilder();

			EncDec.clsEncriptaClass TestEncDec = new EncDec.clsEncriptaClass();

			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CVerba.modulus, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CVerba.exponent, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CVerba.p, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CVerba.q, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CVerba.dp, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CVerba.dq, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CVerba.inverseQ, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, CVerba.d, 475869), p2));

			return sb.ToString();
		}

		/// <summary>
		/// Same layout as CRY_getPars with the FenraTroGest components. It returns in one call what
		/// WEG_getPars returns one index at a time, in the same 0 to 7 order.
		/// </summary>
		public string WEG2_getPars(string p1, string p2)
		{
			String keypass = MainMod.BlowfishDecrypt(p1, System.Text.Encoding.UTF8.GetString(MainMod.GlobalCache));

			p2 = MainMod.BlowfishDecrypt(p2, System.Text.Encoding.UTF8.GetString(MainMod.GlobalCache));

			StringBuilder sb = new StringBuilder();

			EncDec.clsEncriptaClass TestEncDec = new EncDec.clsEncriptaClass();

			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.modulus, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.exponent, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.p, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.q, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.dp, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.dq, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.inverseQ, 475869), p2));
			sb.AppendFormat("{0}<@>", MainMod.BlowfishEncrypt(TestEncDec.Desencripta(EncDec.TipoEnc.SenhaRSA, keypass, FenraTroGest.d, 475869), p2));

			return sb.ToString();
		}
		#endregion

		#region GEST RENDAS

		/// <summary>
		/// Each method builds a new CGestRendas. ChangePin is the only one without a database name.
		/// </summary>
		public string GestRendas_SQLToDevice(string i_pp, string srv, string db, string uid, string pwd)
		{ return new CGestRendas().SQLToDevice(i_pp, srv, db, uid, pwd); }

		/// <summary>
		/// seluser and selpin are forwarded as text.
		/// </summary>
		public string GestRendas_ChangePin(string i_pp, string srv, string uid, string pwd, string seluser, string selpin)
		{ return new CGestRendas().ChangePin(i_pp, srv, uid, pwd, seluser, selpin); }

		public string GestRendas_GetPassword(string i_pp, string srv, string db, string uid, string pwd, string seluser)
		{ return new CGestRendas().GetPassword(i_pp, srv, db, uid, pwd, seluser); }
		#endregion

		#region WEFATLINE
		/// <summary>
		/// Keeps a device's lock alive or creates it. Both passwords are decrypted first. A lock
		/// whose Device_ID matches device_id, ignoring case and surrounding spaces, has its
		/// ultimo_Checkin refreshed and the call returns "ok". Otherwise a new CLock is built and
		/// Lock_Create returns "" on success, or the lock's m_msg_init_lic_login text on failure.
		/// </summary>
		public string WeFatLine_Lock_KeepAlive(String sqlserver, String sqllogin, String sqlpwd, String sqldbname, String sqlserver_l, String sqllogin_l, String sqlpwd_l, /*comuns*/
		String utilizador, String device_id, /*necessario para dar refresh no stored*/
		String appversion, String androidversion, String nome_utilizador,
				// prechave para poder construir o hash para verificar se está bloqueado
				String pre_chave_locks
		)
		{
			string retorno = "";

			bool jaexiste = false;
			// Passwords arrive Blowfish-encrypted under MainMod.assembly, and only the decrypted
			// forms reach CLock.
			sqlpwd = MainMod.BlowfishDecrypt(sqlpwd, MainMod.assembly);

			sqlpwd_l = MainMod.BlowfishDecrypt(sqlpwd_l, MainMod.assembly);

			// validar se já não existe na coleção através do id do device que nunca muda.
			if (MainMod.dic_locks != null && MainMod.dic_locks.Count > 0)
			{
				string key_lock = "";
				CLock spe;

				// A null or empty dictionary skips this scan and goes straight to creation.
				foreach (KeyValuePair<string, CLock> item in MainMod.dic_locks)
				{
					key_lock = item.Key;
					spe = item.Value;

					// There is no break, so every entry with this device id is refreshed, not only
					// the first.
					if (spe.Device_ID.Trim().ToUpper().Equals(device_id.Trim().ToUpper()))
					{
						// refrescar item na coleccao
						spe.ultimo_Checkin = DateTime.Now;
						jaexiste = true;
						retorno = "ok";
					}
				}
			}

			if (!jaexiste)
			{
				// configurar o lock a partir das credenciais do lock
				CLock lock1;

				// Takes the last four characters of the database name; GESTABCD gives ABCD. A name
				// shorter than four characters makes Substring throw, and nothing here catches it.
				string tmpsqldb = sqldbname.Substring(sqldbname.Length - 4);

				lock1 = new CLock(sqlserver, sqldbname, sqllogin, sqlpwd, utilizador, sqlserver_l, sqllogin_l, sqlpwd_l, ServiceVersion(), device_id, appversion, androidversion, nome_utilizador, tmpsqldb);

				// Registration of the new lock is left to CLock. A failure returns the message
				// CLock prepared instead of an exp_ prefix.
				if (!lock1.Lock_Create(pre_chave_locks, true, true))
				{
					retorno = lock1.m_msg_init_lic_login;
				}
			}

			return retorno;
		}

		/// <summary>
		/// Releases the lock stored under chave only when its Device_ID equals device_id exactly,
		/// with case and spaces significant, unlike the match in WeFatLine_Lock_KeepAlive. A
		/// missing key or a device mismatch still returns "". Exceptions, including a null
		/// MainMod.dic_locks, return exp_ plus the message.
		/// </summary>
		public string WeFatLine_Lock_Delete(string chave, string device_id)
		{
			string result = "";
			try
			{
				if (MainMod.dic_locks.ContainsKey(chave))
				{
					CLock spe = MainMod.dic_locks[chave];

					// validar se o utilizador não mudou o device id especial, neste caso perdia o lock e tentava eliminar outro igual mas em device diferente
					if (spe.Device_ID.Equals(device_id))
					{
						// se remover aqui, remove do dic_locks
						spe.Lock_Delete();
					}

					result = "";
				}
			}
			catch (Exception ewwee)
			{
				result = string.Format("exp_{0}", ewwee.Message);
			}

			return result;
		}

		/// <summary>
		/// Creates a lock under an explicit chave using only the decrypted database login; the
		/// license, version and user-name fields of CLock are passed empty. Returns "" on success,
		/// or a fixed exp_ message when Lock_Create reports failure.
		/// </summary>
		public string WeFatLine_Lock_Create(string s, string db, string u, string p, string chave,
			// campos para gravar para mais posterior informação
		string utilizador, string device_id)
		{
			string result = "";

			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			try
			{
				CLock lock1;
				// Lock_Create is then called with flags true and false, against true and true in
				// WeFatLine_Lock_KeepAlive.
				lock1 = new CLock(s, db, u, p, utilizador, "", "", "", ServiceVersion(), device_id, "", "", "", "");

				// é necessário forçar a gravar raw.
				if (!lock1.Lock_Create(chave, true, false))
				{
					result = "exp_Não foi possível criar exclusividade!";
				}
			}
			catch (Exception ewwee)
			{
				result = string.Format("exp_{0}", ewwee.Message);
			}

			return result;
		}

		/// <summary>
		/// Always returns an empty string.
		/// </summary>
		public string WeFatLine_Utilizador_IsAlive(string utilizador)
		{
			string result = "";
			return result;
		}

		/// <summary>
		/// Retorna String de Resposta num Array 
		/// "iERRO>sERRO~cabecalho¿linhas",
		/// </summary>
		/// <param name="pp"></param>
		/// <param name="s"></param>
		/// <param name="db"></param>
		/// <param name="u"></param>
		/// <param name="p"></param>
		/// <param name="db3_prefix"></param>
		/// <param name="utilizador"></param>
		/// <param name="codigo"></param>
		/// <returns></returns>
		public string WeFatLine_CP_DadosProduto(
			string pp, string s, string db, string u, string p,
			// apenas para gravar resultados em Buffers na diretoria do walk
			String db3_prefix, string utilizador,
			// codigo de produto
		string codigo
	)
		{
			// The WeFatLine wrappers below decrypt the database password with MainMod.assembly
			// before building a new CWeFatLine, so callers must send it encrypted; those that also
			// carry a license or user password decrypt it too. The result string is returned
			// unchanged.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_CP_DadosProduto(pp, s, db, u, p, db3_prefix, utilizador, codigo);
		}

		public string WeFatLine_CP_ListaProdutos(
			string pp, string s, string db, string u, string p,
			// apenas para gravar resultados em Buffers na diretoria do walk
			String db3_prefix, string utilizador,
			// codigo e descrição de produto
		string produto, string descricao, string listaarmazens, int codigoexato,
string grupo, string familia, string subfamilia
	)
		{
			// listaarmazens is text and codigoexato is an int flag; both reach CWeFatLine
			// unchanged with the grouping filters.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_CP_ListaProdutos(pp, s, db, u, p, db3_prefix, utilizador, produto, descricao, listaarmazens, codigoexato, grupo, familia, subfamilia);
		}

		/// <summary>
		/// Grava o numprocesso na tabela bocabs e movprostk e 
		/// prepara dados eInvoice, retorno "0" tudo ok, erros podem vir no string iniciados com exp_
		/// </summary>
		/// <param name="pp"></param>
		/// <param name="s"></param>
		/// <param name="db"></param>
		/// <param name="u"></param>
		/// <param name="p"></param>
		/// <param name="db3_prefix"></param>
		/// <param name="utilizador"></param>
		/// <param name="numprocesso"></param>
		/// <param name="tipo"></param>
		/// <param name="numero"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public string WeFatLine_FaturaCli1_eInvoice_Grava(
			string pp, string s, string db, string u, string p,
			// apenas para gravar resultados em Buffers na diretoria do walk
			String db3_prefix, string utilizador,
			// dados do documento
		string numprocesso,
string tipo,
string numero,
string data
	)
		{
			// numprocesso, tipo, numero and data are all forwarded as text once the password is
			// decrypted.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_eInvoice_Grava(pp, s, db, u, p, db3_prefix, utilizador, numprocesso, tipo, numero, data);
		}

		/// <summary>
		/// Procedimento para obter a lista de opções eInvoice
		/// </summary>
		/// <param name="pp"></param>
		/// <param name="s"></param>
		/// <param name="db"></param>
		/// <param name="u"></param>
		/// <param name="p"></param>
		/// <param name="db3_prefix"></param>
		/// <param name="utilizador"></param>
		/// <param name="tipo"></param>
		/// <param name="numero"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public string WeFatLine_eInvoice_Ini(
			string pp, string s, string db, string u, string p,
			// apenas para gravar resultados em Buffers na diretoria do walk
			String db3_prefix, string utilizador,
string tipo,
string numero,
string data,
string cliente,
decimal totaldoc
	)
		{
			// totaldoc is the only typed value, and it already arrives as a decimal.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_eInvoice_Ini(pp, s, db, u, p, db3_prefix, utilizador, tipo, numero, data, cliente, totaldoc);
		}

		public string WeFatLine_FaturaCli1_Calcula_Valor_Combustiveis(
			string pp, string s, string db, string u, string p,
			String db3_prefix, string utilizador,
			string cliente, string produto, string tabiva, decimal preco, decimal totaldigitado, string promocao_preco_valor
		)
		{
			// preco and totaldigitado arrive as decimals, and promocao_preco_valor stays text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_Calcula_Valor_Combustiveis(pp, s, db, u, p, db3_prefix, utilizador, cliente, produto, tabiva, preco, totaldigitado, promocao_preco_valor);
		}

		/// <summary>
		/// Grava dados assinatura, verifica dados dos locais de descarga e grava histórico, e limpa linhas sem quantidade.
		/// Retorno sempre começado por exp_ quer seja OK ou não
		/// </summary>
		/// <param name="pp"></param>
		/// <param name="s"></param>
		/// <param name="db"></param>
		/// <param name="u"></param>
		/// <param name="p"></param>
		/// <returns></returns>
		public string WeFatLine_EncCli1_FechoDoc(
			string pp, string s, string db, string u, string p,
			// lic to use, lock not working here
		string lic_s, string lic_u, string lic_p,            // dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// dados
		string data,
string numeroencomenda,
string maquina,
string refinterna,
string obsgeral,
string contribuinte, string cliente, string defere, string nome, string morada, string local, string codpostal, string pais,
// campos estruturados descarga edi
string chave_motivo_ise_1, string chave_motivo_ise_2, string chave_motivo_ise_3, string chave_motivo_ise_4, string chave_motivo_ise_5, string chave_motivo_ise_6,
 string codigo_morada,
 int deixaencomendaemaberto,
// campos edi
 string refnumeroencomenda_edi, string codigofornecedor_edi, string ean_facturar_edi
)
		{
			// Two passwords are decrypted here, the database password and the license password
			// lic_p; lic_s and lic_u stay as received.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			lic_p = MainMod.BlowfishDecrypt(lic_p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_EncCli1_FechoDoc(pp, s, db, u, p, lic_s, lic_u, lic_p, db3_prefix, utilizador,
			data,
numeroencomenda,
maquina,
refinterna,
obsgeral,
contribuinte, cliente, defere, nome, morada, local, codpostal, pais,
chave_motivo_ise_1,
chave_motivo_ise_2,
chave_motivo_ise_3,
chave_motivo_ise_4,
chave_motivo_ise_5,
chave_motivo_ise_6,
codigo_morada,
deixaencomendaemaberto,
refnumeroencomenda_edi,
codigofornecedor_edi,
ean_facturar_edi);
		}

		public string WeFatLine_EncCli1_Fecho_Ini(
			string pp, string s, string db, string u, string p,
			// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// verificar se preenchimento de maquina é static combo
		string cliente,
		string data
	)
		{
			// Only cliente and data are added to the usual decrypted login and db3 context.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_EncCli1_Fecho_Ini(pp, s, db, u, p, db3_prefix, utilizador, cliente, data);
		}

		public string WeFatLine_Recibos_FechoDoc(
			string pp, string s, string db, string u, string p,
			// lic to use, lock not working here
		string lic_s, string lic_u, string lic_p,            // dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// dados
		string data,
string tipo,
string numero,
string pagacomo,
string totaldocumento,
string valdescpp,
string cobrador,
string vendedor,
string armazem,
string obsextrato,
string obsgerais,
string contribuinte,
string cliente,
string defere,
string nome,
string morada,
string local,
string codpostal,
string pais,
// campos estruturados transporte
string carga_armazem,
string carga_armazemdescricao,
string carga_localizacao,
string carga_codpostal,
string carga_rua,
string carga_policia,
string carga_morada,
string carga_localidade,
string carga_distrito,
string carga_pais,
string carga_expedicao,
string carga_matricula,
string descarga_armazem,
string descarga_armazemdescricao,
string descarga_localizacao,
string descarga_codpostal,
string descarga_rua,
string descarga_policia,
string descarga_morada,
string descarga_localidade,
string descarga_distrito,
string descarga_pais,
string descarga_entregaID,
string data_inicio,
string hora_inicio,
string data_fim,
string hora_fim,
string data_recepcao,
string data_entrega,
string motivo_ise,
// outros campos
string codigomorada,
string sujeitopassivo,
string tipo_descpp,
int calculasemiva,
string banco,
string conta_banco,
string tipo_banco,
string pagacomo_banco,
string aordem_banco,
string emissao_banco,
string obsgerais_banco,
string listadocumentos)
		{
			// Decrypts p and lic_p, then forwards the receipt header, the load and unload fields
			// and listadocumentos in declaration order. Totals and discounts stay text, and
			// calculasemiva is an int.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			lic_p = MainMod.BlowfishDecrypt(lic_p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_Recibos_FechoDoc(pp, s, db, u, p, lic_s, lic_u, lic_p, db3_prefix, utilizador,
			data,
			tipo,
		numero,
		pagacomo,
		totaldocumento,
		valdescpp,
		cobrador,
		vendedor,
		armazem,
		obsextrato,
		obsgerais,
		contribuinte,
		cliente,
		defere,
		nome,
		morada,
		local,
		codpostal,
		pais,
		// campos estruturados transporte
		carga_armazem, carga_armazemdescricao, carga_localizacao, carga_codpostal, carga_rua, carga_policia, carga_morada, carga_localidade, carga_distrito, carga_pais, carga_expedicao, carga_matricula,
		descarga_armazem, descarga_armazemdescricao, descarga_localizacao, descarga_codpostal, descarga_rua, descarga_policia, descarga_morada, descarga_localidade, descarga_distrito, descarga_pais, descarga_entregaID,
		data_inicio, hora_inicio, data_fim, hora_fim, data_recepcao, data_entrega, motivo_ise,
// outros campos
codigomorada,
sujeitopassivo,
tipo_descpp,
calculasemiva, banco, conta_banco, tipo_banco, pagacomo_banco, aordem_banco, emissao_banco, obsgerais_banco, listadocumentos);
		}

		public string WeFatLine_Recibos_PreparaDadosTransporte(
			string pp, string s, string db, string u, string p,
			String db3_prefix, string utilizador,
			// verificar se preenchimento de maquina é static combo
		string tipo, string cliente, string armazem, string data)
		{
			// The transport data is prepared per tipo, cliente, armazem and data, all text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_Recibos_PreparaDadosTransporte(pp, s, db, u, p, db3_prefix, utilizador, tipo, cliente, armazem, data);
		}

		public string WeFatLine_Recibos_Fecho_Ini(
			string pp, string s, string db, string u, string p,
			// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// verificar se preenchimento de maquina é static combo
		string tipo, // P ou R
string cliente,
decimal totaldoc,
decimal valdescpp)
		{
			// totaldoc and valdescpp already arrive as decimals.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_Recibos_Fecho_Ini(pp, s, db, u, p, db3_prefix, utilizador, tipo, cliente, totaldoc, valdescpp);
		}

		public string WeFatLine_Recibos_Documentos(
			string pp, string s, string db, string u, string p,
			// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// verificar parametros
		string cliente)
		{
			// Lists the documents for one client; cliente is the only value added.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_Recibos_Documentos(pp, s, db, u, p, db3_prefix, utilizador, cliente);
		}

		public string WeFatLine_FaturaCli1_LancaAtribs(
			string pp, string s, string db, string u, string p,
			// dados DB3 (utilizador, datas)
		string utilizador,
string cliente,
// verificar se esta a usar num recibo
 string tipo, string numero, string data,
string listaAtrib)
		{
			// Takes no db3_prefix, unlike most neighbouring methods; listaAtrib is text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_LancaAtribs(pp, s, db, u, p, utilizador, cliente, tipo, numero, data, listaAtrib);
		}

		public string WeFatLine_FaturaCli1_MudaCliente_Doc(
			string pp, string s, string db, string u, string p,
			// dados
		string utilizador,
string tipo,
string cliente,
string newcliente,
string ano,
string formcaption)
		{
			// formcaption is forwarded along with the old and new client codes.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_MudaCliente_Doc(pp, s, db, u, p, utilizador, tipo, cliente, newcliente, ano, formcaption);
		}

		public string WeFatLine_FaturaCli1_GetTotais_Descontos_Fim(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
		string tipo,
		string cliente,
		string armazem,
		string data,
		string lista_selfecha,
		decimal descfinalperc,
		decimal descfinalval,
		decimal totaldocumento
	)
		{
			// descfinalperc, descfinalval and totaldocumento arrive as decimals, while
			// lista_selfecha is text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_GetTotais_Descontos_Fim(pp, s, db, u, p, db3_prefix, utilizador, tipo, cliente, armazem, data, lista_selfecha, descfinalperc, descfinalval, totaldocumento);
		}

		public string WeFatLine_FaturaCli1_FechoDoc(
			string pp, string s, string db, string u, string p,
			// lic to use, lock not working here
		string lic_s, string lic_u, string lic_p,
			// dados DB3 (utilizador, datas)
		String db3_prefix,
			// utilizador
		string utilizador,
			// dados documento
		string tipo,
string data,
string numero,
string pagacomo,
int condpag,
string cae,
string contribuinte,
string cliente,
string defere,
string nome,
string morada,
string local,
string codpostal,
string pais,
// rgpd
 string rgpd,
// sujeitopassivo
 string sujeitopassivo,
// data transporte
 string data_inicio,
string hora_inicio,
string data_fim,
string hora_fim,
string data_recepcao,
string data_entrega,
// outros campos
 string descfinalperc,
string descfinalval,
string totaldocumento, string entregou, string troco, string obsextrato, string obsgeral,            // campos estruturados transporte
string carga_armazem, string carga_armazemdescricao, string carga_localizacao, string carga_codpostal, string carga_rua, string carga_policia, string carga_morada, string carga_localidade, string carga_distrito, string carga_pais, string carga_expedicao, string carga_matricula, string descarga_armazem, string descarga_armazemdescricao, string descarga_localizacao, string descarga_codpostal, string descarga_rua, string descarga_policia, string descarga_morada, string descarga_localidade, string descarga_distrito, string descarga_pais, string descarga_entregaID,

string tipo_FS_Venda,
string tipo_FS_Recibo,
// campos estruturados descarga edi
string chave_motivo_ise_1, string chave_motivo_ise_2, string chave_motivo_ise_3, string chave_motivo_ise_4, string chave_motivo_ise_5, string chave_motivo_ise_6,
 string codigo_morada,

 string tipo_desconto_final,
// outros campos
 string banco,
string conta_banco,
string tipo_banco,
string pagacomo_banco,
string aordem_banco,
string emissao_banco,
string obsgerais_banco,
// campos edi
 string textolivre1_edi,
string textolivre2_edi,
string textolivre3_edi,
string textolivre4_edi,
string textolivre5_edi,
string referencia1_edi,
string referencia2_edi,
string referencia3_edi,
string referencia4_edi,
string referencia5_edi,
string refnumeroencomenda_edi,
string refnumerofactura_edi,
string departamento_edi,
string numeroavisoexpedicao_edi,
string codigolocalentrega_edi,
string codigopais_edi,
string formapagamento_edi,
string tipodesconto_edi,
string tipopercentagem_edi,
// cargas e descargas edi
string cargalocal_edi,
string cargadata_edi,
string descargalocal_edi,
string descargadata_edi,
string codigofornecedor_edi,
string ean_facturar_edi,
// attribs autofac para email
string atribs_autofac)
		{
			// After decrypting p and lic_p, converts descfinalperc, descfinalval, totaldocumento,
			// entregou and troco from text with MainMod.drdecimal. Every other field, including
			// the transport and EDI blocks, goes on as text or int in declaration order.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			lic_p = MainMod.BlowfishDecrypt(lic_p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_FechoDoc(pp, s, db, u, p, lic_s, lic_u, lic_p, db3_prefix, utilizador,
				tipo,
data,
numero,
pagacomo,
condpag,
cae,
contribuinte,
cliente,
defere,
nome,
morada,
local,
codpostal,
pais,
rgpd,
sujeitopassivo,
data_inicio, hora_inicio, data_fim, hora_fim, data_recepcao, data_entrega, MainMod.drdecimal(descfinalperc), MainMod.drdecimal(descfinalval), MainMod.drdecimal(totaldocumento), MainMod.drdecimal(entregou), MainMod.drdecimal(troco), obsextrato, obsgeral,
				// campos transporte
				carga_armazem, carga_armazemdescricao, carga_localizacao, carga_codpostal, carga_rua, carga_policia, carga_morada, carga_localidade, carga_distrito, carga_pais, carga_expedicao, carga_matricula, descarga_armazem, descarga_armazemdescricao, descarga_localizacao, descarga_codpostal, descarga_rua, descarga_policia, descarga_morada, descarga_localidade, descarga_distrito, descarga_pais, descarga_entregaID, tipo_FS_Venda,
				tipo_FS_Recibo,
				chave_motivo_ise_1,
				chave_motivo_ise_2,
				chave_motivo_ise_3,
				chave_motivo_ise_4,
				chave_motivo_ise_5,
				chave_motivo_ise_6,
				codigo_morada,
				tipo_desconto_final,
				// campos obs
				banco,
				conta_banco,
				tipo_banco,
				pagacomo_banco,
				aordem_banco,
				emissao_banco,
				obsgerais_banco,
				textolivre1_edi,
				textolivre2_edi,
				textolivre3_edi,
				textolivre4_edi,
				textolivre5_edi,
				referencia1_edi,
				referencia2_edi,
				referencia3_edi,
				referencia4_edi,
				referencia5_edi,
				refnumeroencomenda_edi,
				refnumerofactura_edi,
				departamento_edi,
				numeroavisoexpedicao_edi,
				codigolocalentrega_edi,
				codigopais_edi,
				formapagamento_edi,
				tipodesconto_edi,
				tipopercentagem_edi, cargalocal_edi, cargadata_edi, descargalocal_edi, descargadata_edi, codigofornecedor_edi, ean_facturar_edi, atribs_autofac);
		}

		public string WeFatLine_FaturaCli1_GetDocumentos_Atrib(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
		string tipo, string afectacli, string cliente, string dataref
	)
		{
			// afectacli and dataref are forwarded as text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_GetDocumentos_Atrib(pp, s, db, u, p, db3_prefix, utilizador, tipo, afectacli, cliente, dataref);
		}

		public string WeFatLine_FaturaCli1_PedeAutorizacaoLimiteCredito(
			string pp, string s, string db, string u, string p,
			string utilizador,
			string tipo,
			string cliente, string mensagem
		)
		{
			// mensagem is forwarded as text with tipo and cliente.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_PedeAutorizacaoLimiteCredito(pp, s, db, u, p, utilizador, tipo, cliente, mensagem);
		}

		public string WeFatLine_FaturaCli1_Grava_MovProGuias(string pp, string s, string db, string u, string p,
																string utilizador, string lista, int chkpropoe,
																string tiposave, string numerosave, string anosave)
		{
			// The worker method name uses a different word order (MovProGuias_Grava). chkpropoe is
			// an int flag, and the save key is tiposave, numerosave and anosave.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_MovProGuias_Grava(pp, s, db, u, p, utilizador, lista, chkpropoe,
																					tiposave, numerosave, anosave);
		}

		public string WeFatLine_FaturaCli1_GetDocumentos_Guias(string pp, string s, string db, string u, string p,
																	String db3_prefix, string utilizador,
																	string tipo, string numero, string ano, string cliente, string dataini, string datafim)
		{
			// The date range dataini to datafim is passed as text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_GetDocumentos_Guias(pp, s, db, u, p, db3_prefix, utilizador, tipo, numero, ano, cliente, dataini, datafim);
		}

		public string WeFatLine_FaturaCli1_GetMovPro_Guias(string pp, string s, string db, string u, string p,
															String db3_prefix, string utilizador,
															string tipo, string cliente)
		{
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_GetMovPro_Guias(pp, s, db, u, p, db3_prefix, utilizador, tipo, cliente);
		}

		public string WeFatLine_FaturaCli1_AnulaRetencaoFonte(string pp, string s, string db, string u, string p,
									string utilizador,
									string armazem, string tipo, string data, string cliente, string tiporetencao)
		{
			// tiporetencao is forwarded as text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_AnulaRetencaoFonte(pp, s, db, u, p, utilizador, armazem, tipo, data, cliente, tiporetencao);
		}

		public string WeFatLine_FaturaCli1_Fecho_Ini(
			string pp, string s, string db, string u, string p,
			// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// verificar se preenchimento de maquina é static combo
		string armazem,
string tipo,
string data,
string cliente,
string lstParamsControlaLimitsFS
)
		{
			// lstParamsControlaLimitsFS is a list in text, passed unchanged.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_Fecho_Ini(pp, s, db, u, p, db3_prefix, utilizador, armazem, tipo, data, cliente, lstParamsControlaLimitsFS);
		}



		public string WeFatLine_FaturaCli1_Ins_AlteraProduto(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// verificar se preenchimento de maquina é static combo
		int numregisto
	)
		{
			// numregisto is an int that names the line to change.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_Ins_AlteraProduto(pp, s, db, u, p, db3_prefix, utilizador, numregisto);
		}


		public string WeFatLine_FaturaCli1_GetTotais(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
		string tipo, string cliente, string armazem, string data, string lista_selfecha
	)
		{
			// Same context as WeFatLine_FaturaCli1_GetTotais_Descontos_Fim, without the final
			// discounts and total.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_GetTotais(pp, s, db, u, p, db3_prefix, utilizador, tipo, cliente, armazem, data, lista_selfecha);
		}

		public string WeFatLine_FaturaCli1_TotaisLinha(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		string utilizador,
			// dados
		string tipo,
string cliente,
string produto,
string quant,
string preco,
string d1,
string d2,
string d3,
string tabiva
	)
		{
			// Converts quant, preco and the three discounts with MainMod.drdecimal before the
			// call, so the worker receives decimals while tabiva stays text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_TotaisLinha(pp, s, db, u, p, utilizador, tipo, cliente, produto, MainMod.drdecimal(quant), MainMod.drdecimal(preco), MainMod.drdecimal(d1), MainMod.drdecimal(d2), MainMod.drdecimal(d3), tabiva);
		}

		public string WeFatLine_FaturaCli1_GetDocsRefDev(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// dados
		string cliente, string dataini, string datafim,
string produto
	)
		{
			// cliente, the date range and produto are all text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_GetDocsRefDev(pp, s, db, u, p, db3_prefix, utilizador, cliente, dataini, datafim, produto);
		}

		public string WeFatLine_Validacoes(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
						String db3_name, string titulo,
			string utilizador,
			// dados
		string tipo,
string numero,
string armazem,
string cliente,
string data,
string valordoc,
string tipodev,
string numerodev,
string anodev,
string produto,
string quantidade,
string preco,
string d1,
string d2,
string d3,
string lote,
string unidade,
string contribuinte,
string pais,
// para guia transporte
 string guia_tipo_t,
string guia_numero_t,
string guia_ano_t,
// opções a validar
 string opcoes_a_validar,
// validar se pode adicionar campo de desconto final
 string descfin,
// precos e outras formas de promoções, aqui apenas o valor
 string promocaoprecovalor,
string cae,
// motivos nao serviço iva
 string motise1,
string motise2,
string motise3,
string motise4,
string motise5,
string motise6,
// detalhes documento
 string fs_tipofatura,
string fs_tiporecibo,
int numregisto,
string estacao,
string sexo,
string referencia,
string modelo,
string cor,
string tamanho,
string comprimento,
string fornece,
string numenc
	)
		{
			// About fifty values, all text except numregisto, are forwarded in declaration order.
			// db3_name and titulo take the place of the usual db3_prefix.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_Validacoes(pp, s, db, u, p, db3_name, titulo, utilizador, tipo, numero, armazem, cliente, data, valordoc, tipodev, numerodev, anodev, produto, quantidade, preco, d1, d2, d3, lote, unidade, contribuinte, pais, guia_tipo_t, guia_numero_t, guia_ano_t, opcoes_a_validar, descfin, promocaoprecovalor, cae, motise1, motise2, motise3, motise4, motise5, motise6, fs_tipofatura, fs_tiporecibo, numregisto, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornece, numenc);
		}

		public string WeFatLine_FaturaCli0_Ini(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador
	)
		{
			// Only the login, db3_prefix and utilizador are needed.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli0_Ini(pp, s, db, u, p, db3_prefix, utilizador);
		}

		/// <summary>
		/// 
		/// extras opcoes de linha
		/// numenc,edi_quantidadeporembalagem,edi_tipoembalagem,edi_tipodesconto,edi_tipopercentagem
		/// </summary>
		public string WeFatLine_FaturaCli1_Ins_GravaLinha(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/

											int numregisto,
			// fim identificador
											String tipomov, String cliente, String produto, String descricaoproduto, String armazem,
			// quantidade bruta e peso bruto
											string quantidade,
			string preco, string d1, string d2, string d3,
			// cubicagens e quantconvert ficam aqui por questões de antiguidade
			// são enviados a vazio e tratados no software
			string cub1, string cub2, string cub3, string quantcub, string quantconvert,
			// 
			String observacoes, String localizacao, String lote, String loteDataValidade, String loteDataFabrico, String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento, String fornecedor, String utilizador,
			String vendedor, String tabiva, string taxaiva, int ivaincluido, String unidadevenda, int produtoservicos,
			int produtodiversos,
			int clienteirs,
			string clienteirstaxa,

			String outunicod,
			string outuniquant,
			String strPvp,
			String produtoempromocao,
			string pcusto,
			string pcompra,
			int atualizacustospdiversos,
			string promocaoprecovalor,

			String saft_serialnumber,

			String udi,

			String codbarras_tipo,
			String codbarras_produto,
			String codbarras_numserie,
			String codbarras_datavalidade,
			String codbarras_numeronacional,

			string paletes,
			string pecas,
			String tipodev,
			String numerodev,
			String anodev,
			int marcapreco,
			int marcadesconto,
			int act_precos_lote,
			string listacomposicao,

			string fitofarmaceutico_aplicador,
			string medida,
			string factor,

			string Saft_Reason,
			// campos aregualr edi
			int edi,
			string edi_quantidadeporembalagem,
			string edi_tipoembalagem,
			string edi_tipodesconto,
			string edi_tipopercentagem
		)
		{
			// Decrypts the database password pwd and the license password pl; sl and ul stay as
			// received.
			pwd = MainMod.BlowfishDecrypt(pwd, MainMod.assembly);

			pl = MainMod.BlowfishDecrypt(pl, MainMod.assembly);

			// Numeric text fields are converted with MainMod.drdecimal here, among them
			// quantidade, preco, the three discounts, the cubage values, paletes, pecas and
			// factor. promocaoprecovalor stays text.
			return new CWeFatLine().WeFatLine_FaturaCli1_Ins_GravaLinha(pp, sqlServer, dbName, uid, pwd, sl, ul, pl,
												numregisto,
												tipomov,
												cliente, produto, descricaoproduto, armazem,
												MainMod.drdecimal(quantidade),
												MainMod.drdecimal(preco),
												MainMod.drdecimal(d1),
												MainMod.drdecimal(d2),
												MainMod.drdecimal(d3),
												MainMod.drdecimal(cub1),
												MainMod.drdecimal(cub2),
												MainMod.drdecimal(cub3),
												MainMod.drdecimal(quantcub),
												MainMod.drdecimal(quantconvert),
												observacoes, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor, utilizador,
												vendedor, tabiva, MainMod.drdecimal(taxaiva), ivaincluido, unidadevenda, produtoservicos,
												produtodiversos,
												clienteirs,
												MainMod.drdecimal(clienteirstaxa),

												outunicod,
												MainMod.drdecimal(outuniquant),
												strPvp,
												produtoempromocao,
												MainMod.drdecimal(pcusto),
												MainMod.drdecimal(pcompra),
												atualizacustospdiversos,
												promocaoprecovalor,
												saft_serialnumber, udi,
												codbarras_tipo, codbarras_produto, codbarras_numserie, codbarras_datavalidade, codbarras_numeronacional,
												MainMod.drdecimal(paletes), MainMod.drdecimal(pecas), tipodev, numerodev, anodev,
												marcapreco,
												marcadesconto,
												act_precos_lote,
												listacomposicao,
												fitofarmaceutico_aplicador, medida, MainMod.drdecimal(factor),
												Saft_Reason,
												// campos edi
												edi,
												edi_quantidadeporembalagem,
												edi_tipoembalagem,
												edi_tipodesconto,
												edi_tipopercentagem
);
		}

		public string WeFatLine_FaturaCli1_Ins_PrecoLote(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		string utilizador,
			// dados
					  string produto,
		string lote
	)
		{
			// produto and lote are the only values added.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_Ins_PrecoLote(pp, s, db, u, p, utilizador, produto, lote);
		}

		public string WeFatLine_FaturaCli1_Ins_VerProduto(
			string pp, string s, string db, string u, string p,
			// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// dados
					  string produto,
string armazem,
string cliente,
string tipo,
string data,
string codpromocao
	)
		{
			// codpromocao is forwarded as text with the product context.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_Ins_VerProduto(pp, s, db, u, p, db3_prefix, utilizador, produto, armazem, cliente, tipo, data, codpromocao);
		}

		/// <summary>
		/// correção de quantidades dos docs de import
		/// na tabela movprodoc
		/// Retorna msg terminada em SEMMSG no sucesso.
		/// </summary>
		public string WeFatLine_FaturaCli1_LancaImportDocs(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		string utilizador,
			// dados
		string armazem,
string tipo,
string numero,
string data,
string cliente,
string listaQty,
string motivo
	)
		{
			// listaQty and motivo are forwarded as text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_LancaImportDocs(pp, s, db, u, p, utilizador, armazem, tipo, numero, data, cliente, listaQty, motivo);
		}

		/// <summary>
		/// lançar descontos em docs de compra
		/// </summary>
		/// <param name="pp"></param>
		/// <param name="s"></param>
		/// <param name="db"></param>
		/// <param name="u"></param>
		/// <param name="p"></param>
		/// <param name="utilizador"></param>
		/// <param name="tipo"></param>
		/// <param name="numero"></param>
		/// <param name="ano"></param>
		/// <param name="d1"></param>
		/// <param name="d2"></param>
		/// <param name="d3"></param>
		/// <returns></returns>
		public string WeFatLine_FaturaCli1_LancaDescontos(
			string pp, string s, string db, string u, string p,
			string utilizador,
			int origem,
			string tipo,
			string numero,
			string ano,
			string numenc,
			string cliente,
			string d1,
			string d2,
			string d3
		)
		{
			// d1, d2 and d3 arrive as text and are converted with MainMod.drdecimal; origem is an
			// int.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);

			return new CWeFatLine().WeFatLine_FaturaCli1_LancaDescontos(pp, s, db, u, p, utilizador, origem, tipo, numero, ano, numenc, cliente, MainMod.drdecimal(d1), MainMod.drdecimal(d2), MainMod.drdecimal(d3));
		}

		public string WeFatLine_FaturaCli1_LancaBonus(
			string pp, string s, string db, string u, string p,
			string utilizador,
			int origem,
			string tipo,
			string numero,
			string ano,
			string numenc,
			string cliente,
			string listaBonus
		)
		{
			// listaBonus stays text; origem is an int.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);

			return new CWeFatLine().WeFatLine_FaturaCli1_LancaBonus(pp, s, db, u, p, utilizador, origem, tipo, numero, ano, numenc, cliente, listaBonus);
		}

		public string WeFatLine_FaturaCli1_GetBonus(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// dados
		int origem,
string numencom,
string tipo,
string numero,
string ano,
string cliente,
string pdataref)
		{
			// pdataref is forwarded as text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_GetBonus(pp, s, db, u, p, db3_prefix, utilizador, origem, numencom, tipo, numero, ano, cliente, pdataref);
		}

		public string WeFatLine_FaturaCli1_Elimina_Prod(
			string pp, string s, string db, string u, string p,
			// date to delete
					  string identifica,
					  // util
					  string utilizador
		)
		{
			// identifica names the line to delete.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_Elimina_Prod(pp, s, db, u, p, identifica, utilizador);
		}

		public string WeFatLine_FaturaCli1_Elimina_Doc(
			string pp, string s, string db, string u, string p,
			// data to be in. here
					  string utilizador,
					  string tipo,
					  // util
					  string cliente,
					  bool ignoraavisos
		)
		{
			// ignoraavisos is a bool forwarded last.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_Elimina_Doc(pp, s, db, u, p, utilizador, tipo, cliente, ignoraavisos);
		}

		public string WeFatLine_FaturaCli1_GetDoc(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// verificar se preenchimento de maquina é static combo
		string tipo,
string cliente,
string armazem,
string data
	)
		{
			// Retrieves the document for tipo, cliente, armazem and data.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli1_GetDoc(pp, s, db, u, p, db3_prefix, utilizador, tipo, cliente, armazem, data);
		}

		public string WeFatLine_FaturaCli0_V1(
			string pp, string s, string db, string u, string p,
						// util
						string utilizador,
			// dados
		string tipo,
string armazem,
string cliente,
string data
	)
		{
			// Same key fields as WeFatLine_FaturaCli1_GetDoc, without db3_prefix.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FaturaCli0_V1(pp, s, db, u, p, utilizador, tipo, armazem, cliente, data);
		}

		public string Get_SQL_Data_DB3(string pp, string s, string db, string u, string p,
										// dados DB3 (utilizador, datas)
										String db3_prefix,
					  // sql cmds
					  string sql_cmds
		)
		{
			// sql_cmds is forwarded to CWeFatLine as text, together with the decrypted login and
			// the db3 prefix.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().Get_SQL_Data_DB3(pp, s, db, u, p, db3_prefix, sql_cmds);
		}

		public DataSet Get_SQL_Data_XML(string pp, string s, string db, string u, string p,
					  // sql cmds
					  string sql_cmds
		)
		{
			// Returns a DataSet built by CWeFatLine from sql_cmds.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().Get_SQL_Data_XML(pp, s, db, u, p, sql_cmds);
		}

		public string WeFatLine_Login(string pp, string s, string db, string u, string p,
					  // valida login e pwd
					  string login, string password,
					  // prechave locks
					  string pre_chave_locks,
					  string s_l, string u_l, string p_l,
		// device id
		string device_id,
		// device app version e android version
		string appversion, string androidversion
		)
		{
			// Three secrets are decrypted before login: the database password, the lock-license
			// password p_l and the user's password. The service version stamp is added for
			// CWeFatLine.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			p_l = MainMod.BlowfishDecrypt(p_l, MainMod.assembly);
			password = MainMod.BlowfishDecrypt(password, MainMod.assembly);

			return new CWeFatLine().WeFatLine_Login(pp, s, db, u, p, login, password, pre_chave_locks, s_l, u_l, p_l, ServiceVersion(), device_id, appversion, androidversion);
		}

		public string WeFatLine_GetStringFieldValue(string pp, string s, string db, string u, string p,
					  // sql cmds
					  string SQL
		)
		{
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);

			// Convert.ToString turns a null value into an empty string and any other value into
			// its text.
			return Convert.ToString(new CWeFatLine().WeFatLine_GetFieldValue(pp, s, db, u, p, SQL));
		}

		public string WeFatLine_VerificacoesImpressao(
			string pp, string s, string db, string u, string p,
					  // já validou documento
					  string utilizador, string tipo, string numero, string ano, string papel, bool ignoraavisos
		)
		{
			// ignoraavisos and papel are forwarded with the document key.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);

			return new CWeFatLine().WeFatLine_VerificacoesImpressao(pp, s, db, u, p, utilizador, tipo, numero, ano, papel, ignoraavisos);
		}

		public string WeFatLine_GetDadosExtracto(
			string pp, string s, string db, string u, string p,
						// prepara saldos
						String db3_prefix, string utilizador,
			// coisas trimestrais
		bool createpdf,
bool filltables,
string cliente,
string dataini,
string datafim,
bool impsaldoper,
// novos
bool excvendapronto,
string printername,
bool directprinter
	)
		{
			// The bools createpdf, filltables, impsaldoper, excvendapronto and directprinter are
			// forwarded unchanged.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_GetDadosExtracto(pp, s, db, u, p, db3_prefix, utilizador, createpdf, filltables, cliente, dataini, datafim, impsaldoper, excvendapronto, printername, directprinter);
		}

		public string WeFatLine_GetDadosDiario(
			string pp, string s, string db, string u, string p,
						// prepara saldos
						String db3_prefix, string utilizador,
			// coisas trimestrais
		bool createpdf,
bool filltables,
string tipo,
string dataini,
string datafim,
bool somovsutil,
// novos
 string printername,
bool directprinter
)
		{
			// somovsutil and directprinter are bools forwarded unchanged.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_GetDadosDiario(pp, s, db, u, p, db3_prefix, utilizador, createpdf, filltables, tipo, dataini, datafim, somovsutil, printername, directprinter);
		}

		/// <summary>
		/// Reads one field through CWeFatLine and returns it as text with decimais decimals and '.'
		/// as separator.
		/// </summary>
		public string WeFatLine_GetDecimalFieldValue(string pp, string s, string db, string u, string p,
						// sql cmds
						string SQL, int decimais
						)
		{
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);

			decimal result = 0;
			string strresult = "";

			try
			{
				// MainMod.drdecimal converts the raw field value before formatting.
				result = MainMod.drdecimal(new CWeFatLine().WeFatLine_GetFieldValue(pp, s, db, u, p, SQL));

				strresult = MainMod.FDNum1(result, decimais);
				// Every character that is not a digit or '-' becomes '.'. A formatted 1234,50
				// becomes 1234.50, and a grouping character, if FDNum1 produced one, would also
				// become '.'.
				strresult = System.Text.RegularExpressions.Regex.Replace(strresult, "[^0-9-]", ".");
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return strresult;
		}

		public decimal WeFatLine_GetIntFieldlValue(string pp, string s, string db, string u, string p,
						// sql cmds
						string SQL
						)
		{
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);

			// The value is read with MainMod.drint but returned as a decimal, so the result is
			// always a whole number.
			int result = 0;

			try
			{
				result = MainMod.drint(new CWeFatLine().WeFatLine_GetFieldValue(pp, s, db, u, p, SQL));
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return result;
		}

		public string WeFatLine_GetDadosPrintDialog(
			string pp, string s, string db, string u, string p,
						// prepara saldos
						String db3_prefix,
						// parametros para ler tabela auxiliar de docs (tipo e numero) para imprimir
						string tipo,
						string cliente
						)
		{
			// tipo and cliente select the rows of the auxiliary document table to print.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_GetDadosPrintDialog(pp, s, db, u, p, db3_prefix, tipo, cliente);
		}

		public string WeFatLine_PrintPDFDoc(
			string pp, string s, string db, string u, string p,
						// util
						string utilizador,
						// dados
						string tipo, string numero, string data, string cliente, string papel, string printername, bool directprinter, bool sendmail, string cambio
			)
		{
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			// papel, printername, the directprinter and sendmail flags, and cambio are forwarded
			// as given.
			return new CWeFatLine().WeFatLine_PrintPDFDoc(pp, s, db, u, p, utilizador, tipo, numero, data, cliente, papel, printername, directprinter, sendmail, cambio);
		}

		public string WeFatLine_GetPrinters(string pp)
		{
			// No login and no decryption: only pp reaches CWeFatLine.WeFatLine_GetPrinters.
			return new CWeFatLine().WeFatLine_GetPrinters(pp);
		}

		public string WeFatLine_GetDadosPrestaContas(
			string pp, string s, string db, string u, string p,
						// prepara saldos
						String db3_prefix, string utilizador,
			// coisas trimestrais
		bool createpdf,
bool filltables,
string grupo,
string familia,
string subfamilia,
string dataini,
string datafim,
bool somovsutil,
// novos
 string printername,
bool directprinter
)
		{
			// Grouping filters and the date range are text; the flags are bools.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_GetDadosPrestaContas(pp, s, db, u, p, db3_prefix, utilizador, createpdf, filltables, grupo, familia, subfamilia, dataini, datafim, somovsutil, printername, directprinter);
		}

		public string WeFatLine_GetDadosTouchBase(
			string pp, string s, string db, string u, string p,
						// prepara saldos
						String db3_prefix, string utilizador
		)
		{
			// Only the login, db3_prefix and utilizador are needed.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_GetDadosTouchBase(pp, s, db, u, p, db3_prefix, utilizador);
		}

		public string WeFatLine_GetEstadoCliDiv(string pp, string s, string db, string u, string p,
					  // util
					  string utilizador
					  )
		{
			// Takes no db3_prefix.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_GetEstadoCliDiv(pp, s, db, u, p, utilizador);
		}

		public DataSet WeFatLine_Touch_TpEntTpMov(
			string pp, string s, string db, string u, string p,
			// dados para seleccionar as listas
			string clisel,
string tiposel
	)
		{
			// Returns a DataSet rather than a string, selected by clisel and tiposel.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_Touch_TpEntTpMov(pp, s, db, u, p, clisel, tiposel);
		}

		public DataSet WeFatLine_FtTouch_GravaLinha(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String sl, String ul, String pl,/*credenciais da licenca em que está a correr*/

											int numregisto,
			// fim identificador
											String tipomov, String cliente, String produto, String descricaoproduto, String armazem,
			// quantidade bruta e peso bruto
											string quantidade,
			string preco, string d1, string d2, string d3,
			string cub1, string cub2, string cub3, string quantcub, string quantconvert,
			// 
			String observacoes, String localizacao, String lote, String loteDataValidade, String loteDataFabrico, String estacao, String sexo, String referencia, String modelo, String cor, String tamanho, String comprimento, String fornecedor, String utilizador,
			String vendedor, String tabiva, string taxaiva, int ivaincluido, String unidadevenda, int produtoservicos,
			int produtodiversos,
			int clienteirs,
			string clienteirstaxa,
			String outunicod,
			string outuniquant,
			String strPvp,
			String produtoempromocao,
			string pcusto,
			string pcompra,
			int atualizacustospdiversos,
			string promocaoprecovalor,

			String saft_serialnumber,

			String udi,

			String codbarras_tipo,
			String codbarras_produto,
			String codbarras_numserie,
			String codbarras_datavalidade,
			String codbarras_numeronacional,

			string paletes,
			string pecas,
			String tipodev,
			String numerodev,
			String anodev,
			int marcapreco,
			int marcadesconto,
			int act_precos_lote,
			string listacomposicao,
			string fitofarmaceutico_aplicador,
			string medida,
			string factor,

			string Saft_Reason
			)
		{
			// Decrypts pwd and pl. Unlike WeFatLine_FaturaCli1_Ins_GravaLinha, quantities, prices
			// and discounts are passed on as text.
			pwd = MainMod.BlowfishDecrypt(pwd, MainMod.assembly);

			pl = MainMod.BlowfishDecrypt(pl, MainMod.assembly);

			// factor is the only value converted with MainMod.drdecimal before the call.
			decimal _factor = MainMod.drdecimal(factor);

			// Returns the DataSet produced by CWeFatLine.WeFatLine_FtTouch_GravaLinha.
			return new CWeFatLine().WeFatLine_FtTouch_GravaLinha(pp, sqlServer, dbName, uid, pwd, sl, ul, pl,
		numregisto,
			// fim identificador
			tipomov, cliente, produto, descricaoproduto, armazem,
			// quantidade bruta e peso bruto
			quantidade,
			 preco, d1, d2, d3,
			 cub1, cub2, cub3, quantcub, quantconvert,
			// 
			 observacoes, localizacao, lote, loteDataValidade, loteDataFabrico, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor, utilizador,
			 vendedor, tabiva, taxaiva, ivaincluido, unidadevenda, produtoservicos,
		produtodiversos,
			 clienteirs,
			 clienteirstaxa,
			 outunicod,
			 outuniquant,
			 strPvp,
			 produtoempromocao,
			 pcusto,
			 pcompra,
			 atualizacustospdiversos,
			 promocaoprecovalor,
			 saft_serialnumber,

			 udi,

			 codbarras_tipo,
			 codbarras_produto,
			 codbarras_numserie,
			 codbarras_datavalidade,
			 codbarras_numeronacional,

			 paletes,
			 pecas,
			 tipodev,
			 numerodev,
			 anodev,
			 marcapreco,
			 marcadesconto,
			 act_precos_lote,
			 listacomposicao,
			 fitofarmaceutico_aplicador,
			 medida,
			 _factor,
			 Saft_Reason
		);
		}

		public string WeFatLine_FtTouch_GetDadosProdutos(
			string pp, string s, string db, string u, string p,
			String db3_prefix, string utilizador,
			// para controlar as margens comerciais no preco.
		string cliente,
String tabpatamar,
string tabpatamarsel,
string tabsubpatamar,
string tabsubpatamarsel,
string ziplistaprodimg,
string armazem,
string tipo)
		{
			// The price-level selections and ziplistaprodimg are text handed to CWeFatLine
			// unchanged.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);

			return new CWeFatLine().WeFatLine_FtTouch_GetDadosProdutos(pp, s, db, u, p, db3_prefix, utilizador, cliente,
				tabpatamar, tabpatamarsel, tabsubpatamar, tabsubpatamarsel, ziplistaprodimg, armazem,
				tipo
			);
		}

		public string WeFatLine_FtTouch_GetDocAberto(
		string pp, string s, string db, string u, string p,
		String db3_prefix, string utilizador,
		string cliente, string tipo, string ziplistaprodimg)
		{
			// Fetches the open document for cliente and tipo.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);

			return new CWeFatLine().WeFatLine_FtTouch_GetDocAberto(pp, s, db, u, p, db3_prefix, utilizador, cliente, tipo, ziplistaprodimg);
		}

		public DataSet We_FatLine_FtTouch_IncrementaQuant(
			string pp, string s, string db, string u, string p,
			string utilizador,
			string tipo,
			string cliente,
			string identifica,
			int quant_inc
		)
		{
			// quant_inc is an int passed as given, and the returned DataSet comes from CWeFatLine.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().We_FatLine_FtTouch_IncrementaQuant(pp, s, db, u, p, utilizador, tipo, cliente, identifica, quant_inc);
		}

		public DataSet WeFatLine_FtTouch_EliminaLinha(
			string pp, string s, string db, string u, string p,
					  string identifica,
					  // util
					  string utilizador,
					  // comunicar se avisos da not to be bothered devem aparecer ou nao
					  bool ignoraavisos
		)
		{
			// Returns a DataSet, with ignoraavisos forwarded last.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FtTouch_EliminaLinha(pp, s, db, u, p, identifica, utilizador, ignoraavisos);
		}

		public DataSet WeFatLine_FtTouch_GetTiposConsulta(
			string pp, string s, string db, string u, string p,
			// util
		string utilizador
		)
		{
			// Returns a DataSet for the given user.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_FtTouch_GetTiposConsulta(pp, s, db, u, p, utilizador);
		}

		/// <summary>
		/// 
		/// 20180721 - envia o Series, Número e Tipo de Doc no formato à WGest.
		/// </summary>
		public string WeFatLine_FtTouch_GeraTalao(
			string pp, string s, string db, string u, string p,
			// licenca
			string sl, string ul, string pl,
			// util
			string utilizador,
					  string cliente,
			  string tipoft,
					  // param de devoluções, tamanho no stock 
					  string tipogerar
		)
		{
			// Decrypts both the database password and the license password pl; sl and ul stay as
			// received.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			pl = MainMod.BlowfishDecrypt(pl, MainMod.assembly);

			return new CWeFatLine().WeFatLine_FtTouch_GeraTalao(pp, s, db, u, p, sl, ul, pl, utilizador, cliente, tipoft, tipogerar);
		}

		public string WeFatLine_GetDadosHistMovProCli(
			string pp, string s, string db, string u, string p,
						// prepara saldos
						String db3_prefix, string utilizador,
			// coisas trimestrais
		bool createpdf,
bool filltables,
string cliente,
string produto,
string dataini,
string datafim,
bool somovsutilact,
// novos
 string printername,
bool directprinter)
		{
			// Client, product and date range are text, and somovsutilact is a bool.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_GetDadosHistMovProCli(pp, s, db, u, p, db3_prefix, utilizador, createpdf, filltables, cliente, produto, dataini, datafim, somovsutilact, printername, directprinter);
		}

		public DataSet We_FatLine_FtTouch_SelecFecha(
					string pp, string s, string db, string u, string p,
					string utilizador,
					string tipo,
					string cliente,
					int nrSelFecha,
					int selFecha
					)
		{
			// nrSelFecha and selFecha are ints forwarded unchanged.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().We_FatLine_FtTouch_SelecFecha(pp, s, db, u, p, utilizador, tipo, cliente, nrSelFecha, selFecha);
		}

		public void WeFatLine_DocAberto_RepoeQuant(
			string pp, string s, string db, string u, string p,
					  // util
					  string tipo,
		string cliente,
		// eliminar docs
					  string utilizador
		)
		{
			// Returns nothing, so the outcome is visible only through the database or an
			// exception.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			new CWeFatLine().WeFatLine_DocAberto_RepoeQuant(pp, s, db, u, p, tipo, cliente, utilizador);
		}

		public DataSet WeFatLine_CriaCodPostal(
			string pp, string s, string db, string u, string p,
					  string utilizador,
					  string codigo, string descricao, string rua, string distrito
		)
		{
			// The new postal code fields are all text, and the result is a DataSet.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_CriaCodPostal(pp, s, db, u, p, utilizador, codigo, descricao, rua, distrito);
		}

		public DataSet WeFatLine_GetTotaisDS(
			string pp, string s, string db, string u, string p,
					  string utilizador,
					  // dados
					  string tipo,
		string cliente,
		string data,
		string armazem
		)
		{
			// Returns a DataSet of totals for tipo, cliente, data and armazem.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_GetTotaisDS(pp, s, db, u, p, utilizador, tipo, cliente, data, armazem);
		}

		public string WeFatLine_EncCli1_Ini(
			string pp, string s, string db, string u, string p,
						// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// verificar parametros
		string cliente,
		string numenc,
		string datapedido
	)
		{
			// numenc and datapedido are forwarded as text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_EncCli1_Ini(pp, s, db, u, p, db3_prefix, utilizador, cliente, numenc, datapedido);
		}

		public string WeFatLine_EncCli1_Ins_VerProduto(
			string pp, string s, string db, string u, string p,
			// dados DB3 (utilizador, datas)
		String db3_prefix, string utilizador,
			// dados
					  string produto,
string armazem,
string cliente,
string data,
string numenc,
int numregisto
	)
		{
			// numregisto is an int; the other values are text.
			p = MainMod.BlowfishDecrypt(p, MainMod.assembly);
			return new CWeFatLine().WeFatLine_EncCli1_Ins_VerProduto(pp, s, db, u, p, db3_prefix, utilizador, produto, armazem, cliente, data, numenc, numregisto);
		}

		public string WeFatLine_CheckSrv_GetNomeEmpresa(string sqlServer, string dbName, string uid, string pwd)
		{
			// The plain CheckSrv_GetNomeEmpresa expects a clear password, so this variant decrypts
			// first and then reuses it, with the same exp_ error convention.
			pwd = MainMod.BlowfishDecrypt(pwd, MainMod.assembly);

			return CheckSrv_GetNomeEmpresa(sqlServer, dbName, uid, pwd);
		}

		public string WeFatLine_GetListaActualizacoes(String sqlServer, String dbName, String uid, String pwd, String packagename, String packageversion)
		{
			// Decrypts, then calls GetListaActualizacoes, which adds the service version stamp.
			pwd = MainMod.BlowfishDecrypt(pwd, MainMod.assembly);
			return GetListaActualizacoes(sqlServer, dbName, uid, pwd, packagename, packageversion);
		}

		/// <summary>
		/// método para obter a existência de um produto num armazem especifico.
		/// </summary>
		/// <param name="sqlServer"></param>
		/// <param name="dbName"></param>
		/// <param name="uid"></param>
		/// <param name="pwd"></param>
		/// <param name="utilizador"></param>
		/// <param name="pro"></param>
		/// <param name="arm"></param>
		/// <returns></returns>
		public string WeFatLine_EncCli1_Ins_GetExistArmProduto(string sqlServer, string dbName, string uid, string pwd, string utilizador,
			string pro, string arm
		)
		{
			// pro and arm are forwarded as text after the password is decrypted.
			pwd = MainMod.BlowfishDecrypt(pwd, MainMod.assembly);
			return new CWeFatLine().WeFatLine_EncCli1_Ins_GetExistArmProduto(sqlServer, dbName, uid, pwd, utilizador, pro, arm);
		}

		public string WeFatLine_EncCli1_Ins_GravaLinha(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			String ls, String lu, String lp,/*credenciais da licenca em que está a correr*/
											 int numregisto,
					  // fim identificador
					  string numenc,
string dataenc,
string dataentrega,
string cliente,
string produto,
string descricaoproduto,
string armazem,
// quantidade bruta e peso bruto
 string quantidade,
string preco,
int precofixo,
string d1,
string d2,
string d3,
string cub1,
string cub2,
string cub3,
string quantcub,
string quantconvert,

string paletes,
string pecas,
string numobra,
string departamento,
// 
 string observacoes,
string estacao,
string sexo,
string referencia,
string modelo,
string cor,
string tamanho,
string comprimento,
string fornecedor,
String utilizador,
String vendedor,
String tabiva,
string taxaiva,
String unidadevenda,
String strPvp,
String promocaoprecovalor,
String listacomposicao
)
		{
			// Decrypts pwd and the license password lp.
			pwd = MainMod.BlowfishDecrypt(pwd, MainMod.assembly);

			lp = MainMod.BlowfishDecrypt(lp, MainMod.assembly);

			// Quantity, price, discount, cubage, pallet, piece and tax-rate texts are converted
			// with MainMod.drdecimal. precofixo stays an int and promocaoprecovalor stays text.
			return new CWeFatLine().WeFatLine_EncCli1_Ins_GravaLinha(pp, sqlServer, dbName, uid, pwd, ls, lu, lp,
												numregisto,
											   numenc,
dataenc,
dataentrega,
cliente, produto, descricaoproduto, armazem, MainMod.drdecimal(quantidade),
MainMod.drdecimal(preco),
precofixo,
MainMod.drdecimal(d1),
MainMod.drdecimal(d2),
MainMod.drdecimal(d3),
MainMod.drdecimal(cub1),
MainMod.drdecimal(cub2),
MainMod.drdecimal(cub3),
MainMod.drdecimal(quantcub),
MainMod.drdecimal(quantconvert),
MainMod.drdecimal(paletes),
MainMod.drdecimal(pecas),
numobra,
departamento,
// 
 observacoes,
estacao,
sexo,
referencia,
modelo,
cor,
tamanho,
comprimento,
fornecedor,
utilizador,
vendedor,
tabiva,
MainMod.drdecimal(taxaiva),
unidadevenda,
strPvp,
promocaoprecovalor,
listacomposicao
);
		}

		public string WeFatLine_EncCli1_EliminaLinha(
			int pp,
			String sqlServer, String dbName, String uid, String pwd,
			// variaveis
												string utilizador,
			// doc a eliminar
												 string numEnc,
					// fim identificador
					int numRegisto
		)
		{
			// numEnc and numRegisto identify the order line to remove.
			pwd = MainMod.BlowfishDecrypt(pwd, MainMod.assembly);

			return new CWeFatLine().WeFatLine_EncCli1_EliminaLinha(pp, sqlServer, dbName, uid, pwd, utilizador, numEnc, numRegisto);
		}

		/// <summary>
		/// Criar cliente ou consumidor final
		/// </summary>
		public string WeFatLine_CriaCli(int pp,
					String sqlServer, String dbName, String uid, String pwd,
			// util
		string utilizador,
			  string filename,
			  string codigo, // CF para novo consumidor final, full para novo cliente normal
			  string modo, // BP->varios clientes com o mesmo contribuinte, BL->bloqueia a criacao se ja existir um cli com este contri
		string cliTemplate
		)
		{
			// filename, codigo, modo and cliTemplate reach CWeFatLine unchanged once the password
			// is decrypted.
			pwd = MainMod.BlowfishDecrypt(pwd, MainMod.assembly);

			return new CWeFatLine().WeFatLine_CriaCli(pp, sqlServer, dbName, uid, pwd, utilizador, filename, codigo, modo, cliTemplate);
		}
		#endregion
	}
}
