using System;
using System.Collections.Generic;
using System.Text;
using Ionic.Zip;
using System.IO;

namespace AndroidImportService
{
    class ZipEntries
    {
        public string ItemFullName = "";
        public string ItemName = ""; 
        public Int64 ItemSize = 0;

        public ZipEntries()
        {
        }
    }

    public class JalridorZip
    {
        //		Constantes utilizadas para implementar a funcionalidade das Propriedades e Métodos
        //		do Controlo Dll

        public const int def_DZ_ZIP = 4;
        public const int def_DZ_DEFAULT_COMPRESS = 5;

        // Variaveis privadas , representam as propriedades
        // visiveis para o exterior;
        private int mActionDZ = 0;
        private int mCompressionFactor = def_DZ_DEFAULT_COMPRESS;
        private bool mDeleteOriginalFlag = false;
        private bool mEncryptFlag = false;
        private string mEncryptCode = "";
        private int mErrorCode = 0;
        private string mItemList = "";
        private string mTempPath = "";
        private string mZipFile = "";
        private string mLastItem = "";
        private int currentMajorCount = 0;
        private int currentMinorCount = 0;

        private Dictionary<String, ZipEntries> finalItemList;

        /// <summary>
        ///  Construtor default - Define algumas variaveis internas
        /// </summary>
        public JalridorZip()
        {
            // The archive is built in this folder before being written to ZipFile; set TempPath
            // before ActionDZ to use a different folder.
            mTempPath = Path.GetTempPath();
        }
        // --------------- Propriedades -------------
        /// <summary>
        /// Propriedade, Efectua a Accao de compactacao do ficheiro Zip
        /// - ActionDZ = 4 - Cria Ficheiro Zip
        /// </summary>
        public int ActionDZ
        {
            get { return mActionDZ; }
            // Setting ActionDZ runs the whole operation at once, so every other property must
            // already be set. Any value other than def_DZ_ZIP throws.
            set
            {
                mActionDZ = value;
                CreateZip();
            }
        }
        /// <summary>
        /// Propriedade, Indica o Nivel da compactacao
        /// 0 - None  Nao Comprime nada
        /// 1 - Fast  Comprime o Minimo
        /// 2 - Average Comprime o Medio
        /// 3 - Max. Comprime o Maximo
        /// </summary>
        public int CompressionFactor
        {
            get { return mCompressionFactor; }
            set { mCompressionFactor = value; }
        }
        /// <summary>
        /// Propriedade, Indica se os ficheiros originais sao apagados
        /// depois de serem compactados
        /// False - Mantem-se
        /// True  - Sao Apagados
        /// </summary>
        public bool DeleteOriginalFlag
        {
            get { return mDeleteOriginalFlag; }
            set { mDeleteOriginalFlag = value; }
        }
        /// <summary>
        /// Propriedade, Indica se Zip deve ser encriptado
        /// False - Nao encripta
        /// True  - Encripta usando EncryptCode como chave
        /// </summary>
        public bool EncryptFlag
        {
            get { return mEncryptFlag; }
            set { mEncryptFlag = value; }
        }
        /// <summary>
        /// Codigo a ser utilizado na encriptacao do Zip, mediante EncryptFlag a true
        /// </summary>
        public string EncryptCode
        {
            get { return mEncryptCode; }
            set { mEncryptCode = value; }
        }
        /// <summary>
        /// Codigo de Erro, devolvido no caso do metodo ActionZip, gerar um excepcao
        /// </summary>
        public int ErrorCode
        {
            get { return mErrorCode; }

        }
        /// <summary>
        /// Lista de itens que devem ser incluidos no Ficheiro Zip
        /// os itens devem ser separados por <space> e delimitados por <oipen><close> ""caminho unix""
        /// </summary>
        public string ItemList
        {
            get { return mItemList; }
            set { mItemList = value; }
        }
        /// <summary>
        /// Caminho temporario, vai ser usado na construcao do Ficheiro Zip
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
            // Quotes are stripped so a Windows path given as "C:\x\a.zip" can be used directly as
            // a file name.
            set { mZipFile = value.Replace("\"", ""); }
        }

        // --------------- Metodos -------------

        /// <summary>
        /// Metodo que fornece uma descricao do erro, baseado no ErroCode
        /// </summary>
        /// <param name="ErrorCode"> Integer, Codigo de erro </param>
        /// <returns>String com a descricao do erro <br/>
        ///
        ///          -100: Erro ao eliminar ficheiro zip;<br/>
        ///          -200: Nome ficheiro zip Inválido;<br/>
        ///          -300: Erro ao adicionar ficheiro ao zip;<br/>
        ///          -400: Erro ao adicionar ficheiro da Lista;
        /// </returns>
        /// 
        public string getErrorDescription(int ErrorCode)
        {
            String Description = "";

            if (ErrorCode == -100) { Description = "Erro ao eliminar ficheiro zip"; /* errNoFile */ }
            else if (ErrorCode == -200) { Description = "Nome ficheiro zip Inválido;"; /* errNoErr */ }
            else if (ErrorCode == -300) { Description = "Erro ao adicionar ficheiro ao zip;"; /* errNoErr */ }
            else if (ErrorCode == -400) { Description = "Erro ao adicionar ficheiro da Lista;"; /* errNoErr */ }

            return Description;
        }

        private void CreateZip()
        {
            // Counters, last item and list are reset on every run, so one instance can be reused
            // for several archives.
            currentMajorCount = 0;
            currentMinorCount = 0;
            mLastItem = "";

            finalItemList = new Dictionary<string, ZipEntries>();

            // Define se a operacao nao seja efectuar uma compactacao, sair
            if (mActionDZ != def_DZ_ZIP)
            {
                throw new System.Exception("ActionDZ not Supported");
            }

            // Ok
            mErrorCode = 0;

            // Elimina ficheiro Zip se NECESS
            try
            {
                // Any older archive with the same name is removed first, so items from an earlier
                // run are never mixed into this one.
                if (System.IO.File.Exists(mZipFile))
                {
                    System.IO.File.Delete(mZipFile);
                }
            }
            catch (Exception e) //ErrorCode = -100;
            {
                // Each failure is rethrown with its numeric code as the first line of the message,
                // followed by the original message and stack trace. Callers read the code from
                // there.
                throw new Exception(string.Format("{0}\r\n{1}\r\n{2}",
                    -100, e.Message, e.StackTrace));
            }

            Ionic.Zip.ZipFile zip = null;

            // Abrir Ficheiro Zip.. Sera criado se nao existir
            try
            {
                zip = new Ionic.Zip.ZipFile(mZipFile);
                // Zip64 is always on, so archives and entries past the 4 GB and 65535-entry limits
                // of plain zip can be saved.
                zip.UseZip64WhenSaving = Zip64Option.Always;

                zip.BufferSize = 1024 * 1024;
                // Values 0 to 9 map to the deflate levels. Any other value, including a negative
                // one, falls back to the library default.
                if (mCompressionFactor == 0)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
                }
                else if (mCompressionFactor == 1)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed;
                }
                else if (mCompressionFactor == 2)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level2;
                }
                else if (mCompressionFactor == 3)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level3;
                }
                else if (mCompressionFactor == 4)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level4;
                }
                else if (mCompressionFactor == 5)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level5;
                }
                else if (mCompressionFactor == 6)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level6;
                }
                else if (mCompressionFactor == 7)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level7;
                }
                else if (mCompressionFactor == 8)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Level8;
                }
                else if (mCompressionFactor == 9)
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                }
                else
                {
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                }
                zip.SaveProgress += new EventHandler<SaveProgressEventArgs>(zip_SaveProgress);
                // A threshold of -1 turns off parallel deflate in DotNetZip, so each entry is
                // compressed on a single thread.
                zip.ParallelDeflateThreshold = -1;
                zip.TempFileFolder = mTempPath;

                // The password is applied only when EncryptFlag is true. EncryptCode alone has no
                // effect.
                if (mEncryptFlag)
                {
                    zip.Password = mEncryptCode;
                }

            }
            catch (Exception e) //ErrorCode = -200;
            {
                throw new Exception(string.Format("{0}\r\n{1}\r\n{2}",
                    -200, e.Message, e.StackTrace));
            }

            // Constroi uma Match Lis, isto e, trata os "*.pdf" e "Exceptions"
            // vai construir uma lista final de items que sera adicionada ao Zip.
            // Tem a desvantagem de ter em memoria os itens.

            List<string> incllist = new List<string>();

            string itm = "";
            int i = 0;
            // Items are split on the three-character separator quote, space, quote. For
            // "C:\a\x.txt" "C:\in\*.pdf" the first item ends just before the separator. The next
            // item starts 3 characters later, and the surrounding quotes are stripped afterwards.
            int firstp = mItemList.IndexOf("\" \"");
            int start = 0;
            // A list with no separator, including an empty list, is kept as one item. Its quotes
            // are removed here.
            if (firstp > 0)
            {

                for (i = 0; i < mItemList.Length; i++)
                {
                    itm = "";
                    if (firstp > 0)
                    {
                        itm = mItemList.Substring(start, firstp - start);

                    }
                    else
                    {
                        itm = mItemList.Substring(start);
                    }
                    if (itm.Trim().Length > 0)
                    {
                        itm = itm.Replace("\"", "");
                        if (itm.Trim().Length > 0)
                        {
                            incllist.Add(itm);
                        }
                    }

                    start = firstp + 3;
                    firstp = mItemList.IndexOf("\" \"", start);
                    // With no separator left, the rest of the string is the last item. The loop
                    // then ends, so the for counter never controls how many items are read.
                    if (firstp < 0)
                    {
                        // este erro aconte quando fica um fim de executao, a faltar a porção de ficheiro
                        itm = mItemList.Substring(start);
                        itm = itm.Replace("\"", "");
                        if (itm.Trim().Length > 0)
                        {
                            incllist.Add(itm);
                        }
                        break;
                    }

                }

            }
            else
            {
                incllist.Add(mItemList.Replace("\"", ""));
            }

            string[] pl = incllist.ToArray();
            for (i = 0; i < pl.Length; i++)
            {
                // For a wildcard item, everything before the last backslash is the folder and the
                // last segment is the pattern. "C:\in\*.pdf" searches "C:\in\" for "*.pdf". Only
                // that folder is searched, not its subfolders.
                if (pl[i].Contains("*"))
                {
                    string[] strdir = pl[i].Split(new char[] { '\\' });
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (int i1 = 0; i1 < strdir.Length - 1; i1++)
                    {
                        sb.Append(strdir[i1]);
                        if (i1 < strdir.Length - 1) { sb.Append(@"\"); }
                    }
                    DirectoryInfo di = new DirectoryInfo(sb.ToString());
                    FileInfo[] fis = di.GetFiles(strdir[strdir.Length - 1]);
                    for (int j = 0; j < fis.Length; j++)
                    {
                        ZipEntries ze = new ZipEntries();
                        ze.ItemName = fis[j].Name;
                        ze.ItemFullName = fis[j].FullName;
                        ze.ItemSize = fis[j].Length;
                        // Entries are keyed by bare file name because all of them go to the
                        // archive root. Two files with the same name from different folders make
                        // Dictionary.Add throw an ArgumentException.
                        finalItemList.Add(fis[j].Name, ze);
                    }
                }
                else
                {
                    ZipEntries ze = new ZipEntries();
                    pl[i] = pl[i].Replace("\"", "");
                    FileInfo fi = new FileInfo(pl[i]);
                    // A named file that does not exist is skipped without an error.
                    if (fi.Exists)
                    {
                        ze.ItemSize = fi.Length;
                        ze.ItemName = fi.Name;
                        ze.ItemFullName = pl[i];
                        finalItemList.Add(fi.Name, ze);
                    }
                }
            }

            // Efectua a adicao dos ficheiros ao zip

            foreach (ZipEntries ze in finalItemList.Values)
            {
                try
                {
                    // The empty directory path stores every file at the root of the archive, with
                    // no folder structure.
                    zip.AddFile(ze.ItemFullName, "");
                }
                catch (Exception e) //ErrorCode = -300;
                {
                    throw new Exception(string.Format("{0}\r\n{1}\r\n{2}",
                          -300, e.Message, e.StackTrace));
                }
            }

            try
            {
                // The files are read and compressed here. Until Save, AddFile only records the
                // entries.
                zip.Save();
            }
            catch (Exception e) //ErrorCode = -400;
            {
                throw new Exception(string.Format("{0}\r\nSave:\r\n{1}\r\n{2}",
                       -400, e.Message, e.StackTrace));
            }
            zip.Dispose();

            // Se necessario apaga os ficheiros que foram adicionados ao Zip
            if (mDeleteOriginalFlag)
            {
        		foreach (ZipEntries ze in finalItemList.Values) {
                    try
                    {
                        File.Delete(ze.ItemFullName);
                    }
                    catch (Exception e) //ErrorCode = -400;
                    {
                        throw new Exception(string.Format("{0}\r\n{1}\r\n{2}",
                            -400, e.Message, e.StackTrace));
                    }
                }
            }
        }

        /// <summary>
        /// This handler is attached for save progress but does nothing.
        /// </summary>
        void zip_SaveProgress(object sender, SaveProgressEventArgs e)
        {
        }
    }
}
