/*
 * Holds list and operation identifiers, a caption, Obs text and a Splitter flag, all set through
 * either constructor and still writable afterwards.
 */
namespace AndroidImportService
{
    public class opToSign
    {
        public opToSign(string _listaAppID, string _opID, string _Caption, string _Obs)
        {
            listaAppId=_listaAppID;
            opID = _opID;
            Caption = _Caption;
            Obs = _Obs;
            // The four-argument constructor always leaves Splitter false; only the five-argument
            // constructor can make it true.
            Splitter = false;
        }
        public opToSign(string _listaAppID, string _opID, string _Caption, string _Obs, bool _Splitter)
        {
            listaAppId = _listaAppID;
            opID = _opID;
            Caption = _Caption;
            Obs = _Obs;
            Splitter = _Splitter;
        }
        public string listaAppId { get; set; }
        public string opID { get; set; }
        public string Caption { get; set; }
        public string Obs { get; set; }
        public bool Splitter { get; set; }
    }
}
