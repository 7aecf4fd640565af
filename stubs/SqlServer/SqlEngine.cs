// Part of the SQL Server stand-in (see Program.cs): the databases it holds, kept in one JSON data
// file, and the T-SQL statement forms that SearchRepository sends, executed against them.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>An error that the client is sent as an ERROR token, with SQL Server's number.</summary>
public sealed class SqlError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

public sealed class Column
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Nullable { get; set; }
}

public sealed class Table
{
    public List<Column> Columns { get; set; } = [];
    public List<Dictionary<string, object?>> Rows { get; set; } = [];
}

/// <summary>
/// What one executed statement gives back: its TDS command code, its row count and, for a SELECT,
/// the values of its one column.
/// </summary>
public sealed record StatementResult(ushort Command, long RowCount, List<object?>? Values);

public sealed class Store
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private readonly string _path;
    private readonly Dictionary<string, Dictionary<string, Table>> _databases = new(StringComparer.OrdinalIgnoreCase);

    public Store(string path)
    {
        _path = path;
        var saved = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Table>>>(File.ReadAllText(path))!
            : [];

        foreach (var (name, tables) in saved)
        {
            _databases[name] = new Dictionary<string, Table>(tables, StringComparer.OrdinalIgnoreCase);
            foreach (var row in tables.Values.SelectMany(table => table.Rows))
            {
                foreach (var column in row.Keys.ToList())
                {
                    row[column] = row[column] is JsonElement { ValueKind: JsonValueKind.Number } number
                        ? number.GetInt32()
                        : (row[column] as JsonElement?)?.GetString();
                }
            }
        }

        _databases.TryAdd("master", new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase));
    }

    public bool HasDatabase(string name)
    {
        lock (_databases)
        {
            return _databases.ContainsKey(name);
        }
    }

    /// <summary>Runs a batch in the named database and saves the data file if it changed anything.</summary>
    public List<StatementResult> Execute(string database, string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        lock (_databases)
        {
            var batch = new Batch(_databases, database, Tokenize(sql), parameters);
            try
            {
                batch.Run();
                return batch.Results;
            }
            finally
            {
                if (batch.Changed)
                {
                    File.WriteAllText(_path, JsonSerializer.Serialize(_databases, SerializerOptions));
                }
            }
        }
    }

    private sealed record Token(string Kind, string Text);

    /// <summary>
    /// Only the forms matched here are allowed. A comment such as "--", an asterisk or any operator
    /// other than "=" falls to the bad group and gives error 102, whereas SQL Server accepts
    /// comments and SELECT *.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"\s+|N?'(?<string>(?:[^']|'')*)'|\[(?<name>[^\]]+)\]|(?<param>@\w+)|(?<number>-?\d+)|(?<word>\w+)|(?<symbol>[(),;=.])|(?<bad>.)");

    private static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        foreach (Match match in TokenPattern.Matches(sql))
        {
            Group? group = match.Groups.Cast<Group>().Skip(1).FirstOrDefault(g => g.Success);
            if (group is null)
            {
                continue;
            }

            if (group.Name == "bad")
            {
                throw new SqlError(102, $"Incorrect syntax near '{group.Value}'.");
            }

            tokens.Add(new Token(group.Name, group.Name == "string" ? group.Value.Replace("''", "'") : group.Value));
        }

        return tokens;
    }

    /// <summary>
    /// Parses one batch statement by statement. Every statement is parsed, and those inside an IF
    /// whose condition is false are not executed.
    /// </summary>
    private sealed class Batch(
        Dictionary<string, Dictionary<string, Table>> databases,
        string database,
        List<Token> tokens,
        IReadOnlyDictionary<string, object?> parameters)
    {
        private static readonly string[] Types = ["INT", "NVARCHAR", "DATE", "TIME"];
        private int _position;

        public bool Changed { get; private set; }
        public List<StatementResult> Results { get; } = [];

        private Dictionary<string, Table> Tables => databases[database];

        public void Run()
        {
            while (_position < tokens.Count)
            {
                Statement(execute: true);
            }
        }

        private void Statement(bool execute)
        {
            if (Accept(";"))
            {
                return;
            }

            string keyword = Word();
            switch (keyword)
            {
                case "IF":
                    bool condition = Condition();
                    Expect("BEGIN");
                    while (!Accept("END"))
                    {
                        Statement(execute && condition);
                    }
                    break;
                case "CREATE" when Accept("DATABASE"):
                    string databaseName = Name();
                    if (execute)
                    {
                        if (!databases.TryAdd(databaseName, new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase)))
                        {
                            throw new SqlError(1801, $"Database '{databaseName}' already exists. Choose a different database name.");
                        }
                        Changed = true;
                    }
                    break;
                case "CREATE":
                    Expect("TABLE");
                    string tableName = Name();
                    List<Column> columns = Parenthesized(ColumnDefinition);
                    if (execute)
                    {
                        if (!Tables.TryAdd(tableName, new Table { Columns = columns }))
                        {
                            throw new SqlError(2714, $"There is already an object named '{tableName}' in the database.");
                        }
                        Changed = true;
                    }
                    break;
                case "ALTER":
                    Expect("TABLE");
                    string alteredName = Name();
                    Expect("ADD");
                    Column added = ColumnDefinition();
                    if (execute)
                    {
                        Table altered = FindTable(alteredName);
                        if (altered.Columns.Any(column => column.Name.Equals(added.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            throw new SqlError(2705, $"Column names in each table must be unique. Column name '{added.Name}' in table '{alteredName}' is specified more than once.");
                        }
                        altered.Columns.Add(added);
                        // Existing rows get null in the new column even when it is declared NOT
                        // NULL. SQL Server refuses to add a NOT NULL column without a default to a
                        // table that has rows.
                        altered.Rows.ForEach(row => row[added.Name] = null);
                        Changed = true;
                    }
                    break;
                case "INSERT":
                    Insert(execute);
                    break;
                case "SELECT":
                    Select(execute);
                    break;
                default:
                    throw new SqlError(156, $"Incorrect syntax near the keyword '{keyword}'.");
            }
        }

        private void Insert(bool execute)
        {
            Expect("INTO");
            string tableName = Name();
            List<string> names = Parenthesized(() => Next().Text);
            Expect("VALUES");
            var values = Parenthesized(Operand);

            if (!execute)
            {
                return;
            }

            if (names.Count != values.Count)
            {
                throw new SqlError(109, "The number of columns in the INSERT statement does not match the number of values in the VALUES clause.");
            }

            Table table = FindTable(tableName);
            var given = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Count; i++)
            {
                given[FindColumn(table, names[i]).Name] = values[i](table, given);
            }

            var row = new Dictionary<string, object?>();
            foreach (Column column in table.Columns)
            {
                object? value = given.GetValueOrDefault(column.Name);
                if (value is null && !column.Nullable)
                {
                    throw new SqlError(515, $"Cannot insert the value NULL into column '{column.Name}', table '{database}.dbo.{tableName}'; column does not allow nulls. INSERT fails.");
                }

                // Declared NVARCHAR lengths are not enforced, so a longer string is stored whole.
                // SQL Server rejects it with a truncation error.
                row[column.Name] = value switch
                {
                    null => null,
                    DateTime date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    TimeSpan time => time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
                    _ when column.Type == "INT" => Convert.ToInt32(value, CultureInfo.InvariantCulture),
                    _ => Convert.ToString(value, CultureInfo.InvariantCulture)
                };
            }

            table.Rows.Add(row);
            Changed = true;
            Results.Add(new StatementResult(0xC3, 1, null));
        }

        private void Select(bool execute)
        {
            // Only SELECT TOP (n) with one operand, FROM one table and an optional WHERE of "="
            // tests joined by AND is parsed; rows come back in insertion order.
            Expect("TOP");
            Expect("(");
            int top = int.Parse(Next().Text, CultureInfo.InvariantCulture);
            Expect(")");
            var selected = Operand();
            Expect("FROM");
            string tableName = Name();
            var conditions = new List<(Func<Table, Dictionary<string, object?>, object?> Left, Func<Table, Dictionary<string, object?>, object?> Right)>();
            if (Accept("WHERE"))
            {
                do
                {
                    var left = Operand();
                    Expect("=");
                    conditions.Add((left, Operand()));
                }
                while (Accept("AND"));
            }

            if (execute)
            {
                Table table = FindTable(tableName);
                var values = table.Rows
                    .Where(row => conditions.All(condition => SqlEquals(condition.Left(table, row), condition.Right(table, row))))
                    .Take(top)
                    .Select(row => selected(table, row))
                    .ToList();
                Results.Add(new StatementResult(0xC1, values.Count, values));
            }
        }

        /// <summary>DB_ID, OBJECT_ID or COL_LENGTH of string literals, followed by IS NULL.</summary>
        private bool Condition()
        {
            // SQL Server's IF takes any condition, an optional BEGIN and an ELSE branch. Here only
            // DB_ID, OBJECT_ID or COL_LENGTH followed by IS NULL and a BEGIN...END block parse.
            string function = Word();
            List<string> arguments = Parenthesized(() =>
            {
                Token argument = Next();
                return argument.Kind == "string" ? argument.Text : throw Syntax(argument);
            });
            Expect("IS");
            Expect("NULL");

            string objectName = arguments[0].StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? arguments[0][4..] : arguments[0];
            bool exists = function switch
            {
                "DB_ID" => databases.ContainsKey(arguments[0]),
                "OBJECT_ID" => Tables.ContainsKey(objectName),
                "COL_LENGTH" => Tables.TryGetValue(objectName, out Table? table) &&
                    table.Columns.Any(column => column.Name.Equals(arguments[1], StringComparison.OrdinalIgnoreCase)),
                _ => throw new SqlError(195, $"'{function}' is not a recognized built-in function name.")
            };
            return !exists;
        }

        private Column ColumnDefinition()
        {
            string name = Next().Text;
            string type = Word();
            if (!Types.Contains(type))
            {
                throw new SqlError(2715, $"Column, parameter, or variable '{name}': Cannot find data type {type}.");
            }

            if (Accept("("))
            {
                type += $"({Next().Text})";
                Expect(")");
            }

            bool nullable = !Accept("NOT");
            Expect("NULL");
            return new Column { Name = name, Type = type, Nullable = nullable };
        }

        /// <summary>A column, a parameter, a number, a string or ISNULL(operand, operand).</summary>
        private Func<Table, Dictionary<string, object?>, object?> Operand()
        {
            Token token = Next();
            switch (token.Kind)
            {
                case "param":
                    return (_, _) => parameters.TryGetValue(token.Text, out object? value)
                        ? value
                        : throw new SqlError(137, $"Must declare the scalar variable \"{token.Text}\".");
                case "number":
                    int number = int.Parse(token.Text, CultureInfo.InvariantCulture);
                    return (_, _) => number;
                case "string":
                    return (_, _) => token.Text;
                case "word" when token.Text.Equals("ISNULL", StringComparison.OrdinalIgnoreCase):
                    Expect("(");
                    var value = Operand();
                    Expect(",");
                    var replacement = Operand();
                    Expect(")");
                    return (table, row) => value(table, row) ?? replacement(table, row);
                case "word" or "name":
                    return (table, row) => row.GetValueOrDefault(FindColumn(table, token.Text).Name);
                default:
                    throw Syntax(token);
            }
        }

        /// <summary>SQL equality: NULL equals nothing, and text compares case-insensitively.</summary>
        private static bool SqlEquals(object? left, object? right)
        {
            // Values are compared as invariant text, so INT 7 equals '7'. Trailing spaces count
            // here, so 'a' differs from 'a ', whereas SQL Server pads before comparing and treats
            // them as equal.
            return left is not null && right is not null && string.Equals(
                Convert.ToString(left, CultureInfo.InvariantCulture),
                Convert.ToString(right, CultureInfo.InvariantCulture),
                StringComparison.OrdinalIgnoreCase);
        }

        private Table FindTable(string name)
        {
            return Tables.TryGetValue(name, out Table? table)
                ? table
                : throw new SqlError(208, $"Invalid object name '{name}'.");
        }

        private static Column FindColumn(Table table, string name)
        {
            return table.Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new SqlError(207, $"Invalid column name '{name}'.");
        }

        /// <summary>A comma-separated list in parentheses.</summary>
        private List<T> Parenthesized<T>(Func<T> item)
        {
            Expect("(");
            var items = new List<T>();
            do
            {
                items.Add(item());
            }
            while (Accept(","));
            Expect(")");
            return items;
        }

        /// <summary>A table or database name, with or without brackets and the dbo. prefix.</summary>
        private string Name()
        {
            string name = Next().Text;
            return name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && Accept(".") ? Next().Text : name;
        }

        private string Word()
        {
            Token token = Next();
            return token.Kind == "word" ? token.Text.ToUpperInvariant() : throw Syntax(token);
        }

        private Token Next()
        {
            return _position < tokens.Count
                ? tokens[_position++]
                : throw new SqlError(102, "Incorrect syntax near the end of the batch.");
        }

        private bool Accept(string text)
        {
            if (_position < tokens.Count &&
                tokens[_position].Kind is "word" or "symbol" &&
                tokens[_position].Text.Equals(text, StringComparison.OrdinalIgnoreCase))
            {
                _position++;
                return true;
            }

            return false;
        }

        private void Expect(string text)
        {
            if (!Accept(text))
            {
                throw Syntax(_position < tokens.Count ? tokens[_position] : new Token("end", "end of the batch"));
            }
        }

        private static SqlError Syntax(Token token)
        {
            return new SqlError(102, $"Incorrect syntax near '{token.Text}'.");
        }
    }
}
