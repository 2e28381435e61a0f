// A stand-in for WMI (System.Management), for machines that have no WMI service.
// It answers HWInf's WQL from a repository file in MOF instance syntax, named by the
// environment variable HWINF_WMI. Written from HWInf's own calls: only those members.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Management;

public class ManagementScope
{
    public ManagementScope(string path) => Path = path;

    internal string Path { get; }
}

public class ObjectQuery
{
    public ObjectQuery(string query) => QueryString = query;

    internal string QueryString { get; }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly ManagementScope _scope;
    private readonly ObjectQuery _query;

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
    {
        _scope = scope;
        _query = query;
    }

    /// <summary>Reads the repository file afresh and answers SELECT * | columns FROM Class [WHERE Property = | &lt;&gt; value].</summary>
    public ManagementObjectCollection Get()
    {
        var instances = Repository.Load(out var namespaces);
        var ns = Repository.Namespace(_scope.Path);
        // The real searcher asks the WMI service and reports an unknown namespace as a
        // ManagementException; this stub reads the file named by HWINF_WMI on every call and
        // throws InvalidOperationException instead.
        if (!namespaces.Contains(ns))
        {
            throw new InvalidOperationException("Invalid namespace");
        }

        var wql = new Lexer(_query.QueryString);
        wql.Word("SELECT");
        var columns = new List<string>();
        if (wql.Take("*") == null)
        {
            do { columns.Add(wql.Name()); } while (wql.Take(",") != null);
        }
        wql.Word("FROM");
        var className = wql.Name();
        string? property = null, op = null;
        object? literal = null;
        // Only one WHERE test, with = or <>, is parsed here; real WQL also takes AND, OR, LIKE and
        // the ordering operators.
        if (!wql.AtEnd)
        {
            wql.Word("WHERE");
            property = wql.Name();
            op = wql.Take("<>") ?? wql.Take("=") ?? throw wql.Error("= or <>");
            literal = wql.Value();
        }
        if (!wql.AtEnd) throw wql.Error("the end of the query");

        var result = new List<ManagementObject>();
        foreach (var instance in instances)
        {
            if (!instance.Namespace.Equals(ns, StringComparison.OrdinalIgnoreCase) ||
                !instance.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (property != null)
            {
                if (!instance.Properties.TryGetValue(property, out var value)) continue;
                if (Repository.Same(value, literal) != (op == "=")) continue;
            }
            result.Add(columns.Count == 0 ? instance : instance.Only(columns));
        }
        return new ManagementObjectCollection(result);
    }

    public void Dispose()
    {
    }
}

public class ManagementObject : IDisposable
{
    internal ManagementObject(string ns, string className, List<ManagementObject> all)
    {
        Namespace = ns;
        ClassName = className;
        All = all;
    }

    internal string Namespace { get; }
    internal string ClassName { get; }
    internal List<ManagementObject> All { get; }
    /// <summary>
    /// An unknown property name gives null through the indexer in this stub, where the real object
    /// throws a ManagementException.
    /// </summary>
    internal Dictionary<string, object?> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The property's value, or null where the instance has none.</summary>
    public object? this[string name] => Properties.TryGetValue(name, out var value) ? value : null;

    /// <summary>The instances of a class, in this namespace, that share this object's DeviceId.</summary>
    public ManagementObjectCollection GetRelated(string className)
    {
        // The real GetRelated follows WMI association classes; this stub only matches instances by
        // equal DeviceId, and an object without one gets none.
        var id = this["DeviceId"];
        return new ManagementObjectCollection(All.Where(o => o.Namespace.Equals(Namespace, StringComparison.OrdinalIgnoreCase) &&
                                     o.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase) &&
                                     id != null && Repository.Same(o["DeviceId"], id)));
    }

    internal ManagementObject Only(List<string> columns)
    {
        var copy = new ManagementObject(Namespace, ClassName, All);
        foreach (var column in columns.Where(Properties.ContainsKey))
        {
            copy.Properties[column] = Properties[column];
        }
        return copy;
    }

    public void Dispose()
    {
    }
}

/// <summary>The objects that a query or GetRelated answers; Dispose has nothing to release here.</summary>
public class ManagementObjectCollection : List<ManagementObject>, IDisposable
{
    internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) : base(objects)
    {
    }

    public void Dispose()
    {
    }
}

public static class ManagementDateTimeConverter
{
    /// <summary>A DMTF date and time, yyyyMMddHHmmss.ffffff and the UTC offset in minutes, as local time.</summary>
    public static DateTime ToDateTime(string dmtf)
    {
        // The real converter accepts asterisks for unspecified fields; here every field must be
        // digits, or parsing throws.
        if (dmtf.Length != 25) throw new ArgumentOutOfRangeException(nameof(dmtf));
        var time = DateTime.ParseExact(dmtf.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        var offset = int.Parse(dmtf.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
    }
}

/// <summary>The repository file: #pragma namespace, then instance of Class { Property = value; };</summary>
internal static class Repository
{
    public const string Setting = "HWINF_WMI";

    public static List<ManagementObject> Load(out HashSet<string> namespaces)
    {
        var path = Environment.GetEnvironmentVariable(Setting);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            throw new InvalidOperationException("The WMI service is not available: " + Setting +
                                                " names no repository file (" + (path ?? "unset") + ")");
        }

        var result = new List<ManagementObject>();
        var mof = new Lexer(File.ReadAllText(path), path);
        var ns = @"root\default";
        namespaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (!mof.AtEnd)
        {
            if (mof.Take("#") != null)
            {
                mof.Word("pragma");
                mof.Word("namespace");
                mof.Expect("(");
                ns = Namespace(mof.Value() as string ?? throw mof.Error("a namespace string"));
                mof.Expect(")");
                namespaces.Add(ns);
                continue;
            }
            mof.Word("instance");
            mof.Word("of");
            namespaces.Add(ns);
            var instance = new ManagementObject(ns, mof.Name(), result);
            mof.Expect("{");
            while (mof.Take("}") == null)
            {
                var name = mof.Name();
                mof.Expect("=");
                instance.Properties[name] = mof.Value();
                mof.Expect(";");
            }
            mof.Expect(";");
            result.Add(instance);
        }
        return result;
    }

    /// <summary>A namespace path without its leading \\.\ (this machine).</summary>
    public static string Namespace(string path) => path.StartsWith(@"\\.\", StringComparison.Ordinal) ? path.Substring(4) : path;

    /// <summary>WQL's comparison: numbers by value, strings ignoring case.</summary>
    public static bool Same(object? a, object? b)
        => string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Tokens of MOF and WQL: names, strings, numbers, TRUE/FALSE/NULL, arrays and punctuation.</summary>
internal sealed class Lexer
{
    private readonly string _text;
    private readonly string _source;
    private int _at;

    public Lexer(string text, string source = "query")
    {
        _text = text;
        _source = source;
    }

    public bool AtEnd
    {
        get
        {
            Skip();
            return _at >= _text.Length;
        }
    }

    public Exception Error(string expected)
    {
        var line = _text.Take(_at).Count(c => c == '\n') + 1;
        return new FormatException(_source + ", line " + line + ": expected " + expected);
    }

    public string? Take(string symbol)
    {
        Skip();
        if (string.CompareOrdinal(_text, _at, symbol, 0, symbol.Length) != 0) return null;
        _at += symbol.Length;
        return symbol;
    }

    public void Expect(string symbol)
    {
        if (Take(symbol) == null) throw Error("'" + symbol + "'");
    }

    public string Name()
    {
        Skip();
        var start = _at;
        while (_at < _text.Length && (char.IsLetterOrDigit(_text[_at]) || _text[_at] == '_')) _at++;
        if (_at == start) throw Error("a name");
        return _text.Substring(start, _at - start);
    }

    public void Word(string word)
    {
        if (!Name().Equals(word, StringComparison.OrdinalIgnoreCase)) throw Error(word);
    }

    public object? Value()
    {
        Skip();
        if (_at >= _text.Length) throw Error("a value");
        var c = _text[_at];
        if (c == '"' || c == '\'') return Text(c);
        if (c == '{')
        {
            _at++;
            var items = new List<object?>();
            while (Take("}") == null)
            {
                if (items.Count > 0) Expect(",");
                items.Add(Value());
            }
            if (items.All(i => i is string)) return items.Cast<string>().ToArray();
            return items.Select(i => Convert.ToUInt16(i, CultureInfo.InvariantCulture)).ToArray();
        }
        if (c == '-' || char.IsDigit(c))
        {
            var start = _at++;
            while (_at < _text.Length && char.IsLetterOrDigit(_text[_at])) _at++;
            var number = _text.Substring(start, _at - start);
            if (number.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return ulong.Parse(number.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return number[0] == '-' ? long.Parse(number, CultureInfo.InvariantCulture) : ulong.Parse(number, CultureInfo.InvariantCulture);
        }
        return Name().ToUpperInvariant() switch
        {
            "TRUE" => true,
            "FALSE" => false,
            "NULL" => null,
            _ => throw Error("a value"),
        };
    }

    private string Text(char quote)
    {
        var sb = new StringBuilder();
        for (_at++; _at < _text.Length && _text[_at] != quote; _at++)
        {
            if (_text[_at] == '\\' && _at + 1 < _text.Length) _at++;
            sb.Append(_text[_at]);
        }
        if (_at++ >= _text.Length) throw Error("the closing quote");
        return sb.ToString();
    }

    private void Skip()
    {
        while (_at < _text.Length)
        {
            if (char.IsWhiteSpace(_text[_at])) _at++;
            else if (string.CompareOrdinal(_text, _at, "//", 0, 2) == 0)
                while (_at < _text.Length && _text[_at] != '\n') _at++;
            else return;
        }
    }
}
