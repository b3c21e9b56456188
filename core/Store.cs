using Microsoft.Data.Sqlite;

namespace Ablage.Core;

/// <summary>A piece of a document's text; Snippet marks the hits with ‹ › for Highlight.</summary>
public sealed record Chunk(string Path, string Snippet, string Text);

/// <summary>
/// The documents (title and text in chunks, searchable through FTS5) and the history of filings,
/// in one SQLite file. Each call opens its own pooled connection, so the UI and the background
/// rescan never share one.
/// </summary>
public sealed class Store
{
    const int ChunkWords = 120;
    readonly string _cs;

    public Store(string file)
    {
        _cs = new SqliteConnectionStringBuilder { DataSource = file }.ToString();
        Exec("""
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS docs(path TEXT PRIMARY KEY COLLATE NOCASE, title TEXT NOT NULL, stamp INTEGER NOT NULL);
            CREATE VIRTUAL TABLE IF NOT EXISTS chunks USING fts5(path UNINDEXED, text, tokenize='unicode61 remove_diacritics 2');
            CREATE TABLE IF NOT EXISTS history(id INTEGER PRIMARY KEY, key TEXT NOT NULL, folder TEXT NOT NULL, name TEXT NOT NULL, at INTEGER NOT NULL);
            """);
    }

    SqliteConnection Open() { var c = new SqliteConnection(_cs); c.Open(); return c; }

    SqliteCommand Cmd(SqliteConnection c, string sql, params (string, object)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    void Exec(string sql, params (string, object)[] args) { using var c = Open(); Cmd(c, sql, args).ExecuteNonQuery(); }

    List<T> Query<T>(string sql, Func<SqliteDataReader, T> row, params (string, object)[] args)
    {
        using var c = Open();
        using var r = Cmd(c, sql, args).ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(row(r));
        return list;
    }

    // ── Documents ──

    /// <summary>Path → the stamp stored with it, so a rescan reads only new or changed files.</summary>
    public Dictionary<string, long> Stamps() =>
        Query("SELECT path, stamp FROM docs", r => (r.GetString(0), r.GetInt64(1))).ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);

    /// <summary>Replaces what is stored of a document with its new text.</summary>
    public void Put(string path, long stamp, string text)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        Cmd(c, "DELETE FROM chunks WHERE path = $p", ("$p", path)).ExecuteNonQuery();
        Cmd(c, "INSERT OR REPLACE INTO docs(path, title, stamp) VALUES($p, $t, $s)",
            ("$p", path), ("$t", System.IO.Path.GetFileNameWithoutExtension(path)), ("$s", stamp)).ExecuteNonQuery();
        foreach (var chunk in Chunks(text))
            Cmd(c, "INSERT INTO chunks(path, text) VALUES($p, $x)", ("$p", path), ("$x", chunk)).ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>Whole lines of about ChunkWords words, so an answer can quote a line as it stands.</summary>
    static IEnumerable<string> Chunks(string text)
    {
        var lines = new List<string>();
        int words = 0;
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            lines.Add(line);
            if ((words += line.Split(' ').Length) < ChunkWords) continue;
            yield return string.Join('\n', lines);
            (lines, words) = ([], 0);
        }
        if (lines.Count > 0) yield return string.Join('\n', lines);
    }

    public void Remove(string path)
    {
        using var c = Open();
        Cmd(c, "DELETE FROM chunks WHERE path = $p; DELETE FROM docs WHERE path = $p", ("$p", path)).ExecuteNonQuery();
    }

    /// <summary>Documents whose title holds every term, newest first.</summary>
    public List<string> TitleMatches(IReadOnlyList<string> terms, int n)
    {
        if (terms.Count == 0) return [];
        var where = string.Join(" AND ", terms.Select((_, i) => $"title LIKE $t{i} ESCAPE '\\'"));
        var args = terms.Select((t, i) => ($"$t{i}", (object)("%" + Like(t) + "%"))).Append(("$n", n)).ToArray();
        return Query($"SELECT path FROM docs WHERE {where} ORDER BY stamp DESC LIMIT $n", r => r.GetString(0), args);
    }

    /// <summary>
    /// The best chunks for the terms, each term also as a word start. With any, one term is enough
    /// (for questions, whose words do not all stand in one chunk); else every term must match.
    /// </summary>
    public List<Chunk> FtsChunks(IReadOnlyList<string> terms, int n, bool any)
    {
        if (terms.Count == 0) return [];
        var match = string.Join(any ? " OR " : " ", terms.Select(t => "\"" + t.Replace("\"", "\"\"") + "\"*"));
        return Query("SELECT path, snippet(chunks, 1, '‹', '›', '…', 16), text FROM chunks WHERE chunks MATCH $q ORDER BY rank LIMIT $n",
            r => new Chunk(r.GetString(0), r.GetString(1), r.GetString(2)), ("$q", match), ("$n", n));
    }

    // ── Filings ──

    public long AddFiling(string key, string folder, string name) =>
        Query("INSERT INTO history(key, folder, name, at) VALUES($k, $f, $n, $a) RETURNING id", r => r.GetInt64(0),
            ("$k", key), ("$f", folder), ("$n", name), ("$a", DateTime.UtcNow.Ticks))[0];

    public void RemoveFiling(long id) => Exec("DELETE FROM history WHERE id = $i", ("$i", id));

    public List<Filing> History() =>
        Query("SELECT id, key, folder, name, at FROM history ORDER BY at DESC",
            r => new Filing(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), new DateTime(r.GetInt64(4), DateTimeKind.Utc)));

    /// <summary>Names given before that start with the typed text, most recent first.</summary>
    public List<string> PreviousNames(string prefix, int n) =>
        Query("SELECT name FROM history WHERE name LIKE $p ESCAPE '\\' GROUP BY name ORDER BY MAX(at) DESC LIMIT $n",
            r => r.GetString(0), ("$p", Like(prefix) + "%"), ("$n", n));

    static string Like(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
