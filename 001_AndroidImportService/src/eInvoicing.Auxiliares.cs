/*
 * Helper routines for invoice data tables. They find the earliest disposal date across rows,
 * falling back to the first row's issue date, and sum the per-line other-tax amounts that have no
 * VAT table. Smaller helpers take a string's first word, test a value for blankness, and supply
 * the default SQL statement.
 */
using System.Data.Odbc;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System;
using System.Data;
using System.Media;
using System.ServiceProcess;
using System.Configuration.Install;
using System.CodeDom.Compiler;
using System.Timers;
using System.Management;
using System.IO.Compression;
using Ionic.Zlib;
using Ionic.Zip;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Org.BouncyCastle.Crypto;
using System.ServiceModel.Description;
using HtmlAgilityPack;
using System.Drawing.Printing;

namespace AndroidImportService
{
    public partial class eInvoicing
    {
        /// <summary>
        /// Dates are compared as strings, so they order correctly only in year-month-day form; the
        /// sentinel sorts after any such date.
        /// </summary>
        private string GetDataDisposicaoMaisAntiga(DataTable dt)
        {
            String vRetval = "9999-99-99";
            foreach (DataRow dtrow in dt.Rows)
            {
                if (dtrow["MP_DataDisposicao"].ToString().Length > 0)
                {
                    if (dtrow["MP_DataDisposicao"].ToString().CompareTo(vRetval) < 0)
                    {
                        vRetval = dtrow["MP_DataDisposicao"].ToString();
                    }
                }
            }

            // No row had a disposal date, so the table must have at least one row here.
            if (vRetval.Equals("9999-99-99"))
            {
                vRetval = dt.Rows[0]["Issue_Date"].ToString();
            }

            return vRetval;
        }

        private string FirstWord(string s)
        {

            // For example, "Rua Nova 1" gives "Rua"; a string with no space is returned whole.
            string sNew = (s.IndexOf(" ") > -1 ? s.Substring(0, s.IndexOf(" ")) : s);

            return sNew;
        }

        private bool isVazio(Object value)
        {
            // A null value throws; DBNull counts as blank because its string is empty.
            return value.ToString().Trim().Length == 0;
        }

        private Double getValorOutrosImpostosSemIvaPorLinha(string identifica, DataTable dt)
        {
            Double vRetval = 0;
            foreach (DataRow dtrow in dt.Rows)
            {
                if (dtrow["MP_Identifica"].ToString().Equals(identifica))
                {
                    // Only taxes with a blank VAT table are summed; for example, two matching rows
                    // of 1.5 and 2.0 give 3.5.
                    if (dtrow["OutImp_TabIva"].ToString().Trim().Length == 0)
                    {
                        vRetval += MainMod.drdouble(dtrow["OutImp_ValImposto"]);
                    }
                }

            }
            return vRetval;
        }

        private string getSQLStatement()
        {
            return getSQLStatement(3);
        }   
    }
}
