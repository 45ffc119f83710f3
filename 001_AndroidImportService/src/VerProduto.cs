/*
 * Holds a flat, mutable set of values in over a hundred public properties. Each property is a
 * plain get/set pair over its own private field, with no methods, validation or derived values.
 * The only logic is the constructor, which gives every string property an empty string and every
 * numeric property zero, so a new instance never exposes null text. Callers fill the object by
 * setting properties in any order and read the values back unchanged. No property reads or updates
 * another, so nothing beyond construction has to happen in a set order. Numbers are typed either
 * decimal or int per property, and the class never converts between them.
 */
namespace AndroidImportService
{
    /// <summary>
    /// Has no base class besides object, no interfaces and no Equals or GetHashCode override. Two
    /// instances holding identical values therefore still compare unequal, and copying one means
    /// copying it property by property.
    /// </summary>
    public class VerProduto
    {
        /// <summary>
        /// Assigns through the public setters rather than the fields, but since the setters only
        /// store the value, the effect is the same as writing the fields. The numeric zeros repeat
        /// what the runtime already gives a new object, so only the string assignments change
        /// state. Without them Produto would read as null, and Produto.Length would throw
        /// NullReferenceException.
        /// </summary>
        public VerProduto()
        {
            // The empty-string defaults hold only until a caller assigns null. No setter turns
            // null back into "", so code reading these strings after they are filled in cannot
            // assume they are non-null.
            Produto = "";
            Descricao = "";
            // The int literal 0 assigned to a decimal property converts implicitly to 0m, with no
            // rounding involved.
            Quantidade = 0;
            Preco = 0;
            UltPreco = 0;
            Observacoes_Terceiro = "";
            Localizacao = "";
            ExistArm = 0;
            ExistGeral = 0;
            IvaVendas = "";
            IvaVendasTaxa = 0;
            EntraLote = 0;
            PVP1 = 0;
            PVP2 = 0;
            PVP3 = 0;
            PVP4 = 0;
            PVP5 = 0;
            PVP6 = 0;
            PVP7 = 0;
			// optPVP1 to optPVP7 and optPromo start at zero like every other int. Nothing in this
			// class links an optPVPn value to the matching PVPn amount.
			optPVP1 = 0;
            optPVP2 = 0;
            optPVP3 = 0;
            optPVP4 = 0;
            optPVP5 = 0;
            optPVP6 = 0;
            optPVP7 = 0;
			optPromo = 0;
			ObsLinha = "";
			Vendedor = "";
			D1 = 0;
			D2 = 0;
			D3 = 0;
			Promocao = 0;
			Precario = 0;
			chkMarcaDescontos_E = 0;
			chkMarcaDescontos_Value = 0;
			chkMarcaDescontos_Visible = 0;
			chkMarcaPreco_E = 0;
			chkMarcaPreco_Value = 0;
			chkMarcaPreco_Visible = 0;
			PromocaoCaption = "";
			evalPreco_E = 0;
			evalDesconto1_E = 0;
			evalDesconto2_E = 0;
			evalDesconto3_E = 0;
			PrecoComposicao = 0;
			lblProduto_Enabled = 0;
			lblProduto_Locked = 0;
			Diversos = 0;
			evalQuantidade_E = 0;
			evalPreco_E = 0;
			txtObsLinha_E = 0;
			txtUnidVend_E = 0;
			txtVendedor_E = 0;
			txtIva_E = 0;
			eselPreco_E = 0;
			PromocaoPrecoValor = "";
			// CB_Ref_Lot_654321 is an int, while most CB_ members after it are strings.
			// CB_CodBarasQuant and CB_Preco are decimal, and CB_Interatividade and CB_Precario are
			// int.
			CB_Ref_Lot_654321 = 0;
			CB_Estacao = "";
			CB_Sexo = "";
			CB_Referencia = "";
			CB_Comprimento = "";
			CB_Cor= "";
			CB_Modelo = "";
			CB_Tamanho = "";
			CB_Fornece = "";
			CB_Lote = "";
			CB_DataFabrico = "";
			CB_DataValidade = "";
			CB_CodBarasQuant = 0;
			CB_Interatividade = 0;
			CB_Precario = 0;
			CB_Preco = 0;
			Composicao = 0;
			OU_UltCod = "";
			MensagProPMC = 0;
			PRO_PMC = 0;
			ChaveDev_Tipo = "";
			ChaveDev_Numero = "";
			ChaveDev_Ano = "";
			cliproval_Condicao = "";
			cliproval_Preco = 0;
			cliproval_Desc1 = 0;
			cliproval_Desc2 = 0;
			cliproval_Desc3 = 0;
			enc_alt_precofixo = 0;
			enc_alt_unidade = "";
			enc_alt_estacao = "";
			enc_alt_sexo = "";
			enc_alt_referencia = "";
			enc_alt_modelo = "";
			enc_alt_cor = "";
			enc_alt_tamanho = "";
			enc_alt_comprimento = "";
			enc_alt_fornece = "";
			enc_alt_quantconvert = 0;
			enc_alt_cub1 = 0;
			enc_alt_cub2 = 0;
			enc_alt_cub3 = 0;
			enc_alt_quantcub = 0;
			enc_alt_paletes = 0;
			enc_alt_pecas = 0;
			enc_alt_numobra = "";
			enc_alt_departamento = "";
			Especial = "";
			// EDI is the last default set. A new property needs its default added here too,
			// otherwise a new string property starts as null while its siblings start as empty.
			EDI = 0;
}

		/// <summary>
		/// Every property from here down follows one pattern: get returns the backing field, and
		/// set stores value with no check, event or side effect. Any value in the type's range is
		/// accepted, including negatives, null strings and decimal.MaxValue.
		/// </summary>
		public string Produto
        {
            get { return _produto;  }
            set { _produto = value; }
        }
        public string Descricao
        {
            get { return _descricao; }
            set { _descricao = value; }
        }
        /// <summary>
        /// Quantidade and the price properties are decimal, which keeps base-10 fractions exact:
        /// 0.1m + 0.2m equals 0.3m, where double would give 0.30000000000000004.
        /// </summary>
        public decimal Quantidade
        {
            get { return _quantidade; }
            set { _quantidade = value; }
        }
        public decimal Preco
        {
            get { return _preco; }
            set { _preco = value; }
        }
        public decimal UltPreco
        {
            get { return _ultPreco; }
            set { _ultPreco = value; }
        }
        public string Observacoes_Terceiro
        {
            get { return _observacoesTerceiro; }
            set { _observacoesTerceiro = value; }
        }
        public string Localizacao
        {
            get { return _localizacao; }
            set { _localizacao = value; }
        }
        /// <summary>
        /// ExistGeral and ExistArm are independent decimals. The class does not check that one is
        /// at least the other, or that either is non-negative.
        /// </summary>
        public decimal ExistGeral
        {
            get { return _existGeral; }
            set { _existGeral = value; }
        }
        public decimal ExistArm
        {
            get { return _existArm; }
            set { _existArm = value; }
        }
        public string IvaVendas
        {
            get { return _ivaVendas; }
            set { _ivaVendas = value; }
        }
        /// <summary>
        /// IvaVendasTaxa is a decimal kept apart from the string IvaVendas. Setting one never
        /// updates the other, so callers must keep the two consistent themselves.
        /// </summary>
        public decimal IvaVendasTaxa
        {
            get { return _ivaVendasTaxa; }
            set { _ivaVendasTaxa = value; }
        }
        public int EntraLote
        {
            get { return _entraLote; }
            set { _entraLote = value; }
        }
        /// <summary>
        /// PVP1 to PVP7 are seven separate decimal properties, not an array. Code that picks one by
        /// number must switch on that number itself, since there is no indexer or bounds check.
        /// </summary>
        public decimal PVP1
        {
            get { return _pvp1; }
            set { _pvp1 = value; }
        }
        public decimal PVP2
        {
            get { return _pvp2; }
            set { _pvp2 = value; }
        }
        public decimal PVP3
        {
            get { return _pvp3; }
            set { _pvp3 = value; }
        }
        public decimal PVP4
        {
            get { return _pvp4; }
            set { _pvp4 = value; }
        }
        public decimal PVP5
        {
            get { return _pvp5; }
            set { _pvp5 = value; }
        }
        public decimal PVP6
        {
            get { return _pvp6; }
            set { _pvp6 = value; }
        }
        public decimal PVP7
        {
            get { return _pvp7; }
            set { _pvp7 = value; }
        }
        /// <summary>
        /// optPVP1 to optPVP7 and optPromo are ints, not bools, so values other than 0 and 1 are
        /// stored exactly as given.
        /// </summary>
        public int optPVP1
        {
            get { return _optPvp1; }
            set { _optPvp1 = value; }
        }
        public int optPVP2
        {
            get { return _optPvp2; }
            set { _optPvp2 = value; }
        }
        public int optPVP3
        {
            get { return _optPvp3; }
            set { _optPvp3 = value; }
        }
        public int optPVP4
        {
            get { return _optPvp4; }
            set { _optPvp4 = value; }
        }
        public int optPVP5
        {
            get { return _optPvp5; }
            set { _optPvp5 = value; }
        }
        public int optPVP6
        {
            get { return _optPvp6; }
            set { _optPvp6 = value; }
        }
        public int optPVP7
        {
            get { return _optPvp7; }
            set { _optPvp7 = value; }
        }
        public int optPromo
        {
            get { return _optPromo; }
            set { _optPromo = value; }
        }
        /// <summary>
        /// chkMarcaPreco and chkMarcaDescontos each come as three ints with the suffixes _E, _Value
        /// and _Visible. The three are stored separately and never derived from one another.
        /// </summary>
        public int chkMarcaPreco_E
        {
            get { return _chkMarcaPrecoE; }
            set { _chkMarcaPrecoE = value; }
        }
        public int chkMarcaPreco_Value
        {
            get { return _chkMarcaPrecoValue; }
            set { _chkMarcaPrecoValue = value; }
        }
        public int chkMarcaPreco_Visible
        {
            get { return _chkMarcaPrecoVisible; }
            set { _chkMarcaPrecoVisible = value; }
        }
        public int chkMarcaDescontos_E
        {
            get { return _chkMarcaDescontosE; }
            set { _chkMarcaDescontosE = value; }
        }
        public int chkMarcaDescontos_Value
        {
            get { return _chkMarcaDescontosValue; }
            set { _chkMarcaDescontosValue = value; }
        }
        public int chkMarcaDescontos_Visible
        {
            get { return _chkMarcaDescontosVisible; }
            set { _chkMarcaDescontosVisible = value; }
        }
        /// <summary>
        /// The eval*_E, txt*_E and eselPreco_E ints share the _E suffix used above. Like those,
        /// they are plain stored integers that start at zero.
        /// </summary>
        public int evalQuantidade_E
        {
            get { return _evalQuantidadeE; }
            set { _evalQuantidadeE = value; }
        }
        public int evalPreco_E
        {
            get { return _evalPrecoE; }
            set { _evalPrecoE = value; }
        }
        public int evalDesconto1_E
        {
            get { return _evalDesconto1E; }
            set { _evalDesconto1E = value; }
        }
        public int evalDesconto2_E
        {
            get { return _evalDesconto2E; }
            set { _evalDesconto2E = value; }
        }
        public int evalDesconto3_E
        {
            get { return _evalDesconto3E; }
            set { _evalDesconto3E = value; }
        }
        public int txtUnidVend_E
        {
            get { return _txtUnidVendE; }
            set { _txtUnidVendE = value; }
        }
        public int txtObsLinha_E
        {
            get { return _txtObsLinhaE; }
            set { _txtObsLinhaE = value; }
        }
        public int txtVendedor_E
        {
            get { return _txtVendedorE; }
            set { _txtVendedorE = value; }
        }
        public int eselPreco_E
        {
            get { return _eselPrecoE; }
            set { _eselPrecoE = value; }
        }
        public string ObsLinha
        {
            get { return _obsLinha; }
            set { _obsLinha = value; }
        }
        public string Vendedor
        {
            get { return _vendedor; }
            set { _vendedor = value; }
        }
        /// <summary>
        /// D1, D2 and D3 are three independent decimals with no range check, so a value such as 150
        /// or -5 is kept as is. This class never combines them with Preco.
        /// </summary>
        public decimal D1
        {
            get { return _d1; }
            set { _d1 = value; }
        }
        public decimal D2
        {
            get { return _d2; }
            set { _d2 = value; }
        }
        public decimal D3
        {
            get { return _d3; }
            set { _d3 = value; }
        }
        /// <summary>
        /// Promocao is an int, while PromocaoCaption and PromocaoPrecoValor are strings. Because
        /// PromocaoPrecoValor is text, a value like "12,50" or "abc" is accepted without parsing.
        /// </summary>
        public int Promocao
        {
            get { return _promocao; }
            set { _promocao = value; }
        }
        public string PromocaoCaption
        {
            get { return _promocaoCaption; }
            set { _promocaoCaption = value; }
        }
        public int Precario
        {
            get { return _precario; }
            set { _precario = value; }
        }
        /// <summary>
        /// PrecoComposicao is a decimal and Composicao further down is an int. The class keeps the
        /// two unrelated.
        /// </summary>
        public decimal PrecoComposicao
        {
            get { return _precoComposicao; }
            set { _precoComposicao = value; }
        }
        /// <summary>
        /// lblProduto_Locked and lblProduto_Enabled are two separate ints, so both may be nonzero,
        /// both zero, or any other pair at once.
        /// </summary>
        public int lblProduto_Locked
        {
            get { return _lblProdutoLocked; }
            set { _lblProdutoLocked = value; }
        }
        public int lblProduto_Enabled
        {
            get { return _lblProdutoEnabled; }
            set { _lblProdutoEnabled = value; }
        }
        public int Diversos
        {
            get { return _diversos; }
            set { _diversos = value; }
        }
        public int txtIva_E
        {
            get { return _txtIvaE; }
            set { _txtIvaE = value; }
        }
        public string PromocaoPrecoValor
        {
            get { return _promocaoPrecoValor; }
            set { _promocaoPrecoValor = value; }
        }
        /// <summary>
        /// CB_Ref_Lot_654321 is a single int whose name also appears verbatim in the constructor.
        /// Renaming it means updating the constructor as well as every caller.
        /// </summary>
        public int CB_Ref_Lot_654321
        {
            get { return _cbRefLot654321; }
            set { _cbRefLot654321 = value; }
        }
        /// <summary>
        /// The CB_ string properties from CB_Estacao to CB_DataValidade start empty and accept any
        /// text, including null.
        /// </summary>
        public string CB_Estacao
        {
            get { return _cbEstacao; }
            set { _cbEstacao = value; }
        }
        public string CB_Sexo
        {
            get { return _cbSexo; }
            set { _cbSexo = value; }
        }
        public string CB_Referencia
        {
            get { return _cbReferencia; }
            set { _cbReferencia = value; }
        }
        public string CB_Modelo
        {
            get { return _cbModelo; }
            set { _cbModelo = value; }
        }
        public string CB_Cor
        {
            get { return _cbCor; }
            set { _cbCor = value; }
        }
        public string CB_Tamanho
        {
            get { return _cbTamanho; }
            set { _cbTamanho = value; }
        }
        public string CB_Comprimento
        {
            get { return _cbComprimento; }
            set { _cbComprimento = value; }
        }
        public string CB_Fornece
        {
            get { return _cbFornece; }
            set { _cbFornece = value; }
        }
        public string CB_Lote
        {
            get { return _cbLote; }
            set { _cbLote = value; }
        }
        /// <summary>
        /// CB_DataFabrico and CB_DataValidade are strings, so no format is enforced and no parsing
        /// happens here. Ordering two of them with a string comparison goes character by character,
        /// so "9" sorts after "10".
        /// </summary>
        public string CB_DataFabrico
        {
            get { return _cbDataFabrico; }
            set { _cbDataFabrico = value; }
        }
        public string CB_DataValidade
        {
            get { return _cbDataValidade; }
            set { _cbDataValidade = value; }
        }
        /// <summary>
        /// CB_CodBarasQuant is decimal while its neighbours CB_Interatividade and CB_Precario are
        /// int, so only the first keeps fractional values.
        /// </summary>
        public decimal CB_CodBarasQuant
        {
            get { return _cbCodBarasQuant; }
            set { _cbCodBarasQuant = value; }
        }
        public int CB_Interatividade
        {
            get { return _cbInteratividade; }
            set { _cbInteratividade = value; }
        }
        public int CB_Precario
        {
            get { return _cbPrecario; }
            set { _cbPrecario = value; }
        }
        public decimal CB_Preco
        {
            get { return _cbPreco; }
            set { _cbPreco = value; }
        }
        public int Composicao
        {
            get { return _composicao; }
            set { _composicao = value; }
        }
        /// <summary>
        /// OU_UltCod is a string defaulting to empty and is independent of Produto.
        /// </summary>
        public string OU_UltCod
        {
            get { return _ouUltCod; }
            set { _ouUltCod = value; }
        }
        /// <summary>
        /// MensagProPMC (int) and PRO_PMC (decimal) are stored separately. Nothing here ties a
        /// nonzero MensagProPMC to any PRO_PMC value.
        /// </summary>
        public int MensagProPMC
        {
            get { return _mensagProPmc; }
            set { _mensagProPmc = value; }
        }
        public decimal PRO_PMC
        {
            get { return _proPmc; }
            set { _proPmc = value; }
        }
        /// <summary>
        /// ChaveDev_Tipo, ChaveDev_Numero and ChaveDev_Ano are all strings, so ChaveDev_Numero and
        /// ChaveDev_Ano keep leading zeros and are never range-checked: "007" stays "007".
        /// </summary>
        public string ChaveDev_Tipo
        {
            get { return _chaveDevTipo; }
            set { _chaveDevTipo = value; }
        }
        public string ChaveDev_Numero
        {
            get { return _chaveDevNumero; }
            set { _chaveDevNumero = value; }
        }
        public string ChaveDev_Ano
        {
            get { return _chaveDevAno; }
            set { _chaveDevAno = value; }
        }
        /// <summary>
        /// The cliproval_ group pairs the string cliproval_Condicao with four decimals. Like D1 to
        /// D3, cliproval_Desc1 to cliproval_Desc3 are neither validated nor combined here.
        /// </summary>
        public string cliproval_Condicao
        {
            get { return _cliprovalCondicao; }
            set { _cliprovalCondicao = value; }
        }
        public decimal cliproval_Preco
        {
            get { return _cliprovalPreco; }
            set { _cliprovalPreco = value; }
        }
        public decimal cliproval_Desc1
        {
            get { return _cliprovalDesc1; }
            set { _cliprovalDesc1 = value; }
        }
        public decimal cliproval_Desc2
        {
            get { return _cliprovalDesc2; }
            set { _cliprovalDesc2 = value; }
        }
        public decimal cliproval_Desc3
        {
            get { return _cliprovalDesc3; }
            set { _cliprovalDesc3 = value; }
        }
        /// <summary>
        /// enc_alt_precofixo is the only int in the enc_alt_ group; the rest are strings or
        /// decimals.
        /// </summary>
        public int enc_alt_precofixo
        {
            get { return _encAltPrecoFixo; }
            set { _encAltPrecoFixo = value; }
        }
        /// <summary>
        /// The enc_alt_ strings start empty and take any text.
        /// </summary>
        public string enc_alt_unidade
        {
            get { return _encAltUnidade; }
            set { _encAltUnidade = value; }
        }
        public string enc_alt_estacao
        {
            get { return _encAltEstacao; }
            set { _encAltEstacao = value; }
        }
        public string enc_alt_sexo
        {
            get { return _encAltSexo; }
            set { _encAltSexo = value; }
        }
        public string enc_alt_referencia
        {
            get { return _encAltReferencia; }
            set { _encAltReferencia = value; }
        }
        public string enc_alt_modelo
        {
            get { return _encAltModelo; }
            set { _encAltModelo = value; }
        }
        public string enc_alt_cor
        {
            get { return _encAltCor; }
            set { _encAltCor = value; }
        }
        public string enc_alt_tamanho
        {
            get { return _encAltTamanho; }
            set { _encAltTamanho = value; }
        }
        public string enc_alt_comprimento
        {
            get { return _encAltComprimento; }
            set { _encAltComprimento = value; }
        }
        public string enc_alt_fornece
        {
            get { return _encAltFornece; }
            set { _encAltFornece = value; }
        }
        /// <summary>
        /// The enc_alt_ decimals, enc_alt_quantconvert through enc_alt_pecas, have no defined
        /// relation to each other in this class. For example, enc_alt_quantcub is not computed from
        /// enc_alt_cub1 to enc_alt_cub3.
        /// </summary>
        public decimal enc_alt_quantconvert
        {
            get { return _encAltQuantConvert; }
            set { _encAltQuantConvert = value; }
        }
        public decimal enc_alt_cub1
        {
            get { return _encAltCub1; }
            set { _encAltCub1 = value; }
        }
        public decimal enc_alt_cub2
        {
            get { return _encAltCub2; }
            set { _encAltCub2 = value; }
        }
        public decimal enc_alt_cub3
        {
            get { return _encAltCub3; }
            set { _encAltCub3 = value; }
        }
        public decimal enc_alt_quantcub
        {
            get { return _encAltQuantCub; }
            set { _encAltQuantCub = value; }
        }
        public decimal enc_alt_paletes
        {
            get { return _encAltPaletes; }
            set { _encAltPaletes = value; }
        }
        public decimal enc_alt_pecas
        {
            get { return _encAltPecas; }
            set { _encAltPecas = value; }
        }
        public string enc_alt_numobra
        {
            get { return _encAltNumObra; }
            set { _encAltNumObra = value; }
        }
        public string enc_alt_departamento
        {
            get { return _encAltDepartamento; }
            set { _encAltDepartamento = value; }
        }
        /// <summary>
        /// Especial is a free string with an empty default.
        /// </summary>
        public string Especial
        {
            get { return _especial; }
            set { _especial = value; }
        }
        /// <summary>
        /// EDI is an int and reads zero right after construction.
        /// </summary>
        public int EDI
        {
            get { return _edi; }
            set { _edi = value; }
        }

        /// <summary>
        /// Backing fields, one per property, each touched only by its own accessors. Their
        /// declaration order has no effect. The runtime zeroes them before the constructor runs,
        /// which is why only the string fields need the constructor's defaults.
        /// </summary>
        private string _produto;
        private string _descricao;
        private decimal _quantidade;
        private decimal _preco;
        private decimal _ultPreco;
        private string _observacoesTerceiro;
        private string _localizacao;
        private decimal _existGeral;
        private decimal _existArm;
        private string _ivaVendas;
        private decimal _ivaVendasTaxa;
        private int _entraLote;
        private decimal _pvp1;
        private decimal _pvp2;
        private decimal _pvp3;
        private decimal _pvp4;
        private decimal _pvp5;
        private decimal _pvp6;
        private decimal _pvp7;
        private int _optPvp1;
        private int _optPvp2;
        private int _optPvp3;
        private int _optPvp4;
        private int _optPvp5;
        private int _optPvp6;
        private int _optPvp7;
        private int _optPromo;
        private int _chkMarcaPrecoE;
        private int _chkMarcaPrecoValue;
        private int _chkMarcaPrecoVisible;
        private int _chkMarcaDescontosE;
        private int _chkMarcaDescontosValue;
        private int _chkMarcaDescontosVisible;
        private int _evalQuantidadeE;
        private int _evalPrecoE;
        private int _evalDesconto1E;
        private int _evalDesconto2E;
        private int _evalDesconto3E;
        private int _txtUnidVendE;
        private int _txtObsLinhaE;
        private int _txtVendedorE;
        private int _eselPrecoE;
        private string _obsLinha;
        private string _vendedor;
        private decimal _d1;
        private decimal _d2;
        private decimal _d3;
        private int _promocao;
        private string _promocaoCaption;
        private int _precario;
        private decimal _precoComposicao;
        private int _lblProdutoLocked;
        private int _lblProdutoEnabled;
        private int _diversos;
        private int _txtIvaE;
        private string _promocaoPrecoValor;
        private int _cbRefLot654321;
        private string _cbEstacao;
        private string _cbSexo;
        private string _cbReferencia;
        private string _cbModelo;
        private string _cbCor;
        private string _cbTamanho;
        private string _cbComprimento;
        private string _cbFornece;
        private string _cbLote;
        private string _cbDataFabrico;
        private string _cbDataValidade;
        private decimal _cbCodBarasQuant;
        private int _cbInteratividade;
        private int _cbPrecario;
        private decimal _cbPreco;
        private int _composicao;
        private string _ouUltCod;
        private int _mensagProPmc;
        private decimal _proPmc;
        private string _chaveDevTipo;
        private string _chaveDevNumero;
        private string _chaveDevAno;
        private string _cliprovalCondicao;
        private decimal _cliprovalPreco;
        private decimal _cliprovalDesc1;
        private decimal _cliprovalDesc2;
        private decimal _cliprovalDesc3;
        private int _encAltPrecoFixo;
        private string _encAltUnidade;
        private string _encAltEstacao;
        private string _encAltSexo;
        private string _encAltReferencia;
        private string _encAltModelo;
        private string _encAltCor;
        private string _encAltTamanho;
        private string _encAltComprimento;
        private string _encAltFornece;
        private decimal _encAltQuantConvert;
        private decimal _encAltCub1;
        private decimal _encAltCub2;
        private decimal _encAltCub3;
        private decimal _encAltQuantCub;
        private decimal _encAltPaletes;
        private decimal _encAltPecas;
        private string _encAltNumObra;
        private string _encAltDepartamento;
        private string _especial;
        private int _edi;
    }
}
