using System;
using System.Runtime.InteropServices;
using System.IO;
using Ionic.Zip;
using System.Text.RegularExpressions;

namespace AndroidImportService
{
    public class JalridorUnzip
    {

        // A Delegate is basically a pointer to a function. In this case we will create a function pointer:

        // Create the delegate for MajorStatus ...
        public delegate void UnzipMajorStatus_EvHandler(string actionBarText, int percentDone, ref int CancelProcess);
        public delegate void UnzipMinorStatus_EvHandler(string jobDetailsGotoText, int percentDone, ref int CancelProcess);

        //Create the event associated with the delegate
        public event UnzipMajorStatus_EvHandler UnzipMajorStatus;
        public event UnzipMinorStatus_EvHandler UnzipMinorStatus;
        // 
        //		Constantes utilizadas para implementar a funcionalidade das Propriedades e Métodos
        //		do Controlo Dll
        // 
        public const int def_DZ_UNZIP = 8;

        private const int CDLL_OK = 0;
        private const int CDLL_CANCEL = 1;


        // Variaveis privadas , representam as propriedades
        // visiveis para o exterior;
        private int mActionDZ = 0;
        private bool mDecryptFlag = false;
        private string mDecryptCode = "";
        private string mDestination = "";
        private bool mDiagnosticFlag = false;
        private int mErrorCode = 0;
        private string mFileSpec = "*.*";
        private bool mOverwriteFlag = false;
        private string mTempPath = "";
        private string mZipFile = "";
        private string mLastItem = "";
        private int currentMajorCount = 0;
        private int currentMinorCount = 0;
        private int totalCount = 0;

        /// <summary>
        ///  Construtor default - Define algumas variaveis internas
        /// </summary>
        public JalridorUnzip()
        {
            mTempPath = Path.GetTempPath();
        }

        /// <summary>
        /// This is a case-insensitive, LIKE-style match. Regex metacharacters are escaped first,
        /// then "_" matches one character and "*" matches any run of characters. "*.txt" becomes
        /// the anchored pattern .*\.txt, so it matches "a.TXT" but not "a.txt.bak".
        /// </summary>
        public static bool IsLike(string pattern, string text)
        {
            pattern = pattern.ToLower();
            text = text.ToLower();
            // "*" is swapped for "%" before escaping, so it survives as a wildcard, while a
            // literal "?" or "+" is escaped and matched as written.
            pattern = pattern.Replace("*", "%");
            string PatternEx = Regex.Replace(pattern, "\\.|\\$|\\^|\\{|\\[|\\(|\\||\\)|\\*|\\+|\\?|\\\\",
                ch => @"\" + ch);
            string PatternV = PatternEx.Replace('_', '.').Replace(@"%", ".*");
            // \A and \z anchor the pattern, so the whole entry name must match, not just part of
            // it.
            Regex reg = new Regex(@"\A" + PatternV + @"\z", RegexOptions.Singleline);
            bool result = reg.IsMatch(text);
            return result;
        }

        // --------------- Propriedades -------------
        /// <summary>
        /// Propriedade, Efectua a Accao de descompactacao do ficheiro Zip
        /// - ActionDZ = 8 - Descompacta Ficheiro Zip
        /// </summary>
        public int ActionDZ
        {
            get { return mActionDZ; }
            set
            {
                mActionDZ = value;
                // Setting ActionDZ runs the extraction or diagnosis at once, so every other
                // property must already be set.
                DoUnzipFile();
            }
        }
        /// <summary>
        /// Propriedade, Indica se o Zip deve ser desencriptado com DecryptCode
        /// </summary>
        public bool DecryptFlag
        {
            get { return mDecryptFlag; }
            set { mDecryptFlag = value; }
        }
        /// <summary>
        /// Propriedade Codigo encriptacao
        /// </summary>
        public string DecryptCode
        {
            get { return mDecryptCode; }
            set { mDecryptCode = value; }
        }
        /// <summary>
        /// Propriedade Codigo erro
        /// </summary>
        public int ErrorCode
        {
            get { return mErrorCode; }
            set { }
        }
        /// <summary>
        /// Propriedade para filtar ficheiros a extrair
        /// </summary>
        public string FileSpec
        {
            get { return mFileSpec; }
            set { mFileSpec = value; }
        }
        /// <summary>
        /// Propriedade se deve substituir ficheiros
        /// </summary>
        public bool OverwriteFlag
        {
            get { return mOverwriteFlag; }
            set { mOverwriteFlag = value; }
        }
        /// <summary>
        /// Propriedade para efectuar diagnotico ao Zip, testar se pode ser descompactado
        /// </summary>
        public bool DiagnosticFlag
        {
            get { return mDiagnosticFlag; }
            set { mDiagnosticFlag = value; }
        }

        /// <summary>
        /// Caminho temporario, vai ser usado na descompactacao do Ficheiro Zip
        /// </summary>
        public string TempPath
        {
            get { return mTempPath; }
            set { mTempPath = value; }
        }
        /// <summary>
        /// Nome do Ficheiro Zip, O nome deve ser Completo e deve incluir o path do Ficheiro Zip em sistemas
        /// windows pode conter "Aspas"
        /// </summary>
        public string ZipFile
        {
            get { return mZipFile; }
            set { mZipFile = value; }
        }
        /// <summary>
        /// Directorio de destino, directorio onde o Zip vai ser descompactado
        /// </summary>
        public string Destination
        {
            get { return mDestination; }
            set { mDestination = value; }
        }

        // --------------- Metodos -------------

        /// <summary>
        /// Metodo que fornece uma descricao do erro, baseado no ErroCode
        /// </summary>
        /// <param name="ErrorCode"> Integer, Codigo de erro </param>
        /// <returns>String com a descricao do erro <br/>
        ///-100: Erro ao abrir ficheiro zip; -200:Erro ao extrair ficheiro; -300: Accao não suportada (ActionDZ);<br/>
        ///-400: Pasta destino inexistente ou inválida; <br/>
        ///	3; Erro de estrutura no ficheiro zip <br/>
        ///	41: Ficheiro Encriptado - Verifique a password 
        /// </returns>
        /// 
        public string getErrorDescription(int ErrorCode)
        {
            String Description = "";

            if (ErrorCode == -100) { Description = "Erro ao abrir  ficheiro zip"; /* errNoFile */ }
            else if (ErrorCode == -200) { Description = "Erro ao extrair ficheiro"; /* errNoErr */ }
            else if (ErrorCode == -300) { Description = "Acçao não suportada (ActionDZ)"; /* errNoErr */ }
            else if (ErrorCode == -400)
            {
                Description = "Pasta destino inexistente ou inválida";
                /* errNoErr */
            }
            else if (ErrorCode == 3) { Description = "Erro de estrutura no ficheiro zip"; /* errNoErr */ }
            else if (ErrorCode == 41) { Description = "Ficheiro Encriptado - Verifique a password"; /* errNoErr */ }

            return Description;
        }


        private void DoUnzipFile()
        {
            mErrorCode = 0;
            mLastItem = "";
            currentMajorCount = 0;
            currentMinorCount = 0;
            totalCount = 0;

            if (mActionDZ != def_DZ_UNZIP)
            {
                //Nao aceite
                mErrorCode = -300;
                throw new Exception(getErrorDescription(mErrorCode));
            }

            // In diagnostic mode the archive is only checked and nothing is extracted, so
            // Destination is not validated.
            if (!DiagnosticFlag)
            {
                // Valida se o directorio de destino esta definido
                if (mDestination.Trim().Length == 0)
                {
                    //ErrorCode = -400;
                    mErrorCode = -400;
                    throw new System.Exception(getErrorDescription(mErrorCode));

                }
                // Tabem confirma se existe fisicamente...
                DirectoryInfo di = new DirectoryInfo(mDestination);
                if (!di.Exists)
                {
                    mErrorCode = -400;
                    throw new System.Exception(getErrorDescription(mErrorCode));
                }
            }
            else
            {

                if (mDecryptCode.Length != 0)
                {
                    if (!Ionic.Zip.ZipFile.CheckZipPassword(mZipFile, mDecryptCode))
                    {
                        mErrorCode = 41;
                        throw new System.Exception(getErrorDescription(mErrorCode));
                    }
                }
                else
                {
                    // With no DecryptCode, only the archive structure is tested. The true argument
                    // asks DotNetZip to test-extract the entries as well.
                    if (!Ionic.Zip.ZipFile.IsZipFile(mZipFile, true))
                    {
                        mErrorCode = 3;
                        throw new System.Exception(getErrorDescription(mErrorCode));
                    }
                }
                // zip ok, filte de zip nao causa erro se nao existir...
                mErrorCode = 0;
                return;

            }

            // Try to read the entries in the zip file
            Ionic.Zip.ZipFile zip = null;


            try
            {
                zip = new Ionic.Zip.ZipFile(mZipFile);
                zip.TempFileFolder = mTempPath;

                zip.ExtractProgress += new EventHandler<ExtractProgressEventArgs>(zip_ExtractProgress);
                if (mDecryptFlag)
                {
                    zip.Password = mDecryptCode;
                }

            }
            catch (Exception ex) //ErrorCode = -100
            {
                throw new Exception(string.Format("{0}\r\n{1}\r\n{2}",
                    -100, ex.Message, ex.StackTrace));
            }

            // The first pass only counts the entries that match, so that per-entry progress can be
            // shown as a percentage of the total.
            foreach (ZipEntry e in zip)
            {
                if (UnzipMajorStatus != null)
                {
                    int CancelProc = CDLL_OK;
                    if (CancelProc == CDLL_CANCEL)
                    {
                        break;
                    }
                }

                bool Match = false;
                // "*.*" skips pattern matching and takes every entry, including names without a
                // dot.
                if (!mFileSpec.Equals("*.*"))
                {
                    bool EntryMatches = IsLike(mFileSpec, e.FileName);
                    if (EntryMatches == true)
                    {
                        Match = true;
                    }
                }
                else
                {
                    Match = true;
                }
                if (Match)
                {
                    totalCount++;
                }
            }

            foreach (ZipEntry e in zip)
            {

                if (UnzipMajorStatus != null)
                {
                    int CancelProc = CDLL_OK;
                    if (CancelProc == CDLL_CANCEL)
                    {
                        break;
                    }
                }

                bool Match = false;
                if (!mFileSpec.Equals("*.*"))
                {
                    bool EntryMatches = IsLike(mFileSpec, e.FileName);
                    if (EntryMatches == true)
                    {
                        Match = true;
                    }
                }
                else
                {
                    Match = true;
                }
                if (Match)
                {
                    try
                    {
                        ExtractExistingFileAction ovf = ExtractExistingFileAction.Throw;
                        if (mOverwriteFlag)
                        {
                            ovf = ExtractExistingFileAction.OverwriteSilently;
                        }

                        // The resolved target must stay under Destination. An entry name such as
                        // "..\x.txt" is refused before anything is written.
                        if (!IsInsideFolder(mDestination, e.FileName))
                        {
                            throw new IOException(string.Format("Entrada fora da pasta destino: {0}", e.FileName));
                        }

                        if (mDecryptFlag)
                        {
                            e.ExtractWithPassword(mDestination, ovf, mDecryptCode);
                        }
                        else
                        {
                            e.Extract(mDestination, ovf);
                        }
                    }
                    catch (Exception ff)
                    {
                        mErrorCode = -200;
                        // The error code is stored and also placed as the first line of the
                        // message. The first entry that fails stops the whole extraction.
                        throw new System.Exception(string.Format("{0}\r\n{1}\r\n{2}",
                            -200, ff.Message, ff.StackTrace));
                    }
                }
            }
            zip.Dispose();
        }

        /// <summary>
        /// The trailing separator is added so that "C:\out" does not accept "C:\output\x". The
        /// comparison ignores case, as Windows paths do.
        /// </summary>
        private static bool IsInsideFolder(string folder, string entryName)
        {
            string basePath = Path.GetFullPath(folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string target = Path.GetFullPath(Path.Combine(basePath, entryName));
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is called repeatedly for each entry. It does nothing while no entry is current or
        /// when no entries matched, which also avoids dividing by zero.
        /// </summary>
        void zip_ExtractProgress(object sender, ExtractProgressEventArgs e)
        {
            if (e.CurrentEntry == null) { return; }

            if (totalCount == 0) { return; }

            double percent = 0;
            int CancelProc = 0;
            // A new file name marks the start of the next entry. With 3 of 4 entries started, the
            // major status reports 75.
            if (e.CurrentEntry.FileName != mLastItem)
            {
                currentMajorCount++;
                percent = (double)currentMajorCount / totalCount;
                percent *= 100;
                CancelProc = 0;
                if (UnzipMajorStatus != null)
                {
                    UnzipMajorStatus(e.CurrentEntry.FileName, (int)percent, ref CancelProc);
                    if (CancelProc == CDLL_CANCEL)
                    {
                        e.Cancel = true;
                        return;
                    }

                }
                if (UnzipMinorStatus != null)
                {
                    UnzipMinorStatus(string.Format("extracting: {0}\\{1}", mDestination, e.CurrentEntry.FileName), 0, ref CancelProc);
                    if (CancelProc == CDLL_CANCEL)
                    {
                        e.Cancel = true;
                        return;
                    }

                }
            }
            mLastItem = e.CurrentEntry.FileName;

            if (UnzipMinorStatus != null)
            {



                // Byte progress is skipped while the total size is unknown or zero.
                if (e.TotalBytesToTransfer == 0) { return; }

                CancelProc = 0;
                percent = (double)e.BytesTransferred / e.TotalBytesToTransfer;
                percent *= 100;

                if ((percent < 0) || (percent > 100))
                {
                    return;
                }
                // The minor status is raised only when the whole percent changes. For a 1000-byte
                // entry, 505 and 509 bytes both give 50, so only the first of them is reported.
                if (currentMinorCount != (int)percent)
                {
                    UnzipMinorStatus(string.Format("extracting: {0}\\{1}", mDestination, e.CurrentEntry.FileName), (int)percent, ref CancelProc);
                    if (CancelProc == CDLL_CANCEL)
                    {
                        e.Cancel = true;
                        return;
                    }
                    // The last reported percent is remembered so the next call can tell whether it
                    // changed.
                    currentMinorCount = (int)percent;
                }
                else
                {
                    if (currentMinorCount == 0)
                    {
                        UnzipMinorStatus(string.Format("extracting: {0}\\{1}", mDestination, e.CurrentEntry.FileName), 0, ref CancelProc);

                    }

                }

            }
        }
    }
}
