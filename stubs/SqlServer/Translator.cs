/*
 * Turns each parsed T-SQL statement into SQLite SQL, resolving column names through nested scopes
 * of sources and tracking SQL Server types so that comparisons, concatenation and conversions
 * follow SQL Server's rules.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    class Source
    {
        public string Alias, TableName, Emit; public List<Col> Cols; public TableInfo Table;
        public Col Find(string n) => Cols.FirstOrDefault(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase));
        public bool Named(string q) => string.Equals(Alias ?? TableName, q, StringComparison.OrdinalIgnoreCase);
        public string Sql(Col c) => TableInfo.Q(Emit) + "." + TableInfo.Q(c.Name);
    }
    class Scope
    {
        public readonly List<Source> Sources = new List<Source>(); public Scope Parent; public string RenameTarget;
        public List<Col> SelectCols; // for ORDER BY on select-list aliases
    }

    /// <summary>Runs one T-SQL batch of a connection: parses it with ScriptDom, translates each statement to SQLite SQL
    /// (or carries it out itself: DDL checks, catalog, procedures) and gives back what SQL Server would.</summary>
    public partial class Batch
    {
        readonly Engine E; readonly Session S;
        readonly Dictionary<string, Param> P = new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase);
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string Q(string s) => TableInfo.Q(s);
        static string Lit(string s) => Engine.Lit(s);

        public Batch(Engine e, Session s, IEnumerable<Param> ps)
        {
            E = e; S = s;
            // Names compare as sysname does: trailing spaces are ignored.
            if (ps != null) foreach (var p in ps) P[(p.Name.StartsWith("@") ? p.Name : "@" + p.Name).TrimEnd(' ')] = p;
        }
        public IEnumerable<Param> Params => P.Values;
        string ViewSchema; // a view's body names the tables of its own database without the schema, as SQLite asks

        List<SQLiteParameter> Bound() =>
            P.Values.Select((p, i) => new SQLiteParameter("@p_" + i, Values.ToStorage(p.Value))).ToList();
        string PName(string n) => "@p_" + P.Keys.ToList().FindIndex(k => string.Equals(k, n.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));

        public static IList<TSqlStatement> Parse(string sql)
        {
            var parser = new TSql150Parser(true);
            var frag = parser.Parse(new StringReader(sql), out IList<ParseError> errs);
            if (errs.Count > 0) throw new SqlError(102, errs[0].Message.TrimEnd(), 15, 1);
            frag.Accept(new UnionOrderCheck()); // a parse error on SQL Server, so before anything runs
            return ((TSqlScript)frag).Batches.SelectMany(b => b.Statements).ToList();
        }

        // ---------------------------------------------------------------- types
        public static SqlType TypeOf(DataTypeReference d, bool inConvert = false)
        {
            string name = d.Name.BaseIdentifier.Value.ToLowerInvariant();
            var ps = (d as ParameterizedDataTypeReference)?.Parameters;
            if (name == "sysname") return SqlType.SysName;
            var t = SqlType.Parse(name);
            if (t == null) throw new SqlError(2715, $"Column, parameter, or variable #1: Cannot find data type {d.Name.BaseIdentifier.Value}.");
            if (ps != null && ps.Count > 0)
            {
                if (t.Name == "decimal" || t.Name == "numeric") return new SqlType(t.Name, 0, byte.Parse(ps[0].Value, Inv), ps.Count > 1 ? byte.Parse(ps[1].Value, Inv) : (byte)0);
                return new SqlType(t.Name, ps[0].Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(ps[0].Value, Inv));
            }
            if (inConvert && (t.Name == "varchar" || t.Name == "nvarchar" || t.Name == "char" || t.Name == "nchar")) return new SqlType(t.Name, 30);
            return t;
        }
        static int Rank(SqlType t) => t == null ? 0 : t.Name switch
        {
            "datetime" => 30, "smalldatetime" => 29, "date" => 28, "float" => 27, "real" => 26, "decimal" => 25, "numeric" => 25, "money" => 24, "smallmoney" => 23,
            "bigint" => 22, "int" => 21, "smallint" => 20, "tinyint" => 19, "bit" => 18, "ntext" => 17, "text" => 16, "image" => 15, "uniqueidentifier" => 13,
            "nvarchar" => 12, "nchar" => 11, "varchar" => 10, "char" => 9, "varbinary" => 8, "binary" => 7, _ => 1
        };
        static SqlType Wider(SqlType a, SqlType b) => a == null ? b : b == null ? a : Rank(b) > Rank(a) ? b : a;
        static bool IsStr(SqlType t) => t != null && t.IsString;
        static bool IsNum(SqlType t) => t != null && t.IsNumeric;

        // ---------------------------------------------------------------- tables
        TableInfo Resolve(SchemaObjectName n, bool mustExist = true)
        {
            string name = n.BaseIdentifier.Value, sch = n.SchemaIdentifier?.Value, dbn = n.DatabaseIdentifier?.Value;
            TableInfo t;
            if (name.StartsWith("##")) t = E.Table("tempdb", name);
            else if (name.StartsWith("#")) t = S.LocalTemps.TryGetValue(name, out var intern) ? E.Table("tempdb", intern) : null;
            else
            {
                string key = sch != null && (sch.Equals("sys", StringComparison.OrdinalIgnoreCase) || sch.Equals("information_schema", StringComparison.OrdinalIgnoreCase))
                    ? sch.ToLowerInvariant() + "." + name.ToLowerInvariant() : name.ToLowerInvariant();
                string db = string.IsNullOrEmpty(dbn) ? S.Database : dbn;
                if (Engine.IsCatalog(key) && (E.Table(db, name) == null || key.Contains("."))) return E.Catalog(db, key, S);
                t = E.Table(db, name);
            }
            if (t == null && mustExist) throw new SqlError(208, $"Invalid object name '{Name(n)}'.");
            if (t != null && !t.IsCatalog) E.CheckSchemaLock(t.Schema, t.Name, S);
            return t;
        }
        static string Name(SchemaObjectName n) => string.Join(".", n.Identifiers.Select(i => i.Value));

        string TableRef(TableReference r, Scope s)
        {
            switch (r)
            {
                case NamedTableReference n:
                    {
                        var t = Resolve(n.SchemaObject);
                        var src = new Source { Alias = n.Alias?.Value, TableName = n.SchemaObject.BaseIdentifier.Value, Cols = t.Cols, Table = t };
                        src.Emit = s.RenameTarget != null && src.Named(s.RenameTarget) ? "__u" : src.Alias ?? (t.Schema == "tempdb" || t.IsCatalog ? src.TableName : t.Name);
                        s.Sources.Add(src);
                        return $"{(t.Schema == ViewSchema ? Q(t.Name) : t.Sql)} AS {Q(src.Emit)}";
                    }
                case QualifiedJoin j:
                    {
                        string a = TableRef(j.FirstTableReference, s), b = TableRef(j.SecondTableReference, s);
                        string on = Bool(j.SearchCondition, s);
                        switch (j.QualifiedJoinType)
                        {
                            case QualifiedJoinType.Inner: return $"{a} INNER JOIN {b} ON {on}";
                            case QualifiedJoinType.LeftOuter: return $"{a} LEFT JOIN {b} ON {on}";
                            case QualifiedJoinType.RightOuter:
                                return $"{Paren(j.SecondTableReference, b)} LEFT JOIN {Paren(j.FirstTableReference, a)} ON {on}";
                            // A FULL OUTER JOIN reaches this point only when Spec has not
                            // rewritten it, that is when it is not the lone FROM item or the query
                            // has a GROUP BY. It then fails with error 40000, while SQL Server
                            // runs a full outer join wherever a join may stand.
                            default: throw new SqlError(40000, "FULL OUTER JOIN is not supported by this SQL Server stand-in.");
                        }
                    }
                case UnqualifiedJoin u:
                    {
                        if (u.UnqualifiedJoinType != UnqualifiedJoinType.CrossJoin)
                            throw new SqlError(40000, "CROSS/OUTER APPLY is not supported by this SQL Server stand-in.");
                        return $"{TableRef(u.FirstTableReference, s)} CROSS JOIN {TableRef(u.SecondTableReference, s)}";
                    }
                case QueryDerivedTable d:
                    {
                        var sql = Query(d.QueryExpression, s.Parent, out var cols);
                        if (d.Columns != null && d.Columns.Count > 0) for (int i = 0; i < cols.Count && i < d.Columns.Count; i++) cols[i] = new Col(d.Columns[i].Value, cols[i].Type);
                        var src = new Source { Alias = d.Alias.Value, Emit = d.Alias.Value, Cols = cols };
                        s.Sources.Add(src);
                        return $"({sql}) AS {Q(src.Emit)}";
                    }
                case JoinParenthesisTableReference p: return "(" + TableRef(p.Join, s) + ")";
                default: throw new SqlError(40000, r.GetType().Name + " is not supported by this SQL Server stand-in.");
            }
        }
        static string Paren(TableReference r, string sql) => r is JoinTableReference ? "(" + sql + ")" : sql;

        // ---------------------------------------------------------------- queries
        internal string Query(QueryExpression q, Scope parent, out List<Col> cols, bool inCompound = false)
        {
            switch (q)
            {
                case QuerySpecification spec: return Spec(spec, parent, out cols, inCompound);
                case QueryParenthesisExpression p:
                    {
                        string inner = Query(p.QueryExpression, parent, out cols);
                        string sql = inCompound ? $"SELECT * FROM ({inner})" : inner;
                        return sql + OrderLimit(p, null, cols, null);
                    }
                case BinaryQueryExpression b:
                    {
                        string l = Query(b.FirstQueryExpression, parent, out cols, true);
                        string r = Query(b.SecondQueryExpression, parent, out var rc, true);
                        // A UNION column takes the type of higher precedence of its operands (strings: the longer).
                        for (int i = 0; i < cols.Count && i < rc.Count; i++)
                        {
                            SqlType a = cols[i].Type, c = rc[i].Type;
                            cols[i].Type = IsStr(a) && IsStr(c) && !a.IsLob && !c.IsLob
                                ? new SqlType(a.IsUnicode || c.IsUnicode ? "nvarchar" : "varchar", a.Length < 0 || c.Length < 0 ? -1 : Math.Max(a.Length, c.Length))
                                : Wider(a, c);
                        }
                        string op = b.BinaryQueryExpressionType switch
                        {
                            BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                            BinaryQueryExpressionType.Except => "EXCEPT", _ => "INTERSECT"
                        };
                        string sql = $"{l} {op} {r}" + OrderLimit(b, null, cols, null);
                        return inCompound && b.OrderByClause != null ? $"SELECT * FROM ({sql})" : sql;
                    }
                default: throw new SqlError(40000, q.GetType().Name + " is not supported.");
            }
        }

        string OrderLimit(QueryExpression q, Scope s, List<Col> cols, TopRowFilter top)
        {
            string r = "";
            if (q.OrderByClause != null)
                r += " ORDER BY " + string.Join(", ", q.OrderByClause.OrderByElements.Select(o =>
                {
                    string e;
                    if (s == null)
                    {
                        // ORDER BY of a UNION names result columns.
                        if (o.Expression is ColumnReferenceExpression cr) e = Q(cr.MultiPartIdentifier.Identifiers.Last().Value);
                        else if (o.Expression is IntegerLiteral il) e = il.Value;
                        else e = Expr(o.Expression, new Scope(), out _);
                        var c = cols.FirstOrDefault(x => Q(x.Name) == e);
                        if (c != null && IsStr(c.Type)) e += " COLLATE SQLSRV";
                    }
                    else if (o.Expression is ColumnReferenceExpression oc && oc.MultiPartIdentifier.Identifiers.Count == 1
                        && cols.FirstOrDefault(x => string.Equals(x.Name, oc.MultiPartIdentifier.Identifiers[0].Value, StringComparison.OrdinalIgnoreCase)) is Col sc)
                        e = Q(sc.Name) + (IsStr(sc.Type) ? " COLLATE SQLSRV" : ""); // ORDER BY names a select-list column first
                    else { e = Expr(o.Expression, s, out var t); if (IsStr(t) && !(o.Expression is ColumnReferenceExpression)) e += " COLLATE SQLSRV"; }
                    return e + (o.SortOrder == SortOrder.Descending ? " DESC" : "");
                }));
            if (top != null)
            {
                // TOP ... PERCENT fails with error 40000 here, unlike SQL Server, which returns
                // that share of the rows.
                if (top.Percent) throw new SqlError(40000, "TOP PERCENT is not supported by this SQL Server stand-in.");
                r += " LIMIT " + Expr(top.Expression, new Scope(), out _);
            }
            return r;
        }

        string Spec(QuerySpecification q, Scope parent, out List<Col> cols, bool inCompound, Func<Scope, string> fromSql = null, Func<Scope, string> extraWhere = null)
        {
            if (fromSql == null && q.FromClause?.TableReferences.Count == 1 && q.FromClause.TableReferences[0] is QualifiedJoin fj
                && fj.QualifiedJoinType == QualifiedJoinType.FullOuter && q.GroupByClause == null)
                return FullJoin(q, fj, parent, out cols, inCompound);
            var s = new Scope { Parent = parent };
            string from = fromSql != null ? fromSql(s) : q.FromClause != null ? string.Join(", ", q.FromClause.TableReferences.Select(t => TableRef(t, s))) : null;
            cols = new List<Col>();
            var items = new List<string>();
            int n = 0;
            foreach (var el in q.SelectElements)
            {
                switch (el)
                {
                    case SelectStarExpression star:
                        {
                            var srcs = star.Qualifier == null ? s.Sources
                                : s.Sources.Where(x => x.Named(star.Qualifier.Identifiers.Last().Value)).ToList();
                            if (srcs.Count == 0) throw new SqlError(4104, $"The multi-part identifier \"{string.Join(".", star.Qualifier?.Identifiers.Select(i => i.Value) ?? new string[0])}\" could not be bound.");
                            foreach (var src in srcs)
                                foreach (var c in src.Cols) { items.Add($"{src.Sql(c)} AS {Q(c.Name)}"); n++; cols.Add(new Col(c.Name, c.Type, c.Identity)); }
                            break;
                        }
                    case SelectScalarExpression se:
                        {
                            string e = Expr(se.Expression, s, out var t);
                            string name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr && cr.ColumnType == ColumnType.Regular
                                ? cr.MultiPartIdentifier.Identifiers.Last().Value : "");
                            bool ident = se.ColumnName == null && se.Expression is ColumnReferenceExpression cr2 && (Lookup(cr2, s, false)?.Col.Identity ?? false);
                            items.Add($"{e} AS {Q(name != "" ? name : "c" + n)}"); n++;
                            cols.Add(new Col(name, t, ident));
                            break;
                        }
                    // A select list that assigns to variables fails with error 40000 here, while
                    // SQL Server accepts SELECT @v = expr and sets the variable from the row.
                    default: throw new SqlError(40000, "SELECT @variable = ... is not supported by this SQL Server stand-in.");
                }
            }
            s.SelectCols = cols;
            string sql = "SELECT " + (q.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + string.Join(", ", items);
            if (from != null) sql += " FROM " + from;
            string where = q.WhereClause != null ? Bool(q.WhereClause.SearchCondition, s) : null, more = extraWhere?.Invoke(s);
            if (where != null || more != null) sql += " WHERE " + string.Join(" AND ", new[] { where, more }.Where(x => x != null));
            if (fromSql != null) return sql;
            if (q.GroupByClause != null)
                sql += " GROUP BY " + string.Join(", ", q.GroupByClause.GroupingSpecifications.Select(g =>
                    g is ExpressionGroupingSpecification eg ? Expr(eg.Expression, s, out _) : throw new SqlError(40000, "GROUP BY form not supported.")));
            if (q.HavingClause != null) sql += " HAVING " + Bool(q.HavingClause.SearchCondition, s);
            string ol = OrderLimit(q, s, cols, q.TopRowFilter);
            sql += ol;
            return inCompound && ol.Length > 0 ? $"SELECT * FROM ({sql})" : sql;
        }

        /// <summary>A FULL OUTER JOIN (SQLite has none): the LEFT JOIN rows, then the right side's rows that matched
        /// nothing, null-extended on the left.</summary>
        string FullJoin(QuerySpecification q, QualifiedJoin fj, Scope parent, out List<Col> cols, bool inCompound)
        {
            string a = Spec(q, parent, out cols, false, s =>
                $"{Paren(fj.FirstTableReference, TableRef(fj.FirstTableReference, s))} LEFT JOIN {Paren(fj.SecondTableReference, TableRef(fj.SecondTableReference, s))} ON {Bool(fj.SearchCondition, s)}");
            string unmatched = null;
            string b = Spec(q, parent, out _, false, s =>
            {
                string right = TableRef(fj.SecondTableReference, s); int k = s.Sources.Count;
                string left = TableRef(fj.FirstTableReference, s);
                var leftSources = s.Sources.Skip(k).ToList();
                s.Sources.RemoveRange(k, leftSources.Count); s.Sources.InsertRange(0, leftSources); // keep the column order of *
                var inner = new Scope { Parent = s };
                unmatched = $"NOT EXISTS (SELECT 1 FROM {TableRef(fj.FirstTableReference, inner)} WHERE {Bool(fj.SearchCondition, inner)})";
                return $"{Paren(fj.SecondTableReference, right)} LEFT JOIN {Paren(fj.FirstTableReference, left)} ON 0";
            }, s => unmatched);
            string sql = $"SELECT * FROM ({a} UNION ALL {b})" + OrderLimit(q, null, cols, q.TopRowFilter);
            return inCompound ? $"SELECT * FROM ({sql})" : sql;
        }

        // ---------------------------------------------------------------- expressions
        (Source Src, Col Col, string Sql)? Lookup(ColumnReferenceExpression c, Scope s, bool throwIfMissing = true)
        {
            var ids = c.MultiPartIdentifier.Identifiers;
            string name = ids.Last().Value, qual = ids.Count >= 2 ? ids[ids.Count - 2].Value : null;
            // A qualifier names an alias (or an unaliased table) of any enclosing scope; an aliased table's own
            // name is taken only when nothing else matches.
            bool byName = qual != null;
            for (var sc = s; sc != null && byName; sc = sc.Parent) byName = !sc.Sources.Any(y => y.Named(qual));
            for (var sc = s; sc != null; sc = sc.Parent)
            {
                if (qual != null)
                {
                    var src = byName ? sc.Sources.FirstOrDefault(x => string.Equals(x.TableName, qual, StringComparison.OrdinalIgnoreCase)) : sc.Sources.FirstOrDefault(x => x.Named(qual));
                    if (src == null) continue;
                    var col = src.Find(name);
                    if (col == null) { if (throwIfMissing) throw new SqlError(207, $"Invalid column name '{name}'."); return null; }
                    return (src, col, src.Sql(col));
                }
                var hits = sc.Sources.Where(x => x.Find(name) != null).ToList();
                if (hits.Count > 1) throw new SqlError(209, $"Ambiguous column name '{name}'.");
                if (hits.Count == 1) return (hits[0], hits[0].Find(name), hits[0].Sql(hits[0].Find(name)));
                if (sc.SelectCols != null)
                {
                    int i = sc.SelectCols.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) return (null, sc.SelectCols[i], Q(sc.SelectCols[i].Name));
                }
            }
            if (!throwIfMissing) return null;
            if (qual != null) throw new SqlError(4104, $"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound.");
            throw new SqlError(207, $"Invalid column name '{name}'.");
        }

        internal string Expr(ScalarExpression e, Scope s, out SqlType t)
        {
            t = null;
            switch (e)
            {
                case ColumnReferenceExpression c:
                    {
                        if (c.ColumnType == ColumnType.Wildcard) return "*";
                        var r = Lookup(c, s).Value; t = r.Col.Type; return r.Sql;
                    }
                case IntegerLiteral il:
                    t = long.TryParse(il.Value, out long lv) && lv <= int.MaxValue ? SqlType.Int : new SqlType("numeric", 0, (byte)Math.Min(38, il.Value.Length), 0);
                    return il.Value;
                case NumericLiteral nl:
                    {
                        string v = nl.Value; int dot = v.IndexOf('.'); int sc = dot < 0 ? 0 : v.Length - dot - 1;
                        t = new SqlType("numeric", 0, (byte)Math.Max(1, Math.Min(38, v.Replace(".", "").TrimStart('-').Length)), (byte)sc);
                        return v.StartsWith(".") ? "0" + v : v;
                    }
                case MoneyLiteral ml: t = SqlType.Money; return ml.Value.TrimStart('$');
                case RealLiteral rl: t = SqlType.Float; return rl.Value;
                case StringLiteral sl: t = new SqlType(sl.IsNational ? "nvarchar" : "varchar", Math.Max(1, sl.Value.Length)); return Lit(sl.Value);
                case NullLiteral _: return "NULL";
                case BinaryLiteral bl: t = SqlType.VarBinary; return "X'" + bl.Value.Substring(2) + "'";
                case VariableReference v:
                    {
                        if (!P.TryGetValue(v.Name, out var p)) throw new SqlError(137, $"Must declare the scalar variable \"{v.Name}\".", 15, 2);
                        t = p.Type; return PName(p.Name);
                    }
                case GlobalVariableExpression g:
                    switch (g.Name.ToUpperInvariant())
                    {
                        case "@@IDENTITY": t = SqlType.Numeric38; return S.Identity == null ? "NULL" : Convert.ToString(S.Identity, Inv);
                        case "@@TRANCOUNT": t = SqlType.Int; return S.TranCount.ToString(Inv);
                        case "@@ROWCOUNT": t = SqlType.Int; return S.RowCount.ToString(Inv);
                        // @@ERROR is always 0 in this stub, whereas SQL Server gives the error
                        // number of the previous statement.
                        case "@@ERROR": t = SqlType.Int; return "0";
                        case "@@SPID": t = new SqlType("smallint"); return S.Spid.ToString(Inv);
                        case "@@SERVERNAME": t = SqlType.SysName; return Lit(Server.ServerName);
                        case "@@VERSION": t = new SqlType("nvarchar", 300); return Lit(Server.VersionText);
                        default: throw new SqlError(137, $"Must declare the scalar variable \"{g.Name}\".", 15, 2);
                    }
                case ParenthesisExpression pe: { string x = Expr(pe.Expression, s, out t); return "(" + x + ")"; }
                case UnaryExpression u:
                    {
                        string x = Expr(u.Expression, s, out t);
                        return u.UnaryExpressionType == UnaryExpressionType.Negative ? "(-" + x + ")" : u.UnaryExpressionType == UnaryExpressionType.BitwiseNot ? "(~" + x + ")" : x;
                    }
                case BinaryExpression b:
                    {
                        string l = Expr(b.FirstExpression, s, out var lt), r = Expr(b.SecondExpression, s, out var rt);
                        if (b.BinaryExpressionType == BinaryExpressionType.Add && (IsStr(lt) || lt == null) && (IsStr(rt) || rt == null) && (lt != null || rt != null))
                        {
                            t = new SqlType(lt?.IsUnicode == true || rt?.IsUnicode == true ? "nvarchar" : "varchar", Math.Min(8000, (lt?.Length ?? 0) + (rt?.Length ?? 0)));
                            return $"({l} || {r})";
                        }
                        if (lt != null && lt.IsDate && (b.BinaryExpressionType == BinaryExpressionType.Add || b.BinaryExpressionType == BinaryExpressionType.Subtract) && IsNum(rt))
                        { t = SqlType.DateTime; return $"tsql_dateadd('day', {(b.BinaryExpressionType == BinaryExpressionType.Subtract ? "-" : "")}({r}), {l})"; }
                        if (IsStr(lt)) l = $"tsql_num({l})";
                        if (IsStr(rt)) r = $"tsql_num({r})";
                        t = Wider(IsStr(lt) ? null : lt, IsStr(rt) ? null : rt) ?? SqlType.Int;
                        string op = b.BinaryExpressionType switch
                        {
                            BinaryExpressionType.Add => "+", BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*",
                            BinaryExpressionType.Divide => "/", BinaryExpressionType.Modulo => "%", BinaryExpressionType.BitwiseAnd => "&",
                            BinaryExpressionType.BitwiseOr => "|", _ => throw new SqlError(40000, "Operator not supported.")
                        };
                        // When the result type is not an integer type, the left operand is cast to
                        // REAL, so the quotient is floating-point. SQL Server divides decimal
                        // values exactly.
                        if (op == "/" && !t.IsInteger) l = $"CAST({l} AS REAL)";
                        if ((t.Name == "decimal" || t.Name == "numeric") && lt != null && rt != null && lt.IsExactNumeric && rt.IsExactNumeric)
                            t = new SqlType(t.Name, 0, 38, Math.Max(lt.Scale, rt.Scale));
                        return $"({l} {op} {r})";
                    }
                case LeftFunctionCall lf: { string a = Expr(lf.Parameters[0], s, out t), n = Expr(lf.Parameters[1], s, out _); t = StrType(t); return $"tsql_left({a}, {n})"; }
                case RightFunctionCall rf: { string a = Expr(rf.Parameters[0], s, out t), n = Expr(rf.Parameters[1], s, out _); t = StrType(t); return $"tsql_right({a}, {n})"; }
                case ConvertCall cc:
                    {
                        t = TypeOf(cc.DataType, true);
                        string a = Expr(cc.Parameter, s, out var ft);
                        string style = cc.Style == null ? "NULL" : Expr(cc.Style, s, out _);
                        return $"tsql_convert({Lit(t.ToString())}, {a}, {(ft == null ? "NULL" : Lit(ft.ToString()))}, {style})";
                    }
                case CastCall ca:
                    {
                        t = TypeOf(ca.DataType, true);
                        string a = Expr(ca.Parameter, s, out var ft);
                        return $"tsql_convert({Lit(t.ToString())}, {a}, {(ft == null ? "NULL" : Lit(ft.ToString()))}, NULL)";
                    }
                case CoalesceExpression co:
                    {
                        var parts = new List<string>(); SqlType w = null;
                        foreach (var x in co.Expressions) { parts.Add(Expr(x, s, out var xt)); w = Wider(w, xt); }
                        t = w; return "coalesce(" + string.Join(", ", parts) + ")";
                    }
                case NullIfExpression ni: { string a = Expr(ni.FirstExpression, s, out t), b2 = Expr(ni.SecondExpression, s, out _); return $"nullif({a}, {b2})"; }
                case IIfCall ii:
                    {
                        string c = Bool(ii.Predicate, s), a = Expr(ii.ThenExpression, s, out var at), b2 = Expr(ii.ElseExpression, s, out var bt);
                        t = Wider(at, bt); return $"(CASE WHEN {c} THEN {a} ELSE {b2} END)";
                    }
                case SearchedCaseExpression sc:
                    {
                        string r = "(CASE"; SqlType w = null;
                        foreach (var wc in sc.WhenClauses) { r += " WHEN " + Bool(wc.WhenExpression, s) + " THEN " + Expr(wc.ThenExpression, s, out var tt); w = Wider(w, tt); }
                        if (sc.ElseExpression != null) { r += " ELSE " + Expr(sc.ElseExpression, s, out var et); w = Wider(w, et); }
                        t = w; return r + " END)";
                    }
                case SimpleCaseExpression sc:
                    {
                        string input = Expr(sc.InputExpression, s, out var it);
                        string r = "(CASE"; SqlType w = null;
                        foreach (var wc in sc.WhenClauses)
                        {
                            string v = Expr(wc.WhenExpression, s, out var vt);
                            r += " WHEN " + Compare(input, it, "=", v, vt) + " THEN " + Expr(wc.ThenExpression, s, out var tt); w = Wider(w, tt);
                        }
                        if (sc.ElseExpression != null) { r += " ELSE " + Expr(sc.ElseExpression, s, out var et); w = Wider(w, et); }
                        t = w; return r + " END)";
                    }
                case ScalarSubquery sq:
                    {
                        string sql = Query(sq.QueryExpression, s, out var cols);
                        t = cols.Count > 0 ? cols[0].Type : null; return "(" + sql + ")";
                    }
                case ParameterlessCall pc:
                    if (pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp) { t = SqlType.DateTime; return "tsql_getdate()"; }
                    t = SqlType.SysName; return Lit(S.Login);
                case FunctionCall f: return Function(f, s, out t);
                default: throw new SqlError(40000, e.GetType().Name + " is not supported by this SQL Server stand-in.");
            }
        }
        static SqlType StrType(SqlType t) => t != null && t.IsString ? (t.IsLob ? new SqlType(t.IsUnicode ? "nvarchar" : "varchar", -1) : t) : SqlType.VarChar;

        string Function(FunctionCall f, Scope s, out SqlType t)
        {
            string name = f.FunctionName.Value.ToLowerInvariant();
            var a = new List<string>(); var at = new List<SqlType>();
            bool datePart = name == "datediff" || name == "dateadd" || name == "datepart";
            for (int i = 0; i < f.Parameters.Count; i++)
            {
                if (i == 0 && datePart && f.Parameters[0] is ColumnReferenceExpression dp) { a.Add(Lit(dp.MultiPartIdentifier.Identifiers.Last().Value)); at.Add(null); continue; }
                if (i == 0 && datePart && f.Parameters[0] is IdentifierLiteral idl) { a.Add(Lit(idl.Value)); at.Add(null); continue; }
                a.Add(Expr(f.Parameters[i], s, out var pt)); at.Add(pt);
            }
            string A(int i) => i < a.Count ? a[i] : "NULL";
            SqlType T(int i) => i < at.Count ? at[i] : null;
            void Need(int min, int max) { if (a.Count < min || a.Count > max) throw new SqlError(174, $"The {name} function requires {min} argument(s).", 15, 1); }
            switch (name)
            {
                case "isnull": Need(2, 2); t = T(0) ?? T(1); return $"ifnull({A(0)}, {A(1)})";
                // SYSDATETIME and GETUTCDATE call the same function as GETDATE and are typed
                // datetime, so all three give the same value. In SQL Server, GETUTCDATE gives UTC
                // time and SYSDATETIME returns datetime2.
                case "getdate": case "sysdatetime": case "getutcdate": Need(0, 0); t = SqlType.DateTime; return "tsql_getdate()";
                case "len": Need(1, 1); t = SqlType.Int; return $"tsql_len({A(0)})";
                case "datalength": Need(1, 1); t = SqlType.Int; return $"length(CAST({A(0)} AS BLOB))";
                case "substring": Need(3, 3); t = StrType(T(0)); return $"tsql_substring({A(0)}, {A(1)}, {A(2)})";
                case "left": Need(2, 2); t = StrType(T(0)); return $"tsql_left({A(0)}, {A(1)})";
                case "right": Need(2, 2); t = StrType(T(0)); return $"tsql_right({A(0)}, {A(1)})";
                case "charindex": Need(2, 3); t = SqlType.Int; return $"tsql_charindex({A(0)}, {A(1)}, {A(2)})";
                case "replace": Need(3, 3); t = StrType(T(0)).Length < 0 ? StrType(T(0)) : new SqlType(T(0)?.IsUnicode == true ? "nvarchar" : "varchar", 8000); return $"tsql_replace({A(0)}, {A(1)}, {A(2)})";
                case "ltrim": Need(1, 1); t = StrType(T(0)); return $"ltrim({A(0)}, ' ')";
                case "rtrim": Need(1, 1); t = StrType(T(0)); return $"rtrim({A(0)}, ' ')";
                case "upper": Need(1, 1); t = StrType(T(0)); return $"tsql_upper({A(0)})";
                case "lower": Need(1, 1); t = StrType(T(0)); return $"tsql_lower({A(0)})";
                case "year": case "month": case "day": Need(1, 1); t = SqlType.Int; return $"tsql_datepart('{name}', {A(0)})";
                case "datepart": Need(2, 2); t = SqlType.Int; return $"tsql_datepart({A(0)}, {A(1)})";
                case "datediff": Need(3, 3); t = SqlType.Int; return $"tsql_datediff({A(0)}, {A(1)}, {A(2)})";
                case "dateadd": Need(3, 3); t = SqlType.DateTime; return $"tsql_dateadd({A(0)}, {A(1)}, {A(2)})";
                case "isnumeric": Need(1, 1); t = SqlType.Int; return $"tsql_isnumeric({A(0)})";
                case "round": Need(2, 3); t = T(0) != null && T(0).IsInteger ? T(0) : T(0) ?? SqlType.Float; return $"tsql_round({A(0)}, {A(1)}, {A(2)})";
                case "abs": Need(1, 1); t = T(0); return $"abs({A(0)})";
                // SQLite's char() takes a Unicode code point, while SQL Server's CHAR gives a
                // single-byte code-page character and NULL outside 0 to 255.
                case "char": Need(1, 1); t = new SqlType("char", 1); return $"char({A(0)})";
                case "ascii": Need(1, 1); t = SqlType.Int; return $"unicode({A(0)})";
                case "db_name": t = SqlType.SysName; return Lit(S.Database);
                case "suser_sname": case "user_name": case "suser_name": t = SqlType.SysName; return Lit(S.Login);
                // HOST_NAME and APP_NAME return an empty string here, while SQL Server returns the
                // client's workstation name and the application name the connection set.
                case "host_name": case "app_name": t = SqlType.SysName; return "''";
                // CONCAT is typed varchar(8000) whatever its arguments, while in SQL Server it
                // yields nvarchar when any argument is Unicode.
                case "concat": t = new SqlType("varchar", 8000); return "(" + string.Join(" || ", a.Select(x => $"ifnull({x}, '')")) + ")";
                case "count": case "count_big":
                    t = name == "count" ? SqlType.Int : SqlType.BigInt;
                    return $"count({(f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "")}{A(0)})";
                case "sum": case "avg":
                    {
                        var x = T(0);
                        t = x == null ? SqlType.Int : x.Name == "tinyint" || x.Name == "smallint" || x.Name == "bit" ? SqlType.Int
                            : x.Name == "decimal" || x.Name == "numeric" ? new SqlType(x.Name, 0, 38, x.Scale)
                            : x.Name == "smallmoney" ? SqlType.Money : x.Name == "real" ? SqlType.Float : x;
                        string d = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
                        if (IsStr(x)) throw new SqlError(8117, $"Operand data type {x.Name} is invalid for {name} operator.");
                        return name == "avg" && t.IsInteger ? $"CAST(avg({d}{A(0)}) AS INTEGER)" : $"{name}({d}{A(0)})";
                    }
                case "min": case "max": t = T(0); return $"{name}({A(0)})";
                case "object_id":
                    {
                        Need(1, 2); t = SqlType.Int; NeedConst(f);
                        string ty = a.Count > 1 ? Values.Str(Scalar(f.Parameters[1], null))?.Trim().ToUpperInvariant() : null;
                        var o = ObjectOf(Values.Str(Scalar(f.Parameters[0], null)));
                        return o == null || (ty != null && ty != (o.Value.View ? "V" : "U")) ? "NULL" : o.Value.Id.ToString(Inv);
                    }
                // Any other built-in function, such as STUFF or FORMAT, gives error 195 here,
                // although SQL Server knows it.
                default: throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.", 15, 10);
            }
        }

        /// <summary>OBJECT_ID's object: a table or view named as 'name', 'dbo.name', 'db..name', '[name]' or '#name';
        /// null when there is none (or the database does not exist).</summary>
        (int Id, string Name, bool View)? ObjectOf(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var son = new SchemaObjectName();
            foreach (Match m in Regex.Matches(name.Trim(), @"(?:\[((?:[^\]]|\]\])*)\]|([^.\[\]]*))(?:\.|$)"))
                if (m.Length > 0) son.Identifiers.Add(new Identifier { Value = m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Value.Trim() });
            while (son.Identifiers.Count > 3) son.Identifiers.RemoveAt(0);
            try
            {
                var t = Resolve(son, false);
                if (t == null || t.IsCatalog) return null;
                return E.Objects(t.Schema == "tempdb" ? "tempdb" : t.Db).FirstOrDefault(o => o.Name == t.Name);
            }
            catch (SqlError) { return null; }
        }
        /// <summary>The catalog functions are taken with constant arguments (literals, parameters, variables), as the code sends them.</summary>
        static void NeedConst(FunctionCall f)
        {
            var v = new ColumnFinder(); foreach (var p in f.Parameters) p.Accept(v);
            // OBJECT_ID with a column or subquery in its arguments fails with error 40000 here,
            // while SQL Server evaluates it for each row.
            if (v.Found) throw new SqlError(40000, $"{f.FunctionName.Value} of a column is not supported by this SQL Server stand-in.");
        }
        /// <summary>ORDER BY belongs to the whole UNION: SQL Server refuses it on an operand that is not in parentheses.</summary>
        class UnionOrderCheck : TSqlFragmentVisitor
        {
            public override void Visit(BinaryQueryExpression b)
            {
                if (b.FirstQueryExpression is QuerySpecification fq && fq.OrderByClause != null)
                    throw new SqlError(156, $"Incorrect syntax near the keyword '{(b.BinaryQueryExpressionType == BinaryQueryExpressionType.Union ? "UNION" : b.BinaryQueryExpressionType.ToString().ToUpperInvariant())}'.", 15, 1);
            }
        }
        /// <summary>The databases a statement names (db.schema.object, USE db): attached before it runs.</summary>
        static List<string> NamedDatabases(TSqlFragment f) { var v = new DatabaseNames(); f.Accept(v); return v.Names; }
        class DatabaseNames : TSqlFragmentVisitor
        {
            public readonly List<string> Names = new List<string>();
            public override void Visit(SchemaObjectName n) { if (n.DatabaseIdentifier != null) Names.Add(n.DatabaseIdentifier.Value); }
            public override void Visit(UseStatement u) => Names.Add(u.DatabaseName.Value);
        }
        class ColumnFinder : TSqlFragmentVisitor
        {
            public bool Found;
            public override void Visit(ColumnReferenceExpression node) => Found = true;
            public override void Visit(ScalarSubquery node) => Found = true;
        }

        /// <summary>A comparison with SQL Server's rules: strings case-insensitive with trailing spaces ignored, a string
        /// beside a number compared as a number, a string beside a datetime as a datetime.</summary>
        string Compare(string l, SqlType lt, string op, string r, SqlType rt)
        {
            if (IsNum(lt) && IsStr(rt)) r = $"tsql_num({r})";
            else if (IsStr(lt) && IsNum(rt)) l = $"tsql_num({l})";
            else if (lt != null && lt.IsDate && IsStr(rt)) r = $"tsql_convert('datetime', {r}, 'varchar', NULL)";
            else if (IsStr(lt) && rt != null && rt.IsDate) l = $"tsql_convert('datetime', {l}, 'varchar', NULL)";
            else if (IsStr(lt) || IsStr(rt)) return $"({l} {op} ({r}) COLLATE SQLSRV)";
            return $"({l} {op} {r})";
        }

        internal string Bool(BooleanExpression b, Scope s)
        {
            switch (b)
            {
                case BooleanComparisonExpression c:
                    {
                        string l = Expr(c.FirstExpression, s, out var lt), r = Expr(c.SecondExpression, s, out var rt);
                        string op = c.ComparisonType switch
                        {
                            BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                            BooleanComparisonType.GreaterThanOrEqualTo => ">=", BooleanComparisonType.LessThanOrEqualTo => "<=",
                            BooleanComparisonType.NotLessThan => ">=", BooleanComparisonType.NotGreaterThan => "<=", _ => "<>"
                        };
                        return Compare(l, lt, op, r, rt);
                    }
                case BooleanBinaryExpression bb:
                    return $"({Bool(bb.FirstExpression, s)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {Bool(bb.SecondExpression, s)})";
                case BooleanNotExpression n: return $"(NOT {Bool(n.Expression, s)})";
                case BooleanParenthesisExpression p: return "(" + Bool(p.Expression, s) + ")";
                case BooleanIsNullExpression isn: return $"({Expr(isn.Expression, s, out _)} IS {(isn.IsNot ? "NOT " : "")}NULL)";
                case LikePredicate lk:
                    {
                        string x = Expr(lk.FirstExpression, s, out _), pat = Expr(lk.SecondExpression, s, out _);
                        string esc = lk.EscapeExpression == null ? "NULL" : Expr(lk.EscapeExpression, s, out _);
                        return $"({(lk.NotDefined ? "NOT " : "")}tsql_like({x}, {pat}, {esc}))";
                    }
                case InPredicate ip:
                    {
                        string x = Expr(ip.Expression, s, out var xt);
                        string list = ip.Subquery != null ? Query(ip.Subquery.QueryExpression, s, out _) : string.Join(", ", ip.Values.Select(v => Expr(v, s, out _)));
                        return $"({x}{(IsStr(xt) ? " COLLATE SQLSRV" : "")} {(ip.NotDefined ? "NOT " : "")}IN ({list}))";
                    }
                case ExistsPredicate ex: return $"(EXISTS ({Query(ex.Subquery.QueryExpression, s, out _)}))";
                case BooleanTernaryExpression bt:
                    {
                        string x = Expr(bt.FirstExpression, s, out var xt), lo = Expr(bt.SecondExpression, s, out _), hi = Expr(bt.ThirdExpression, s, out _);
                        return $"({x}{(IsStr(xt) ? " COLLATE SQLSRV" : "")} {(bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}BETWEEN {lo} AND {hi})";
                    }
                default: throw new SqlError(40000, b.GetType().Name + " is not supported by this SQL Server stand-in.");
            }
        }

        /// <summary>A value going into a column of another type passes through CONVERT, as SQL Server converts it.</summary>
        static string Assign(string sql, SqlType from, SqlType to)
        {
            if (from == null || to == null) return sql;
            bool same = (from.IsString && to.IsString) || (from.IsBinary && to.IsBinary) || (from.IsNumeric && to.IsNumeric && !(to.IsInteger && !from.IsInteger));
            if (from.IsDate && to.IsDate) same = true;
            return same ? sql : $"tsql_convert({Lit(to.ToString())}, {sql}, {Lit(from.ToString())}, NULL)";
        }
    }
}
