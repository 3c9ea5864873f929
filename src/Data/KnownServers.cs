/*
 * Keeps the viewer's list of known servers in memory and stores it as JSON under the user's
 * application data folder. Load reads the file, drops entries without an Id, moves port 5950 to
 * 3693 and collapses duplicates. Discovery results come in through MergeDiscovered, and entries
 * that learn a machine id come in through PromoteAndDedupe; both end by folding other entries
 * judged the same machine into the kept one. MarkAllOffline clears live state so that a later scan
 * can mark only the servers that answered.
 */
using System.IO;
using System.Text.Json;
using EvroNex.Core;
using EvroNex.Core.Protocol;
using EvroNex.Core.Security;
using EvroNex.Viewer.Net;

namespace EvroNex.Viewer.Data;

/// <summary>Viewer'ın bildiği sunucuların kalıcı listesi (servers.json).</summary>
public sealed class KnownServers
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelvaVia", "Viewer");
    static readonly string File = Path.Combine(Dir, "servers.json");

    readonly List<ServerEntry> _entries = [];

    // Listeye her erişim bu kilitten geçer.
    readonly Lock _lock = new();

    public static KnownServers Load()
    {
        var ks = new KnownServers();
        // A missing file, unreadable file or bad JSON leaves an empty list and logs a warning;
        // other exception types propagate.
        try
        {
            if (System.IO.File.Exists(File))
            {
                var list = JsonSerializer.Deserialize<List<ServerEntry>>(
                    System.IO.File.ReadAllBytes(File), RxcJson.Options);
                if (list is not null)
                    ks._entries.AddRange(list.Where(e => !string.IsNullOrEmpty(e.Id)));
                // Eski 5950 portlu kayıtlar 3693'e taşınır.
                foreach (var e in ks._entries)
                    if (e.Port == 5950) e.Port = 3693;
                // Runs after the port rewrite, so a 5950 entry and a 3693 entry with the same
                // connect target now match on port and target and become one.
                ks.Collapse();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { RxcLog.Warn("Sunucu listesi okunamadı: " + ex.Message); }
        return ks;
    }

    public void Save()
    {
        using (_lock.EnterScope())
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // The list is written to a temporary file first, so a failed write leaves the
                // previous servers.json in place.
                var tmp = File + ".tmp";
                System.IO.File.WriteAllBytes(tmp,
                    JsonSerializer.SerializeToUtf8Bytes(_entries, new JsonSerializerOptions(RxcJson.Options) { WriteIndented = true }));
                System.IO.File.Move(tmp, File, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { RxcLog.Warn("Sunucu listesi kaydedilemedi: " + ex.Message); }
        }
    }

    /// <summary>Anlık görüntü — döndürülen liste artık başkalarından etkilenmez.</summary>
    public List<ServerEntry> All() { using (_lock.EnterScope()) return _entries.ToList(); }

    public ServerEntry? FindById(string id) { using (_lock.EnterScope()) return _entries.FirstOrDefault(e => e.Id == id); }

    public void AddOrUpdate(ServerEntry entry)
    {
        using (_lock.EnterScope())
        {
            var i = _entries.FindIndex(e => e.Id == entry.Id);
            if (i >= 0) _entries[i] = entry; else _entries.Add(entry);
        }
    }

    public void Remove(string id)
    {
        using (_lock.EnterScope())
            _entries.RemoveAll(e => e.Id == id);
    }

    /// <summary>
    /// Keşfedilen sunucuyu listedeki kaydıyla (ID, ad ya da adres eşleşmesiyle) birleştirir;
    /// eşleşen yoksa yeni kayıt ekler.
    /// </summary>
    public ServerEntry MergeDiscovered(DiscoveredServer d)
    {
        using (_lock.EnterScope())
        {
            var addr = d.Address.ToString();
            var entry = _entries.FirstOrDefault(e => e.Id == d.Info.Id)
                     ?? _entries.FirstOrDefault(e => string.Equals(e.Name, d.Info.Name, StringComparison.OrdinalIgnoreCase))
                     ?? _entries.FirstOrDefault(e => string.Equals(e.Host, d.Info.Name, StringComparison.OrdinalIgnoreCase))
                     ?? _entries.FirstOrDefault(e => string.Equals(e.Host, addr, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                entry = new ServerEntry { Id = d.Info.Id, Name = d.Info.Name, Host = d.Info.Name, Port = d.Info.Port };
                _entries.Add(entry);
            }
            // The Id is taken from discovery even for manual entries, so later FindById and
            // SameMachine calls match on it.
            entry.Id = d.Info.Id;
            if (!entry.Manual)   // elle eklenenin adı/portu korunur
            {
                entry.Name = d.Info.Name;
                entry.Port = d.Info.Port;
            }
            entry.Online = true;
            entry.LiveAddress = d.Address;
            entry.LiveVersion = d.Info.Ver;
            // The new Id and name may now equal those of another entry, so duplicates are folded
            // in only after the update.
            CollapseInto(entry);
            return entry;
        }
    }

    /// <summary>
    /// Kaydı listeye alır, makine ID'sini yazar ve aynı makinenin diğer kayıtlarını onunla birleştirir.
    /// </summary>
    public void PromoteAndDedupe(ServerEntry entry, string? machineId)
    {
        using (_lock.EnterScope())
        {
            if (!_entries.Any(e => e == entry))
            {
                // If the entry is not already in the list (by ==), any entry with the same Id is
                // replaced by it.
                _entries.RemoveAll(e => e.Id == entry.Id);
                _entries.Add(entry);
            }
            // The machine id is applied after insertion, so the collapse that follows gathers
            // every entry with that id.
            if (!string.IsNullOrEmpty(machineId)) entry.Id = machineId;
            CollapseInto(entry);
        }
    }

    /// <summary>
    /// Aynı makineye ait kayıtları tek kayıtta toplar: ilk gelen kalır, eksikleri ötekilerden tamamlanır.
    /// </summary>
    public void Collapse()
    {
        using (_lock.EnterScope())
        {
            var keep = new List<ServerEntry>();
            foreach (var e in _entries)
            {
                // The first entry seen becomes the canonical one, and later matches only add to it
                // through MergeMissingFrom. Argument order matters because SameMachine checks that
                // the first entry's fields are not empty.
                var canon = keep.FirstOrDefault(k => SameMachine(k, e));
                if (canon is null) keep.Add(e);
                else canon.MergeMissingFrom(e);
            }
            _entries.Clear();
            _entries.AddRange(keep);
        }
    }

    /// <summary><paramref name="keep"/> kalır; aynı makinenin diğer kayıtları içine alınıp listeden çıkarılır.</summary>
    private void CollapseInto(ServerEntry keep)
    {
        // Iterates a copy because matches are removed from _entries inside the loop. Callers
        // already hold _lock.
        foreach (var e in _entries.ToList().Where(e => e != keep && SameMachine(e, keep)))
        {
            keep.MergeMissingFrom(e);
            _entries.Remove(e);
        }
    }

    /// <summary>
    /// Aynı makine mi: önce ID, sonra ad, sonra aynı port ve aynı bağlantı hedefi.
    /// </summary>
    static bool SameMachine(ServerEntry a, ServerEntry b)
    {
        if (!string.IsNullOrEmpty(a.Id) && a.Id == b.Id) return true;

        if (!string.IsNullOrWhiteSpace(a.Name) &&
            string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)) return true;

        // Both the port and the target must agree. The same host on 3693 and on another port
        // counts as two machines.
        if (a.Port == b.Port &&
            !string.IsNullOrWhiteSpace(a.ConnectTarget) &&
            string.Equals(a.ConnectTarget, b.ConnectTarget, StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    /// <summary>Her yeni tarama öncesi — kapanmış sunucular çevrimiçi görünmeye devam etmesin.</summary>
    public void MarkAllOffline()
    {
        using (_lock.EnterScope())
        {
            // LiveAddress is cleared as well, so a stale address is not used for a server that has
            // gone offline.
            foreach (var e in _entries) { e.Online = false; e.LiveAddress = null; }
        }
    }
}
