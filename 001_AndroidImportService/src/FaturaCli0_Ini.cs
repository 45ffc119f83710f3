/*
 * Defines three data-contract classes that carry parameters between the service and its callers
 * through System.Runtime.Serialization. Each class is a flat bag of private fields exposed as
 * public get/set properties, and only the properties marked [DataMember] are serialized. The
 * classes share no state and call no other code, so they can be filled in any order. Their
 * constructors set defaults for objects built in code.
 */
using System.Runtime.Serialization;

namespace AndroidImportService
{
    #region  Contrato para enviar e receber parametros
    /// <summary>
    /// Groups four int flags with four string values that share the same prefixes (Data, Armazem,
    /// Cliente, TipoMov), so each prefix has one _Enabled and one _Value member.
    /// </summary>
    [DataContract]
    public class FaturaCli0_Ini
    {
        int _Data_Enabled;
        int _Armazem_Enabled;
        int _Cliente_Enabled;
        int _TipoMov_Enabled;

        string _Data_Value;
        string _Armazem_Value;
        string _Cliente_Value;
        string _TipoMov_Value;


        /// <summary>
        /// A new instance starts with every flag at 1 and every value as an empty string rather
        /// than null. DataContractSerializer does not run constructors when it deserializes, so a
        /// member missing from the incoming data stays 0 or null, not these defaults.
        /// </summary>
        public FaturaCli0_Ini()
        {
            Data_Enabled = 1;
            Armazem_Enabled = 1;
            Cliente_Enabled = 1;
            TipoMov_Enabled = 1;

            Data_Value = "";
            Armazem_Value = "";
            Cliente_Value = "";
            TipoMov_Value = "";
        }

        /// <summary>
        /// No Name is given in [DataMember], so the serialized member name is the property name
        /// itself. Renaming a property changes the wire contract for every client.
        /// </summary>
        [DataMember]
        public int Data_Enabled
        {
            get { return _Data_Enabled; }
            set { _Data_Enabled = value; }
        }

        [DataMember]
        public int Armazem_Enabled
        {
            get { return _Armazem_Enabled; }
            set { _Armazem_Enabled = value; }
        }

        [DataMember]
        public int Cliente_Enabled
        {
            get { return _Cliente_Enabled; }
            set { _Cliente_Enabled = value; }
        }

        [DataMember]
        public int TipoMov_Enabled
        {
            get { return _TipoMov_Enabled; }
            set { _TipoMov_Enabled = value; }
        }

        [DataMember]
        public string Data_Value
        {
            get { return _Data_Value; }
            set { _Data_Value = value; }
        }

        [DataMember]
        public string Armazem_Value
        {
            get { return _Armazem_Value; }
            set { _Armazem_Value = value; }
        }

        [DataMember]
        public string Cliente_Value
        {
            get { return _Cliente_Value; }
            set { _Cliente_Value = value; }
        }

        [DataMember]
        public string TipoMov_Value
        {
            get { return _TipoMov_Value; }
            set { _TipoMov_Value = value; }
        }
    }
    #endregion



    #region  Contrato para enviar e receber parametros para o pre-calculo do bonus
    /// <summary>
    /// Carries a product line for bonus pre-calculation. It holds the moved quantity and bonus as
    /// decimals, and ProdutoBonus and ComDeducao as free strings.
    /// </summary>
    [DataContract]
    public class BonusPreCalc
    {
        string _Produto;
        string _Descricao;
        string _Armazem;
        decimal _QuantMov;

        decimal _Bonus;

        string _ProdutoBonus;
        string _ComDeducao;

        /// <summary>
        /// Sets all strings to empty and both decimals to zero, so a caller that reads an unset
        /// field gets "" or 0 instead of null.
        /// </summary>
        public BonusPreCalc()
        {
            Produto = "";
            Descricao = "";
            Armazem = "";
            QuantMov = 0;

            Bonus = 0;
            ProdutoBonus = "";
            ComDeducao = "";
        }

        [DataMember]
        public string Produto
        {
            get { return _Produto; }
            set { _Produto = value; }
        }

        [DataMember]
        public string Descricao
        {
            get { return _Descricao; }
            set { _Descricao = value; }
        }

        [DataMember]
        public string Armazem
        {
            get { return _Armazem; }
            set { _Armazem = value; }
        }

        /// <summary>
        /// The quantity is a decimal, so a value such as 2.5 crosses the contract exactly, without
        /// binary floating-point rounding.
        /// </summary>
        [DataMember]
        public decimal QuantMov
        {
            get { return _QuantMov; }
            set { _QuantMov = value; }
        }

        [DataMember]
        public decimal Bonus
        {
            get { return _Bonus; }
            set { _Bonus = value; }
        }

        [DataMember]
        public string ProdutoBonus
        {
            get { return _ProdutoBonus; }
            set { _ProdutoBonus = value; }
        }

        [DataMember]
        public string ComDeducao
        {
            get { return _ComDeducao; }
            set { _ComDeducao = value; }
        }


    }
    #endregion



    #region  Contrato para enviar e receber parametros para o calculo do bonus
    /// <summary>
    /// Carries the bonus-calculation data. Compared with BonusPreCalc it adds stock (Existencia),
    /// location, lot and two date strings, and it has no moved quantity.
    /// </summary>
    [DataContract]
    public class BonusCalculos
    {
        string _Produto;
        string _Descricao;
        /// <summary>
        /// The constructor does not assign Existencia, so it keeps the decimal default of 0.
        /// </summary>
        decimal _Existencia;

        decimal _Bonus;
        string _Armazem;
        string _Localizacao;
        string _Lote;
        /// <summary>
        /// Both dates travel as plain strings. Nothing here parses or checks their format, so
        /// callers must agree on it.
        /// </summary>
        string _DataFabrico;
        string _DataValidade;

        string _ProdutoBonus;
        string _ComDeducao;

        public BonusCalculos()
        {
            Produto = "";
            Descricao = "";
            Armazem = "";
            Localizacao = "";
            Lote = "";
            DataFabrico = "";
            DataValidade = "";
            Bonus = 0;

            ProdutoBonus = "";
            ComDeducao = "";
        }

        [DataMember]
        public string Produto
        {
            get { return _Produto; }
            set { _Produto = value; }
        }

        [DataMember]
        public string Descricao
        {
            get { return _Descricao; }
            set { _Descricao = value; }
        }

        [DataMember]
        public decimal Existencia
        {
            get { return _Existencia; }
            set { _Existencia = value; }
        }

        [DataMember]
        public decimal Bonus
        {
            get { return _Bonus; }
            set { _Bonus = value; }
        }

        [DataMember]
        public string Armazem
        {
            get { return _Armazem; }
            set { _Armazem = value; }
        }

        [DataMember]
        public string Localizacao
        {
            get { return _Localizacao; }
            set { _Localizacao = value; }
        }

        [DataMember]
        public string Lote
        {
            get { return _Lote; }
            set { _Lote = value; }
        }

        [DataMember]
        public string DataFabrico
        {
            get { return _DataFabrico; }
            set { _DataFabrico = value; }
        }

        [DataMember]
        public string DataValidade
        {
            get { return _DataValidade; }
            set { _DataValidade = value; }
        }

        [DataMember]
        public string ProdutoBonus
        {
            get { return _ProdutoBonus; }
            set { _ProdutoBonus = value; }
        }

        [DataMember]
        public string ComDeducao
        {
            get { return _ComDeducao; }
            set { _ComDeducao = value; }
        }


    }
    #endregion
}
