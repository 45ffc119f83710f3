-- The ERP tables the jobs read and write, in their plainest working form: the columns the code uses,
-- typed from how the code binds them. The ERP's own schema is not in this repository; this is not it.
-- Run on an empty database by the SQL Server stand-in (or by SQL Server itself).

CREATE TABLE [Acessos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Utilizador] varchar(2) NULL,
  [Value] money NULL,
  [Chave] varchar(100) NULL,
  [Chave1] varchar(50) NULL,
  [Form] varchar(50) NULL,
  [Ctrl] varchar(50) NULL
)
CREATE TABLE [Actualiza] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Versao] varchar(50) NULL
)
CREATE TABLE [Adiantamentos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Data] varchar(10) NULL,
  [IdentificaMp] varchar(40) NULL,
  [Total] money NULL,
  [Produto] varchar(15) NULL,
  [Estado] varchar(1) NULL
)
CREATE TABLE [AndroidImport_ProdutosEquipamento] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Produto] varchar(15) NULL,
  [Ref0] varchar(30) NULL,
  [Ref1] varchar(30) NULL,
  [RefDtValidade] varchar(10) NULL,
  [Utilizador] varchar(2) NULL,
  [Armazem] varchar(3) NULL,
  [Localizacao] varchar(5) NULL,
  [Lote] varchar(20) NULL,
  [Estacao] varchar(1) NULL,
  [Sexo] varchar(1) NULL,
  [Referencia] varchar(20) NULL,
  [Modelo] varchar(10) NULL,
  [Cor] varchar(10) NULL,
  [Tamanho] varchar(5) NULL,
  [Comprimento] varchar(5) NULL,
  [Fornece] varchar(10) NULL
)
CREATE TABLE [AndroidImportIDCtrl] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ID] varchar(50) NULL,
  [ret] varchar(50) NULL,
  [session] varchar(50) NULL,
  [Origem] varchar(10) NULL
)
CREATE TABLE [AplicacoesIcons] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [AppID] char(6) NULL,
  [icon] image NULL
)
CREATE TABLE [AppVer] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [AppID] varchar(10) NULL,
  [Versao] varchar(50) NULL,
  [DataExe] varchar(10) NULL
)
CREATE TABLE [Armazens] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(3) NULL,
  [Descricao] varchar(50) NULL,
  [IgnoraCtrlExistencia] varchar(50) NULL,
  [Cliente] varchar(10) NULL
)
CREATE TABLE [ArmazensIVAS] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Armazem] varchar(3) NULL,
  [TabIva] varchar(2) NULL,
  [TabIvaEquivalencia] varchar(50) NULL
)
CREATE TABLE [Atribui] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo0] varchar(3) NULL,
  [Num0] varchar(8) NULL,
  [Data0] varchar(10) NULL,
  [Tipo1] varchar(3) NULL,
  [Num1] varchar(8) NULL,
  [Data1] varchar(10) NULL,
  [Ano0] varchar(4) NULL,
  [CliFor] varchar(1) NULL,
  [Terceiro] varchar(10) NULL,
  [Ano1] varchar(4) NULL,
  [AValor] money NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL,
  [DocManual] smallint NULL,
  [Identifica] varchar(50) NULL,
  [ConfPassa] smallint NULL
)
CREATE TABLE [AtribuiIvaCaixa] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [TabIva] varchar(2) NULL,
  [Tipo1] varchar(3) NULL,
  [Num1] varchar(8) NULL,
  [Ano1] varchar(4) NULL,
  [Incidencia] money NULL,
  [Montante] money NULL,
  [ValorIRS] money NULL,
  [Tipo0] varchar(3) NULL,
  [Num0] varchar(8) NULL,
  [Ano0] varchar(4) NULL
)
CREATE TABLE [AutorizaMov] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Estado] varchar(1) NULL,
  [Tipo] varchar(3) NULL,
  [Terceiro] varchar(10) NULL,
  [Autorizado] varchar(1) NULL,
  [Mensagem] varchar(100) NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [Cambios] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [ISO4217] varchar(50) NULL
)
CREATE TABLE [ChavesAVVendedor] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Modulo] varchar(2) NULL,
  [Identifica] varchar(50) NULL
)
CREATE TABLE [ChavesAWVendedor] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(10) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [Modulo] varchar(2) NULL,
  [Identifica] varchar(50) NULL
)
CREATE TABLE [Classes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ClienteProdutoValores] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Condicao] varchar(1) NULL,
  [Preco] money NULL,
  [Desc1] money NULL,
  [Desc2] money NULL,
  [Desc3] money NULL
)
CREATE TABLE [Clientes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(10) NULL,
  [FotoCompleta] image NULL,
  [RGPD] smallint NULL,
  [ArreIvaGeral] varchar(50) NULL,
  [ArreIvaLin] varchar(50) NULL,
  [ClienteIRS] varchar(20) NULL,
  [CodPost] varchar(20) NULL,
  [CondPag] smallint NULL,
  [Contribuinte] varchar(15) NULL,
  [DecIvaGeral] varchar(50) NULL,
  [DecIvaLin] varchar(50) NULL,
  [Deferencia] varchar(20) NULL,
  [Descricao] varchar(50) NULL,
  [FormulaIva] varchar(50) NULL,
  [Impostos] varchar(50) NULL,
  [Local] varchar(50) NULL,
  [Morada] varchar(50) NULL,
  [MotivoRetencao] varchar(60) NULL,
  [PagaComo] varchar(1) NULL,
  [Pais] varchar(5) NULL,
  [PrecoStock] money NULL,
  [SujeitoPassivo] smallint NULL,
  [TaxaAgravamento] money NULL,
  [TipoRetencao] varchar(3) NULL,
  [Vendedor] varchar(2) NULL,
  [NaoAssinaPDF] varchar(50) NULL,
  [Diversos] varchar(50) NULL,
  [Familia] varchar(3) NULL,
  [Grupo] varchar(3) NULL,
  [IvaCaixa] money NULL,
  [Observa] text NULL,
  [Situacao] varchar(1) NULL,
  [SubFamilia] varchar(3) NULL,
  [TipoCli] varchar(3) NULL,
  [ControloMvoAcao] varchar(50) NULL,
  [Desconto1] money NULL,
  [LimiteCredito] varchar(50) NULL,
  [DocVencRecebeAviso] varchar(50) NULL,
  [Cobrador] varchar(2) NULL,
  [DocVencUtilizador] varchar(50) NULL,
  [DescricaoOutra] money NULL,
  [DescMaxC1] money NULL,
  [WebSSubUtilizador] varchar(50) NULL,
  [DescontoFinanceiroPerc] money NULL,
  [FitoFarma_NAplicador] varchar(50) NULL,
  [FitoFarma_DataValidade] varchar(50) NULL,
  [Telefone] varchar(50) NULL,
  [ArreValor] varchar(50) NULL,
  [Distrito] varchar(50) NULL,
  [Desconto2] money NULL,
  [LimiteCredito_PermiteGuias] varchar(50) NULL,
  [DocVencDiasControlo] varchar(50) NULL,
  [Policia] varchar(50) NULL,
  [DescMaxC2] money NULL,
  [WebSPassword] varchar(50) NULL,
  [Telemovel] varchar(50) NULL,
  [Email] varchar(50) NULL,
  [ArreIva] varchar(50) NULL,
  [Rua] varchar(50) NULL,
  [Desconto3] money NULL,
  [LimiteCredito_NumMaxGuias] varchar(50) NULL,
  [DocVencBloqueiaFacturas] varchar(50) NULL,
  [Template] varchar(50) NULL,
  [DescMaxC3] money NULL,
  [Fax] varchar(50) NULL,
  [ArreDesc] varchar(50) NULL,
  [DocVencBloqueiaGuias] varchar(50) NULL,
  [TemplateDescricao] varchar(50) NULL,
  [DescMaxPP1] money NULL,
  [ArreMerLin] varchar(50) NULL,
  [DecValor] varchar(50) NULL,
  [DocVencNumMaxGuias] varchar(50) NULL,
  [DataCriacao] varchar(10) NULL,
  [DescMaxPP2] money NULL,
  [ArreDescLin] varchar(50) NULL,
  [DecDesc] varchar(50) NULL,
  [DocVencBloqueiaDevolucoes] varchar(50) NULL,
  [Expedicao_Morada] varchar(50) NULL,
  [DescMaxPP3] money NULL,
  [ArreMerGeral] varchar(50) NULL,
  [DecIva] varchar(50) NULL,
  [DocVencVPronto_NA] varchar(50) NULL,
  [Expedicao_Local] varchar(50) NULL,
  [ActivaCtrlDescMax] varchar(50) NULL,
  [ArreDescGeral] varchar(50) NULL,
  [DecMerLin] varchar(50) NULL,
  [QuantIni] money NULL,
  [DocVencRecebimentos] varchar(50) NULL,
  [Expedicao_CodPost] varchar(50) NULL,
  [ArreTotalGeral] varchar(50) NULL,
  [DecDescLin] varchar(50) NULL,
  [DocVencBloqueiaObras] varchar(50) NULL,
  [Expedicao_Rua] varchar(50) NULL,
  [DecMerGeral] varchar(50) NULL,
  [DocVencDocs_NA] varchar(50) NULL,
  [Expedicao_Policia] varchar(50) NULL,
  [DecDescGeral] varchar(50) NULL,
  [Expedicao_Distrito] varchar(50) NULL,
  [DecTotalGeral] varchar(50) NULL,
  [Expedicao_Pais] varchar(50) NULL,
  [NumSercla] varchar(8) NULL,
  [Contacto] varchar(50) NULL
)
CREATE TABLE [Clientes_Leituras] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL
)
CREATE TABLE [ClientesMoradas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [CodPost] varchar(20) NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [ClientesTabIVA] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [TabIva] varchar(2) NULL,
  [TabIvaEquivalente] varchar(50) NULL
)
CREATE TABLE [CliLinEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumEnc] varchar(10) NULL,
  [CodProduto] varchar(15) NULL,
  [NumOrdem] varchar(6) NULL,
  [NumRegi] decimal(19,10) NULL,
  [TotalIliquido] money NULL,
  [TotalDesconto] money NULL,
  [TotalIVA] money NULL,
  [Descricao] varchar(50) NULL,
  [PrecoVenda] money NULL,
  [PrecoFixo] varchar(1) NULL,
  [UPCusto] money NULL,
  [PMC] money NULL,
  [Desc1] money NULL,
  [Desc2] money NULL,
  [Desc3] money NULL,
  [IvaTabVenda] varchar(2) NULL,
  [IvaTaxaVenda] money NULL,
  [IvaTabCompra] varchar(2) NULL,
  [IvaTaxaCompra] money NULL,
  [Quantidade] money NULL,
  [TipoMov] varchar(2) NULL,
  [DataMov] varchar(10) NULL,
  [UnidadeVenda] varchar(3) NULL,
  [Estacao] varchar(1) NULL,
  [Sexo] varchar(1) NULL,
  [Referencia] varchar(20) NULL,
  [Modelo] varchar(10) NULL,
  [Cor] varchar(10) NULL,
  [Tamanho] varchar(5) NULL,
  [Comprimento] varchar(5) NULL,
  [Fornece] varchar(10) NULL,
  [Chave] varchar(150) NULL,
  [TipoFac] varchar(3) NULL,
  [NumEncFor] varchar(10) NULL,
  [Utilizador] varchar(2) NULL,
  [Forcada] smallint NULL,
  [PrecoAplic] money NULL,
  [Vendedor] varchar(2) NULL,
  [ObsLinha] text NULL,
  [Ordem_EDI] smallint NULL,
  [QuantidadeEmbalagem] money NULL,
  [TipoEmbalagem] varchar(10) NULL,
  [Preco_EDI] money NULL,
  [DescontoP1_EDI] money NULL,
  [DescontoP2_EDI] money NULL,
  [DescontoP3_EDI] money NULL,
  [QuantConvert] decimal(19,10) NULL,
  [Cubicagem1] money NULL,
  [Cubicagem2] money NULL,
  [Cubicagem3] money NULL,
  [QuantCubicagem] money NULL,
  [Paletes] money NULL,
  [Pecas] money NULL,
  [QtyBonus_WEB] money NULL,
  [DataParaEntrega] varchar(10) NULL,
  [Estado_PDA] smallint NULL,
  [NumControlo] varchar(8) NULL,
  [Rotura] varchar(4) NULL,
  [Promocao] varchar(2) NULL,
  [OutUniCod] varchar(3) NULL,
  [OutUniQuant] money NULL,
  [QtyPacks] money NULL,
  [Departamento] varchar(20) NULL,
  [NumObra] varchar(10) NULL,
  [Armazem] varchar(3) NULL,
  [SelecFecha] varchar(1) NULL,
  [QuantidadeProcessar] money NULL,
  [FornecedorForcado] varchar(10) NULL,
  [MC_Arm_Perc] money NULL,
  [MC_Arm_Valor] money NULL,
  [MC_Farm_Perc] money NULL,
  [MC_Farm_Valor] money NULL,
  [MC_Farm_Fee] money NULL,
  [MC_Farm_INF] money NULL,
  [MC_PrecoBase] money NULL,
  [MC_ValorMargem] money NULL,
  [MC_Escalao] varchar(2) NULL,
  [MC_PVP] money NULL,
  [MC_Port1041] money NULL,
  [OutrosImpostos] money NULL,
  [OutrosImpostos_IVA] money NULL,
  [OutrosImpostos_SemIVA] money NULL,
  [ForneceProdDiv] varchar(10) NULL,
  [DataSys] datetime NULL,
  [ConfPassa] smallint NULL
)
CREATE TABLE [Climovenc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumEnc] varchar(10) NULL,
  [Tipo] varchar(10) NULL,
  [CodCliente] varchar(10) NULL,
  [Descricao] varchar(50) NULL,
  [Deferencia] varchar(20) NULL,
  [Morada] varchar(50) NULL,
  [Local] varchar(50) NULL,
  [CodPostal] varchar(10) NULL,
  [Contribuinte] varchar(15) NULL,
  [DataPedido] varchar(10) NULL,
  [DataPrevista] varchar(10) NULL,
  [Situacao] varchar(1) NULL,
  [Armazem] varchar(3) NULL,
  [Observa] text NULL,
  [Utilizador] varchar(2) NULL,
  [CodigoFornecedor_EDI] varchar(20) NULL,
  [NumEncCliente_EDI] varchar(35) NULL,
  [NumEncCliente_ECN] varchar(14) NULL,
  [Maquina] varchar(12) NULL,
  [HoraPedido] varchar(8) NULL,
  [Concurso] varchar(15) NULL,
  [Serie] varchar(1) NULL,
  [NumEncoECN] varchar(10) NULL,
  [Vendedor] varchar(2) NULL,
  [Vista] varchar(1) NULL,
  [EliminadosFAC] varchar(1) NULL,
  [EAN_Facturar_EDI] varchar(20) NULL,
  [Origem] varchar(10) NULL,
  [OrigemNumero] varchar(20) NULL,
  [OrigemData] varchar(10) NULL,
  [RefInterna] varchar(10) NULL,
  [DataSys] datetime NULL,
  [ConfPassa] smallint NULL
)
CREATE TABLE [Composicao] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Produto] varchar(15) NULL,
  [DataInicial] varchar(10) NULL,
  [DataFinal] varchar(10) NULL,
  [ArmazensConsiderar] varchar(10) NULL,
  [valorfinal] money NULL,
  [PrecoVigora] money NULL,
  [InibirMensagemAviso] varchar(50) NULL,
  [QtyCtrl] money NULL
)
CREATE TABLE [Comprimentos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [Concelhos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ConfigAluguer] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Android_DiasHistorico] varchar(50) NULL
)
CREATE TABLE [ConfigEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [CasaDecQtyEnc] smallint NULL,
  [PermitePassarLimiteQtyCli] varchar(50) NULL
)
CREATE TABLE [ConfigEncBloqCli] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ConfigEncModelos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ConfigEncUtil] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ConfigEventos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ControloAgenda] varchar(50) NULL
)
CREATE TABLE [ConfigObras] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ConfigSibs] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ConfigTrocas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [UltDev] varchar(8) NULL,
  [Cliente] varchar(10) NULL,
  [RecolhaAfectaSTK] varchar(50) NULL,
  [TipoSTKDev] varchar(50) NULL,
  [TipoSTKDevCli] varchar(50) NULL,
  [AplicaMC] varchar(50) NULL,
  [Precario] money NULL
)
CREATE TABLE [Configura] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [VerbaEmpresa] varchar(50) NULL
)
CREATE TABLE [ConfiguraExportVendedores] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [LastGuiaTipo] varchar(3) NULL,
  [LastGuiaNum] varchar(8) NULL,
  [LastGuiaAno] varchar(4) NULL,
  [LastGuiaATDocCodeID] text NULL,
  [ChaveEquipamento] varchar(40) NULL,
  [ClienteGuia] varchar(20) NULL,
  [CodPost] varchar(20) NULL,
  [CredCli] varchar(50) NULL,
  [CredCliB] varchar(50) NULL,
  [DescPP] money NULL,
  [DocConf] varchar(50) NULL,
  [DVendaCredito] varchar(50) NULL,
  [DVendaCreditoB] varchar(50) NULL,
  [DVendaPronto] varchar(50) NULL,
  [DVendaProntoB] varchar(50) NULL,
  [Encomenda] varchar(50) NULL,
  [GuiaRemessa] varchar(50) NULL,
  [GuiaSemVal] varchar(50) NULL,
  [Localizacao] varchar(5) NULL,
  [SoProComExistencia] varchar(50) NULL,
  [TipoGuia] varchar(3) NULL,
  [UtilAssoc] varchar(50) NULL,
  [VendaCredito] varchar(50) NULL,
  [VendaCreditoB] varchar(50) NULL,
  [VendaPronto] varchar(50) NULL,
  [VendaProntoB] varchar(50) NULL
)
CREATE TABLE [ConfigVend] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Precario] money NULL
)
CREATE TABLE [Contratos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ParcelaActiva] varchar(50) NULL
)
CREATE TABLE [ContratosDraw] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ControloLic] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Cores] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [DadosTransporte] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Terceiro] varchar(10) NULL,
  [CliFor] varchar(1) NULL,
  [Data_Inicio] varchar(10) NULL,
  [Hora_Inicio] varchar(5) NULL,
  [Data_Fim] varchar(10) NULL,
  [Hora_Fim] varchar(5) NULL,
  [Data_Recepcao] varchar(10) NULL,
  [Data_Entrega] varchar(10) NULL,
  [Carga_EntregaID] varchar(255) NULL,
  [Carga_ArmazemDescricao] varchar(50) NULL,
  [Carga_Localizacao] varchar(30) NULL,
  [Carga_CodPostal] varchar(10) NULL,
  [Carga_Rua] varchar(50) NULL,
  [Carga_Policia] varchar(10) NULL,
  [Carga_Morada] varchar(50) NULL,
  [Carga_Localidade] varchar(50) NULL,
  [Carga_Distrito] varchar(50) NULL,
  [Carga_Pais] varchar(2) NULL,
  [Descarga_EntregaID] varchar(255) NULL,
  [Descarga_ArmazemDescricao] varchar(50) NULL,
  [Descarga_Localizacao] varchar(30) NULL,
  [Descarga_CodPostal] varchar(10) NULL,
  [Descarga_Rua] varchar(50) NULL,
  [Descarga_Policia] varchar(10) NULL,
  [Descarga_Morada] varchar(50) NULL,
  [Descarga_Localidade] varchar(50) NULL,
  [Descarga_Distrito] varchar(50) NULL,
  [Descarga_Pais] varchar(2) NULL,
  [SAFT_Afecta] varchar(1) NULL,
  [Carga_Armazem] varchar(3) NULL,
  [Descarga_Armazem] varchar(3) NULL
)
CREATE TABLE [ECU4_EPagamentos_CallbackNotifications] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [SIBS_TransactionID] varchar(50) NULL,
  [IFTP_TransactionID] varchar(50) NULL,
  [SIBS_PaymentStatus] varchar(50) NULL,
  [IFTP_Status] varchar(50) NULL
)
CREATE TABLE [ECU4_EPagamentos_Configura] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Chave] varchar(100) NULL
)
CREATE TABLE [ECU4_EPagamentos_Transactions] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [TransactionID] varchar(50) NULL,
  [EstadoJalridor] varchar(1) NULL,
  [Devolvido] varchar(1) NULL,
  [DataDoc] varchar(10) NULL,
  [DataValidade] varchar(10) NULL,
  [RefLoc] varchar(30) NULL,
  [Provider] smallint NULL,
  [OperacaoTipo] varchar(1) NULL,
  [TransactionTipo] varchar(10) NULL,
  [TransactionDate] datetime NULL,
  [Valor] money NULL,
  [Entidade_MB] varchar(10) NULL,
  [Referencia_MB] varchar(20) NULL,
  [LastStatus] varchar(20) NULL,
  [Referencia_MB_Validade] varchar(30) NULL,
  [STransactionTimeStamp] varchar(30) NULL,
  [Devolucao] smallint NULL,
  [TransactionID_Rel] varchar(50) NULL,
  [EstadoElsif] varchar(50) NULL
)
CREATE TABLE [ECU4_EPagamentos_Transactions_Debug] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Provider] smallint NULL,
  [TransactionID] varchar(50) NULL,
  [TransactionTipo] varchar(3) NULL,
  [TransactionData] text NULL,
  [TransactionDate] datetime NULL
)
CREATE TABLE [ECU4_Sign_Configura] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [SAFE_Token] text NULL,
  [SAFE_RefreshToken] text NULL,
  [SAFE_CredentialID] text NULL
)
CREATE TABLE [ECU_AT_Certificados] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Chave] varchar(100) NULL,
  [Inicio] datetime NULL,
  [Fim] datetime NULL,
  [SN] varchar(100) NULL,
  [Blob] image NULL,
  [LastUpdate] datetime NULL
)
CREATE TABLE [EDI_Clientes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [Cliente_EAN] varchar(20) NULL,
  [TipoFicheiroExportar] varchar(3) NULL
)
CREATE TABLE [EDI_ClientesMoradas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [Codigo_EAN] varchar(20) NULL
)
CREATE TABLE [EDI_Config] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [CodigoEAN] varchar(20) NULL,
  [RegistoComercial_Local] varchar(50) NULL,
  [PastaEnvioXML] varchar(50) NULL,
  [ExportaNumeroComposto] varchar(50) NULL,
  [RegistoComercial_Numero] varchar(50) NULL,
  [CriarProduto] varchar(50) NULL
)
CREATE TABLE [EDI_Fornece] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [EDI_HistoricoDocumentos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Movimento] varchar(2) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [NumEnc] varchar(10) NULL,
  [Ficheiro] text NULL,
  [DataEnvio] varchar(10) NULL,
  [DataRecepcao] varchar(10) NULL,
  [Situacao] varchar(1) NULL,
  [NumIntegracoes] smallint NULL,
  [Utilizador] varchar(2) NULL,
  [NumeroFOR] varchar(10) NULL,
  [Terceiro] varchar(10) NULL,
  [TipoFicheiroExportar] varchar(3) NULL,
  [FicheiroXML] image NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [EDI_MovEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Terceiro] varchar(10) NULL,
  [Numero] varchar(8) NULL,
  [CliFor] varchar(1) NULL,
  [CodigoLocalEntrega] varchar(20) NULL
)
CREATE TABLE [EDI_MovProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [CliFor] varchar(1) NULL,
  [Terceiro] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Tipo] varchar(3) NULL,
  [Utilizador] varchar(2) NULL,
  [Fechado] varchar(1) NULL,
  [OrdemLancamento] varchar(6) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [QuantidadePorEmbalagem] money NULL,
  [TipoEmbalagem] varchar(3) NULL,
  [TipoDesconto] varchar(3) NULL,
  [TipoPercentagem] varchar(1) NULL
)
CREATE TABLE [EDI_MovTerceiro] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Terceiro] varchar(10) NULL,
  [CliFor] varchar(1) NULL,
  [TipoDesconto] varchar(3) NULL,
  [TipoPercentagem] varchar(1) NULL,
  [RefNumeroEncomenda] varchar(35) NULL,
  [RefNumeroFactura] varchar(35) NULL,
  [NumeroAvisoExpedicao] varchar(35) NULL,
  [CodigoLocalEntrega] varchar(20) NULL,
  [FormaPagamento] varchar(3) NULL,
  [CodigoPais] varchar(3) NULL,
  [Referencia1] varchar(35) NULL,
  [Referencia2] varchar(35) NULL,
  [Referencia3] varchar(35) NULL,
  [Referencia4] varchar(35) NULL,
  [Referencia5] varchar(35) NULL,
  [TextoLivre1] varchar(150) NULL,
  [TextoLivre2] varchar(150) NULL,
  [TextoLivre3] varchar(150) NULL,
  [TextoLivre4] varchar(150) NULL,
  [TextoLivre5] varchar(150) NULL,
  [CodigoFornecedorEncCli] varchar(20) NULL,
  [CargaLocal] varchar(35) NULL,
  [CargaData] varchar(8) NULL,
  [DescargaLocal] varchar(35) NULL,
  [DescargaData] varchar(8) NULL,
  [EAN_Facturar_EDI] varchar(20) NULL,
  [Departamento] varchar(35) NULL
)
CREATE TABLE [EDI_Produtos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Produto] varchar(15) NULL,
  [Produto_EAN] varchar(20) NULL,
  [Observa] text NULL,
  [Utilizador] varchar(2) NULL,
  [TipoDesconto] varchar(3) NULL,
  [Para_TipoDesconto] smallint NULL,
  [TipoPercentagem] varchar(1) NULL,
  [Para_TipoPercentagem] smallint NULL,
  [DataHoraEntregaDesejada] varchar(12) NULL,
  [Para_DataHoraEntregaDesejada] smallint NULL,
  [DataHoraLimiteEntrega] varchar(12) NULL,
  [Para_DataHoraLimiteEntrega] smallint NULL,
  [QuantidadeGratuita] varchar(12) NULL,
  [Para_QuantidadeGratuita] smallint NULL,
  [QuantidadePorEmbalagem] varchar(12) NULL,
  [Para_QuantidadePorEmbalagem] smallint NULL,
  [TipoEmbalagem] varchar(3) NULL,
  [Para_TipoEmbalagem] smallint NULL,
  [PackSize] varchar(10) NULL,
  [Para_PackSize] smallint NULL,
  [Niveis] varchar(10) NULL,
  [Para_Niveis] smallint NULL,
  [Lastro] varchar(10) NULL,
  [Para_Lastro] smallint NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [EDI_ProdutosCliFor] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Produto] varchar(15) NULL,
  [Terceiro] varchar(10) NULL,
  [CliFor] varchar(1) NULL
)
CREATE TABLE [elsifcomnet_config] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Servidor] varchar(50) NULL,
  [Login] varchar(128) NULL,
  [Password] varchar(50) NULL
)
CREATE TABLE [Empregados] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [EstadoSolo] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Etiq] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [TabelaBase] varchar(50) NULL
)
CREATE TABLE [EtiqCampos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [PosX] varchar(50) NULL,
  [PosY] varchar(50) NULL
)
CREATE TABLE [ForLinEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumEnc] varchar(10) NULL,
  [CodProduto] varchar(15) NULL,
  [NumOrdem] varchar(15) NULL,
  [NumRegi] int NULL,
  [Quantidade] money NULL,
  [TipoMov] varchar(2) NULL
)
CREATE TABLE [ForMovEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumEnc] varchar(10) NULL,
  [Situacao] varchar(1) NULL
)
CREATE TABLE [Fornece] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(10) NULL,
  [ArreIvaGeral] varchar(50) NULL,
  [ArreIvaLin] varchar(50) NULL,
  [DecIvaGeral] varchar(50) NULL,
  [DecIvaLin] varchar(50) NULL,
  [Impostos] varchar(50) NULL,
  [Descricao] varchar(50) NULL,
  [Familia] varchar(3) NULL,
  [Grupo] varchar(3) NULL,
  [IvaCaixa] money NULL,
  [Situacao] varchar(1) NULL,
  [SubFamilia] varchar(3) NULL,
  [TipoFor] varchar(50) NULL,
  [Desconto1] money NULL,
  [Deferencia] varchar(20) NULL,
  [FormulaIva] varchar(50) NULL,
  [Contribuinte] varchar(15) NULL,
  [Desconto2] money NULL,
  [Morada] varchar(50) NULL,
  [Telefone] varchar(50) NULL,
  [Desconto3] money NULL,
  [Local] varchar(50) NULL,
  [Telemovel] varchar(50) NULL,
  [CodPost] varchar(20) NULL,
  [Fax] varchar(50) NULL,
  [Pais] varchar(5) NULL,
  [Email] varchar(50) NULL
)
CREATE TABLE [Freguesias] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Grupos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [HistoricoGuias] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Data] varchar(10) NULL,
  [Codigo] varchar(15) NULL,
  [NumOrdemGuias] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Estado] varchar(1) NULL,
  [AfectaCli] varchar(2) NULL,
  [AfectaFor] varchar(2) NULL,
  [AfectaStk] varchar(2) NULL,
  [Caixa] varchar(2) NULL,
  [Identifica] varchar(50) NULL,
  [Terceiro] varchar(10) NULL,
  [QuantNormal] money NULL,
  [Aplic] varchar(2) NULL,
  [Lote] varchar(20) NULL,
  [Estacao] varchar(1) NULL,
  [Sexo] varchar(1) NULL,
  [Referencia] varchar(20) NULL,
  [Modelo] varchar(10) NULL,
  [Cor] varchar(10) NULL,
  [Tamanho] varchar(5) NULL,
  [Comprimento] varchar(5) NULL
)
CREATE TABLE [HistoricoObs] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [HistReclamacao] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ObraReclama] varchar(10) NULL,
  [ObraSubs] varchar(10) NULL
)
CREATE TABLE [HistRendeiros] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [HistRendeirosDocs] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [HistRendeirosPalavraChave] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ImpDocImpostosMovProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(10) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [Identifica] varchar(40) NULL,
  [CodigoImposto] text NULL,
  [DescricaoImposto] text NULL,
  [ValorImposto] text NULL,
  [ValorIva] text NULL,
  [ValorImpostoIva] text NULL,
  [StringImprime] text NULL,
  [StringImprimeTal] text NULL,
  [UltValorComIva] text NULL
)
CREATE TABLE [ImpostosConfig] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL,
  [ID_EDI] varchar(50) NULL
)
CREATE TABLE [ImpostosMovProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Identifica] varchar(40) NULL,
  [MotivoIseIva] varchar(3) NULL,
  [Produto] varchar(15) NULL,
  [CliFor] varchar(1) NULL,
  [Terceiro] varchar(10) NULL,
  [Utilizador] varchar(3) NULL,
  [UltValorComIva] money NULL,
  [Processa] varchar(50) NULL,
  [Act_UPC] varchar(50) NULL,
  [CodigoImposto] text NULL,
  [DataSys] datetime NULL,
  [Estado] varchar(1) NULL,
  [Estado_DataSys] datetime NULL,
  [Estado_Motivo] varchar(50) NULL,
  [Estado_Utilizador] varchar(2) NULL,
  [Factor1] money NULL,
  [Factor2] money NULL,
  [Factor3] money NULL,
  [Imposto] money NULL,
  [Incidencia] money NULL,
  [TabIva] varchar(2) NULL,
  [TaxaIVA] money NULL,
  [ValorIva] money NULL,
  [ValorUnitario] money NULL
)
CREATE TABLE [ImpostosMovTerceiro] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [CliFor] varchar(1) NULL,
  [Terceiro] varchar(10) NULL,
  [TabIva1] varchar(3) NULL,
  [TabIva2] varchar(3) NULL,
  [TabIva3] varchar(3) NULL,
  [TabIva4] varchar(3) NULL,
  [TabIva5] varchar(3) NULL,
  [TabIva6] varchar(3) NULL,
  [CodigoImposto] varchar(20) NULL,
  [Incidencia] money NULL,
  [Imposto] money NULL,
  [TaxaIva1] money NULL,
  [TaxaIva2] money NULL,
  [TaxaIva3] money NULL,
  [TaxaIva4] money NULL,
  [TaxaIva5] money NULL,
  [TaxaIva6] money NULL,
  [IncidIVA1] money NULL,
  [IncidIVA2] money NULL,
  [IncidIVA3] money NULL,
  [IncidIVA4] money NULL,
  [IncidIVA5] money NULL,
  [IncidIVA6] money NULL,
  [ValIva1] money NULL,
  [ValIva2] money NULL,
  [ValIva3] money NULL,
  [ValIva4] money NULL,
  [ValIva5] money NULL,
  [ValIva6] money NULL,
  [ValorIva] money NULL,
  [DataSys] datetime NULL,
  [Utilizador] varchar(2) NULL,
  [Estado_DataSys] datetime NULL,
  [Estado_Utilizador] varchar(2) NULL,
  [Estado] varchar(1) NULL,
  [Estado_Motivo] varchar(50) NULL
)
CREATE TABLE [InfoVer] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [HID] varchar(50) NULL
)
CREATE TABLE [ItinerarioLeituras] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Utilizador] varchar(2) NULL,
  [Identificador] varchar(20) NULL,
  [Ordem] bigint NULL
)
CREATE TABLE [LinRec] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Num] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Terceiro] varchar(10) NULL,
  [CliFor] varchar(1) NULL,
  [TipoRec] varchar(3) NULL,
  [NumRec] varchar(8) NULL,
  [AnoRec] varchar(4) NULL,
  [Valor] money NULL,
  [datarec] varchar(10) NULL,
  [Deferencia] varchar(20) NULL,
  [DescontoPP] money NULL,
  [ObsGerais] text NULL,
  [Morada] varchar(50) NULL,
  [ValorIRS_Integra] money NULL,
  [Afecta] varchar(2) NULL,
  [Armazem] varchar(3) NULL,
  [Local] varchar(50) NULL,
  [Processado] varchar(1) NULL,
  [Utilizador] varchar(2) NULL,
  [NomeTerceiro] varchar(50) NULL,
  [CodPostal] varchar(10) NULL,
  [Contribuinte] varchar(15) NULL,
  [Pais] varchar(5) NULL
)
CREATE TABLE [Localizacao] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [LOG_ImpostosMovProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [CliFor] varchar(1) NULL,
  [Terceiro] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Identifica] varchar(50) NULL,
  [Imposto] money NULL,
  [ValorIva] money NULL,
  [TabIva] varchar(2) NULL,
  [Processa] varchar(50) NULL,
  [CodigoImposto] text NULL
)
CREATE TABLE [LOG_MovCliente] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(10) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [Saft_DataEnvio] varchar(20) NULL,
  [Saft_RetornoAT_Cod] smallint NULL,
  [Saft_RetornoAT_Desc] text NULL,
  [Estado] varchar(1) NULL,
  [Estado_DataSys] datetime NULL,
  [ATCUD] text NULL,
  [TotalDoc] money NULL,
  [TabIva1] varchar(2) NULL,
  [Saft_Envio] int NULL,
  [ValorIRS] money NULL,
  [TabIva2] varchar(2) NULL,
  [DataPrint] varchar(10) NULL,
  [TabIva3] varchar(2) NULL,
  [TotalDocPrint] money NULL,
  [TabIva4] varchar(2) NULL,
  [HashControl] smallint NULL,
  [TabIva5] varchar(2) NULL,
  [TabIva6] varchar(2) NULL,
  [TaxIva1] money NULL,
  [TaxIva2] money NULL,
  [TaxIva3] money NULL,
  [TaxIva4] money NULL,
  [TaxIva5] money NULL,
  [TaxIva6] money NULL,
  [TabIva1MotivoIse] varchar(60) NULL
)
CREATE TABLE [Log_MovEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ATCUD] text NULL
)
CREATE TABLE [Log_MovFornece] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Hash_Elsif] text NULL,
  [Tipo] varchar(10) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [TotalDoc] money NULL,
  [ValorIRS] money NULL,
  [DataPrint] varchar(10) NULL
)
CREATE TABLE [Log_MovProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Estado] varchar(1) NULL,
  [Estado_DataSys] datetime NULL,
  [Tipo] varchar(10) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL
)
CREATE TABLE [Modelos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [MovAluguerProdutos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumProcesso] varchar(10) NULL,
  [Movimento] varchar(2) NULL,
  [Polo] varchar(50) NULL,
  [Produto] varchar(15) NULL,
  [Estado] varchar(1) NULL
)
CREATE TABLE [MovBanco] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Banco] varchar(10) NULL,
  [Conta] varchar(20) NULL,
  [Data] varchar(10) NULL,
  [Afecta] varchar(2) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] int NULL,
  [TabIva1] varchar(3) NULL,
  [TabIva2] varchar(3) NULL,
  [TabIva3] varchar(3) NULL,
  [TabIva4] varchar(3) NULL,
  [TabIva5] varchar(3) NULL,
  [TabIva6] varchar(3) NULL,
  [TaxIva1] decimal(19,10) NULL,
  [TaxIva2] decimal(19,10) NULL,
  [TaxIva3] decimal(19,10) NULL,
  [TaxIva4] decimal(19,10) NULL,
  [TaxIva5] decimal(19,10) NULL,
  [TaxIva6] decimal(19,10) NULL,
  [ValIva1] money NULL,
  [ValIva2] money NULL,
  [ValIva3] money NULL,
  [ValIva4] money NULL,
  [ValIva5] money NULL,
  [ValIva6] money NULL,
  [Valor1] money NULL,
  [Valor2] money NULL,
  [Valor3] money NULL,
  [Valor4] money NULL,
  [Valor5] money NULL,
  [Valor6] money NULL,
  [Desconto1] money NULL,
  [Desconto2] money NULL,
  [Desconto3] money NULL,
  [Desconto4] money NULL,
  [Desconto5] money NULL,
  [Desconto6] money NULL,
  [Valor] money NULL,
  [Desconto] money NULL,
  [Iva] money NULL,
  [ValorTotal] money NULL,
  [Ordem] varchar(50) NULL,
  [localemissao] varchar(20) NULL,
  [Armazem] varchar(3) NULL,
  [confrec] varchar(1) NULL,
  [ObservaReconc] varchar(50) NULL,
  [DataReconciliacao] varchar(10) NULL,
  [valreconcilia] money NULL,
  [descontou] varchar(1) NULL,
  [DataVencimento] varchar(10) NULL,
  [PagaComo] varchar(20) NULL,
  [Observa] varchar(255) NULL,
  [Integrou] varchar(1) NULL,
  [Cambio] varchar(3) NULL,
  [ValCambio] varchar(20) NULL,
  [DataDesconto] varchar(10) NULL,
  [Caixa] varchar(10) NULL,
  [Automatico] varchar(10) NULL,
  [TotalExtracto] money NULL,
  [TipoOrigem] varchar(3) NULL,
  [NumeroOrigem] varchar(10) NULL,
  [AnoOrigem] varchar(4) NULL,
  [LancaReciboNoProcPreDatado] varchar(1) NULL,
  [CliFor] varchar(1) NULL,
  [Terceiro] varchar(10) NULL,
  [NumCheque] varchar(20) NULL,
  [Utilizador] varchar(20) NULL,
  [DataSys] datetime NULL,
  [DataSysNova] varchar(10) NULL,
  [Estado] varchar(1) NULL,
  [Estado_Motivo] varchar(50) NULL,
  [Estado_DataSys] datetime NULL,
  [Estado_Utilizador] varchar(20) NULL,
  [Identifica] varchar(50) NULL
)
CREATE TABLE [MovCaixa] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Caixa] varchar(2) NULL,
  [Data] varchar(10) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [PagaComo] varchar(1) NULL,
  [Cambio] varchar(1) NULL,
  [Observa] text NULL,
  [Valor1] money NULL,
  [Valor2] money NULL,
  [Valor3] money NULL,
  [Valor4] money NULL,
  [Valor5] money NULL,
  [Valor6] money NULL,
  [Desconto1] money NULL,
  [Desconto2] money NULL,
  [Desconto3] money NULL,
  [ValIva1] money NULL,
  [ValIva2] money NULL,
  [ValIva3] money NULL,
  [ValIva4] money NULL,
  [ValIva5] money NULL,
  [ValIva6] money NULL,
  [TaxIva1] money NULL,
  [TaxIva2] money NULL,
  [TaxIva3] money NULL,
  [TaxIva4] money NULL,
  [TaxIva5] money NULL,
  [TaxIva6] money NULL,
  [Afecta] varchar(2) NULL,
  [ValorTotal] money NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL,
  [Desconto4] money NULL,
  [Desconto5] money NULL,
  [Desconto6] money NULL,
  [TabIva1] varchar(2) NULL,
  [TabIva2] varchar(2) NULL,
  [TabIva3] varchar(2) NULL,
  [TabIva4] varchar(2) NULL,
  [TabIva5] varchar(2) NULL,
  [TabIva6] varchar(2) NULL,
  [ValCambio] money NULL,
  [NomeEntidade] varchar(50) NULL,
  [IvaIntra1] money NULL,
  [IvaIntra2] money NULL,
  [IvaIntra3] money NULL,
  [IvaIntra4] money NULL,
  [IvaIntra5] money NULL,
  [IvaIntra6] money NULL,
  [Hora] varchar(5) NULL,
  [HoraSys] varchar(8) NULL,
  [Estado_DataSys] datetime NULL,
  [Estado_Utilizador] varchar(2) NULL,
  [Estado] varchar(1) NULL,
  [Estado_Motivo] varchar(50) NULL,
  [Integrou] varchar(1) NULL,
  [IdentificaMovBanco] varchar(50) NULL
)
CREATE TABLE [MovCliente] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(10) NULL,
  [Descricao] varchar(50) NULL,
  [Morada] varchar(50) NULL,
  [Local] varchar(50) NULL,
  [CodPostal] varchar(10) NULL,
  [Deferencia] varchar(20) NULL,
  [Contribuinte] varchar(15) NULL,
  [Data] varchar(10) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Vendedor] varchar(2) NULL,
  [CondPag] smallint NULL,
  [DataVenc] varchar(10) NULL,
  [DescFinPer] money NULL,
  [DescFinVal] money NULL,
  [Valor] money NULL,
  [Iva] money NULL,
  [TotalDoc] money NULL,
  [SaldoDoc] money NULL,
  [Entregou] money NULL,
  [Afecta] varchar(2) NULL,
  [Modulo] varchar(2) NULL,
  [PagaComo] varchar(1) NULL,
  [Valor1] money NULL,
  [Valor2] money NULL,
  [Valor3] money NULL,
  [Valor4] money NULL,
  [Valor5] money NULL,
  [Valor6] money NULL,
  [Desconto1] money NULL,
  [Desconto2] money NULL,
  [Desconto3] money NULL,
  [Desconto4] money NULL,
  [Desconto5] money NULL,
  [Desconto6] money NULL,
  [ValIva1] money NULL,
  [ValIva2] money NULL,
  [ValIva3] money NULL,
  [ValIva4] money NULL,
  [ValIva5] money NULL,
  [ValIva6] money NULL,
  [TaxIva1] money NULL,
  [TaxIva2] money NULL,
  [TaxIva3] money NULL,
  [TaxIva4] money NULL,
  [TaxIva5] money NULL,
  [TaxIva6] money NULL,
  [TabIva1] varchar(2) NULL,
  [TabIva2] varchar(2) NULL,
  [TabIva3] varchar(2) NULL,
  [TabIva4] varchar(2) NULL,
  [TabIva5] varchar(2) NULL,
  [TabIva6] varchar(2) NULL,
  [ObservaExt] varchar(30) NULL,
  [Observa] text NULL,
  [Cambio] varchar(1) NULL,
  [ValCambio] money NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL,
  [Desconto] money NULL,
  [Carga] varchar(60) NULL,
  [Descarga] varchar(60) NULL,
  [Portes] money NULL,
  [DataVencComb] varchar(10) NULL,
  [ObsVencComb] text NULL,
  [Matricula] varchar(30) NULL,
  [IncidIRS] money NULL,
  [ValorIRS] money NULL,
  [Caixa] varchar(2) NULL,
  [IvaIntra1] money NULL,
  [IvaIntra2] money NULL,
  [IvaIntra3] money NULL,
  [IvaIntra4] money NULL,
  [IvaIntra5] money NULL,
  [IvaIntra6] money NULL,
  [CodigoMorada] varchar(3) NULL,
  [Expedicao] varchar(3) NULL,
  [Pais] varchar(5) NULL,
  [DescontoPP] money NULL,
  [DescontoFinanceiroPerc] money NULL,
  [DescontoFinanceiro] money NULL,
  [Hash] text NULL,
  [HashControl] smallint NULL,
  [NotaCertificacao] varchar(100) NULL,
  [VersaoApp] varchar(50) NULL,
  [Hash_Elsif] text NULL,
  [ValorVencComb] money NULL,
  [NumeroRecuperado] varchar(10) NULL,
  [SerieRecuperado] varchar(3) NULL,
  [CustomerID] varchar(10) NULL,
  [TabIva1MotivoIse] varchar(60) NULL,
  [TabIva2MotivoIse] varchar(60) NULL,
  [TabIva3MotivoIse] varchar(60) NULL,
  [TabIva4MotivoIse] varchar(60) NULL,
  [TabIva5MotivoIse] varchar(60) NULL,
  [TabIva6MotivoIse] varchar(60) NULL,
  [SujeitoPassivo] smallint NULL,
  [FormCaption] text NULL,
  [TipoRetencao] varchar(3) NULL,
  [MotivoRetencao] varchar(60) NULL,
  [Cae] varchar(5) NULL,
  [SAFT_IvaIseRegiao] varchar(5) NULL,
  [Estado_DataSys] datetime NULL,
  [Estado_Utilizador] varchar(2) NULL,
  [TipoMovClassifica] varchar(3) NULL,
  [Juro] money NULL,
  [DataJuro] varchar(10) NULL,
  [ImpSelo] money NULL,
  [NumDocAT] varchar(30) NULL,
  [QRCode] text NULL,
  [ATCUD] text NULL,
  [Registo] text NULL,
  [AT_Enviou] int NULL,
  [AT_RetError] int NULL,
  [AT_RetMsg] text NULL,
  [ATDocCodeID] text NULL,
  [Saft_Envio] int NULL,
  [Saft_RetornoAT_Cod] int NULL,
  [Saft_RetornoAT_Desc] text NULL,
  [Atribuicoes] text NULL,
  [CaeEmpresa] varchar(5) NULL,
  [Armazem] varchar(3) NULL,
  [ReferenciaMB] varchar(20) NULL,
  [Cobrador] varchar(2) NULL,
  [DataPrint] varchar(10) NULL,
  [TotalDocPrint] money NULL,
  [ObservaParaRecibo] text NULL,
  [Saft_DataEnvio] varchar(20) NULL,
  [Estado] varchar(1) NULL,
  [CtrlTFS] smallint NULL,
  [Estado_Motivo] varchar(50) NULL,
  [IvaCaixa_DataVenc] money NULL,
  [ModeloFact] varchar(50) NULL,
  [ModeloFactDocID] varchar(50) NULL,
  [SAFT_MovementComments] varchar(50) NULL,
  [SoParaAtrib] varchar(50) NULL,
  [ComissaoPer] money NULL,
  [ArredondaCli] varchar(50) NULL,
  [Integrou] varchar(1) NULL,
  [OutrosArm] varchar(50) NULL,
  [NumeroTransfAuto] varchar(8) NULL,
  [DocPublicidade] varchar(50) NULL,
  [DocAssinatura] varchar(50) NULL,
  [NumDocPsico] varchar(8) NULL,
  [ConfPassa] smallint NULL
)
CREATE TABLE [MovClienteGuias] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [TipoGuia] varchar(3) NULL,
  [NumGuia] varchar(8) NULL,
  [DataGuia] varchar(10) NULL,
  [Codigo] varchar(15) NULL,
  [NumOrdemGuias] varchar(8) NULL,
  [QuantNormal] money NULL
)
CREATE TABLE [MovConferencia] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [UtilizadorAutil] varchar(2) NULL,
  [PreFac_Tipo] varchar(3) NULL,
  [PreFac_Numero] varchar(8) NULL,
  [PreFac_Ano] varchar(4) NULL,
  [Estado] varchar(1) NULL,
  [DataAUtil] varchar(10) NULL,
  [ZonaSeparacao] varchar(50) NULL,
  [Neg_Tipo] varchar(50) NULL,
  [Pos_Tipo] varchar(50) NULL,
  [Neg_Numero] varchar(50) NULL,
  [Pos_Numero] varchar(50) NULL,
  [Neg_Ano] varchar(4) NULL,
  [Pos_Ano] varchar(4) NULL
)
CREATE TABLE [MovConferencia_Config] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [PreFac_Tipo] varchar(0) NULL
)
CREATE TABLE [MovEmbalagens] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumPalete] varchar(10) NULL,
  [NumEmbalagem] varchar(10) NULL,
  [PesoBruto] money NULL,
  [Embalagem] varchar(50) NULL,
  [PesoLiquido] money NULL,
  [Produto] varchar(15) NULL,
  [Tara] money NULL,
  [Lote] varchar(20) NULL,
  [OutUniCod] varchar(3) NULL,
  [Variedade] varchar(50) NULL,
  [Calibre] varchar(50) NULL,
  [Categoria] varchar(50) NULL,
  [OutUniQuant] money NULL,
  [Observa] text NULL
)
CREATE TABLE [MovEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Registo] text NULL,
  [Tecnico] varchar(5) NULL,
  [Estado] varchar(1) NULL,
  [Hash] text NULL,
  [VersaoApp] varchar(50) NULL,
  [ATCUD] text NULL
)
CREATE TABLE [MovEncLin] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [FIdentifica] varchar(50) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Estado] varchar(1) NULL,
  [Identifica] varchar(50) NULL,
  [Sinal] smallint NULL
)
CREATE TABLE [MovFornece] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [NumeroFOR] varchar(10) NULL,
  [DataFor] varchar(10) NULL,
  [Data] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [Hash] text NULL,
  [NumDocAT] varchar(30) NULL,
  [DataPrint] varchar(10) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [MovForneceGuias] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [TipoGuia] varchar(3) NULL,
  [NumGuia] varchar(8) NULL,
  [DataGuia] varchar(10) NULL,
  [Codigo] varchar(15) NULL,
  [NumOrdemGuias] varchar(8) NULL,
  [QuantNormal] money NULL
)
CREATE TABLE [MovLeituras] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [MovLeiturasREC] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Data] varchar(10) NULL,
  [Cliente] varchar(10) NULL,
  [Identificador] varchar(20) NULL,
  [Quantidade] money NULL,
  [Origem] int NULL,
  [Integrado] int NULL,
  [Utilizador] varchar(2) NULL
)
CREATE TABLE [MovNotasServ] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(10) NULL,
  [NumNotaServico] varchar(10) NULL,
  [NumObra] varchar(10) NULL,
  [FOB_Tipo] varchar(3) NULL,
  [FOB_Numero] varchar(8) NULL,
  [FOB_Ano] varchar(4) NULL,
  [Data] varchar(10) NULL,
  [Observacao] text NULL,
  [Assinatura] image NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [MovNotasServ_Fotos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumNotaServico] varchar(10) NULL,
  [NumObra] varchar(10) NULL,
  [Imagem] image NULL,
  [Observacao] text NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [MovNotasServ_Lin] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumNotaServico] varchar(10) NULL,
  [NumObra] varchar(10) NULL,
  [Vendedor] varchar(2) NULL,
  [Acao] varchar(3) NULL,
  [Data] varchar(10) NULL,
  [HoraIni] varchar(5) NULL,
  [HoraFim] varchar(5) NULL,
  [HoraTotal] money NULL,
  [HoraProduto] varchar(15) NULL,
  [HoraIntegraNaObra] smallint NULL,
  [HoraIdentificaMovObra] varchar(50) NULL,
  [KmViatura] varchar(50) NULL,
  [KmIni] int NULL,
  [KmFim] int NULL,
  [KmTotal] int NULL,
  [KmProduto] varchar(15) NULL,
  [KmIntegraNaObra] smallint NULL,
  [KmIdentificaMovObra] varchar(50) NULL,
  [IniLati] varchar(20) NULL,
  [IniLong] varchar(20) NULL,
  [FimLati] varchar(20) NULL,
  [FimLong] varchar(20) NULL,
  [Utilizador] varchar(20) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [MovNotasServ_Maq] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumNotaServico] varchar(10) NULL,
  [NumObra] varchar(10) NULL,
  [Codigo] varchar(12) NULL,
  [Descricao] varchar(50) NULL,
  [Marca] varchar(50) NULL,
  [Modelo] varchar(50) NULL,
  [Motor] varchar(20) NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [movObra] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [DescProduto] varchar(50) NULL,
  [Armazem] varchar(3) NULL,
  [Data] varchar(10) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Quantidade] money NULL,
  [Preco] money NULL,
  [Desc1] money NULL,
  [ValorDesc1] money NULL,
  [Desc2] money NULL,
  [ValorDesc2] money NULL,
  [Desc3] money NULL,
  [ValorDesc3] money NULL,
  [IvaTab] varchar(2) NULL,
  [IvaTaxa] money NULL,
  [ValorIva] money NULL,
  [Observa] text NULL,
  [Imprimir] smallint NULL,
  [ProdutoServico] smallint NULL,
  [ProdutoReq] smallint NULL,
  [ObsReq] varchar(50) NULL,
  [Estacao] varchar(1) NULL,
  [Sexo] varchar(1) NULL,
  [Referencia] varchar(20) NULL,
  [Modelo] varchar(10) NULL,
  [Cor] varchar(10) NULL,
  [Tamanho] varchar(5) NULL,
  [Comprimento] varchar(5) NULL,
  [Fornecedor] varchar(10) NULL,
  [PrecoMCusto] money NULL,
  [ultprecoCusto] money NULL,
  [Utilizador] varchar(2) NULL,
  [HorarioEmp] varchar(11) NULL,
  [TaxaIRS] money NULL,
  [IncidIRS] money NULL,
  [ValorIRS] money NULL,
  [Fase] varchar(4) NULL,
  [Auto] varchar(4) NULL,
  [PrecoMonta] money NULL,
  [AutoFechado] smallint NULL,
  [Vendedor] varchar(2) NULL,
  [Identifica] varchar(50) NULL,
  [Lote] varchar(20) NULL,
  [DataValidade] varchar(10) NULL,
  [DataFabrico] varchar(10) NULL,
  [NumGuiaTransp] varchar(10) NULL,
  [Seccao] varchar(4) NULL,
  [TrabalhoRealizar] varchar(10) NULL,
  [Sinal] smallint NULL,
  [WUsados] varchar(1) NULL,
  [GarantiaFornecedorOK] smallint NULL,
  [Armazem_PMCusto] money NULL,
  [Armazem_UPCompra] money NULL,
  [Armazem_UPCusto] money NULL,
  [GuiaRef] varchar(20) NULL,
  [ObservaFC] text NULL,
  [NumNotaServico] varchar(10) NULL,
  [Extra] varchar(50) NULL,
  [ValorIliq] money NULL,
  [PrecoAplicado] money NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [movobra_Copia] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL
)
CREATE TABLE [MovObra_Impressao] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL
)
CREATE TABLE [MovObraHorario] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL
)
CREATE TABLE [MovObraProvisao] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [PrecoMonta] money NULL,
  [Preco] money NULL,
  [IvaTab] varchar(2) NULL,
  [ValorIva] money NULL,
  [IvaTaxa] money NULL
)
CREATE TABLE [MovOcorrencias] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [LastEquipamento] varchar(30) NULL,
  [Intervencao] varchar(5) NULL,
  [Tecnico] varchar(5) NULL,
  [Cliente] varchar(10) NULL,
  [Contactos] varchar(50) NULL,
  [DataConclusao] varchar(10) NULL,
  [DataRegisto] varchar(10) NULL,
  [HoraRegisto] varchar(8) NULL,
  [NumContrato] varchar(10) NULL,
  [NumProcesso] varchar(10) NULL,
  [Observacao] text NULL,
  [Ocorrencia] varchar(50) NULL,
  [Polo] varchar(50) NULL,
  [Responsavel] varchar(4) NULL,
  [DataSaidaTecPolo] varchar(10) NULL,
  [HoraSaidaTecPolo] varchar(8) NULL,
  [DataChegadaTecCli] varchar(10) NULL,
  [HoraChegadaTecCli] varchar(8) NULL,
  [DataSaidaTecCli] varchar(10) NULL,
  [HoraSaidaTecCli] varchar(8) NULL,
  [HoraConclusao] varchar(8) NULL
)
CREATE TABLE [MovOcorrenciasGTR] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Data] varchar(10) NULL,
  [Numero] varchar(8) NULL,
  [NumProcesso] varchar(10) NULL,
  [Tipo] varchar(3) NULL
)
CREATE TABLE [MovOrcamentoProdutos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Produto] varchar(15) NULL,
  [NumeroDoc] varchar(8) NULL,
  [AnoDoc] varchar(4) NULL,
  [Quantidade] money NULL,
  [Preco] money NULL,
  [Desconto1] money NULL,
  [CtrlQty] varchar(50) NULL,
  [Desconto2] money NULL,
  [Desconto3] money NULL
)
CREATE TABLE [MovPaletes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [NumPalete] varchar(10) NULL,
  [Estado] varchar(1) NULL
)
CREATE TABLE [MovProcessos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [Numero] varchar(10) NULL,
  [Data] varchar(10) NULL,
  [OrigemData] varchar(10) NULL,
  [OrigemNumero] varchar(20) NULL,
  [CustomerID] varchar(30) NULL,
  [Entidade] varchar(10) NULL,
  [Descricao] varchar(50) NULL,
  [Morada] varchar(50) NULL,
  [Localidade] varchar(50) NULL,
  [CodPostal] varchar(10) NULL,
  [Pais] varchar(5) NULL,
  [Deferencia] varchar(20) NULL,
  [Contribuinte] varchar(30) NULL,
  [Valor] money NULL,
  [Iva] money NULL,
  [Desconto] money NULL,
  [IncidIRS] money NULL,
  [ValorIRS] money NULL,
  [TotalDoc] money NULL,
  [Valor1] money NULL,
  [Valor2] money NULL,
  [Valor3] money NULL,
  [Valor4] money NULL,
  [Desconto1] money NULL,
  [Desconto2] money NULL,
  [Desconto3] money NULL,
  [Desconto4] money NULL,
  [ValIva1] money NULL,
  [ValIva2] money NULL,
  [ValIva3] money NULL,
  [ValIva4] money NULL,
  [TaxIva1] money NULL,
  [TaxIva2] money NULL,
  [TaxIva3] money NULL,
  [TaxIva4] money NULL,
  [TabIva1] varchar(2) NULL,
  [TabIva2] varchar(2) NULL,
  [TabIva3] varchar(2) NULL,
  [TabIva4] varchar(2) NULL,
  [TabIva1MotivoIse] varchar(3) NULL,
  [TabIva2MotivoIse] varchar(3) NULL,
  [TabIva3MotivoIse] varchar(3) NULL,
  [TabIva4MotivoIse] varchar(3) NULL,
  [Observa] text NULL,
  [ObservaExt] varchar(30) NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL,
  [Armazem] varchar(3) NULL,
  [Hash] text NULL,
  [HashControl] smallint NULL,
  [NotaCertificacao] varchar(110) NULL,
  [VersaoApp] varchar(50) NULL,
  [Hash_Elsif] text NULL,
  [SujeitoPassivo] smallint NULL,
  [TipoRetencao] varchar(3) NULL,
  [MotivoRetencao] varchar(60) NULL,
  [CaeEmpresa] varchar(5) NULL,
  [CtrlTFS] smallint NULL,
  [Estado] varchar(1) NULL,
  [Estado_DataSys] datetime NULL,
  [Estado_Motivo] varchar(50) NULL,
  [Estado_Utilizador] varchar(2) NULL,
  [Vendedor] varchar(2) NULL,
  [Adjudicado] smallint NULL,
  [OrigemAuto] varchar(4) NULL,
  [TipoMovClassifica] varchar(10) NULL,
  [QRCode] text NULL,
  [NumDocAT] varchar(30) NULL,
  [ATCUD] text NULL,
  [Valor5] money NULL,
  [Valor6] money NULL,
  [Desconto5] money NULL,
  [Desconto6] money NULL,
  [ValIva5] money NULL,
  [ValIva6] money NULL,
  [TaxIva5] money NULL,
  [TaxIva6] money NULL,
  [TabIva5] varchar(2) NULL,
  [TabIva6] varchar(2) NULL,
  [TabIva5MotivoIse] varchar(3) NULL,
  [TabIva6MotivoIse] varchar(3) NULL
)
CREATE TABLE [MovProcessosImpostos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(10) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [Identifica] varchar(50) NULL,
  [CodigoImposto] varchar(10) NULL,
  [ValorUnitario] money NULL,
  [Imposto] money NULL,
  [UltValorComIva] money NULL,
  [ValorIva] money NULL,
  [TaxaIVA] money NULL,
  [TabIva] varchar(2) NULL,
  [MotivoIseIva] varchar(3) NULL
)
CREATE TABLE [MovProcessosLinhas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(10) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [Identifica] varchar(50) NULL,
  [Produto] varchar(15) NULL,
  [Descricao] varchar(50) NULL,
  [Unidade] varchar(3) NULL,
  [ObsLinha] text NULL,
  [Preco] money NULL,
  [Quantidade] money NULL,
  [ValorIliquido] money NULL,
  [ValorDesconto] money NULL,
  [ValorIva] money NULL,
  [TabIva] varchar(10) NULL,
  [TaxaIVA] money NULL,
  [DescontoPer1] money NULL,
  [DescontoPer2] money NULL,
  [DescontoPer3] money NULL,
  [ValDesconto1] money NULL,
  [ValDesconto2] money NULL,
  [ValDesconto3] money NULL,
  [TaxaIRS] money NULL,
  [IncidIRS] money NULL,
  [ValorIRS] money NULL,
  [OrigemData] varchar(10) NULL,
  [OrigemSeccao] varchar(4) NULL,
  [ImpostoSujeitoIVA] money NULL,
  [ImpostoNaoSujeitoIVA] money NULL,
  [Referencias] text NULL,
  [ImpostoIVA] money NULL,
  [CampoAuxiliar1] text NULL,
  [CampoAuxiliar2] text NULL,
  [CampoAuxiliar3] text NULL,
  [GuiaRef] varchar(20) NULL,
  [Utilizador] varchar(2) NULL,
  [Imagem] image NULL
)
CREATE TABLE [MovProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Data] varchar(10) NULL,
  [Preco] money NULL,
  [QuantNormal] money NULL,
  [IvaTabela] varchar(2) NULL,
  [IvaTaxa] money NULL,
  [ValorIva] money NULL,
  [DescontoPer1] money NULL,
  [DescontoPer2] money NULL,
  [DescontoPer3] money NULL,
  [DescontoPerGeral] money NULL,
  [ValDescontoGeral] money NULL,
  [ValDesconto1] money NULL,
  [ValDesconto2] money NULL,
  [ValDesconto3] money NULL,
  [TotalDesconto] money NULL,
  [ValDespesa] money NULL,
  [DespesaPer] money NULL,
  [PVPAplicado] varchar(1) NULL,
  [PrecoAplicado] money NULL,
  [PMCusto] money NULL,
  [UPCompra] money NULL,
  [UPCusto] money NULL,
  [Portes] money NULL,
  [Terceiro] varchar(10) NULL,
  [CliFor] varchar(1) NULL,
  [Unidade] varchar(3) NULL,
  [Vendedor] varchar(2) NULL,
  [AfectaCli] varchar(2) NULL,
  [AfectaFor] varchar(2) NULL,
  [AfectaStk] varchar(2) NULL,
  [Caixa] varchar(2) NULL,
  [Aplic] varchar(2) NULL,
  [TipoGuia] varchar(3) NULL,
  [NumGuia] varchar(8) NULL,
  [DataGuia] varchar(10) NULL,
  [ObsLinha] text NULL,
  [Fechado] varchar(1) NULL,
  [ProdDiversos] varchar(1) NULL,
  [Localizacao] varchar(5) NULL,
  [Cambio] varchar(1) NULL,
  [ValCambio] money NULL,
  [Sinal] smallint NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL,
  [NumOrdemGuias] varchar(8) NULL,
  [QtyBase] money NULL,
  [ValorIliq] money NULL,
  [TaxaIRS] money NULL,
  [IncidIRS] money NULL,
  [ValorIRS] money NULL,
  [SelecFecha] smallint NULL,
  [Identifica] varchar(50) NULL,
  [CalculoFacturaDesconto] money NULL,
  [Promocao] varchar(2) NULL,
  [IvaCustos_Taxa] money NULL,
  [IvaCustos_Valor] money NULL,
  [IdentificaRelacionado] varchar(40) NULL,
  [Hora] varchar(8) NULL,
  [ChaveDevolucao] varchar(20) NULL,
  [RestDataPedido] varchar(10) NULL,
  [Estado_Utilizador] varchar(2) NULL,
  [Ref0] varchar(30) NULL,
  [Ref1] varchar(30) NULL,
  [IdentificaProPrinc] varchar(50) NULL,
  [LancadoObs] smallint NULL,
  [RefDtValidade] varchar(10) NULL,
  [CodigoBarras] varchar(40) NULL,
  [MC_Arm_Perc] money NULL,
  [MC_Arm_Valor] money NULL,
  [MC_Farm_Perc] money NULL,
  [MC_Farm_Valor] money NULL,
  [MC_Farm_Fee] money NULL,
  [MC_Farm_INF] money NULL,
  [MC_ValorMargem] money NULL,
  [MC_PrecoBase] money NULL,
  [Armazem_UPCompra] money NULL,
  [Armazem_UPCusto] money NULL,
  [Armazem_PMCusto] money NULL,
  [Lote] varchar(20) NULL,
  [Armazem] varchar(3) NULL,
  [Estado] varchar(1) NULL,
  [Estado_DataSys] datetime NULL,
  [GuiaRef] varchar(20) NULL,
  [MC_PVPMax] money NULL,
  [MC_PVA] money NULL,
  [Fornece] varchar(10) NULL,
  [DataValidade] varchar(10) NULL,
  [DataFabrico] varchar(10) NULL,
  [DataDisposicao] varchar(10) NULL,
  [EntradaSaida] varchar(50) NULL,
  [Estado_Motivo] varchar(50) NULL,
  [FitoFarmaceutico_Aplicador] varchar(50) NULL,
  [HoraPontos] varchar(8) NULL,
  [IDEnc] varchar(50) NULL,
  [IDLinhaEnc] varchar(50) NULL,
  [NumPontosTroca] varchar(8) NULL,
  [OutUniCod] varchar(3) NULL,
  [OutUniQuant] money NULL,
  [RestHoraPedido] varchar(50) NULL,
  [RestNumeroPedido] varchar(50) NULL,
  [Comprimento] varchar(5) NULL,
  [Cor] varchar(10) NULL,
  [Estacao] varchar(1) NULL,
  [Modelo] varchar(10) NULL,
  [Referencia] varchar(20) NULL,
  [Sexo] varchar(1) NULL,
  [Tamanho] varchar(5) NULL,
  [UPCustoFicha] money NULL,
  [NumEncomenda] varchar(8) NULL,
  [Chave] varchar(100) NULL,
  [ConfPassa] smallint NULL,
  [Ordem_EDI] smallint NULL,
  [Bonus] varchar(50) NULL,
  [MC_Port1041] money NULL,
  [WManut] varchar(50) NULL,
  [MC_Escalao] varchar(2) NULL,
  [IGIF_Produto] varchar(50) NULL,
  [MC_PVP] money NULL,
  [IGIF_NumContrato] varchar(50) NULL
)
CREATE TABLE [MovProduto_Hash] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [MovProduto_Ligacoes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Destino_Identifica] varchar(50) NULL,
  [Origem_Identifica] varchar(50) NULL
)
CREATE TABLE [MovProdutoAlteraPmc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Produto] varchar(15) NULL,
  [Data] varchar(10) NULL,
  [IdentificaMp] varchar(40) NULL
)
CREATE TABLE [MovProdutoOutrosDados] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [IdentificaMp] varchar(40) NULL,
  [SAFT_SerialNumber] varchar(50) NULL,
  [SAFT_ArcNo] text NULL,
  [Utilizador] varchar(2) NULL,
  [UDI] varchar(50) NULL,
  [SAFT_Reason] varchar(50) NULL,
  [DataSys] datetime NULL,
  [DaaDic] varchar(50) NULL,
  [Departamento] varchar(20) NULL,
  [Meio] varchar(50) NULL,
  [Programa] varchar(50) NULL
)
CREATE TABLE [MovRelogioPonto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Obra] varchar(10) NULL
)
CREATE TABLE [MovRelogioPontoNotas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Obra] varchar(10) NULL
)
CREATE TABLE [MovTrocas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Terceiro] varchar(10) NULL,
  [Codigo] varchar(15) NULL,
  [Data] varchar(10) NULL,
  [Armazem] varchar(3) NULL,
  [Localizacao] varchar(5) NULL,
  [Lote] varchar(20) NULL,
  [Utilizador] varchar(2) NULL,
  [QuantNormal] decimal(19,10) NULL,
  [ValDesconto1] decimal(19,10) NULL,
  [ValDesconto2] decimal(19,10) NULL,
  [ValDesconto3] decimal(19,10) NULL,
  [TotalDesconto] decimal(19,10) NULL,
  [ValorIva] decimal(19,10) NULL,
  [Fornece] varchar(10) NULL,
  [Descricao] varchar(50) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Preco] money NULL,
  [IvaTabela] varchar(2) NULL,
  [IvaTaxa] money NULL,
  [DescontoPer1] money NULL,
  [DescontoPer2] money NULL,
  [DescontoPer3] money NULL,
  [DescontoPerGeral] money NULL,
  [ValDescontoGeral] money NULL,
  [PMCusto] money NULL,
  [UPCompra] money NULL,
  [UPCusto] money NULL,
  [CliFor] varchar(1) NULL,
  [Unidade] varchar(3) NULL,
  [AfectaStk] varchar(2) NULL,
  [Estacao] varchar(1) NULL,
  [Sexo] varchar(1) NULL,
  [Referencia] varchar(20) NULL,
  [Modelo] varchar(10) NULL,
  [Cor] varchar(10) NULL,
  [Tamanho] varchar(5) NULL,
  [Comprimento] varchar(5) NULL,
  [ObsLinha] text NULL,
  [Chave] varchar(62) NULL,
  [Fechado] varchar(1) NULL,
  [DataSys] datetime NULL,
  [DataValidade] varchar(10) NULL,
  [DataFabrico] varchar(10) NULL,
  [Processo] smallint NULL,
  [ChaveLiga] varchar(100) NULL,
  [TipoDoc] varchar(3) NULL,
  [NumDoc] varchar(8) NULL,
  [DataDoc] varchar(10) NULL,
  [TotalIliq] money NULL,
  [TotalDesc] money NULL,
  [TotalIVA] money NULL,
  [TotalDoc] money NULL,
  [TabIvaDoc] varchar(2) NULL,
  [NumDocFor] varchar(8) NULL,
  [DataDocFor] varchar(10) NULL,
  [ObsGerais] text NULL,
  [TipoCli] varchar(3) NULL,
  [NumCli] varchar(8) NULL,
  [AnoCli] varchar(4) NULL,
  [NumDocCliente_DEV] varchar(8) NULL,
  [ChaveLiga_ID] varchar(50) NULL,
  [DescP1_Vendas] money NULL,
  [DescP2_Vendas] money NULL,
  [DescP3_Vendas] money NULL,
  [QuantidadeAceite] money NULL,
  [PrecoVenda] money NULL,
  [LocalCarga] varchar(60) NULL,
  [LocalDescarga] varchar(60) NULL,
  [PrecoVendaCaixa] money NULL,
  [Imprimir] varchar(1) NULL,
  [CLI_AfectaStk] varchar(2) NULL,
  [CLI_Tipo] varchar(3) NULL,
  [Cli_Numero] varchar(8) NULL,
  [CLI_Data] varchar(10) NULL,
  [DevNaoAceite] varchar(1) NULL,
  [DevNaoAceiteMotivo] varchar(4) NULL,
  [TrataCli_TipoTrata] varchar(20) NULL,
  [TrataCli_Processado] varchar(1) NULL,
  [TrataCli_Tipo] varchar(3) NULL,
  [TrataCli_Numero] varchar(8) NULL,
  [TrataCli_Data] varchar(10) NULL,
  [TrataCli_Produto] varchar(15) NULL,
  [TrataCli_Armazem] varchar(3) NULL,
  [TrataCli_Localizacao] varchar(5) NULL,
  [TrataCli_Lote] varchar(20) NULL,
  [TrataCli_TabIva] varchar(2) NULL,
  [TrataCli_Quant] money NULL,
  [TrataCli_Preco] money NULL,
  [TrataCli_Desc1] money NULL,
  [TrataCli_Desc2] money NULL,
  [TrataCli_Desc3] money NULL,
  [TrataCli_ObsLinha] varchar(200) NULL,
  [Cliente] varchar(10) NULL,
  [FMC_Arm_Perc] money NULL,
  [FMC_Arm_Valor] money NULL,
  [FMC_Farm_Perc] money NULL,
  [FMC_Farm_Valor] money NULL,
  [FMC_Farm_Fee] money NULL,
  [FMC_Farm_INF] money NULL,
  [FMC_PrecoBase] money NULL,
  [FMC_ValorMargem] money NULL,
  [FMC_Escalao] varchar(2) NULL,
  [FMC_PVP] money NULL,
  [FMC_Port1041] money NULL,
  [FMC_PVPMax] money NULL,
  [FMC_PVA] money NULL,
  [FMC_IvaTaxaCompra] money NULL,
  [CMC_Arm_Perc] money NULL,
  [CMC_Arm_Valor] money NULL,
  [CMC_Farm_Perc] money NULL,
  [CMC_Farm_Valor] money NULL,
  [CMC_Farm_Fee] money NULL,
  [CMC_Farm_INF] money NULL,
  [CMC_PrecoBase] money NULL,
  [CMC_ValorMargem] money NULL,
  [CMC_Escalao] varchar(2) NULL,
  [CMC_PVP] money NULL,
  [CMC_Port1041] money NULL,
  [CMC_PVPMax] money NULL,
  [CMC_PVA] money NULL,
  [CMC_IvaTaxaCompra] money NULL,
  [TrataCli_CMC_Arm_Perc] money NULL,
  [TrataCli_CMC_Arm_Valor] money NULL,
  [TrataCli_CMC_Farm_Perc] money NULL,
  [TrataCli_CMC_Farm_Valor] money NULL,
  [TrataCli_CMC_Farm_Fee] money NULL,
  [TrataCli_CMC_Farm_INF] money NULL,
  [TrataCli_CMC_PrecoBase] money NULL,
  [TrataCli_CMC_ValorMargem] money NULL,
  [TrataCli_CMC_Escalao] varchar(2) NULL,
  [TrataCli_CMC_PVP] money NULL,
  [TrataCli_CMC_Port1041] money NULL,
  [TrataCli_CMC_PVPMax] money NULL,
  [TrataCli_CMC_PVA] money NULL,
  [TrataCli_CMC_IvaTaxaCompra] money NULL,
  [GuiaTipo] varchar(3) NULL,
  [GuiaNumero] varchar(8) NULL,
  [GuiaData] varchar(10) NULL,
  [VersaoApp] varchar(50) NULL,
  [IdentificaMp] varchar(50) NULL,
  [identificaMP_CLI] varchar(50) NULL
)
CREATE TABLE [MVO_Config] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ServidorPedidos] varchar(50) NULL,
  [PreVerificacao] money NULL,
  [ServidorPedidosPorta] varchar(50) NULL
)
CREATE TABLE [MVO_Movimentos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [IdentificaGrupo] varchar(40) NULL,
  [Web_Estado] int NULL,
  [ProdutoWelraNor] varchar(15) NULL,
  [Lote] varchar(20) NULL,
  [NumeroSerie] varchar(20) NULL,
  [Identifica] varchar(40) NULL,
  [IdentificaRelacionado] varchar(40) NULL,
  [Acao] varchar(5) NULL,
  [TipoCodigo] varchar(5) NULL,
  [Produto] varchar(15) NULL,
  [DataValidade] varchar(10) NULL,
  [NumeroNacional] varchar(10) NULL,
  [Utilizador] varchar(2) NULL,
  [Ret_Estado] varchar(20) NULL,
  [Ret_EstadoRazao] text NULL,
  [Ret_Identifica] varchar(20) NULL,
  [Afecta] varchar(2) NULL,
  [Identifica_Delete] varchar(40) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Modulo] varchar(3) NULL,
  [Ret_BodyEstado] varchar(20) NULL,
  [Ret_BodyRazao] text NULL,
  [Envio_Acao] text NULL,
  [DataSys] datetime NULL,
  [PodeDevolver] varchar(50) NULL
)
CREATE TABLE [MVO_TabFornecePro] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Fornecedor] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Grupo] varchar(3) NULL,
  [Familia] varchar(3) NULL,
  [SubFamilia] varchar(3) NULL
)
CREATE TABLE [Nomenclatura] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ProdutoAcabado] varchar(20) NULL
)
CREATE TABLE [Obras] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL,
  [TipoPrevisto] varchar(3) NULL,
  [Descricao] varchar(50) NULL,
  [Cliente] varchar(10) NULL,
  [DesCliente] varchar(50) NULL,
  [Proprietario] varchar(10) NULL,
  [DataInicio] varchar(10) NULL,
  [HoraInicio] varchar(5) NULL,
  [DataPrevista] varchar(10) NULL,
  [HoraPrevista] varchar(5) NULL,
  [Observa] text NULL,
  [Maquina] varchar(12) NULL,
  [MaquinaAno] varchar(4) NULL,
  [Vendedor] varchar(2) NULL,
  [TipoObra] varchar(2) NULL,
  [AguardarRequisicao] int NULL,
  [NumRequisicao] varchar(50) NULL,
  [Estado] varchar(2) NULL,
  [Responsavel] varchar(4) NULL,
  [ValorDebitado] money NULL,
  [FranquiaTipo] varchar(3) NULL,
  [FranquiaNumero] varchar(8) NULL,
  [FranquiaData] varchar(10) NULL,
  [DataFim] varchar(10) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [TipoLista] varchar(3) NULL,
  [NumeroLista] varchar(8) NULL,
  [DataLista] varchar(10) NULL,
  [FacPeloOrcamento] varchar(1) NULL,
  [UtilizadorCriacao] varchar(2) NULL,
  [PasswordRP] text NULL,
  [Serie] varchar(1) NULL,
  [ClienteTransp] varchar(10) NULL,
  [Orcamentado] money NULL,
  [Material] money NULL,
  [Servico] money NULL,
  [Revisao] money NULL,
  [UnidadeFase] money NULL,
  [Franquia] money NULL,
  [NumeroDocOrcamento] varchar(8) NULL,
  [AnoDocOrcamento] varchar(4) NULL,
  [Cambio] varchar(1) NULL,
  [ContaRazaoAnalitica] varchar(2) NULL,
  [CCusto] varchar(3) NULL,
  [PocSnc] varchar(3) NULL,
  [ObraTotalmenteExecutada] varchar(1) NULL,
  [CriadapeloRP] smallint NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [Obras_OutrosDados] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL
)
CREATE TABLE [ObrasDocumentos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL
)
CREATE TABLE [ObrasProdutosAcabados] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL,
  [ProdutoAcabado] varchar(20) NULL,
  [Quantidade] money NULL
)
CREATE TABLE [ObrasTrabalhosRealizar] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL
)
CREATE TABLE [ObrForLinEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumEnc] varchar(10) NULL
)
CREATE TABLE [ObrForMovEnc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumObra] varchar(10) NULL,
  [NumEnc] varchar(10) NULL
)
CREATE TABLE [OutUnidades] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [OutUnidadesConverte] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [PagaComo] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(1) NULL,
  [Reembolso] varchar(50) NULL
)
CREATE TABLE [PalavraChave] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ParamGeral] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ActivaHashAntes2011] varchar(50) NULL,
  [AnoCalculo] varchar(50) NULL,
  [CambioDef] money NULL,
  [Carga_ArmazemDescricao] varchar(50) NULL,
  [Carga_Localizacao] varchar(30) NULL,
  [CasaDec] smallint NULL,
  [CasaDecPreco] smallint NULL,
  [Clientes_] varchar(20) NULL,
  [CodPostEmpresa] varchar(20) NULL,
  [ContribuinteEmpresa] varchar(50) NULL,
  [DistritoEmpresa] varchar(50) NULL,
  [LocalidadeEmpresa] varchar(100) NULL,
  [MoradaEmpresa] varchar(100) NULL,
  [NomeEmpresa] varchar(100) NULL,
  [PaisEmpresa] varchar(50) NULL,
  [PoliciaEmpresa] varchar(50) NULL,
  [ProdDiversos] varchar(1) NULL,
  [ProdDiversos2] varchar(50) NULL,
  [ProdDiversos3] varchar(50) NULL,
  [ProdDiversos4] varchar(50) NULL,
  [ProdDiversos5] varchar(50) NULL,
  [ProdDiversos6] varchar(50) NULL,
  [ProdDiversos7] varchar(50) NULL,
  [ProdDiversos8] varchar(50) NULL,
  [RuaEmpresa] varchar(50) NULL,
  [SAFT_IvaIseRegiao] varchar(5) NULL,
  [Transp_DesactivaEnvioTempoReal] varchar(50) NULL,
  [Transp_ModoReporte] varchar(50) NULL,
  [Transp_WebPassword] varchar(50) NULL,
  [Transp_WebSubUtilizador] varchar(50) NULL,
  [Transp_WebTimeout] varchar(50) NULL,
  [ZerarClientes] varchar(50) NULL,
  [ActualizaUPC] varchar(50) NULL,
  [Ano] varchar(4) NULL,
  [AplicaControloMVO] varchar(50) NULL,
  [AplicaControloMVOTodosMov] varchar(50) NULL,
  [BanArre] varchar(50) NULL,
  [BanDec] varchar(50) NULL,
  [CasaDecQuant] smallint NULL,
  [CliDiversos] varchar(50) NULL,
  [ControlaANo] varchar(4) NULL,
  [ControlaMes] varchar(50) NULL,
  [ControlaProdutoFornecedor] varchar(50) NULL,
  [ControlaQuant] varchar(50) NULL,
  [controlaQuant_Diversos] varchar(50) NULL,
  [controlaQuant_Portes] varchar(50) NULL,
  [controlaQuant_Servicos] varchar(50) NULL,
  [ControlEspecifico] varchar(50) NULL,
  [ControlOficial] varchar(50) NULL,
  [Corte1] varchar(50) NULL,
  [Corte2] varchar(50) NULL,
  [Divisao] varchar(50) NULL,
  [FornDiversos] varchar(50) NULL,
  [InibirLotesMeses] varchar(50) NULL,
  [Mes] varchar(50) NULL,
  [NomeComprimento] varchar(100) NULL,
  [NomeCor] varchar(100) NULL,
  [NomeEstacao] varchar(100) NULL,
  [NomeModelo] varchar(100) NULL,
  [NomeReferencia] varchar(100) NULL,
  [NomeSexo] varchar(100) NULL,
  [NomeTamanho] varchar(100) NULL,
  [Prefixo1Preco] money NULL,
  [Prefixo1Quant] money NULL,
  [Prefixo2Preco] money NULL,
  [Prefixo2Quant] money NULL,
  [PrefixoPrecoCorte1] money NULL,
  [PrefixoPrecoCorte2] money NULL,
  [PrefixoPrecoDivisor] money NULL,
  [PrefixoQuantCorte1] money NULL,
  [PrefixoQuantCorte2] money NULL,
  [PrefixoQuantDivisor] money NULL,
  [ZerarFornece] varchar(50) NULL,
  [ZerarProduto] varchar(50) NULL,
  [FormulaPrecoMedioCusto] varchar(50) NULL,
  [MargemControlo_Activa] varchar(50) NULL,
  [MargemControlo_Margem] varchar(50) NULL,
  [MargemControlo_Password] varchar(50) NULL,
  [MargemControlo_PermitePrecoZero] varchar(50) NULL,
  [MargemControlo_Precario] varchar(50) NULL,
  [MargemControlo_PrecoArmazem] varchar(50) NULL,
  [RegistoComercial] varchar(50) NULL,
  [Transp_DataIniReporte] varchar(50) NULL,
  [Transp_NaoPermiteImpSemCodigo] varchar(50) NULL,
  [FS_AplicaLimites] varchar(50) NULL,
  [CaiArreIvaGeral] varchar(50) NULL,
  [FaxEmpresa] varchar(50) NULL,
  [AnoAntServer] varchar(50) NULL,
  [ModoEnvioAT] varchar(50) NULL,
  [DesactivaEnvioTempoReal] varchar(50) NULL,
  [DescRef0] money NULL,
  [CapitalSocial] varchar(50) NULL,
  [Retalhista] varchar(50) NULL,
  [CaiDecIvaGeral] varchar(50) NULL,
  [TelefoneEmpresa] varchar(50) NULL,
  [AnoAntEmpresa] varchar(50) NULL,
  [Saft_WebSubUtilizador] varchar(50) NULL,
  [Saft_WebPassword] varchar(50) NULL,
  [DescRef1] money NULL,
  [CodBarrasDinamico] varchar(20) NULL,
  [FS_LimiteBensServicos] varchar(50) NULL,
  [EmailEmpresa] varchar(50) NULL,
  [AnoAntUID] varchar(50) NULL,
  [Saft_WebTimeOut] varchar(50) NULL,
  [FS_LimiteBens] varchar(50) NULL,
  [AnoAntPass] varchar(50) NULL,
  [EstabelecimentoEmpresa] varchar(50) NULL,
  [FS_LimitesComIVA] varchar(50) NULL,
  [FS_LimiteBensServicosComIVA] varchar(50) NULL,
  [FS_NaoPermirirFecharComIvaIsento] varchar(50) NULL
)
CREATE TABLE [ParamGeral_IvaCaixa] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ParamGeral_LimRetFonte] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [TipoRetencao] varchar(3) NULL,
  [DataIni] varchar(10) NULL,
  [DataFim] varchar(10) NULL,
  [ValMinimo] money NULL
)
CREATE TABLE [ParamGeral_OutrosDados] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [QRCode_AnoIniValidaSeries] varchar(50) NULL,
  [QRCode_AnoIniQRCode] varchar(50) NULL,
  [Consigna_Tipos] varchar(50) NULL,
  [ClassificaRGPD] varchar(50) NULL,
  [Consigna_TiposDev] varchar(50) NULL
)
CREATE TABLE [ParamGeralDiv] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NaoAlteraNumerador] varchar(50) NULL,
  [QRCode_AnoIniValidaSeries] varchar(50) NULL,
  [ControlaQuant_Por] varchar(50) NULL,
  [ControlaQuant_Srv] varchar(50) NULL,
  [ControlaQuant_Div] varchar(50) NULL
)
CREATE TABLE [PCampos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [CodigoDoc] varchar(2) NULL,
  [SepDec] varchar(50) NULL,
  [fieldID] varchar(50) NULL,
  [SepMil] varchar(50) NULL,
  [Command] varchar(50) NULL,
  [Enabled] money NULL,
  [Tipo] varchar(3) NULL,
  [FName] varchar(50) NULL,
  [Align] varchar(50) NULL,
  [FSize] money NULL
)
CREATE TABLE [PDA_ArmazensExistencia] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(3) NULL,
  [Armazem] varchar(3) NULL,
  [Existencia] money NULL,
  [Produto] varchar(15) NULL,
  [Lote] varchar(20) NULL,
  [DataFabrico] varchar(10) NULL,
  [DataValidade] varchar(10) NULL,
  [Localizacao] varchar(5) NULL
)
CREATE TABLE [PDA_Bonus] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [DataInicial] varchar(10) NULL,
  [DataFinal] varchar(10) NULL
)
CREATE TABLE [PDA_BonusPatamares] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Codigo] varchar(15) NULL
)
CREATE TABLE [PDA_ClienteProdutos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Cliente] varchar(10) NULL
)
CREATE TABLE [PDA_Clientes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Codigo] varchar(15) NULL
)
CREATE TABLE [PDA_Concorrencia] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Data] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Guid] varchar(40) NULL,
  [concorrente] varchar(50) NULL,
  [Preco] money NULL,
  [Observa] varchar(50) NULL,
  [DataSys] datetime NULL,
  [Utilizador] varchar(2) NULL
)
CREATE TABLE [PDA_Config] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Utilizador] varchar(2) NULL,
  [Vendedor] char(2) NULL,
  [Armazem] varchar(3) NULL,
  [AcessoFichaCliente] varchar(50) NULL,
  [Vet_GTranspTipo] varchar(50) NULL,
  [Vet_GTranspCliente] varchar(50) NULL,
  [Vet_GTranspSemValores] varchar(50) NULL
)
CREATE TABLE [PDA_DocCli] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Identifica] varchar(50) NULL,
  [Agrupamento] varchar(20) NULL,
  [Utilizador] varchar(2) NULL,
  [Vendedor] varchar(2) NULL,
  [Cliente] varchar(10) NULL,
  [Tipo] varchar(3) NULL,
  [Armazem] varchar(3) NULL,
  [Localizacao] varchar(5) NULL,
  [Produto] varchar(15) NULL,
  [Descricao] varchar(50) NULL,
  [Quantidade] money NULL,
  [Lote] varchar(20) NULL,
  [LoteDataFabrico] varchar(10) NULL,
  [LoteDataValidade] varchar(10) NULL,
  [Estacao] varchar(1) NULL,
  [Sexo] varchar(1) NULL,
  [Referencia] varchar(20) NULL,
  [Modelo] varchar(10) NULL,
  [Cor] varchar(10) NULL,
  [Tamanho] varchar(5) NULL,
  [Comprimento] varchar(5) NULL,
  [Fornecedor] varchar(10) NULL,
  [SAFT_SerialNumber] text NULL,
  [UDI] text NULL,
  [Ref0] varchar(30) NULL,
  [Ref1] varchar(30) NULL,
  [RefDtValidade] varchar(10) NULL,
  [Processado] varchar(1) NULL
)
CREATE TABLE [PDA_DocFor] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Identifica] varchar(50) NULL,
  [Agrupamento] varchar(20) NULL,
  [Utilizador] varchar(2) NULL,
  [Vendedor] varchar(2) NULL,
  [Fornecedor] varchar(10) NULL,
  [Tipo] varchar(3) NULL,
  [Armazem] varchar(3) NULL,
  [Localizacao] varchar(5) NULL,
  [Produto] varchar(15) NULL,
  [Descricao] varchar(50) NULL,
  [DescricaoAgeMar] varchar(50) NULL,
  [Quantidade] money NULL,
  [LoteC] varchar(20) NULL,
  [LoteD] varchar(30) NULL,
  [LoteDataFabrico] varchar(10) NULL,
  [LoteDataValidade] varchar(10) NULL,
  [EstacaoC] varchar(1) NULL,
  [EstacaoD] varchar(15) NULL,
  [SexoC] varchar(1) NULL,
  [SexoD] varchar(15) NULL,
  [ReferenciaC] varchar(20) NULL,
  [ReferenciaD] varchar(20) NULL,
  [ModeloC] varchar(10) NULL,
  [ModeloD] varchar(15) NULL,
  [CorC] varchar(10) NULL,
  [CorD] varchar(15) NULL,
  [TamanhoC] varchar(5) NULL,
  [TamanhoD] varchar(15) NULL,
  [ComprimentoC] varchar(5) NULL,
  [ComprimentoD] varchar(15) NULL,
  [Fornece] varchar(10) NULL,
  [SAFT_SerialNumber] text NULL,
  [Preco] money NULL,
  [PrecoAlterado] smallint NULL,
  [UDI] text NULL,
  [MC_Arm_Perc] money NULL,
  [MC_Arm_Valor] money NULL,
  [MC_Farm_Perc] money NULL,
  [MC_Farm_Valor] money NULL,
  [MC_Farm_Fee] money NULL,
  [MC_Farm_INF] money NULL,
  [MC_PrecoBase] money NULL,
  [MC_ValorMargem] money NULL,
  [MC_Escalao] varchar(2) NULL,
  [MC_PVP] money NULL,
  [MC_PVPMax] money NULL,
  [MC_PVA] money NULL,
  [MC_IvaTaxaCompra] money NULL,
  [MC_Port1041] money NULL,
  [NumEnc] varchar(10) NULL,
  [NumOrdem] varchar(6) NULL,
  [Ref0] varchar(30) NULL,
  [Ref1] varchar(30) NULL,
  [RefDtValidade] varchar(10) NULL,
  [Processado] varchar(1) NULL
)
CREATE TABLE [PDA_Encomendas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Data] varchar(10) NULL,
  [HoraPedido] varchar(8) NULL,
  [enviadoECN] varchar(1) NULL,
  [ProdutoDescricao] varchar(50) NULL,
  [Quantidade] money NULL,
  [Preco] money NULL,
  [Desconto1] money NULL,
  [Desconto2] money NULL,
  [Desconto3] money NULL,
  [quantidadebonus] money NULL,
  [ObsLinha] text NULL,
  [obsgeral] text NULL,
  [DataParaEntrega] varchar(10) NULL,
  [Promocao] varchar(2) NULL
)
CREATE TABLE [PDA_InventarioArmLoc] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Armazem] varchar(3) NULL,
  [Processado] varchar(1) NULL
)
CREATE TABLE [PDA_MovCliente] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Cliente] varchar(10) NULL,
  [Data] varchar(10) NULL
)
CREATE TABLE [PDA_MovProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Data] varchar(10) NULL
)
CREATE TABLE [PDA_MVO_Movimentos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [IdentificaOrigem] varchar(40) NULL,
  [ProdutoWelraNor] varchar(15) NULL,
  [Lote] varchar(20) NULL,
  [NumeroSerie] varchar(20) NULL,
  [Acao] varchar(5) NULL,
  [TipoCodigo] varchar(5) NULL,
  [Produto] varchar(15) NULL,
  [DataValidade] varchar(10) NULL,
  [NumeroNacional] varchar(20) NULL,
  [Processado] varchar(1) NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [PDA_ObrasRecolhas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [ObraNumero] varchar(10) NULL
)
CREATE TABLE [PDA_PagaComo] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Codigo] varchar(15) NULL
)
CREATE TABLE [PDA_Produtos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Codigo] varchar(15) NULL,
  [Imagem] image NULL
)
CREATE TABLE [PDA_ProdutosInventario] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Produto] varchar(15) NULL
)
CREATE TABLE [PDA_ProdutosInventarioRecolha] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Identifica] varchar(50) NULL,
  [Vendedor] varchar(2) NULL,
  [Produto] varchar(15) NULL,
  [Armazem] varchar(3) NULL,
  [Localizacao] varchar(5) NULL,
  [Lote] varchar(20) NULL,
  [Estacao] varchar(1) NULL,
  [Sexo] varchar(1) NULL,
  [Referencia] varchar(20) NULL,
  [Modelo] varchar(10) NULL,
  [Cor] varchar(10) NULL,
  [Tamanho] varchar(5) NULL,
  [Comprimento] varchar(5) NULL,
  [Fornecedor] varchar(10) NULL,
  [Quantidade] money NULL,
  [UDI] text NULL,
  [SAFT_SerialNumber] text NULL,
  [Utilizador] varchar(2) NULL,
  [Ref0] varchar(30) NULL,
  [Ref1] varchar(30) NULL,
  [RefDtValidade] varchar(10) NULL,
  [Processado] varchar(1) NULL
)
CREATE TABLE [PDA_ProdutosInventarioTabelas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Tabela] varchar(50) NULL,
  [Codigo] varchar(15) NULL
)
CREATE TABLE [pda_produtosrecolhacf] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Processo] varchar(8) NULL,
  [Data] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Armazem] varchar(3) NULL,
  [Localizacao] varchar(5) NULL,
  [Lote] varchar(20) NULL,
  [Existencia] money NULL,
  [Contagem] money NULL,
  [Utilizador] varchar(2) NULL
)
CREATE TABLE [PDA_Recibos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [RecTipo] varchar(3) NULL,
  [RecNumero] varchar(8) NULL,
  [RecData] varchar(10) NULL,
  [DocTipo] varchar(3) NULL,
  [DocNumero] varchar(8) NULL,
  [DocData] varchar(10) NULL,
  [CreditoTipo] varchar(3) NULL,
  [CreditoNumero] varchar(8) NULL,
  [CreditoData] varchar(10) NULL,
  [enviadoECN] varchar(1) NULL,
  [Vendedor] varchar(2) NULL,
  [Cliente] varchar(10) NULL,
  [docvalor] money NULL,
  [PagaComo] varchar(1) NULL,
  [NumDocAT] varchar(30) NULL,
  [QRCode] text NULL,
  [ATCUD] varchar(30) NULL,
  [Hash] text NULL,
  [HashControl] int NULL,
  [NotaCertificacao] varchar(100) NULL,
  [DataSys] datetime NULL,
  [Estado] varchar(1) NULL,
  [Processado] varchar(1) NULL
)
CREATE TABLE [PDA_Servico] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Comando] text NULL
)
CREATE TABLE [PDA_TabDescontos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL
)
CREATE TABLE [PDA_TabObjectivos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Produto] varchar(15) NULL
)
CREATE TABLE [PDA_Vet_MovProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(3) NULL,
  [Data] varchar(10) NULL
)
CREATE TABLE [PDA_Vet_TabAnimais] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [NumSanitario] varchar(20) NULL
)
CREATE TABLE [PDA_Vet_TabSemen] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [NumSanitario] varchar(20) NULL
)
CREATE TABLE [PDA_Vet_TabTipoMov] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Tipo] varchar(3) NULL,
  [Descricao] varchar(50) NULL,
  [UltNumero] varchar(8) NULL,
  [UltData] varchar(10) NULL,
  [UltHash] varchar(50) NULL,
  [AfectaCli] varchar(2) NULL,
  [AfectaCaixa] varchar(50) NULL,
  [AfectaStk] varchar(2) NULL
)
CREATE TABLE [PDA_Vet_Vendedores] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Codigo] varchar(15) NULL
)
CREATE TABLE [PDA_Visitas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL,
  [Cliente] varchar(10) NULL,
  [Data] varchar(10) NULL,
  [Hora] varchar(5) NULL,
  [DataSys] datetime NULL,
  [Utilizador] varchar(2) NULL
)
CREATE TABLE [PDocumentos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(2) NULL,
  [Imagem] text NULL,
  [Recibo] varchar(50) NULL
)
CREATE TABLE [PontosCreditos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Identifica] varchar(50) NULL
)
CREATE TABLE [PontosHistorico] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Identifica] varchar(50) NULL
)
CREATE TABLE [Precos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Predios] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [PrediosImagens] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [PrediosParcelas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [PrediosParcelasImgs] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Produtos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [precoMedioCusto] money NULL,
  [UltPrecoCompra] money NULL,
  [ultprecoCusto] money NULL,
  [DataUltCompra] varchar(10) NULL,
  [ultprecocompraCIva] money NULL,
  [CodigoProForneceExterno] varchar(15) NULL,
  [PrecoVenda1] money NULL,
  [PrecoVenda2] money NULL,
  [PrecoVenda3] money NULL,
  [PrecoVenda4] money NULL,
  [PrecoVenda5] money NULL,
  [PrecoVenda6] money NULL,
  [PrecoVenda7] money NULL,
  [PrecoVendaArm] money NULL,
  [PrecoVendaArmPVP] money NULL,
  [PrecoVendaArmPVPMax] money NULL,
  [CodigoProForneceLocal] varchar(15) NULL,
  [DataSys] datetime NULL,
  [Descricao] varchar(50) NULL,
  [Grupo] varchar(3) NULL,
  [Familia] varchar(3) NULL,
  [SubFamilia] varchar(3) NULL,
  [UnidadeCompra] varchar(3) NULL,
  [UnidadeVenda] varchar(3) NULL,
  [DescontoVenda1] money NULL,
  [DescontoVenda2] money NULL,
  [DescontoVenda3] money NULL,
  [Utilizador] varchar(2) NULL,
  [DataCriacao] varchar(10) NULL,
  [ControloRef] varchar(50) NULL,
  [ControloRef_DtValidade] varchar(50) NULL,
  [DescricaoAgeMar] varchar(50) NULL,
  [ForneceExterno] varchar(50) NULL,
  [Foto] image NULL,
  [IvaTabVenda] varchar(2) NULL,
  [PrecoVenda] money NULL,
  [SAFT_ArcNo] text NULL,
  [SAFT_SerialNumber] text NULL,
  [SAFT_SerialNumberT] varchar(50) NULL,
  [Servico] money NULL,
  [TaxaIRS] money NULL,
  [ControlaDataValidade_Fabrico] varchar(50) NULL,
  [ControloMVO] varchar(50) NULL,
  [CtrlExistencia] varchar(50) NULL,
  [DispositivoMedic] varchar(50) NULL,
  [DispositivoMedicRepeteSerie] varchar(50) NULL,
  [FormulaLote] varchar(50) NULL,
  [IvaTabCompra] varchar(2) NULL,
  [IvaTaxaCompra] money NULL,
  [IvaTaxaVenda] money NULL,
  [Lote] varchar(20) NULL,
  [Medic] varchar(50) NULL,
  [Medic_AplicaMC] varchar(50) NULL,
  [Medic_AplicaMCF] varchar(50) NULL,
  [Medic_Guarda_MCF] varchar(50) NULL,
  [MedicComparticipado] varchar(50) NULL,
  [Observa] text NULL,
  [OutUnidades] varchar(50) NULL,
  [Portes] money NULL,
  [Referencia] varchar(20) NULL,
  [Situacao] varchar(1) NULL,
  [DiasDevolucao] varchar(50) NULL,
  [Medic_Guarda_MC] varchar(50) NULL,
  [VendedorHabitual] varchar(10) NULL,
  [DataUltVenda] varchar(10) NULL,
  [EncPendCasa] varchar(50) NULL,
  [Template] varchar(50) NULL,
  [TemplateDescricao] varchar(50) NULL,
  [ValorImposto] text NULL,
  [DescricaoWelmeNia] money NULL,
  [ultprecofactura] varchar(50) NULL,
  [DescontoCompra1] money NULL,
  [MultiplosUnidade] varchar(50) NULL,
  [MandaObsFact] varchar(50) NULL,
  [ControloRef_Separa] varchar(50) NULL,
  [DescontoCompra2] money NULL,
  [DescontoCompra3] money NULL,
  [QtyConverteEtiquetas] money NULL,
  [Medic_RetiraIvaCompras] varchar(50) NULL
)
CREATE TABLE [ProdutosCliente] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Familia] varchar(3) NULL,
  [Grupo] varchar(3) NULL,
  [SubFamilia] varchar(3) NULL
)
CREATE TABLE [ProdutosCodigosBarras] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [CodigoBarras] varchar(15) NULL,
  [DataSys] datetime NULL,
  [ProdutoBase] varchar(20) NULL,
  [ActivaQuantidade] varchar(50) NULL,
  [Observacao] text NULL,
  [Quantidade] money NULL,
  [Interactividade] varchar(50) NULL,
  [PrecoVenda] money NULL,
  [PrecoDigitado] money NULL
)
CREATE TABLE [ProdutosDia] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ProdutosEquivalentes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [ProdutosImpostos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Produto] varchar(15) NULL,
  [Codigo] money NULL,
  [ConvertePV1] varchar(50) NULL,
  [ConvertePV2] varchar(50) NULL,
  [ConvertePV3] varchar(50) NULL,
  [ConvertePV4] varchar(50) NULL,
  [Factor1] money NULL,
  [Factor2] money NULL,
  [Factor3] money NULL,
  [ValorResulSujeitoIVA] money NULL,
  [ValorUnitario] money NULL,
  [Incid_Iliquido] money NULL,
  [Incid_Desconto] money NULL,
  [CalculaPrecoZero] varchar(50) NULL
)
CREATE TABLE [ProdutosLocalizacoes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Localizacao] varchar(5) NULL,
  [Produto] varchar(15) NULL,
  [Armazem] varchar(3) NULL
)
CREATE TABLE [ProdutosPacksHistorico] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Ano] varchar(4) NULL,
  [CliFor] varchar(1) NULL,
  [Data] varchar(10) NULL,
  [NumEnc] varchar(10) NULL,
  [Numero] varchar(8) NULL,
  [Produto] varchar(15) NULL,
  [Terceiro] varchar(10) NULL,
  [Tipo] varchar(3) NULL
)
CREATE TABLE [QualificaCultura] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Recibos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Terceiro] varchar(10) NULL,
  [Deferencia] varchar(50) NULL,
  [NomeTerceiro] varchar(50) NULL,
  [Morada] varchar(50) NULL,
  [Local] varchar(50) NULL,
  [CodigoPostal] varchar(50) NULL,
  [CliFor] varchar(1) NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Data] varchar(10) NULL,
  [TotalIliq] money NULL,
  [TotalDesc] money NULL,
  [TotalIVA] money NULL,
  [TotalGeral] money NULL,
  [TotalDesp] money NULL,
  [Armazem] varchar(3) NULL,
  [Observa] text NULL,
  [Utilizador] varchar(2) NULL,
  [Contribuinte] varchar(30) NULL,
  [ConfPassa] smallint NULL,
  [DataPrint] varchar(10) NULL,
  [TotalGeralPrint] money NULL,
  [Pais] varchar(5) NULL,
  [NumDocAT] varchar(30) NULL,
  [QRCode] text NULL,
  [ATCUD] text NULL
)
CREATE TABLE [RecolhaQR] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NIFEmpresa] varchar(30) NULL,
  [QRCode] text NULL,
  [NifEmitente] varchar(30) NULL,
  [NifAdquirente] varchar(30) NULL,
  [PaisAdquirente] varchar(10) NULL,
  [TipoDoc] varchar(2) NULL,
  [IDDoc] varchar(40) NULL,
  [DataDoc] varchar(10) NULL,
  [Integrou] smallint NULL
)
CREATE TABLE [Referencias] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [Rendeiros] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [SubClientes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [SubCliente] varchar(10) NULL,
  [CtrlLimiteCredito] varchar(50) NULL,
  [CtrlDocVenc] varchar(50) NULL,
  [LimiteCredito] varchar(50) NULL
)
CREATE TABLE [SubGrupos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabAcoes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabAgrupamentos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabAutos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabBonus] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Armazem] varchar(3) NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [DataInicial] varchar(10) NULL,
  [DataFinal] varchar(10) NULL,
  [Codigo] varchar(15) NULL,
  [FormulaAcumulativa] varchar(50) NULL,
  [FormulaPatamar] varchar(50) NULL
)
CREATE TABLE [TabBonusPatamares] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [LimiteMinimo] money NULL,
  [LimiteMaximo] money NULL,
  [BonusQuantidade] varchar(50) NULL
)
CREATE TABLE [TabCAE] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [CaePrinc] varchar(50) NULL,
  [Codigo] varchar(15) NULL
)
CREATE TABLE [TabCobradores] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabContratos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumContrato] varchar(10) NULL,
  [TempoMaxIntervencao] varchar(50) NULL,
  [TipoTempoIntervencao] varchar(50) NULL
)
CREATE TABLE [TabDescontos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Tipo] varchar(5) NULL,
  [Armazem] varchar(3) NULL,
  [Codigo] varchar(15) NULL,
  [DataInicial] varchar(10) NULL,
  [PrecoDesc] money NULL,
  [DataFinal] varchar(10) NULL,
  [PrecoDigit] money NULL,
  [ControloQuant] varchar(50) NULL,
  [PrecoPro] money NULL,
  [Desc1Digit] money NULL,
  [HoraIni] varchar(5) NULL,
  [Desc2Digit] money NULL,
  [HoraFim] varchar(5) NULL,
  [Desc3Digit] money NULL,
  [DescCli] money NULL,
  [DescPro] money NULL,
  [Modelo] varchar(10) NULL,
  [DescontoValor] money NULL
)
CREATE TABLE [TabDescontosCliMax] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [DescMax1] money NULL,
  [DescMax2] money NULL,
  [DescMax3] money NULL,
  [DescMaxPP1] money NULL,
  [DescMaxPP2] money NULL,
  [DescMaxPP3] money NULL
)
CREATE TABLE [TabDescontosFinanceiros] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Cliente] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [DescontoFinanceiro] money NULL
)
CREATE TABLE [TabDescontosFinanceirosPatamares] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [GrupoCli] varchar(50) NULL,
  [FamiliaCli] varchar(50) NULL,
  [SubFamiliaCli] varchar(50) NULL,
  [GrupoPro] varchar(50) NULL,
  [FamiliaPro] varchar(50) NULL,
  [SubFamiliaPro] varchar(50) NULL,
  [DescontoFinanceiro] money NULL
)
CREATE TABLE [TabDescontosTabelados] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabDescProQuant] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Agrup] varchar(50) NULL,
  [ChaveDescricao] varchar(50) NULL,
  [PerDesc1] varchar(50) NULL,
  [PerDesc2] varchar(50) NULL,
  [PerDesc3] varchar(50) NULL,
  [TipoReg] varchar(50) NULL,
  [Produto] varchar(15) NULL,
  [QuantIni] money NULL
)
CREATE TABLE [TabEmbalagens] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabEstacao] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabEstadosObras] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Aplicacao] varchar(50) NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabEventos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(10) NULL,
  [Assunto] varchar(50) NULL,
  [Descricao] text NULL,
  [UtilizadorAviso] varchar(300) NULL,
  [DataAviso] varchar(10) NULL,
  [DataEvento] varchar(10) NULL,
  [HoraAviso] varchar(5) NULL,
  [HoraEvento] varchar(5) NULL,
  [InibirMensagens] varchar(50) NULL,
  [Executado] varchar(1) NULL,
  [Utilizador] varchar(2) NULL,
  [ObservaExe] varchar(100) NULL,
  [DataRegisto] varchar(10) NULL,
  [NumContrato] varchar(10) NULL,
  [CliFor] varchar(1) NULL,
  [Entidade] varchar(10) NULL,
  [Produto] varchar(50) NULL,
  [NumObra] varchar(10) NULL,
  [TempoPrevisto] money NULL,
  [DataSys] datetime NULL,
  [UtilizadorCriacao] varchar(2) NULL
)
CREATE TABLE [TabExpedicoes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabFamCli] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [DataSys] datetime NULL,
  [Descricao] varchar(50) NULL,
  [Observa] text NULL,
  [Utilizador] varchar(2) NULL
)
CREATE TABLE [TabFamFor] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabFamPro] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabFasesObra] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabGrupoCli] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [DataSys] datetime NULL,
  [Descricao] varchar(50) NULL,
  [Observa] text NULL,
  [Utilizador] varchar(2) NULL
)
CREATE TABLE [TabGrupoFor] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabGrupoPro] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabIntervencoes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabIva] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(2) NULL,
  [Incluido] varchar(50) NULL,
  [MotivoIseIva] varchar(3) NULL,
  [Taxa] money NULL,
  [Saft_TaxCountryRegion] varchar(50) NULL,
  [IvaServicos] money NULL,
  [TaxaInerente] money NULL,
  [CompraVenda] varchar(50) NULL,
  [Descricao] varchar(50) NULL,
  [Saft_TaxType] varchar(50) NULL,
  [Saft_TaxCode] varchar(50) NULL,
  [QRCode_EnquadraIvaNaoSuj] varchar(50) NULL
)
CREATE TABLE [Tabiva_Alteracoes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [DataExecucao] varchar(10) NULL,
  [JaExecutado] varchar(50) NULL
)
CREATE TABLE [Tabiva_AlteracoesProdutos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [DataExecucao] varchar(10) NULL,
  [JaExecutado] varchar(50) NULL
)
CREATE TABLE [TabJobs] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Vendedor] varchar(2) NULL
)
CREATE TABLE [TabLotes] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(20) NULL,
  [Produto] varchar(15) NULL,
  [Descricao] varchar(30) NULL,
  [DataValidade] varchar(10) NULL,
  [DataFabrico] varchar(10) NULL,
  [Observa] text NULL,
  [Utilizador] varchar(2) NULL,
  [Bloqueado] smallint NULL,
  [SAFT_ArcNo] text NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [TabMaquinas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(12) NULL,
  [Descricao] varchar(50) NULL,
  [Ano] varchar(4) NULL,
  [Motor] varchar(20) NULL,
  [Carrocaria] varchar(20) NULL,
  [Peso] varchar(20) NULL,
  [Pneumaticos] varchar(20) NULL,
  [Cilindrada] varchar(20) NULL,
  [Utilizador] varchar(2) NULL,
  [Marca] varchar(50) NULL,
  [Modelo] varchar(50) NULL,
  [Cor] varchar(20) NULL,
  [Situacao] varchar(1) NULL,
  [SituacaoObserva] text NULL,
  [TipoMaquina] varchar(3) NULL,
  [DataRegisto] varchar(10) NULL,
  [AvisoEmail] smallint NULL,
  [AvisoSMS] smallint NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [TabMargensEntidade] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [CliFor] varchar(1) NULL,
  [LimiteMinimo] money NULL,
  [LimiteMaximo] money NULL,
  [Familia] varchar(3) NULL,
  [Grupo] varchar(3) NULL,
  [SubFamilia] varchar(3) NULL,
  [Terceiro] varchar(10) NULL
)
CREATE TABLE [TabMedidas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(20) NULL,
  [Medida] decimal(19,10) NULL
)
CREATE TABLE [TabMotivosIseIva] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(3) NULL,
  [MotivoOficial] varchar(50) NULL,
  [Mencao] varchar(50) NULL
)
CREATE TABLE [TabOcorrencias] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabPais] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabPolos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Latitude] varchar(50) NULL,
  [Longitude] varchar(50) NULL,
  [Codigo] varchar(5) NULL,
  [CodPostal] varchar(10) NULL,
  [Descricao] varchar(50) NULL,
  [Localidade] varchar(50) NULL,
  [Morada] varchar(50) NULL
)
CREATE TABLE [TabPostal] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [DataSys] datetime NULL,
  [Descricao] varchar(50) NULL,
  [Distrito] varchar(50) NULL,
  [Rua] varchar(50) NULL,
  [Utilizador] varchar(2) NULL,
  [Telefone] varchar(50) NULL,
  [Telemovel] varchar(50) NULL,
  [Fax] varchar(50) NULL
)
CREATE TABLE [TabPrecoMonta] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Produto] varchar(15) NULL,
  [PrecoMonta] money NULL
)
CREATE TABLE [TabProdutoLotePreco] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Produto] varchar(15) NULL,
  [Lote] varchar(20) NULL,
  [Armazem] varchar(3) NULL,
  [PrecoVenda] money NULL,
  [Utilizador] varchar(2) NULL,
  [Act_Activa] smallint NULL,
  [Act_PVP1] money NULL,
  [Act_PVP2] money NULL,
  [Act_PVP3] money NULL,
  [Act_PVP4] money NULL,
  [Act_PVP5] money NULL,
  [Act_PVP6] money NULL,
  [Act_PVP7] money NULL,
  [Act_PrecoVendaArm] money NULL,
  [Act_PrecoVendaArmPVP] money NULL,
  [Act_PrecoVendaArmPVPMax] money NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [TabResponsaveis] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabSeccoesObra] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabSexo] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabSituacao] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Movimenta] varchar(50) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [tabSubFamCli] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [DataSys] datetime NULL,
  [Descricao] varchar(50) NULL,
  [Observa] text NULL,
  [Utilizador] varchar(2) NULL
)
CREATE TABLE [tabSubFamFor] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [tabSubFamPro] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabTecnicos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Descricao] varchar(50) NULL,
  [Codigo] varchar(15) NULL
)
CREATE TABLE [TabTipBanConta] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabTipoMov] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(3) NULL,
  [UltNumero] varchar(8) NULL,
  [Cae] varchar(5) NULL,
  [ControloHash] varchar(50) NULL,
  [CopiaDocumentoOriginal] varchar(50) NULL,
  [CopiaDocumentoOriginal_Integrado] varchar(50) NULL,
  [CopiaDocumentoOriginal_Manual] varchar(50) NULL,
  [IncrementaMes] varchar(50) NULL,
  [Modulo] varchar(2) NULL,
  [RecClassificaAnt2018] varchar(50) NULL,
  [Recibo] varchar(50) NULL,
  [TipoGuia] varchar(3) NULL,
  [TipoMovClassifica] varchar(3) NULL,
  [GuiaTransp] varchar(50) NULL,
  [AfectaCli] varchar(2) NULL,
  [AfectaFor] varchar(2) NULL,
  [AfectaStk] varchar(2) NULL,
  [Descricao] varchar(50) NULL,
  [IvaCaixa] money NULL,
  [Situacao] varchar(1) NULL,
  [AfectaCaixa] varchar(50) NULL,
  [AfectaBan] varchar(50) NULL,
  [Autorizacao] varchar(50) NULL,
  [AutoFacturacaoCliente] varchar(50) NULL,
  [Autofacturacao] varchar(50) NULL,
  [DocTranspEnviaAT] varchar(50) NULL,
  [Adiantamento] varchar(50) NULL,
  [AfectaIva] varchar(50) NULL,
  [CodigoEDI] varchar(20) NULL,
  [AutoFacturacaoAtribNA] varchar(50) NULL,
  [Saft_DocResumo] varchar(50) NULL
)
CREATE TABLE [TabTipoMovSeriesAT] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Ano] varchar(4) NULL,
  [Anulada] varchar(50) NULL,
  [CodigoValidaAT] varchar(20) NULL,
  [Finalizada] varchar(50) NULL,
  [TipoGuia] varchar(3) NULL,
  [SerieComunicada] varchar(50) NULL,
  [Considera_MB] varchar(50) NULL,
  [DataInicio] varchar(10) NULL,
  [Considera_IBAN] varchar(50) NULL,
  [IBAN] varchar(50) NULL
)
CREATE TABLE [TabTipoMovUtilizador] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Util] varchar(2) NULL,
  [Utilizador] varchar(2) NULL
)
CREATE TABLE [TabTipoObra] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabUnidades] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabVendedor] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(2) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [TabVendedorProduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabVendedorTipos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TabZonas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Tamanhos] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [Tbc_Config] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Tbc_EventType] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Tbc_RegistosEO] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Tbc_RegistosInst] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [Tbc_TabTipoMov] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TipoOcorrencia] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TipoPredio] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TipoSolo] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL
)
CREATE TABLE [TransaAtrib] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [CliFor] varchar(1) NULL,
  [NumRec] varchar(8) NULL,
  [TipoRec] varchar(3) NULL,
  [AnoRec] varchar(4) NULL,
  [Data] varchar(10) NULL,
  [DataFor] varchar(10) NULL,
  [Numero] varchar(8) NULL,
  [NumeroFOR] varchar(8) NULL,
  [Tipo] varchar(3) NULL,
  [TotalDoc] money NULL,
  [SaldoDoc] money NULL,
  [ValAtrib] money NULL,
  [Utilizador] varchar(2) NULL,
  [DescTipo] varchar(30) NULL,
  [NumDocAT] varchar(30) NULL,
  [ATCUD] text NULL
)
CREATE TABLE [TransferenciasAbertas] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Quantidade] money NULL,
  [AUtil_Memo] text NULL,
  [Identifica] varchar(40) NULL,
  [Tipo] varchar(3) NULL,
  [Ano] varchar(4) NULL,
  [Utilizador] varchar(2) NULL,
  [ArmazemOrigem] varchar(3) NULL,
  [ArmazemDestino] varchar(3) NULL,
  [Produto] varchar(15) NULL,
  [Descricao] varchar(50) NULL,
  [Preco] money NULL,
  [LocalizacaoOrigem] varchar(5) NULL,
  [LocalizacaoDestino] varchar(5) NULL,
  [Lote] varchar(20) NULL,
  [Estacao] varchar(1) NULL,
  [Sexo] varchar(1) NULL,
  [Referencia] varchar(20) NULL,
  [Modelo] varchar(10) NULL,
  [Cor] varchar(10) NULL,
  [Tamanho] varchar(5) NULL,
  [Comprimento] varchar(5) NULL,
  [Fornece] varchar(10) NULL,
  [OutUniCod] varchar(3) NULL,
  [OutUniQuant] money NULL,
  [Agrupamento] varchar(20) NULL,
  [ObservaGeral] text NULL,
  [AUtil_Utilizador] varchar(2) NULL,
  [AUtil_IdentificaDescontou] varchar(40) NULL,
  [RegistaMVO] smallint NULL,
  [SAFT_SerialNumber] text NULL,
  [UDI] text NULL
)
CREATE TABLE [UserManagement] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [LoginName] varchar(128) NULL,
  [Pin] text NULL,
  [Password] varchar(50) NULL,
  [Ctrl] varchar(50) NULL,
  [CtrlCap] varchar(50) NULL
)
CREATE TABLE [UtilConfGeral] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Utilizador] varchar(2) NULL,
  [Vet_LastGuiaTipo] varchar(3) NULL,
  [Vet_LastGuiaNumero] varchar(8) NULL,
  [Vet_LastGuiaAno] varchar(4) NULL,
  [Vet_LastGuiaAtDocCodeID] text NULL,
  [AWvendedor_LastGuiaTipo] varchar(3) NULL,
  [AWvendedor_LastGuiaNumero] varchar(8) NULL,
  [AWvendedor_LastGuiaAno] varchar(4) NULL,
  [AWvendedor_LastGuiaAtDocCodeID] text NULL,
  [VendedorVPronto] varchar(10) NULL,
  [VendedorVCredito] varchar(10) NULL,
  [VendedorDVPronto] varchar(10) NULL,
  [VendedorDVCredito] varchar(10) NULL,
  [VendedorGTransp] varchar(10) NULL,
  [VendedorGRemessa] varchar(10) NULL,
  [VendedorQuebras] varchar(10) NULL,
  [VendedorRecibos] varchar(10) NULL,
  [VendedorVCreditoLoja] varchar(10) NULL,
  [VendedorVCreditoLojaR] varchar(10) NULL,
  [VendedorDVCreditoLoja] varchar(10) NULL,
  [AWvendedor_Deviceid] varchar(40) NULL,
  [Caixa] varchar(2) NULL,
  [Carga_IniTransp_AddMinutos] varchar(50) NULL,
  [ClientesDiv] varchar(20) NULL,
  [DesvioHorario] varchar(50) NULL,
  [Precario] money NULL,
  [PVP] varchar(1) NULL,
  [AltArmazem] varchar(50) NULL,
  [Armazem] varchar(3) NULL,
  [ArmazemVendedor] varchar(20) NULL,
  [BloqueiaCliente] varchar(50) NULL,
  [IvaVendas] money NULL,
  [MensagCli] varchar(50) NULL,
  [MensagPro] varchar(50) NULL,
  [MensagProPMC] varchar(50) NULL,
  [NaoPermiteLanLoteExpirado] varchar(50) NULL,
  [NaoPermiteLanLoteExpiradoMeses] varchar(50) NULL,
  [ProdutosArmazemUtilizador] varchar(20) NULL,
  [QuantDef] money NULL,
  [TipoStkNaObsLote] varchar(50) NULL,
  [UltDescontoFacturaFornece] varchar(50) NULL,
  [VendedorUtil] varchar(10) NULL,
  [VerObservaProduto] varchar(50) NULL,
  [VendDef] varchar(50) NULL,
  [AWvendedor_GTranspSemValores] varchar(50) NULL,
  [Carga_DH_AddMinutos] varchar(50) NULL,
  [ArmazensAcessos] varchar(50) NULL,
  [LimitaDescontos] varchar(50) NULL,
  [PermiteEliminarMovBancoReflectidos] varchar(50) NULL,
  [altCaixa] varchar(50) NULL,
  [Descontos] money NULL,
  [NaoPermiteLanRefExpirada] varchar(50) NULL,
  [AWvendedor_GTranspCliente] varchar(50) NULL,
  [Carga_DH_AddFuso] varchar(50) NULL,
  [ArmazensAcessosTRA] varchar(50) NULL,
  [LimitDesc1] varchar(50) NULL,
  [PermiteEliminarMovCaixaReflectidos] varchar(50) NULL,
  [Bancos] varchar(50) NULL,
  [NaoPermiteLanRefExpiradaMeses] varchar(50) NULL,
  [AWvendedor_GTranspTipo] varchar(50) NULL,
  [LimitDesc2] varchar(50) NULL,
  [LimitDesc3] varchar(50) NULL,
  [LimitDescFinanc] varchar(50) NULL
)
CREATE TABLE [UtilConfig_Div] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Utilizador] varchar(2) NULL,
  [NomeForm] varchar(100) NULL,
  [Chave] varchar(100) NULL,
  [Conteudo] text NULL,
  [TipoConteudo] varchar(50) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [Utilizador] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(2) NULL,
  [Login] varchar(128) NULL,
  [ExcluiPesq] varchar(50) NULL,
  [Password] varchar(50) NULL
)
CREATE TABLE [v_ProdutosCtrlExistencia] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL
)
CREATE TABLE [v_ProdutosRefExistencia] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Localizacao] varchar(5) NULL,
  [QuantExiste] money NULL,
  [Ref0] varchar(30) NULL,
  [Ref1] varchar(30) NULL,
  [RefDtValidade] varchar(10) NULL
)
CREATE TABLE [V_TabPostal] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Codigo] varchar(15) NULL,
  [Descricao] varchar(50) NULL
)
CREATE TABLE [Vet_movcliente] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Data] varchar(10) NULL,
  [Cliente] varchar(10) NULL,
  [ClienteDescricao] varchar(50) NULL,
  [Contribuinte] varchar(30) NULL,
  [Deferencia] varchar(20) NULL,
  [Morada] varchar(50) NULL,
  [Localidade] varchar(50) NULL,
  [CodigoPostal] varchar(10) NULL,
  [Vendedor] varchar(2) NULL,
  [Armazem] varchar(3) NULL,
  [TabIva1] varchar(2) NULL,
  [TabIva2] varchar(2) NULL,
  [TabIva3] varchar(2) NULL,
  [TabIva4] varchar(2) NULL,
  [TabIva5] varchar(2) NULL,
  [TabIva6] varchar(2) NULL,
  [TaxaIva1] money NULL,
  [TaxaIva2] money NULL,
  [TaxaIva3] money NULL,
  [TaxaIva4] money NULL,
  [TaxaIva5] money NULL,
  [TaxaIva6] money NULL,
  [Iliquido1] money NULL,
  [Iliquido2] money NULL,
  [Iliquido3] money NULL,
  [Iliquido4] money NULL,
  [Iliquido5] money NULL,
  [Iliquido6] money NULL,
  [Desconto1] money NULL,
  [Desconto2] money NULL,
  [Desconto3] money NULL,
  [Desconto4] money NULL,
  [Desconto5] money NULL,
  [Desconto6] money NULL,
  [Iva1] money NULL,
  [Iva2] money NULL,
  [Iva3] money NULL,
  [Iva4] money NULL,
  [Iva5] money NULL,
  [Iva6] money NULL,
  [TabIva1MotivoIse] varchar(3) NULL,
  [TabIva2MotivoIse] varchar(3) NULL,
  [TabIva3MotivoIse] varchar(3) NULL,
  [TabIva4MotivoIse] varchar(3) NULL,
  [TabIva5MotivoIse] varchar(3) NULL,
  [TabIva6MotivoIse] varchar(3) NULL,
  [TotalIliquido] money NULL,
  [TotalDesconto] money NULL,
  [TotalIVA] money NULL,
  [TotalGeral] money NULL,
  [Hash] text NULL,
  [HashControl] smallint NULL,
  [NotaCertificacao] varchar(100) NULL,
  [Integrado] varchar(1) NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL,
  [CondPag] smallint NULL,
  [PagaComo] varchar(1) NULL,
  [NumDocAT] varchar(30) NULL,
  [QRCode] text NULL,
  [ATCUD] text NULL
)
CREATE TABLE [Vet_movproduto] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(3) NULL,
  [Numero] varchar(8) NULL,
  [Ano] varchar(4) NULL,
  [Data] varchar(10) NULL,
  [Cliente] varchar(10) NULL,
  [Vendedor] varchar(2) NULL,
  [Armazem] varchar(3) NULL,
  [Movimento] varchar(3) NULL,
  [NumSanitario_ANIMAl] varchar(20) NULL,
  [NumSanitario_SEMEN] varchar(20) NULL,
  [Patologia] varchar(50) NULL,
  [Produto] varchar(15) NULL,
  [ProdutoDescricao] varchar(50) NULL,
  [Quantidade] money NULL,
  [PVP] varchar(1) NULL,
  [Preco] money NULL,
  [DescontoPer1] money NULL,
  [DescontoPer2] money NULL,
  [DescontoPer3] money NULL,
  [DescontoVal1] money NULL,
  [DescontoVal2] money NULL,
  [DescontoVal3] money NULL,
  [IvaTabela] varchar(2) NULL,
  [IvaTaxa] money NULL,
  [Iliquido] money NULL,
  [Desconto] money NULL,
  [Iva] money NULL,
  [Total] money NULL,
  [ObsLinha] text NULL,
  [Integrado] varchar(1) NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL,
  [Unidade] varchar(3) NULL,
  [GuiaRef] varchar(20) NULL,
  [Lote] varchar(20) NULL,
  [DataValidade] varchar(10) NULL,
  [DataFabrico] varchar(10) NULL,
  [Localizacao] varchar(5) NULL,
  [PrecoAplicado] money NULL
)
CREATE TABLE [Vet_TabAnimais] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumSanitario] varchar(20) NULL,
  [Descricao] varchar(50) NULL,
  [Tipo] varchar(50) NULL,
  [Raca] varchar(50) NULL,
  [Activo] varchar(3) NULL,
  [ProprietarioActual] varchar(10) NULL,
  [DiasQuebraParto] smallint NULL,
  [DiasGestacao] smallint NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [Vet_TabSemen] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [NumSanitario] varchar(20) NULL,
  [Descricao] varchar(50) NULL,
  [Tipo] varchar(50) NULL,
  [Raca] varchar(50) NULL,
  [Activo] varchar(3) NULL,
  [Fornecedor] varchar(10) NULL,
  [Produto] varchar(15) NULL,
  [Utilizador] varchar(2) NULL,
  [DataSys] datetime NULL
)
CREATE TABLE [WebsAT_Log] (
  [NumRegisto] numeric(18, 0) IDENTITY (1, 1) NOT NULL,
  [Tipo] varchar(10) NULL,
  [Numero] varchar(10) NULL,
  [Ano] varchar(4) NULL,
  [Enviado] text NULL,
  [Recebido] text NULL,
  [DataSys] datetime NULL
)
