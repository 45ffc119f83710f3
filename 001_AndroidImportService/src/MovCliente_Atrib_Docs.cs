/*
 * Declares plain data-holder classes that carry values between other parts of the program. Most
 * keep private backing fields behind public get/set properties; one class uses public fields
 * instead. Constructors give most members empty strings or zeros, so reads return those values
 * until something assigns them. No member holds logic, validation or shared state. The setters
 * store whatever they receive, null included, and no class depends on another or needs any order
 * of calls.
 */
namespace AndroidImportService
{
    /// <summary>
    /// Holds twelve values: two ints (Sel, Ordem), seven strings and three decimal amounts, each
    /// with a get/set pair that does nothing but store and return.
    /// </summary>
    public class MovCliente_Atrib_Docs
    {
        private int _Sel;
        private string _Ano;
        /// <summary>
        /// Both date fields here (_DataVenc and _DataLanc) are strings, not DateTime, so no format
        /// is parsed or checked. Comparing or sorting them as strings matches date order only for
        /// layouts such as year-month-day; other layouts must be parsed by the caller first.
        /// </summary>
        private string _DataVenc;
        private string _Tipo;
        private string _Numero;
        /// <summary>
        /// The three amounts are independent decimals. No setter keeps PorAtribuir or AAtribuir
        /// within TotalDoc or relates them in any way. For example, TotalDoc 100 with AAtribuir 150
        /// is stored as given, so any limit must be enforced where they are assigned.
        /// </summary>
        private decimal _TotalDoc;
        private decimal _PorAtribuir;
        private decimal _AAtribuir;
        private string _DataLanc;
        private int _Ordem;
        private string _Manual;
        private string _Contribuinte;

        /// <summary>
        /// Seeds every field, so a fresh instance returns empty strings and zeros rather than null.
        /// A setter can still store null afterwards, because none of them checks its value.
        /// </summary>
        public MovCliente_Atrib_Docs()
        {
            _Sel = 0;
            _Ano = "";
            _DataVenc = "";
            _Tipo = "";
            _Numero = "";
            _TotalDoc = 0;
            _PorAtribuir = 0;
            _AAtribuir = 0;
            _DataLanc = "";
            _Ordem = 0;
            _Manual = "";
            _Contribuinte = "";
        }

        public int Sel
        {
            get { return _Sel; }
            set { _Sel = value; }
        }
        public string Ano
        {
            get { return _Ano; }
            set { _Ano = value; }
        }
        public string DataVenc
        {
            get { return _DataVenc; }
            set { _DataVenc = value; }
        }
        public string Tipo
        {
            get { return _Tipo; }
            set { _Tipo = value; }
        }
        public string Numero
        {
            get { return _Numero; }
            set { _Numero = value; }
        }
        public decimal TotalDoc
        {
            get { return _TotalDoc; }
            set { _TotalDoc = value; }
        }
        public decimal PorAtribuir
        {
            get { return _PorAtribuir; }
            set { _PorAtribuir = value; }
        }
        public decimal AAtribuir
        {
            get { return _AAtribuir; }
            set { _AAtribuir = value; }
        }
        public string DataLanc
        {
            get { return _DataLanc; }
            set { _DataLanc = value; }
        }
        public int Ordem
        {
            get { return _Ordem; }
            set { _Ordem = value; }
        }
        public string Manual
        {
            get { return _Manual; }
            set { _Manual = value; }
        }
        public string Contribuinte
        {
            get { return _Contribuinte; }
            set { _Contribuinte = value; }
        }
    }

    /// <summary>
    /// Two date bounds kept as strings, both starting empty. Nothing checks that strDataIni is
    /// earlier than strDataFim or that either holds a date at all.
    /// </summary>
    public class MovPro_Guias_Docs
    {
        private string _strDataIni;
        private string _strDataFim;

        public MovPro_Guias_Docs()
        {
            _strDataIni = "";
            _strDataFim = "";
        }

        public string strDataIni
        {
            get { return _strDataIni; }
            set { _strDataIni = value; }
        }
        public string strDataFim
        {
            get { return _strDataFim; }
            set { _strDataFim = value; }
        }
    }

    /// <summary>
    /// Holds four strings and two ints. chkPropoeDadosNoPrxDoc and intMostraSelGuias are ints, not
    /// bools, so any integer can be stored; nothing here limits them to 0 or 1.
    /// </summary>
    public class MovPro_Guias
    {
        private string _strTipo;
        private string _strNumero;
        private string _strAno;
        private string _strGuiaRef;
        private int _chkPropoeDadosNoPrxDoc;
        private int _intMostraSelGuias;

        /// <summary>
        /// Assigns every field except _strAno. On a fresh instance strAno therefore reads null,
        /// while strTipo, strNumero and strGuiaRef read empty.
        /// </summary>
        public MovPro_Guias()
        {
            _intMostraSelGuias = 0;
            _strTipo = "";
            _strNumero = "";
            _chkPropoeDadosNoPrxDoc = 0;
            _strGuiaRef = "";
        }

        public string strTipo
        {
            get { return _strTipo; }
            set { _strTipo = value; }
        }
        public string strNumero
        {
            get { return _strNumero; }
            set { _strNumero = value; }
        }
        public string strAno
        {
            get { return _strAno; }
            set { _strAno = value; }
        }
        public string strGuiaRef
        {
            get { return _strGuiaRef; }
            set { _strGuiaRef = value; }
        }
        public int chkPropoeDadosNoPrxDoc
        {
            get { return _chkPropoeDadosNoPrxDoc; }
            set { _chkPropoeDadosNoPrxDoc = value; }
        }
        public int intMostraSelGuias
        {
            get { return _intMostraSelGuias; }
            set { _intMostraSelGuias = value; }
        }
    }

    /// <summary>
    /// Holds sixteen values: five ints (PedeRGPD, FS_Converte, TemMoradasAlt, Tem_eInvoice, EDI)
    /// and eleven strings, six of them suffixed _EDI. Every property only stores and returns its
    /// field.
    /// </summary>
    public class FaturaCli1_Fecho_Ini
    {
        private string _ProxNumTabTipoMov;
        private int _PedeRGPD;
        private string _FS_Mensagem;
        private int _FS_Converte;
        private string _FS_TipoVenda;
        private string _FS_TipoRecibo;
        private int _TemMoradasAlt;
        private string _Expedicao;
        private int _Tem_eInvoice;
        private int _EDI;
        private string _NumEncCli_CliMovEnc;
        private string _NumEncCli_EDI;
        private string _CodigoFornecedor_EDI;
        private string _EAN_Facturar_EDI;
        private string _CodigoLocalEntrega_EDI;
        private string _Departamento_EDI;

        /// <summary>
        /// Assigns every field except _Expedicao, so Expedicao reads null on a fresh instance while
        /// all other strings read empty or hold the starting number below.
        /// </summary>
        public FaturaCli1_Fecho_Ini()
        {
            // ProxNumTabTipoMov starts as the eight-character, zero-padded string "00000001"
            // rather than empty, so a caller that never sets it still gets a non-empty value.
            // Being a string, it keeps its padding as written, and nothing here increments it.
            _ProxNumTabTipoMov = "00000001";
            _PedeRGPD = 0;
            _FS_Mensagem = "";
            _FS_Converte = 0;
            _FS_TipoVenda = "";
            _FS_TipoRecibo = "";
            _TemMoradasAlt = 0;
            _Tem_eInvoice = 0;
            _EDI = 0;
            _NumEncCli_EDI = "";
            _NumEncCli_CliMovEnc = "";
            _CodigoFornecedor_EDI = "";
            _EAN_Facturar_EDI = "";
            _CodigoLocalEntrega_EDI = "";
            _Departamento_EDI = "";
        }

        public string ProxNumTabTipoMov
        {
            get { return _ProxNumTabTipoMov; }
            set { _ProxNumTabTipoMov = value; }
        }
        public int PedeRGPD
        {
            get { return _PedeRGPD; }
            set { _PedeRGPD = value; }
        }
        public string FS_Mensagem
        {
            get { return _FS_Mensagem; }
            set { _FS_Mensagem = value; }
        }
        public int FS_Converte
        {
            get { return _FS_Converte; }
            set { _FS_Converte = value; }
        }
        public string FS_TipoVenda
        {
            get { return _FS_TipoVenda; }
            set { _FS_TipoVenda = value; }
        }
        public string FS_TipoRecibo
        {
            get { return _FS_TipoRecibo; }
            set { _FS_TipoRecibo = value; }
        }
        public int TemMoradasAlt
        {
            get { return _TemMoradasAlt; }
            set { _TemMoradasAlt = value; }
        }
        public string Expedicao
        {
            get { return _Expedicao; }
            set { _Expedicao = value; }
        }
        public int Tem_eInvoice
        {
            get { return _Tem_eInvoice; }
            set { _Tem_eInvoice = value; }
        }
        public int EDI
        {
            get { return _EDI; }
            set { _EDI = value; }
        }
        public string NumEncCli_CliMovEnc
        {
            get { return _NumEncCli_CliMovEnc; }
            set { _NumEncCli_CliMovEnc = value; }
        }
        public string NumEncCli_EDI
        {
            get { return _NumEncCli_EDI; }
            set { _NumEncCli_EDI = value; }
        }
        public string CodigoFornecedor_EDI
        {
            get { return _CodigoFornecedor_EDI; }
            set { _CodigoFornecedor_EDI = value; }
        }
        public string EAN_Facturar_EDI
        {
            get { return _EAN_Facturar_EDI; }
            set { _EAN_Facturar_EDI = value; }
        }
        public string CodigoLocalEntrega_EDI
        {
            get { return _CodigoLocalEntrega_EDI; }
            set { _CodigoLocalEntrega_EDI = value; }
        }
        public string Departamento_EDI
        {
            get { return _Departamento_EDI; }
            set { _Departamento_EDI = value; }
        }
    }

    /// <summary>
    /// Repeats six of FaturaCli1_Fecho_Ini's member names, including the same "00000001" starting
    /// number. The two are separate types with no shared base, so changing the defaults in one does
    /// not change the other.
    /// </summary>
    public class EncCli1_Fecho_Ini
    {
        private string _ProxNumTabTipoMov;
        private int _TemMoradasAlt;
        private int _EDI;
        private string _NumEncCli_EDI;
        private string _CodigoFornecedor_EDI;
        private string _EAN_Facturar_EDI;

        /// <summary>
        /// Assigns all six fields, so no property reads null on a fresh instance.
        /// </summary>
        public EncCli1_Fecho_Ini()
        {
            _ProxNumTabTipoMov = "00000001";
            _TemMoradasAlt = 0;
            _NumEncCli_EDI = "";
            _CodigoFornecedor_EDI = "";
            _EAN_Facturar_EDI = "";
            _EDI = 0;
        }

        public string ProxNumTabTipoMov
        {
            get { return _ProxNumTabTipoMov; }
            set { _ProxNumTabTipoMov = value; }
        }
        public int TemMoradasAlt
        {
            get { return _TemMoradasAlt; }
            set { _TemMoradasAlt = value; }
        }
        public int EDI
        {
            get { return _EDI; }
            set { _EDI = value; }
        }
        public string NumEncCli_EDI
        {
            get { return _NumEncCli_EDI; }
            set { _NumEncCli_EDI = value; }
        }
        public string CodigoFornecedor_EDI
        {
            get { return _CodigoFornecedor_EDI; }
            set { _CodigoFornecedor_EDI = value; }
        }
        public string EAN_Facturar_EDI
        {
            get { return _EAN_Facturar_EDI; }
            set { _EAN_Facturar_EDI = value; }
        }
    }


    /// <summary>
    /// Holds three int values suffixed _Enabled and three strings. The ints are plain integers, not
    /// bools, and nothing limits them to 0 or 1.
    /// </summary>
    public class eInvoice_Ini
    {
        private string _txtRef_Fatura_Text;
        private string _Tem_eInvoice_MSG;
        private int _txtObsFixaFAC_Enabled;
        private int _txtObsFixaND_Enabled;
        private int _txtObsFixaNC_Enabled;
        private string _TipoMovClassifica;

        /// <summary>
        /// Assigns five of the six fields. _Tem_eInvoice_MSG is left out, so Tem_eInvoice_MSG reads
        /// null on a fresh instance while txtRef_Fatura_Text and TipoMovClassifica read empty.
        /// </summary>
        public eInvoice_Ini()
        {
            _txtObsFixaFAC_Enabled = 0;
            _txtObsFixaND_Enabled = 0;
            _txtObsFixaNC_Enabled = 0;
            _txtRef_Fatura_Text = "";
            _TipoMovClassifica = "";
        }

        public int txtObsFixaFAC_Enabled
        {
            get { return _txtObsFixaFAC_Enabled; }
            set { _txtObsFixaFAC_Enabled = value; }
        }
        public int txtObsFixaND_Enabled
        {
            get { return _txtObsFixaND_Enabled; }
            set { _txtObsFixaND_Enabled = value; }
        }
        public int txtObsFixaNC_Enabled
        {
            get { return _txtObsFixaNC_Enabled; }
            set { _txtObsFixaNC_Enabled = value; }
        }
        public string txtRef_Fatura_Text
        {
            get { return _txtRef_Fatura_Text; }
            set { _txtRef_Fatura_Text = value; }
        }
        public string Tem_eInvoice_MSG
        {
            get { return _Tem_eInvoice_MSG; }
            set { _Tem_eInvoice_MSG = value; }
        }
        public string TipoMovClassifica
        {
            get { return _TipoMovClassifica; }
            set { _TipoMovClassifica = value; }
        }

    }

    /// <summary>
    /// Holds two groups of values in one object: TabIva with five decimals, and ten TOT_ decimals
    /// plus the TIPO_RETENCAO string. Nothing is computed here. For example, setting Incidencia to
    /// 100 and TaxaIva to 23 leaves ValorIva at 0 until a caller assigns it, so the caller must
    /// keep the values consistent.
    /// </summary>
    public class ResumoIvas
    {
        private string _TabIva;
        private decimal _TaxaIva;
        private decimal _Incidencia;
        private decimal _Desconto;
        private decimal _Valor;
        private decimal _ValorIva;

        private decimal _TOT_Iliq;
        private decimal _TOT_Desc;
        private decimal _TOT_Iva;
        private decimal _TOT_OImp;
        private decimal _TOT_IRS;
        private decimal _TOT_INCIRS;
        private decimal _TOT_DescFin;
        /// <summary>
        /// Stored beside _TOT_DescFin with no link between them. This class does not fix whether
        /// five percent is held as 5 or as 0.05.
        /// </summary>
        private decimal _TOT_DescFinPerc;
        private decimal _TOT_Tot;
        private decimal _TOT_Portes;
        private string _TIPO_RETENCAO;

        /// <summary>
        /// _TOT_INCIRS and _TOT_DescFinPerc are not assigned here, but as decimal fields they start
        /// at 0 anyway. Every amount therefore reads 0, and both strings read empty, on a fresh
        /// instance.
        /// </summary>
        public ResumoIvas()
        {
            _TabIva = "";
            _TaxaIva = 0;
            _Incidencia = 0;
            _Desconto = 0;
            _Valor = 0;
            _ValorIva = 0;

            _TOT_Iliq = 0;
            _TOT_Desc = 0;
            _TOT_Iva = 0;
            _TOT_OImp = 0;
            _TOT_IRS = 0;
            _TOT_DescFin = 0;
            _TOT_Tot = 0;
            _TOT_Portes = 0;
            _TIPO_RETENCAO = "";
        }

        public string TabIva
        {
            get { return _TabIva; }
            set { _TabIva = value; }
        }
        public decimal TaxaIva
        {
            get { return _TaxaIva; }
            set { _TaxaIva = value; }
        }
        public decimal Incidencia
        {
            get { return _Incidencia; }
            set { _Incidencia = value; }
        }
        public decimal Desconto
        {
            get { return _Desconto; }
            set { _Desconto = value; }
        }
        public decimal Valor
        {
            get { return _Valor; }
            set { _Valor = value; }
        }
        public decimal ValorIva
        {
            get { return _ValorIva; }
            set { _ValorIva = value; }
        }
        public decimal TOT_Iliq
        {
            get { return _TOT_Iliq; }
            set { _TOT_Iliq = value; }
        }
        public decimal TOT_Desc
        {
            get { return _TOT_Desc; }
            set { _TOT_Desc = value; }
        }
        public decimal TOT_Iva
        {
            get { return _TOT_Iva; }
            set { _TOT_Iva = value; }
        }
        public decimal TOT_OImp
        {
            get { return _TOT_OImp; }
            set { _TOT_OImp = value; }
        }
        public decimal TOT_IRS
        {
            get { return _TOT_IRS; }
            set { _TOT_IRS = value; }
        }
        public decimal TOT_INCIRS
        {
            get { return _TOT_INCIRS; }
            set { _TOT_INCIRS = value; }
        }
        public decimal TOT_DescFin
        {
            get { return _TOT_DescFin; }
            set { _TOT_DescFin = value; }
        }
        public decimal TOT_DescFinPerc
        {
            get { return _TOT_DescFinPerc; }
            set { _TOT_DescFinPerc = value; }
        }
        public decimal TOT_Tot
        {
            get { return _TOT_Tot; }
            set { _TOT_Tot = value; }
        }
        public decimal TOT_Portes
        {
            get { return _TOT_Portes; }
            set { _TOT_Portes = value; }
        }
        public string TIPO_RETENCAO
        {
            get { return _TIPO_RETENCAO; }
            set { _TIPO_RETENCAO = value; }
        }
    }

    /// <summary>
    /// Uses public fields rather than properties, so code assigns them directly with no setter in
    /// between. There is no constructor, so each field starts with its initializer, or the type
    /// default where there is none.
    /// </summary>
    public class bgwArgs_WeFatLine_CriaDB
    {
        /// <summary>
        /// The nine string fields from estacao through numenc have no initializer and start as
        /// null. Every later string field starts empty, so reads of these nine must allow for null.
        /// </summary>
        public string estacao;
        public string sexo;
        public string referencia;
        public string modelo;
        public string cor;
        public string tamanho;
        public string comprimento;
        public string fornece;
        public string numenc;

        /// <summary>
        /// numregisto, codigoexato and origem are the only int fields, each starting at 0.
        /// </summary>
        public int numregisto = 0;
        public string pp = "";
        public string s = "";
        public string db = "";
        public string u = "";
        public string p = "";
        public string db3_prefix = "";
        public string db3_filename = "";
        public string sql_cmds = "";
        public string descricao = "";
        public string lista_armazens = "";

        public string tipo = "";
        public string cliente = "";
        public string contribuinte = "";
        public string pais = "";
        public string utilizador = "";
        public string deviceid = "";
        public string afectacli = "";
        public int codigoexato = 0;
        public string armazem = "";
        public int origem = 0;
        public string numencom = "";
        public string numero = "";
        public string ano = "";
        public string pdattaref = "";
        public string data = "";
        public string dataini = "";
        public string datafim = "";
        public string produto = "";
        public string codpromocao = "";
        public string modulo = "";
        public string opcoes_validar = "";

        /// <summary>
        /// Amounts in this class are decimal, so a value such as 0.1 is stored exactly instead of
        /// being rounded as binary floating point would.
        /// </summary>
        public decimal valordoc = 0;
        public decimal quantidade = 0;
        public decimal preco = 0;

        public string tipodev = "";
        public string numerodev = "";
        public string anodev = "";
        public string titulo = "";
        public decimal d1 = 0;
        public decimal d2 = 0;
        public decimal d3 = 0;

        public string lote = "";
        public string unidade = "";
        public string tipo_guia_t = "";
        public string numero_guia_t = "";
        public string ano_guia_t = "";

        public string papel = "";
        public string printername = "";
        /// <summary>
        /// All seven bool fields in this class start as false and change only when a caller assigns
        /// them.
        /// </summary>
        public bool directtoprinter = false;
        public bool email = false;
        public string cambio = "";

        public bool excvendapronto = false;
        public bool impsaldoper = false;

        public bool filltables = false;
        public bool createpdf = false;
        public bool movsutil = false;

        /// <summary>
        /// lista_selfecha, listaControlaLimitesFS, lista_armazens and ListaAtribRecibos are single
        /// strings, not collections. Any list they carry must be joined and split by the code that
        /// fills and reads them.
        /// </summary>
        public string lista_selfecha = "";
        public string listaControlaLimitesFS = "";
        public string grupo = "";
        public string familia = "";
        public string subfamilia = "";
        public string pro_tabpatamar = "";
        public string pro_tabpatamarsel = "";
        public string pro_tabsubpatamar = "";
        public string pro_tabsubpatamarsel = "";
        public string pro_ziplistaprodimg = "";
        public decimal descfin = 0;

        public string promocaoprecovalor = "";
        public string cae = "";
        public string motise1 = "";
        public string motise2 = "";
        public string motise3 = "";
        public string motise4 = "";
        public string motise5 = "";
        public string motise6 = "";

        /// <summary>
        /// descfinalperc, descfinalval, totaldocumento and valdescpp are independent decimals.
        /// Setting one does not update the others, so for example a 10 percent in descfinalperc
        /// does not fill in descfinalval.
        /// </summary>
        public decimal descfinalperc = 0;
        public decimal descfinalval = 0;
        public decimal totaldocumento = 0;
        public decimal valdescpp = 0;
        public string FS_TipoFatura = "";
        public string FS_TipoRecibo = "";
        public string ListaAtribRecibos = "";
    }

    /// <summary>
    /// Holds an int order value, four strings and a decimal Existencia, so fractional quantities
    /// are kept exactly. Nothing here sorts instances by Ordem.
    /// </summary>
    public class ProdutosEquivalentes
    {
        private int _Ordem;
        private string _Produto;
        private string _Descricao;
        private string _OutraDescricao;
        private string _Situacao;
        private decimal _Existencia;


        /// <summary>
        /// Seeds every field, so a fresh instance reads zeros and empty strings, never null.
        /// </summary>
        public ProdutosEquivalentes()
        {
            _Ordem = 0;
            _Produto = "";
            _Descricao = "";
            _OutraDescricao = "";
            _Situacao = "";
            _Existencia = 0;
        }

        public int Ordem
        {
            get { return _Ordem; }
            set { _Ordem = value; }
        }
        public string Produto
        {
            get { return _Produto; }
            set { _Produto = value; }
        }
        public string Descricao
        {
            get { return _Descricao; }
            set { _Descricao = value; }
        }
        public string OutraDescricao
        {
            get { return _OutraDescricao; }
            set { _OutraDescricao = value; }
        }
        public string Situacao
        {
            get { return _Situacao; }
            set { _Situacao = value; }
        }
        public decimal Existencia
        {
            get { return _Existencia; }
            set { _Existencia = value; }
        }
    }
    
    /// <summary>
    /// Pairs an int with a string: pergunta starts at 0 and mensagem starts empty. pergunta is an
    /// int, not a bool, so any integer can be stored.
    /// </summary>
    public class Aprovacao
    {
        private int _pergunta;
        private string _mensagem;

        public Aprovacao()
        {
            _pergunta = 0;
            _mensagem = "";
        }

        public int pergunta
        {
            get { return _pergunta; }
            set { _pergunta = value; }
        }
        public string mensagem
        {
            get { return _mensagem; }
            set { _mensagem = value; }
        }
    }

    /// <summary>
    /// Holds four strings for text, the int values Continua, Pergunta and Vista, and the Password
    /// string, each behind a property that only stores and returns.
    /// </summary>
    public class ValidacoesDados
    {
        private string _Msg;
        private string _Titulo;
        private int _Continua;
        private int _Pergunta;
        private string _B1_Cap;
        private string _B2_Cap;
        private string _Password;
        private int _Vista;

        /// <summary>
        /// Assigns seven values through their properties and _Vista through its field. Because the
        /// setters only store, both routes give the same result: empty strings and zeros, with no
        /// null on a fresh instance.
        /// </summary>
        public ValidacoesDados()
        {
            Msg = "";
            Titulo = "";
            Continua = 0;
            Pergunta = 0;
            B1_Cap = "";
            B2_Cap = "";
            Password = "";
            _Vista = 0;
        }

        public string Msg
        {
            get { return _Msg; }
            set { _Msg = value; }
        }
        public string Titulo
        {
            get { return _Titulo; }
            set { _Titulo = value; }
        }
        public int Continua
        {
            get { return _Continua; }
            set { _Continua = value; }
        }
        public int Pergunta
        {
            get { return _Pergunta; }
            set { _Pergunta = value; }
        }
        public string B1_Cap
        {
            get { return _B1_Cap; }
            set { _B1_Cap = value; }
        }
        public string B2_Cap
        {
            get { return _B2_Cap; }
            set { _B2_Cap = value; }
        }
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }
        public int Vista
        {
            get { return _Vista; }
            set { _Vista = value; }
        }
    }

    /// <summary>
    /// Holds a string, an int and two more strings. Perg_Muda_CliDiv sits beside its _Cod and
    /// _Descr strings, but nothing keeps the three in step when one changes.
    /// </summary>
    public class RetornoValidacoes
    {
        private string _ProxNumero;
        private int _Perg_Muda_CliDiv;
        private string _Perg_Muda_CliDiv_Cod;
        private string _Perg_Muda_CliDiv_Descr;

        /// <summary>
        /// Fills every value through its property, so a fresh instance reads empty strings and 0.
        /// </summary>
        public RetornoValidacoes()
        {
            ProxNumero = "";
            Perg_Muda_CliDiv = 0;
            Perg_Muda_CliDiv_Cod = "";
            Perg_Muda_CliDiv_Descr = "";
        }

        public string ProxNumero
        {
            get { return _ProxNumero; }
            set { _ProxNumero = value; }
        }
        public int Perg_Muda_CliDiv
        {
            get { return _Perg_Muda_CliDiv; }
            set { _Perg_Muda_CliDiv = value; }
        }
        public string Perg_Muda_CliDiv_Cod
        {
            get { return _Perg_Muda_CliDiv_Cod; }
            set { _Perg_Muda_CliDiv_Cod = value; }
        }
        public string Perg_Muda_CliDiv_Descr
        {
            get { return _Perg_Muda_CliDiv_Descr; }
            set { _Perg_Muda_CliDiv_Descr = value; }
        }
    }

    /// <summary>
    /// Has no parameterless constructor, so an instance can only be created with a message passed
    /// in.
    /// </summary>
    public class FaturaCli0_Ini_Msg
    {
        private string _Msg;

        /// <summary>
        /// The given message is stored as is, with no check, so passing null leaves Msg null. Going
        /// through the Msg setter has the same effect as assigning _Msg directly.
        /// </summary>
        public FaturaCli0_Ini_Msg(string msg)
        {
            Msg = msg;
        }

        public string Msg
        {
            get { return _Msg; }
            set { _Msg = value; }
        }
    }
}
