/*
 * Lists four column kinds, numbered from zero to three.
 */
using System.Data.SqlClient;
using System.IO.Compression;
using Ionic.Zip;



namespace AndroidImportService
{
    public enum ColumnType
    {
        colString = 0, colValor = 1, colDateTime = 2, colDefValues = 3
    }
}
