// Plain stand-ins for the ERP database's own stored procedures that the jobs call (their bodies are not in this
// repository): each does what its callers read back from it, on the tables of erp-schema.sql, and no more.
// MeteNoMovPro and MeteNoLogGeral insert the call's parameters into the same-named columns of MovProduto and
// LogGeral and return the new row's NumRegisto; the SaldoProduto procedures set @Existencia to the product's
// stock, the QuantNormal of its E+ and S- lines less that of its E- and S+ lines (as the code's own stock queries
// read MovProduto), over the lines that match each other parameter they are given ('%' matches any).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    public partial class Batch
    {
        /// <summary>The RETURN value of the procedure this request called.</summary>
        public int ReturnStatus;

        /// <summary>Runs one of the ERP's procedures; false when the name is none of them.</summary>
        bool ErpProcedure(string name, List<Param> args)
        {
            switch (name.ToLowerInvariant())
            {
                case "metenomovpro": PostRow("MovProduto", args); return true;
                case "metenologgeral": PostRow("LogGeral", args); return true;
                case "saldoproduto": case "saldoproduto_pro": case "saldoproduto_proarm": case "saldoproduto_proarmloc":
                case "saldoproduto_proarmloclote": case "saldoproduto_prolote": case "saldoproduto_proarmloclote_dtfabricovalidade":
                    {
                        var t = E.Table(S.Database, "MovProduto");
                        string where = string.Concat(args.Where(a => !a.Output && t.Find(a.Name.TrimStart('@')) != null)
                            .Select(a => $" AND IsNull([{a.Name.TrimStart('@')}], '') LIKE {a.Name}"));
                        object stock = 0m;
                        new Batch(E, S, args).Run("SELECT IsNull(Sum(CASE WHEN AfectaStk IN ('E+', 'S-') THEN QuantNormal WHEN AfectaStk IN ('E-', 'S+') "
                            + "THEN -QuantNormal END), 0) FROM MovProduto WHERE Codigo = @Produto" + where, x => { if (x.Sets.Count > 0) stock = x.Sets[0].Rows[0][0]; });
                        foreach (var a in args.Where(a => a.Output && string.Equals(a.Name, "@Existencia", StringComparison.OrdinalIgnoreCase))) a.Value = stock;
                        return true;
                    }
                default: return false;
            }
        }

        /// <summary>Inserts the call's parameters into the table's same-named columns; its NumRegisto is the RETURN value.</summary>
        void PostRow(string table, List<Param> args)
        {
            var t = E.Table(S.Database, table) ?? throw new SqlError(208, $"Invalid object name '{table}'.");
            var cols = args.Where(a => t.Find(a.Name.TrimStart('@')) is Col c && !c.Identity).ToList();
            new Batch(E, S, args).Run($"INSERT INTO [{table}] ({string.Join(", ", cols.Select(a => "[" + a.Name.TrimStart('@') + "]"))}) "
                + $"VALUES ({string.Join(", ", cols.Select(a => a.Name))})", _ => { });
            ReturnStatus = Convert.ToInt32(S.Identity);
        }
    }
}
