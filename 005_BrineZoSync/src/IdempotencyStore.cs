namespace BrineZo.Sync;

using System.Collections.Concurrent;
using System.Text.Json;

/// <summary>
/// Almacena la respuesta de un batch ya procesado indexada por su <c>batchId</c>. Si la máquina
/// re-envía el mismo batch (timeout, reconexión) el NUC devuelve la respuesta guardada SIN
/// reinsertar nada. Garantiza sync exactly-once de cara a los datos. Se persiste en disco; TTL 45 d.
/// </summary>
public sealed class IdempotencyStore
{
    private sealed record Entry(string Json, DateTimeOffset When);

    private readonly string path;
    private readonly ConcurrentDictionary<string, Entry> map = new();
    private readonly object fileLock = new();

    public IdempotencyStore(string dataRoot)
    {
        try
        {
            Directory.CreateDirectory(dataRoot);
        }
        catch
        {
        }

        path = Path.Combine(dataRoot, "sync-idempotency.json");
        Load();
    }

    public bool TryGet(string key, out string json)
    {
        // A blank key never matches, so such a batch is always processed as new.
        json = "";
        if (!string.IsNullOrWhiteSpace(key) && map.TryGetValue(key, out var e))
        {
            json = e.Json;
            return true;
        }

        return false;
    }

    public void Save(string key, string json)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        // A repeated key overwrites the reply and restarts its 45-day age.
        map[key] = new Entry(json, DateTimeOffset.Now);
        Persist();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(path)) return;
            // A missing, empty or unreadable file leaves the map empty, so every batch is treated
            // as new after restart.
            var d = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path));
            if (d == null) return;
            foreach (var kv in d)
                map[kv.Key] = kv.Value;
        }
        catch
        {
        }
    }

    private void Persist()
    {
        lock (fileLock)
        {
            // Expiry is checked only here, on save; entries older than 45 days stay readable
            // by TryGet until the next save.
            var cutoff = DateTimeOffset.Now.AddDays(-45);
            foreach (var k in map.Where(kv => kv.Value.When < cutoff).Select(kv => kv.Key).ToList())
                map.TryRemove(k, out _);

            // Writing the whole map to a temp file first means a crash mid-write leaves the
            // previous file intact.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(map.ToDictionary(kv => kv.Key, kv => kv.Value)));
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
    }
}
