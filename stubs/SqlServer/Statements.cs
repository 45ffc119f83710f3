/*
 * Imitates SQL Server by running T-SQL statements, parsed with ScriptDom, as SQLite commands on
 * behalf of one session. Each statement that changes data runs inside a SQLite savepoint; on an
 * error the savepoint and the statement's undo entries are discarded and the error is rethrown.
 * Procedure calls are answered here or passed on to ErpProcedure.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public partial class Batch
    {
        /// <summary>Runs the statements one by one, handing each result to the sink; stops at the first error,
        /// which is thrown.</summary>
        public void Run(string sql, Action<StmtResult> sink)
        {
            var m = Regex.Match(sql, @"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                var names = Regex.Matches(m.Groups[1].Value, @"\[((?:[^\]]|\]\])*)\]|([^.\[\]]+)").Cast<Match>()
                    .Select(x => x.Groups[1].Success ? x.Groups[1].Value.Replace("]]", "]") : x.Groups[2].Value).ToList();
                var son = new SchemaObjectName();
                foreach (var n in names) son.Identifiers.Add(new Identifier { Value = n });
                S.BulkTarget = Resolve(son);
                sink(new StmtResult { CurCmd = 0xF0 });
                return;
            }
            foreach (var st in Parse(sql)) Statement(st, sink);
        }

        void Statement(TSqlStatement st, Action<StmtResult> sink)
        {
            int mark = S.Undo.Count;
            bool sp = !(st is SelectStatement) && !(st is IfStatement) && !(st is BeginEndBlockStatement) && !(st is ExecuteStatement)
                && !(st is CreateDatabaseStatement) && !(st is UseStatement);
            E.Need(S, NamedDatabases(st));
            if (sp) E.Exec("SAVEPOINT stmt");
            try
            {
                var r = Exec(st, sink);
                if (sp) E.Exec("RELEASE stmt");
                if (r != null) { if (r.Count >= 0) S.RowCount = r.Count; sink(r); }
            }
            catch (Exception)
            {
                if (sp) { try { E.Exec("ROLLBACK TO stmt"); E.Exec("RELEASE stmt"); } catch { } }
                if (S.Undo.Count > mark) S.Undo.RemoveRange(mark, S.Undo.Count - mark);
                E.Invalidate();
                throw;
            }
        }

        StmtResult Exec(TSqlStatement st, Action<StmtResult> sink)
        {
            switch (st)
            {
                case SelectStatement sel:
                    {
                        // SELECT INTO throws in this stub, whereas SQL Server creates the new
                        // table from the query's result.
                        if (sel.Into != null) throw new SqlError(40000, "SELECT INTO is not supported by this SQL Server stand-in.");
                        var r = new StmtResult { CurCmd = 0xC1 };
                        r.Sets.Add(RunQuery(sel.QueryExpression));
                        r.Count = r.Sets[0].Rows.Count;
                        return r;
                    }
                case InsertStatement ins: return Insert(ins.InsertSpecification);
                case UpdateStatement up: return Update(up.UpdateSpecification);
                case DeleteStatement del: return Delete(del.DeleteSpecification);
                case CreateTableStatement ct: CreateTable(ct); return Done(0xC6);
                case AlterTableAddTableElementStatement at: AlterAdd(at); return Done(0xC6);
                case DropTableStatement dt:
                    foreach (var o in dt.Objects)
                    {
                        var t = Resolve(o, false);
                        if (t == null || t.IsView)
                        {
                            if (dt.IsIfExists) continue;
                            throw new SqlError(3701, $"Cannot drop the table '{Name(o)}', because it does not exist or you do not have permission.", 11, 5);
                        }
                        if (S.FmtOnly) continue;
                        E.ForgetUndo(t);
                        E.Exec($"DROP TABLE {t.Sql}");
                        E.TakeSchemaLock(t.Schema, t.Name, S);
                        E.Exec($"DELETE FROM {Q(t.Schema)}.\"__identity\" WHERE tbl = {Lit(t.Name)}");
                        string n = o.BaseIdentifier.Value;
                        if (n.StartsWith("##")) E.GlobalTempOwners.Remove(n); else if (n.StartsWith("#")) S.LocalTemps.Remove(n);
                        E.Invalidate();
                    }
                    return Done(0xC6);
                case CreateViewStatement cv:
                    {
                        string db = cv.SchemaObjectName.DatabaseIdentifier?.Value ?? S.Database, name = cv.SchemaObjectName.BaseIdentifier.Value;
                        if (E.Table(db, name) != null) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
                        ViewSchema = E.Schema(db);
                        string sql;
                        List<Col> cols;
                        try { sql = Query(cv.SelectStatement.QueryExpression, null, out cols); } finally { ViewSchema = null; }
                        if (cv.Columns != null) for (int i = 0; i < cv.Columns.Count && i < cols.Count; i++) cols[i].Name = cv.Columns[i].Value;
                        // A view column with no name is given a name built from "c" and its
                        // position here, whereas SQL Server refuses to create a view whose select
                        // list has an unnamed column.
                        for (int i = 0; i < cols.Count; i++) if (cols[i].Name == "") cols[i].Name = "c" + i;
                        string schema = E.Schema(db);
                        E.Exec($"CREATE VIEW {Q(schema)}.{Q(name)} ({string.Join(", ", cols.Select(c => Q(c.Name)))}) AS {sql}");
                        E.Exec($"DELETE FROM {Q(schema)}.\"__viewcols\" WHERE vw = {Lit(name)}");
                        for (int i = 0; i < cols.Count; i++)
                            E.Exec($"INSERT INTO {Q(schema)}.\"__viewcols\" VALUES ({Lit(name)}, {i}, {Lit(cols[i].Name)}, {Lit((cols[i].Type ?? SqlType.VarChar).ToString())})");
                        E.Invalidate();
                        return Done(0xC6);
                    }
                case DropViewStatement dv:
                    foreach (var o in dv.Objects)
                    {
                        var t = Resolve(o, false);
                        if (t == null || !t.IsView)
                        {
                            if (dv.IsIfExists) continue;
                            throw new SqlError(3701, $"Cannot drop the view '{Name(o)}', because it does not exist or you do not have permission.", 11, 5);
                        }
                        E.Exec($"DROP VIEW {t.Sql}");
                        E.Exec($"DELETE FROM {Q(t.Schema)}.\"__viewcols\" WHERE vw = {Lit(t.Name)}");
                        E.Invalidate();
                    }
                    return Done(0xC6);
                case CreateIndexStatement ci:
                    {
                        var t = Resolve(ci.OnName);
                        string iname = t.Name + "." + ci.Name.Value;
                        if (E.Query($"SELECT 1 FROM {Q(t.Schema)}.sqlite_master WHERE type='index' AND name={Lit(iname)} COLLATE NOCASE").Count > 0)
                            throw new SqlError(1913, $"The operation failed because an index or statistics with name '{ci.Name.Value}' already exists on table '{t.Name}'.", 16, 1);
                        foreach (var c in ci.Columns) if (t.Find(c.Column.MultiPartIdentifier.Identifiers.Last().Value) == null)
                                throw new SqlError(1911, $"Column name '{c.Column.MultiPartIdentifier.Identifiers.Last().Value}' does not exist in the target table or view.");
                        E.Exec($"CREATE {(ci.Unique ? "UNIQUE " : "")}INDEX {Q(t.Schema)}.{Q(iname)} ON {Q(t.Name)} ({string.Join(", ", ci.Columns.Select(c => Q(c.Column.MultiPartIdentifier.Identifiers.Last().Value) + (c.SortOrder == SortOrder.Descending ? " DESC" : "")))})");
                        E.Invalidate();
                        return Done(0xC6);
                    }
                case CreateDatabaseStatement cd: E.CreateDatabase(cd.DatabaseName.Value); return Done(0xC6);
                case UseStatement us:
                    {
                        string name = us.DatabaseName.Value;
                        if (!E.DatabaseExists(name)) throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
                        E.Schema(name);
                        var r = Done(0xC6);
                        r.NewDatabase = E.Databases().FirstOrDefault(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase)) ?? name;
                        return r;
                    }
                case PredicateSetStatement ps:
                    // Only FMTONLY is honoured; other SET options, such as NOCOUNT, are accepted
                    // and ignored here, while SQL Server applies them (NOCOUNT, for one,
                    // suppresses the row counts sent to the client).
                    if ((ps.Options & SetOptions.FmtOnly) != 0) S.FmtOnly = ps.IsOn;
                    return Done(0xC6, -1);
                // Setting the isolation level has no effect in this stub; SQL Server changes it
                // for the session.
                case SetTransactionIsolationLevelStatement _: return Done(0xC6, -1);
                case BeginTransactionStatement _: E.BeginTran(S); return new StmtResult { CurCmd = 0xD4, Count = -1 };
                case CommitTransactionStatement _:
                    if (S.TxId == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    if (--S.TranCount <= 0) E.Commit(S);
                    return new StmtResult { CurCmd = 0xD5, Count = -1 };
                case RollbackTransactionStatement _:
                    if (S.TxId == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    E.Rollback(S); return new StmtResult { CurCmd = 0xD5, Count = -1 };
                case DeclareVariableStatement dvs:
                    foreach (var d in dvs.Declarations)
                    {
                        object v = DBNull.Value; var ty = TypeOf(d.DataType);
                        if (d.Value != null) v = Scalar(d.Value, ty);
                        P[d.VariableName.Value] = new Param { Name = d.VariableName.Value, Type = ty, Value = v };
                    }
                    return null;
                case SetVariableStatement sv:
                    {
                        if (!P.TryGetValue(sv.Variable.Name, out var p)) throw new SqlError(137, $"Must declare the scalar variable \"{sv.Variable.Name}\".", 15, 2);
                        p.Value = Scalar(sv.Expression, p.Type); return null;
                    }
                case IfStatement ifs:
                    {
                        bool c = Convert.ToInt64(E.Query($"SELECT CASE WHEN {Bool(ifs.Predicate, new Scope())} THEN 1 ELSE 0 END", Bound(), out _)[0][0]) == 1;
                        var branch = c ? ifs.ThenStatement : ifs.ElseStatement;
                        if (branch != null) Statement(branch, sink);
                        return null;
                    }
                case BeginEndBlockStatement be: foreach (var x in be.StatementList.Statements) Statement(x, sink); return null;
                case PrintStatement pr:
                    {
                        var r = new StmtResult { Count = -1 }; r.Infos.Add((0, Convert.ToString(Scalar(pr.Expression, SqlType.VarChar), CultureInfo.InvariantCulture))); return r;
                    }
                // RETURN ends only itself here, so the later statements of the batch still run,
                // whereas SQL Server leaves the batch at RETURN.
                case ReturnStatement _: return null;
                case ExecuteStatement ex:
                    {
                        // SQL Server runs EXEC of a string as dynamic SQL; this stub throws.
                        if (!(ex.ExecuteSpecification.ExecutableEntity is ExecutableProcedureReference pr))
                            throw new SqlError(40000, "EXEC of a string is not supported by this SQL Server stand-in.");
                        var name = pr.ProcedureReference.ProcedureReference.Name;
                        var args = new List<Param>();
                        foreach (var a in pr.Parameters)
                        {
                            Expr(a.ParameterValue, new Scope(), out var ty);
                            args.Add(new Param { Name = a.Variable?.Name, Type = ty, Value = Values.ToClr(Scalar(a.ParameterValue, null), ty ?? SqlType.VarChar), Output = a.IsOutput });
                        }
                        return Procedure(name.DatabaseIdentifier?.Value, name.BaseIdentifier.Value, args);
                    }
                // Any statement type without a case above throws error 40000, even where SQL
                // Server supports it.
                default: throw new SqlError(40000, st.GetType().Name.Replace("Statement", "") + " is not supported by this SQL Server stand-in.");
            }
        }
        static StmtResult Done(int cmd, long count = -1) => new StmtResult { CurCmd = cmd, Count = count };

        object Scalar(ScalarExpression e, SqlType to)
        {
            string sql = Expr(e, new Scope(), out var t);
            var v = E.Query("SELECT " + sql, Bound(), out _)[0][0];
            return to == null ? v : Values.ToClr(v, to, t);
        }

        /// <summary>Runs a query and reads its rows as SQL Server's types (FMTONLY: metadata only).</summary>
        ResultSet RunQuery(QueryExpression q)
        {
            string sql = Query(q, null, out var cols);
            var rs = new ResultSet { Cols = cols };
            if (S.FmtOnly) sql = $"SELECT * FROM ({sql}) LIMIT 0";
            var rows = E.Query(sql, Bound(), out var decl);
            for (int i = 0; i < cols.Count; i++)
            {
                if (cols[i].Type != null) continue;
                var dt = i < decl.Length ? SqlType.Parse(decl[i]) : null;
                var v = rows.Select(r => r[i]).FirstOrDefault(x => !(x is DBNull));
                cols[i].Type = dt ?? (v is long l ? (l > int.MaxValue || l < int.MinValue ? SqlType.BigInt : SqlType.Int) : v is double ? SqlType.Float
                    : v is byte[] ? SqlType.VarBinary : rows.Any(r => r[i] is string str && str.Length > 8000) ? new SqlType("text") : v == null ? SqlType.Int : SqlType.VarChar);
            }
            foreach (var r in rows)
            {
                var o = new object[cols.Count];
                for (int i = 0; i < cols.Count; i++) o[i] = Values.ToClr(r[i], cols[i].Type);
                rs.Rows.Add(o);
            }
            return rs;
        }

        // ---------------------------------------------------------------- DML
        StmtResult Insert(InsertSpecification ins)
        {
            if (!(ins.Target is NamedTableReference nt)) throw new SqlError(40000, "INSERT target not supported.");
            var t = Resolve(nt.SchemaObject);
            if (S.FmtOnly) return Done(0xC3);
            if (S.TxId != 0) E.EnsureUndo(t);
            List<Col> cols = ins.Columns.Count > 0
                ? ins.Columns.Select(c => t.Find(c.MultiPartIdentifier.Identifiers.Last().Value) ?? throw new SqlError(207, $"Invalid column name '{c.MultiPartIdentifier.Identifiers.Last().Value}'.")).ToList()
                : t.Cols.Where(c => !c.Identity).ToList();
            // SET IDENTITY_INSERT is not handled, so an explicit identity value always fails with
            // 544 here, while SQL Server accepts it once IDENTITY_INSERT is ON for the table.
            if (cols.Any(c => c.Identity))
                throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.", 16, 1);
            string src;
            switch (ins.InsertSource)
            {
                case ValuesInsertSource v:
                    src = "VALUES " + string.Join(", ", v.RowValues.Select(rv =>
                    {
                        if (rv.ColumnValues.Count != cols.Count)
                            throw new SqlError(rv.ColumnValues.Count > cols.Count ? 110 : 109, "There are " + (rv.ColumnValues.Count > cols.Count ? "fewer columns in the INSERT statement than values specified in the VALUES clause." : "more columns in the INSERT statement than values specified in the VALUES clause."), 15, 1);
                        return "(" + string.Join(", ", rv.ColumnValues.Select((x, i) => x is DefaultLiteral ? "NULL" : Assign(Expr(x, new Scope(), out var xt), xt, cols[i].Type))) + ")";
                    }));
                    break;
                case SelectInsertSource si:
                    {
                        src = Query(si.Select, null, out var qc);
                        if (qc.Count != cols.Count) throw new SqlError(120, "The select list for the INSERT statement contains fewer items than the insert list. The number of SELECT values must match the number of INSERT columns.", 15, 1);
                        break;
                    }
                // INSERT ... EXEC throws in this stub; SQL Server inserts the procedure's result
                // set.
                default: throw new SqlError(40000, "INSERT ... EXEC is not supported by this SQL Server stand-in.");
            }
            long before = ins.OutputClause != null ? Convert.ToInt64(E.Query($"SELECT ifnull(max(rowid), 0) FROM {t.Sql}")[0][0]) : 0;
            int n = E.Exec($"INSERT INTO {t.Sql} ({string.Join(", ", cols.Select(c => Q(c.Name)))}) {src}", Bound());
            if (t.Identity != null && n > 0) S.Identity = E.LastRowId;
            var r = Done(0xC3, n);
            if (ins.OutputClause != null)
            {
                var s = new Scope();
                s.Sources.Add(new Source { TableName = "inserted", Emit = "inserted", Cols = t.Cols, Table = t });
                var items = ins.OutputClause.SelectColumns.Select(el => el is SelectScalarExpression se
                    ? (Expr(se.Expression, s, out var ty), se.ColumnName?.Value ?? ((se.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? ""), ty)
                    : throw new SqlError(40000, "OUTPUT * is not supported.")).ToList();
                var rows = E.Query($"SELECT {string.Join(", ", items.Select(i => i.Item1))} FROM {t.Sql} AS \"inserted\" WHERE rowid > {before} ORDER BY rowid", Bound(), out _);
                var rs = new ResultSet { Cols = items.Select(i => new Col(i.Item2, i.ty ?? SqlType.Int)).ToList() };
                foreach (var row in rows) rs.Rows.Add(row.Select((v, i) => Values.ToClr(v, rs.Cols[i].Type)).ToArray());
                r.Sets.Add(rs); r.CurCmd = 0xC3;
            }
            return r;
        }

        StmtResult Update(UpdateSpecification u)
        {
            if (!(u.Target is NamedTableReference nt)) throw new SqlError(40000, "UPDATE target not supported.");
            // UPDATE TOP throws here; SQL Server limits the update to that many rows.
            if (u.TopRowFilter != null) throw new SqlError(40000, "UPDATE TOP is not supported by this SQL Server stand-in.");
            var s = new Scope();
            TableInfo t; string from = null;
            string targetName = nt.SchemaObject.BaseIdentifier.Value;
            if (u.FromClause != null && nt.SchemaObject.SchemaIdentifier == null && nt.SchemaObject.DatabaseIdentifier == null)
            {
                s.RenameTarget = targetName;
                from = string.Join(", ", u.FromClause.TableReferences.Select(x => TableRef(x, s)));
                var target = s.Sources.FirstOrDefault(x => x.Emit == "__u") ?? throw new SqlError(40000, "UPDATE ... FROM without the target in FROM is not supported.");
                t = target.Table;
            }
            else
            {
                t = Resolve(nt.SchemaObject);
                s.Sources.Add(new Source { TableName = targetName, Emit = t.Name, Cols = t.Cols, Table = t });
            }
            // SQL Server can update through an updatable view; this stub throws for views and
            // catalog tables.
            if (t.IsView || t.IsCatalog) throw new SqlError(40000, "UPDATE of a view is not supported by this SQL Server stand-in.");
            if (S.FmtOnly) return Done(0xC5);
            if (S.TxId != 0) E.EnsureUndo(t);
            string where = u.WhereClause != null ? Bool(u.WhereClause.SearchCondition, s) : null;
            var sets = new List<string>();
            foreach (var sc in u.SetClauses)
            {
                if (!(sc is AssignmentSetClause a) || a.Column == null) throw new SqlError(40000, "SET @variable in UPDATE is not supported.");
                var col = t.Find(a.Column.MultiPartIdentifier.Identifiers.Last().Value) ?? throw new SqlError(207, $"Invalid column name '{a.Column.MultiPartIdentifier.Identifiers.Last().Value}'.");
                string v = Assign(Expr(a.NewValue, s, out var vt), vt, col.Type);
                if (a.AssignmentKind != AssignmentKind.Equals)
                {
                    string op = a.AssignmentKind switch { AssignmentKind.AddEquals => IsStr(col.Type) ? "||" : "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*", _ => "/" };
                    v = $"({Q(t.Name)}.{Q(col.Name)} {op} {v})";
                }
                if (from != null) v = $"(SELECT {v} FROM {from} WHERE \"__u\".rowid = {t.Sql}.rowid{(where != null ? " AND " + where : "")} LIMIT 1)";
                sets.Add($"{Q(col.Name)} = {v}");
            }
            string sql = $"UPDATE {t.Sql} SET {string.Join(", ", sets)}";
            if (from != null) sql += $" WHERE rowid IN (SELECT \"__u\".rowid FROM {from}{(where != null ? " WHERE " + where : "")})";
            else if (where != null) sql += " WHERE " + where;
            return Done(0xC5, E.Exec(sql, Bound()));
        }

        StmtResult Delete(DeleteSpecification d)
        {
            if (!(d.Target is NamedTableReference nt)) throw new SqlError(40000, "DELETE target not supported.");
            // DELETE TOP throws here; SQL Server limits the delete to that many rows.
            if (d.TopRowFilter != null) throw new SqlError(40000, "DELETE TOP is not supported by this SQL Server stand-in.");
            var s = new Scope(); TableInfo t; string from = null;
            if (d.FromClause != null)
            {
                s.RenameTarget = nt.SchemaObject.BaseIdentifier.Value;
                from = string.Join(", ", d.FromClause.TableReferences.Select(x => TableRef(x, s)));
                t = s.Sources.FirstOrDefault(x => x.Emit == "__u")?.Table;
                if (t == null) { s = new Scope(); t = Resolve(nt.SchemaObject); }
            }
            else t = Resolve(nt.SchemaObject);
            if (from == null) s.Sources.Add(new Source { TableName = nt.SchemaObject.BaseIdentifier.Value, Emit = t.Name, Cols = t.Cols, Table = t });
            if (S.FmtOnly) return Done(0xC4);
            if (S.TxId != 0) E.EnsureUndo(t);
            string where = d.WhereClause != null ? Bool(d.WhereClause.SearchCondition, s) : null;
            string sql = $"DELETE FROM {t.Sql}";
            if (from != null) sql += $" WHERE rowid IN (SELECT \"__u\".rowid FROM {from}{(where != null ? " WHERE " + where : "")})";
            else if (where != null) sql += " WHERE " + where;
            return Done(0xC4, E.Exec(sql, Bound()));
        }

        // ---------------------------------------------------------------- DDL
        string ColumnSql(ColumnDefinition cd, out SqlType ty, out bool identity, bool alter)
        {
            // Computed columns throw in this stub; SQL Server supports them.
            if (cd.DataType == null) throw new SqlError(40000, "Computed columns are not supported by this SQL Server stand-in.");
            ty = TypeOf(cd.DataType); identity = cd.IdentityOptions != null;
            string n = Q(cd.ColumnIdentifier.Value);
            if (identity) return n + " INTEGER PRIMARY KEY AUTOINCREMENT";
            string r = n + " " + ty + (ty.IsString ? " COLLATE SQLSRV" : "");
            bool notNull = cd.Constraints.OfType<NullableConstraintDefinition>().Any(x => !x.Nullable) || cd.Constraints.OfType<UniqueConstraintDefinition>().Any(x => x.IsPrimaryKey == true);
            string def = null;
            if (cd.DefaultConstraint != null)
            {
                def = Expr(cd.DefaultConstraint.Expression, new Scope(), out var dt);
                // On ALTER, a default that calls a function is dropped here, because only literals
                // are kept, so new rows get NULL. SQL Server applies the function default.
                if (alter && def.Contains("(") && !(cd.DefaultConstraint.Expression is Literal || (cd.DefaultConstraint.Expression as ParenthesisExpression)?.Expression is Literal)) def = null;
            }
            // On ALTER, NOT NULL is dropped when no default is kept, so the added column is
            // nullable here. SQL Server keeps NOT NULL and fails only when the table already holds
            // rows.
            if (notNull && (!alter || def != null)) r += " NOT NULL";
            if (def != null) r += " DEFAULT (" + def + ")";
            if (ty.IsString && !ty.IsLob && ty.Length > 0) r += $" CHECK (length(rtrim({n}, ' ')) <= {ty.Length})";
            return r;
        }

        void CreateTable(CreateTableStatement ct)
        {
            var on = ct.SchemaObjectName; string name = on.BaseIdentifier.Value, db = on.DatabaseIdentifier?.Value ?? S.Database, sqlName = name;
            if (name.StartsWith("#")) db = "tempdb";
            if (name.StartsWith("##") ? E.Table("tempdb", name) != null : name.StartsWith("#") ? S.LocalTemps.ContainsKey(name) : E.Table(db, name) != null)
                throw new SqlError(2714, $"There is already an object named '{name}' in the database.", 16, 6);
            if (name.StartsWith("#") && !name.StartsWith("##")) sqlName = E.LocalTempName(name);
            var defs = new List<string>(); string identCol = null; SqlType identType = null; bool hasPk = false;
            foreach (var cd in ct.Definition.ColumnDefinitions)
            {
                defs.Add(ColumnSql(cd, out var ty, out var id, false));
                if (id) { identCol = cd.ColumnIdentifier.Value; identType = ty; hasPk = true; }
            }
            foreach (var cd in ct.Definition.ColumnDefinitions)
                if (cd.IdentityOptions == null && cd.Constraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey == true))
                { defs.Add((hasPk ? "UNIQUE (" : "PRIMARY KEY (") + Q(cd.ColumnIdentifier.Value) + ")"); hasPk = true; }
            foreach (var tc in ct.Definition.TableConstraints.OfType<UniqueConstraintDefinition>())
            {
                var cols = tc.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers.Last().Value).ToList();
                if (cols.Count == 1 && string.Equals(cols[0], identCol, StringComparison.OrdinalIgnoreCase)) continue;
                defs.Add((tc.IsPrimaryKey && !hasPk ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", cols.Select(Q)) + ")");
                hasPk |= tc.IsPrimaryKey;
            }
            string schema = E.Schema(db);
            E.CheckSchemaLock(schema, sqlName, S);
            E.Exec($"CREATE TABLE {Q(schema)}.{Q(sqlName)} ({string.Join(", ", defs)})");
            if (S.TxId != 0 && schema != "tempdb")
            {
                S.Undo.Add(new UndoEntry { Op = "C", Table = $"{Q(schema)}.{Q(sqlName)}", Values = new object[] { schema, sqlName } });
                E.TakeSchemaLock(schema, sqlName, S);
            }
            if (identCol != null)
            {
                E.Exec($"INSERT OR REPLACE INTO {Q(schema)}.\"__identity\" VALUES ({Lit(sqlName)}, {Lit(identCol)}, {Lit(identType.ToString())})");
                // Only the identity seed is honoured, by presetting sqlite_sequence to seed minus
                // one. The increment is ignored and AUTOINCREMENT steps by 1, whereas SQL Server
                // steps by the declared increment.
                var seed = ct.Definition.ColumnDefinitions.First(c => c.IdentityOptions != null).IdentityOptions.IdentitySeed;
                if (seed != null && long.TryParse(Convert.ToString(Scalar(seed, SqlType.BigInt), CultureInfo.InvariantCulture), out long sv) && sv != 1)
                    E.Exec($"INSERT INTO {Q(schema)}.sqlite_sequence (name, seq) VALUES ({Lit(sqlName)}, {sv - 1})");
            }
            if (name.StartsWith("##")) E.GlobalTempOwners[name] = S;
            else if (name.StartsWith("#")) S.LocalTemps[name] = sqlName;
            E.Invalidate();
        }

        void AlterAdd(AlterTableAddTableElementStatement at)
        {
            var t = Resolve(at.SchemaObjectName);
            foreach (var cd in at.Definition.ColumnDefinitions)
            {
                if (t.Find(cd.ColumnIdentifier.Value) != null)
                    throw new SqlError(2705, $"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{t.Name}' is specified more than once.", 16, 5);
                string sql = ColumnSql(cd, out var ty, out var id, true);
                // SQL Server can add an IDENTITY column with ALTER TABLE; this stub throws.
                if (id) throw new SqlError(40000, "ALTER TABLE ADD of an IDENTITY column is not supported by this SQL Server stand-in.");
                E.ForgetUndo(t);
                E.Exec($"ALTER TABLE {t.Sql} ADD COLUMN {sql}");
                E.TakeSchemaLock(t.Schema, t.Name, S);
                E.Invalidate(); t = Resolve(at.SchemaObjectName);
            }
            foreach (var tc in at.Definition.TableConstraints.OfType<UniqueConstraintDefinition>())
            {
                var cols = tc.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers.Last().Value).ToList();
                if (cols.Count == 1 && t.Identity != null && string.Equals(cols[0], t.Identity.Name, StringComparison.OrdinalIgnoreCase)) continue;
                string iname = t.Name + "." + (tc.ConstraintIdentifier?.Value ?? "UQ_" + string.Join("_", cols));
                if (E.Query($"SELECT 1 FROM {Q(t.Schema)}.sqlite_master WHERE type='index' AND name={Lit(iname)} COLLATE NOCASE").Count > 0)
                    throw new SqlError(2714, $"There is already an object named '{tc.ConstraintIdentifier?.Value}' in the database.", 16, 5);
                E.Exec($"CREATE UNIQUE INDEX {Q(t.Schema)}.{Q(iname)} ON {Q(t.Name)} ({string.Join(", ", cols.Select(Q))})");
            }
            E.Invalidate();
        }

        // ---------------------------------------------------------------- procedures
        /// <summary>A procedure call. The system procedures the client and the jobs call are here, the ERP's own
        /// in ErpProcedures.cs; any other fails as it would on a server without it.</summary>
        public StmtResult Procedure(string db, string name, List<Param> args)
        {
            var r = new StmtResult { CurCmd = 0xE0, Count = -1 };
            object Arg(string pname, int pos) => (args.FirstOrDefault(a => string.Equals(a.Name, pname, StringComparison.OrdinalIgnoreCase)) ?? (pos < args.Count && args[pos].Name == null ? args[pos] : null))?.Value;
            switch (name.ToLowerInvariant())
            {
                case "sp_tablecollations_100": case "sp_tablecollations_90": case "sp_tablecollations":
                    {
                        string obj = Convert.ToString(Arg("@object", 0));
                        var parts = Regex.Matches(obj, @"\[((?:[^\]]|\]\])*)\]|([^.\[\]]+)").Cast<Match>().Select(x => x.Groups[1].Success ? x.Groups[1].Value : x.Groups[2].Value).ToList();
                        var son = new SchemaObjectName();
                        if (!string.IsNullOrEmpty(db) && !parts.Last().StartsWith("#")) son.Identifiers.Add(new Identifier { Value = db });
                        else if (!parts.Last().StartsWith("#")) son.Identifiers.Add(new Identifier { Value = S.Database });
                        son.Identifiers.Add(new Identifier { Value = "dbo" });
                        son.Identifiers.Add(new Identifier { Value = parts.Last() });
                        var t = Resolve(son);
                        var rs = new ResultSet { Cols = { new Col("colid", SqlType.Int), new Col("name", SqlType.SysName), new Col("tds_collation", new SqlType("binary", 5)), new Col("collation", SqlType.SysName) } };
                        int i = 0;
                        foreach (var c in t.Cols)
                        {
                            i++; bool str = c.Type.IsString;
                            // Every string column reports the same collation here, whereas SQL
                            // Server reports each column's own collation.
                            rs.Rows.Add(new object[] { i, c.Name, str ? (object)TdsWriter.Collation : DBNull.Value, str ? (object)"SQL_Latin1_General_CP1_CI_AS" : DBNull.Value });
                        }
                        r.Sets.Add(rs); return r;
                    }
                case "sp_start_job" when string.Equals(db ?? S.Database, "msdb", StringComparison.OrdinalIgnoreCase): // it lives in msdb only
                    {
                        string job = Convert.ToString(Arg("@job_name", 0));
                        var rows = E.Query("SELECT job_id FROM \"db_msdb\".\"sysjobs\" WHERE name = @n COLLATE SQLSRV", new[] { new SQLiteParameter("@n", job) }, out _);
                        if (rows.Count == 0) throw new SqlError(14262, $"The specified @job_name ('{job}') does not exist.", 16, 1);
                        // Only steps in the TSQL subsystem run, and the run stops at the first
                        // failing step. SQL Server Agent also runs steps of other subsystems and
                        // follows each step's on-success and on-failure actions.
                        var steps = E.Query("SELECT command, ifnull(database_name, 'master') FROM \"db_msdb\".\"sysjobsteps\" WHERE job_id = @j AND ifnull(subsystem,'TSQL') = 'TSQL' ORDER BY step_id",
                            new[] { new SQLiteParameter("@j", rows[0][0]) }, out _);
                        // The run goes into sysjobactivity as the Agent records it: requested and started now, stopped when
                        // its steps end (also on a failed step). The times keep datetime's 1/300 s, as GETDATE() reaches a
                        // client, so a run started after a client read GETDATE() is never dated before it.
                        string Now() { var d = DateTime.Now; return d.Date.AddMilliseconds(Math.Round(Math.Round(d.TimeOfDay.Ticks / 10000.0 * 0.3) * 10 / 3.0)).ToString(Values.DateFormat, CultureInfo.InvariantCulture); }
                        E.Exec("INSERT INTO \"db_msdb\".\"sysjobactivity\" (job_id, run_requested_date, start_execution_date) VALUES (@j, @d, @d)",
                            new[] { new SQLiteParameter("@j", rows[0][0]), new SQLiteParameter("@d", Now()) });
                        long run = E.LastRowId;
                        // As SQL Server Agent does, the steps run on their own connection after the call returns.
                        Task.Run(() =>
                        {
                            foreach (var st in steps)
                            {
                                var js = new Session(E) { Database = (string)st[1], Login = "SQLAgent" };
                                try { lock (E.Lock) { E.Current = js; try { new Batch(E, js, null).Run((string)st[0], _ => { }); } finally { E.Current = null; } } }
                                catch (Exception) { break; }
                                finally { js.Close(); }
                            }
                            lock (E.Lock) E.Exec("UPDATE \"db_msdb\".\"sysjobactivity\" SET stop_execution_date = @d WHERE rowid = @r",
                                new[] { new SQLiteParameter("@d", Now()), new SQLiteParameter("@r", run) });
                        });
                        r.Infos.Add((22022, $"Job '{job}' started successfully."));
                        return r;
                    }
                case "sp_reset_connection": S.Reset(); return r;
                default:
                    if (ErpProcedure(name, args)) return r;
                    throw new SqlError(2812, $"Could not find stored procedure '{name}'.", 16, 62);
            }
        }
    }
}
