/*
 * Declares the parameterless constructor of cAUtil_Alv, which does no work.
 */
using System.Data.SqlClient;
using System.Data.SQLite;

namespace AndroidImportService
{
	internal partial class cAUtil_Alv
	{
		public cAUtil_Alv()
		{
		}
	}
}
