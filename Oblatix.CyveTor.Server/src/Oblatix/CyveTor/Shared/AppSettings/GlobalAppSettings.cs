using System.Text.Json;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.Data;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Shared.AppSettings;

public enum UpdateOptions
{
    None,
    /// <summary>
    /// Refuses a key whose parent section is neither stored nor among the shipped defaults.
    /// </summary>
    ThrowIfParentMissing
}

/// <summary>
/// A settings tree of its own: global, tenant or one user's (Type "User", Id its user id).
/// </summary>
public record SettingsScope(string Type, string? Id = null)
{
    public static SettingsScope Global { get; } = new("global");
    public static SettingsScope Tenant { get; } = new("tenant");

    public string Key => Id == null ? Type : Type + "/" + Id;
}

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The value under a dotted key, from the last scope that holds it; default when none does.
    /// </summary>
    T Get<T>(string key);

    T[] GetArray<T>(string key);
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Update<T>(string key, T value, UpdateOptions options = UpdateOptions.None);
    void Delete(string key);
    IEnumerable<string> GetAllRootKeys();
    Task CommitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The settings file of the data folder, one tree per scope, over the defaults shipped with the
/// server. Updaters work on a copy of one scope and are serialised; CommitAsync writes the copy.
/// </summary>
public class GlobalAppSettings
{
    private const string StoreName = "settings";
    private readonly JsonFileStore _store;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly JsonObject _defaults;
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    public GlobalAppSettings(JsonFileStore store, IMultitenancySettings multitenancySettings, string defaultsFile)
    {
        _store = store;
        _multitenancySettings = multitenancySettings;
        _defaults = JsonNode.Parse(File.ReadAllText(defaultsFile))!.AsObject();
    }

    /// <summary>
    /// Scopes default to those of the current user context, else global then (with multitenancy)
    /// tenant; later scopes win.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool includeDefaults = true)
    {
        var trees = _store.Read<Dictionary<string, JsonObject>>(StoreName);
        var layers = (scopes ?? GetCurrentScopes()).Select(a => trees.GetValueOrDefault(a.Key)).OfType<JsonObject>();
        return new Snapshot(includeDefaults ? layers.Prepend(_defaults).ToArray() : layers.ToArray());
    }

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(SettingsScope[]? scopes = null, bool includeDefaults = true)
    {
        return GetSnapshot([SettingsScope.Global, .. scopes ?? []], includeDefaults);
    }

    /// <summary>
    /// An updater of the tenant scope with multitenancy on, else of the global scope.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
    {
        return GetUpdaterAsync([_multitenancySettings.Enabled ? SettingsScope.Tenant : SettingsScope.Global], null, cancellationToken);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
    {
        return GetUpdaterAsync([SettingsScope.Global], null, cancellationToken);
    }

    /// <summary>
    /// Updates the last of the scopes; waits for other updaters up to lockTimeout, or without end
    /// when it is null.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, TimeSpan? lockTimeout, CancellationToken cancellationToken)
    {
        if (!await _updateLock.WaitAsync(lockTimeout ?? Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException("The settings are being updated elsewhere.");
        var key = scopes[^1].Key;
        var tree = _store.Read<Dictionary<string, JsonObject>>(StoreName).GetValueOrDefault(key) ?? new JsonObject();
        return new Updater(this, key, tree);
    }

    private SettingsScope[] GetCurrentScopes()
    {
        return UserContextScopeFactory.Current?.SettingsScopes
               ?? (_multitenancySettings.Enabled ? [SettingsScope.Global, SettingsScope.Tenant] : [SettingsScope.Global]);
    }

    private static JsonNode? Find(JsonObject tree, string key)
    {
        JsonNode? node = tree;
        foreach (var part in key.Split('.'))
            node = node is JsonObject obj ? obj[part] : null;
        return node;
    }

    private class Snapshot(JsonObject[] layers) : IGlobalAppSettingsSnapshot
    {
        public T Get<T>(string key)
        {
            var node = layers.Reverse().Select(a => Find(a, key)).FirstOrDefault(a => a != null);
            return node == null ? default! : node.Deserialize<T>(JsonFileStore.Options)!;
        }

        public T[] GetArray<T>(string key)
        {
            return Get<T[]>(key) ?? [];
        }
    }

    private sealed class Updater(GlobalAppSettings owner, string scopeKey, JsonObject tree)
        : Snapshot([owner._defaults, tree]), IGlobalAppSettingsUpdater
    {
        private bool _disposed;

        public void Update<T>(string key, T value, UpdateOptions options = UpdateOptions.None)
        {
            var parts = key.Split('.');
            var parentKey = string.Join('.', parts[..^1]);
            if (options == UpdateOptions.ThrowIfParentMissing && parts.Length > 1 &&
                Find(tree, parentKey) is not JsonObject && Find(owner._defaults, parentKey) is not JsonObject)
                throw new InvalidOperationException($"Setting '{parentKey}' does not exist.");

            var parent = tree;
            foreach (var part in parts[..^1])
            {
                if (parent[part] is not JsonObject child)
                    parent[part] = child = new JsonObject();
                parent = child;
            }

            parent[parts[^1]] = JsonSerializer.SerializeToNode(value, JsonFileStore.Options);
        }

        public void Delete(string key)
        {
            var parts = key.Split('.');
            var parent = parts.Length == 1 ? tree : Find(tree, string.Join('.', parts[..^1])) as JsonObject;
            parent?.Remove(parts[^1]);
        }

        public IEnumerable<string> GetAllRootKeys()
        {
            return tree.Select(a => a.Key).ToArray();
        }

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            owner._store.Update<Dictionary<string, JsonObject>, bool>(StoreName, trees =>
            {
                if (tree.Count == 0)
                    return trees.Remove(scopeKey);
                trees[scopeKey] = tree.DeepClone().AsObject();
                return true;
            });
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            owner._updateLock.Release();
        }
    }
}
