/*
 * Adds to the partial eInvoicing class a method that ignores its inputs.
 */
namespace AndroidImportService
{
    public partial class eInvoicing
    {
        private string getDescricaoLinhaDocSemIva_Impselo(string tipo, string numero, string ano)
        {
            // Neither tipo, numero nor ano is read; each call returns an empty string.
            return "";
        }
    }
}
