using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace App.Services
{
    /// <summary>
    /// Persistent scalar preferences keyed by caller-chosen strings.
    ///
    /// <para>
    /// One JSON file under %LOCALAPPDATA%, volatile cache semantics (a read
    /// that finds nothing just returns null; falling back to a compiled-in
    /// default is the caller's job, which it already has to do for a fresh
    /// install anyway).
    /// Key naming is a flat string by convention, e.g.
    /// <c>equipment-tags:display:&lt;setId&gt;</c>; nothing interprets a key.
    /// </para>
    /// </summary>
    public class PreferencesService
    {
        /// <summary>
        /// Created lazily on first access to Instance; every read and write goes through that one
        /// object and its lock.
        /// </summary>
        private static PreferencesService? _instance;
        private readonly string _filePath;
        private Dictionary<string, string> _values;
        private readonly object _sync = new object();

        public static PreferencesService Instance => _instance ??= new PreferencesService();

        private PreferencesService()
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(dir))
            {
                AppLog.Instance.Error("Preferences",
                    "LocalApplicationData did not resolve — preferences will be read and written relative to the working directory and may not survive a restart.");
            }
            // With an empty dir this yields just "preferences.json", a path relative to the
            // working directory.
            _filePath = Path.Combine(dir, "preferences.json");
            // Keys compare ordinally, so "Theme" and "theme" are separate entries.
            _values = ReadFile() ?? new Dictionary<string, string>(StringComparer.Ordinal);
            AppLog.Instance.Info("Preferences", $"{_values.Count} setting(s) loaded from {_filePath}");
        }

        /// <summary>Where the cache file lives — shown in diagnostics so the user can find and clear it.</summary>
        public string FilePath => _filePath;

        public string? GetString(string key)
        {
            lock (_sync) return _values.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>
        /// True when the value actually reached disk. Callers that offer a
        /// "remember this choice" affordance can surface a write failure rather
        /// than silently behaving as if the preference were durable.
        /// </summary>
        public bool SetString(string key, string value) => Mutate(m => m[key] = value);

        public bool Remove(string key) => Mutate(m => m.Remove(key));

        private bool Mutate(Action<Dictionary<string, string>> change)
        {
            lock (_sync)
            {
                // Re-read before writing (last writer wins): rewriting a stale
                // in-memory copy would clobber an unrelated key's newer value.
                var merged = ReadFile() ?? _values;
                change(merged);
                // Memory takes the change even when Write fails, so the value holds for the rest
                // of this session but not after a restart.
                _values = merged;
                return Write(merged);
            }
        }

        // Never throws: a missing or unreadable file degrades to defaults.
        private Dictionary<string, string>? ReadFile()
        {
            try
            {
                if (!File.Exists(_filePath)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(_filePath));
                // A root that isn't a JSON object counts as no file; the next successful write
                // replaces it.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                var result = new Dictionary<string, string>(StringComparer.Ordinal);
                // Only string values are kept; numbers, booleans, nulls and nested objects are
                // dropped here and vanish from the file on the next write.
                foreach (var property in doc.RootElement.EnumerateObject())
                    if (property.Value.ValueKind == JsonValueKind.String)
                        result[property.Name] = property.Value.GetString()!;
                return result;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Warn("Preferences",
                    $"Could not read {_filePath} — starting from defaults: {ex.Message}");
                return null;
            }
        }

        private bool Write(Dictionary<string, string> values)
        {
            var tempPath = _filePath + ".tmp";
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                // Empty when _filePath is the bare relative "preferences.json", where there is no
                // directory to create.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Writing a side file and then moving it over the real one means a failure
                // mid-write leaves the previous file whole instead of truncated.
                File.WriteAllText(tempPath, JsonSerializer.Serialize(values, WriteOptions));
                File.Move(tempPath, _filePath, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                // Logged because every panel feature that reads a preference
                // falls back silently when the file can't be written — without
                // this, a save that never reached disk is indistinguishable
                // from a preference that was never set.
                AppLog.Instance.Warn("Preferences",
                    $"Could not save settings to {_filePath} — this change will be lost on restart: {ex.Message}");
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* best-effort cleanup */ }
                return false;
            }
        }

        private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    }
}
