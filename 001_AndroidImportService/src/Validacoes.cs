/*
 * Holds five strings and three integers as a plain data object with no logic of its own. No member
 * reads or changes another, so callers can set them in any order. The constructor starts every
 * string as empty and every integer at zero, so a fresh instance returns no nulls until a caller
 * assigns one.
 */
using System.Windows.Forms;

namespace AndroidImportService
{
    public class Validacoes
    {

        private string mMsg;
        private string mTitulo;
        private int mContinua;
        private int mPergunta;
        private string mB1_Cap;
        private string mB2_Cap;
        private string mPassword;
        private int mVista;

        /// <summary>
        /// The defaults go through the property setters, which only store the value, so the result
        /// matches writing the fields directly.
        /// </summary>
        public Validacoes()
        {
            this.Msg = "";
            this.Titulo = "";
            this.Continua = 0;
            this.Pergunta = 0;
            this.B1_Cap = "";
            this.B2_Cap = "";
            this.Password = "";
            this.Vista = 0;
        }

        public string Msg
        {
            get
            {
                return mMsg;
            }
            set
            {
                mMsg = value;
            }
        }

        public string Titulo
        {
            get
            {
                return mTitulo;
            }
            set
            {
                mTitulo = value;
            }
        }

        /// <summary>
        /// No setter checks its value, so any integer, including negatives, is kept as given.
        /// </summary>
        public int Continua
        {
            get
            {
                return mContinua;
            }
            set
            {
                mContinua = value;
            }
        }

        public int Pergunta
        {
            get
            {
                return mPergunta;
            }
            set
            {
                mPergunta = value;
            }
        }

        public string B1_Cap
        {
            get
            {
                return mB1_Cap;
            }
            set
            {
                mB1_Cap = value;
            }
        }

        public string B2_Cap
        {
            get
            {
                return mB2_Cap;
            }
            set
            {
                mB2_Cap = value;
            }
        }

        /// <summary>
        /// The value is kept and returned exactly as assigned, with no transformation.
        /// </summary>
        public string Password
        {
            get
            {
                return mPassword;
            }
            set
            {
                mPassword = value;
            }
        }

        public int Vista
        {
            get
            {
                return mVista;
            }
            set
            {
                mVista = value;
            }
        }

    }
}
