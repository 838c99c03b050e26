using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Models;

namespace App.Services
{
    /// <summary>
    /// The set of navigation modules chosen for this user + organization.
    ///
    /// The dashboard, the side menu, the Launcher signed-in pane and the profile's module
    /// cards all read the same choice from this one shared source.
    ///
    /// The selection lives on the SERVER. Until a read succeeds we show the last selection we
    /// knew about on this device, so a flaky connection does not empty the dashboard; a
    /// deliberately empty selection, however, IS empty.
    /// </summary>
    public sealed class DashboardModuleSelection
    {
        /// <summary>
        /// Built on first use with the live API and the on-disk cache; tests construct their own
        /// instance through the internal constructor.
        /// </summary>
        private static DashboardModuleSelection _instance;
        public static DashboardModuleSelection Instance
            => _instance ?? (_instance = new DashboardModuleSelection());

        // ------------------------------------------------------------------
        // CACHE
        //
        // Every selection change replaces the whole list under the lock, and every read takes
        // the lock as well.
        // ------------------------------------------------------------------
        private readonly object _sync = new object();
        /// <summary>
        /// Never null. Every change assigns a new list, so a reader holding the lock sees one whole
        /// selection.
        /// </summary>
        private List<string> _selected = new List<string>();

        /// <summary>
        /// Persisted in %LocalAppData%\UniversalApp as one small JSON file, keyed by user and
        /// organization.
        /// </summary>
        private static readonly string StateDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UniversalApp");

        /// <summary>
        /// One file holds every entry, keyed "user:organization", so several accounts can share a
        /// device without overwriting each other.
        /// </summary>
        private static readonly string StateFile = System.IO.Path.Combine(StateDir, "dashboard-modules.json");

        // Never share the cache with another account, and never let one organization's tiles
        // appear under another one.
        private string _loadedKey = "";
        /// <summary>
        /// Fetch, cache read and cache write are injected, so the load and refresh flow can run
        /// without the network or the disk.
        /// </summary>
        private readonly Func<string, string, Task<DashboardModulesResponse>> _getDashboardModulesAsync;
        private readonly Func<string, List<string>> _readCache;
        private readonly Action<string, IReadOnlyCollection<string>> _writeCache;

        /// <summary>
        /// Null means no nav selection is known, which is different from an empty one; NavSelected
        /// passes the null through.
        /// </summary>
        private List<string> _navSelected;
        // Serialises the saves, so two quick ones cannot overtake each other.
        private readonly SemaphoreSlim _writeGate = new SemaphoreSlim(1, 1);
        // Bumped by every local edit, so only the latest edit's server answer is installed.
        private int _setGeneration;

        internal DashboardModuleSelection(
            Func<string, string, Task<DashboardModulesResponse>> getDashboardModulesAsync,
            Func<string, List<string>> readCache,
            Action<string, IReadOnlyCollection<string>> writeCache)
        {
            _getDashboardModulesAsync = getDashboardModulesAsync;
            _readCache = readCache;
            _writeCache = writeCache;
        }

        private DashboardModuleSelection()
            : this(
                ApiService.Instance.GetDashboardModulesAsync,
                ReadCache,
                WriteCache)
        {
        }

        /// <summary>Fires when the selection is resolved or changed.</summary>
        public event EventHandler SelectionChanged;

        /// <summary>
        /// Exact, case-sensitive match, the same ordinal rule used when the list is de-duplicated.
        /// </summary>
        public bool Contains(string moduleId)
        {
            lock (_sync)
            {
                return _selected.Contains(moduleId);
            }
        }

        /// <summary>
        /// True once a selection has actually been read from, or saved to, the server for the
        /// signed-in user. The dashboard builds from the locally cached selection first; once
        /// the server has answered, its choice is authoritative and the selection may be edited.
        /// </summary>
        public bool IsServerBacked { get; private set; }

        // ------------------------------------------------------------------
        // QUERIES
        // ------------------------------------------------------------------

        /// <summary>Hands out a fresh array, so a caller mutating its copy cannot corrupt it.</summary>
        public IReadOnlyList<string> Selected
        {
            get
            {
                lock (_sync) { return _selected.ToArray(); }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when no nav selection is known.
        /// </summary>
        public IReadOnlyList<string> NavSelected
        {
            get
            {
                lock (_sync) { return _navSelected?.ToArray(); }
            }
        }

        public int Count
        {
            get
            {
                lock (_sync) { return _selected.Count; }
            }
        }

        /// <summary>
        /// The fast path. Shows the last known selection for this user, then asks the server.
        ///
        /// The cached selection lets the shell draw its tiles the instant it appears. The server
        /// always wins: it holds changes made elsewhere.
        /// </summary>
        public async Task LoadAsync()
        {
            var parts = CurrentKeyParts();
            string userId = parts.UserId, organizationId = parts.OrganizationId;
            if (userId == null || organizationId == null)
            {
                // Nobody to select for — nothing to contact, and never IsServerBacked.
                ReplaceSelection(Array.Empty<string>(), null, serverBacked: false, key: "", notifyListeners: false);
                return;
            }
            string key = CacheKey(userId, organizationId);

            // Null here means no entry for this key, no file, or an unreadable file; all three are
            // handled alike.
            var cached = _readCache(key);
            if (cached != null)
            {
                // The cache holds no nav selection, so the current one is kept.
                ReplaceSelection(cached, _navSelected, serverBacked: false, key: key, notifyListeners: false);
            }
            else if (_loadedKey != key)
            {
                // No cached choice for this user, but a previous user's tiles are still here.
                ReplaceSelection(Array.Empty<string>(), null, serverBacked: false, key: key, notifyListeners: false);
            }

            // Nothing in LoadAsync raises SelectionChanged. Callers read Selected once the await
            // completes.
            await RefreshFromServerAsync(userId, organizationId, key, notifyListeners: false);
        }

        /// <summary>Re-reads the selection from the server and rebuilds the tiles.</summary>
        /// <remarks>
        /// A no-op while nobody is logged in, so callers may invoke it unconditionally.
        /// </remarks>
        public async Task RefreshAsync()
        {
            var parts = CurrentKeyParts();
            string userId = parts.UserId, organizationId = parts.OrganizationId;
            if (userId == null || organizationId == null)
            {
                return;
            }

            // Unlike LoadAsync, this path raises SelectionChanged after a successful install.
            await RefreshFromServerAsync(userId, organizationId, CacheKey(userId, organizationId), true);
        }

        /// <summary>Fetches the server selection and installs it, keyed to where it was asked for.</summary>
        private async Task RefreshFromServerAsync(string userId, string organizationId, string key,
            bool notifyListeners)
        {
            try
            {
                var response = await _getDashboardModulesAsync(organizationId, userId);
                // The signed-in user or organization may have changed while the request was in
                // flight; the answer is only applied to the key it was asked for.
                if (!IsStillCurrent(key))
                {
                    // Sign-out landed mid-request — writing this back would re-select it.
                    AppLog.Instance.Info("Dashboard",
                        "Discarded a dashboard-module response for a selection that is no longer current.");
                    return;
                }
                // The visible selection stays, but it is no longer server-backed, so SetAsync
                // refuses edits until a later read succeeds.
                if (response == null)
                {
                    IsServerBacked = false;
                    AppLog.Instance.Warn("Dashboard",
                        "Dashboard modules could not be read from the server; showing the cached selection.");
                    return;
                }

                // The server stores the chosen ORDER and the renderer preserves it.
                ReplaceSelection(response.Modules ?? new List<string>(), response.NavModules, serverBacked: true,
                                 key: key, notifyListeners: false);
                // Caches the de-duplicated list that was installed, not the raw response.
                _writeCache(key, Selected);
                // Listeners are told only after the cache holds the same selection they will read.
                if (notifyListeners) SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A failed read must not be mistaken for "nothing is selected".
                if (IsStillCurrent(key)) IsServerBacked = false;
                AppLog.Instance.Error("Dashboard", "Reading dashboard modules failed", ex);
            }
        }

        /// <summary>Whether requests against <paramref name="key"/> may still be applied.</summary>
        private static bool IsStillCurrent(string key)
        {
            // Reads the signed-in account, not _loadedKey, so a request made before sign-out can
            // never match.
            var parts = CurrentKeyParts();
            string userId = parts.UserId, organizationId = parts.OrganizationId;
            return userId != null && organizationId != null
                && string.Equals(key, CacheKey(userId, organizationId), StringComparison.Ordinal);
        }

        // ------------------------------------------------------------------
        // MUTATION
        //
        // A change is applied and cached at once, then saved; a failed save is reported to the
        // caller as a message.
        // ------------------------------------------------------------------

        /// <summary>
        /// Replaces the selection and saves it. Returns a user-facing message on failure.
        /// The order is stored and rendered back as given.
        /// </summary>
        public async Task<string> SetAsync(IEnumerable<string> moduleIds,
                                           IEnumerable<string> navModuleIds = null)
        {
            var parts = CurrentKeyParts();
            string userId = parts.UserId, organizationId = parts.OrganizationId;
            if (userId == null || organizationId == null)
            {
                return "You are not signed in to an organization.";
            }

            // A dashboard we could not read is NOT a dashboard the user chose, and writing it back
            // would clobber their real selection.
            if (!IsServerBacked)
            {
                return "Your dashboard cannot be changed until it has loaded. "
                     + "Check your connection and pull down to retry.";
            }

            // Keeps the first occurrence and drops blanks. For example, ["a", "b", "a", " "]
            // becomes ["a", "b"].
            var ordered = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in moduleIds)
            {
                if (string.IsNullOrWhiteSpace(id) || !seen.Add(id)) continue;
                ordered.Add(id);
            }
            // A null nav argument means "leave the nav selection alone"; the line below then
            // carries the current one forward.
            var orderedNav = navModuleIds == null
                ? null
                : navModuleIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();

            // Apply immediately so the toggle responds at once, then reconcile with what the API saved.
            string key = CacheKey(userId, organizationId);
            int generation = Interlocked.Increment(ref _setGeneration);
            // IsServerBacked is known to be true here. The default notify raises SelectionChanged
            // for this user-driven change.
            ReplaceSelection(ordered, orderedNav ?? _navSelected, IsServerBacked, key: key);
            // Cached before the save, so a failed save still leaves this choice on the device, as
            // the failure message promises.
            _writeCache(key, ordered);

            // Serialise the writes so two quick saves cannot race.
            await _writeGate.WaitAsync();
            try
            {
                var saved = await ApiService.Instance
                    .SetDashboardModulesAsync(organizationId, userId, ordered, orderedNav);
                // The optimistic selection and its cache entry are kept as they are.
                if (saved == null)
                {
                    AppLog.Instance.Warn("Dashboard",
                        "Saving dashboard modules returned no selection.");
                    return "Your dashboard could not be saved. "
                         + "It will look right on this device until you sign in elsewhere.";
                }

                // The server's answer is installed only if the same user and organization are
                // still signed in and no newer edit has been made since.
                if (IsStillCurrent(key) && generation == Volatile.Read(ref _setGeneration))
                {
                    ReplaceSelection(saved.Modules ?? new List<string>(), saved.NavModules, serverBacked: true,
                                     key: key);
                    _writeCache(key, Selected);
                }
                return null;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Error("Dashboard", "Saving dashboard modules failed", ex);
                // The exception text goes back to the caller as the user-facing message.
                return ex.Message;
            }
            finally
            {
                // Released in finally, so one failed save cannot block every later one.
                _writeGate.Release();
            }
        }

        /// <summary>
        /// An already-selected id completes at once with null, meaning success, and no save is
        /// made.
        /// </summary>
        public Task<string> AddAsync(string moduleId)
        {
            List<string> current;
            lock (_sync)
            {
                // The list is snapshotted under the lock and saved outside it, because SetAsync
                // awaits.
                if (_selected.Contains(moduleId)) return Task.FromResult<string>(null);
                // The user's choice order is the visible order, so new modules are appended
                // rather than slotted into theirs.
                current = new List<string>(_selected) { moduleId };
            }
            return SetAsync(current);
        }

        public Task<string> RemoveAsync(string moduleId)
        {
            List<string> current;
            lock (_sync)
            {
                if (!_selected.Contains(moduleId)) return Task.FromResult<string>(null);
                // Removes every ordinal match of the id.
                current = _selected.Where(id => !string.Equals(id, moduleId, StringComparison.Ordinal)).ToList();
            }
            return SetAsync(current);
        }

        /// <summary>Drops every tile and forgets the account. Used on sign-out.</summary>
        public void Clear()
        {
            // The empty key never equals a real CacheKey, which always contains ':'. The next
            // LoadAsync therefore drops these tiles. The cache file is left untouched.
            ReplaceSelection(Array.Empty<string>(), null, serverBacked: false, key: "");
        }

        private void ReplaceSelection(IEnumerable<string> moduleIds, IEnumerable<string> navModuleIds,
            bool serverBacked, string key, bool notifyListeners = true)
        {
            lock (_sync)
            {
                // Every source, whether cache, server or caller, passes through the same rule:
                // blanks are dropped and the first occurrence of an id is kept.
                _selected = moduleIds.Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // The nav list is copied as given, with no de-duplication.
                _navSelected = navModuleIds != null ? navModuleIds.ToList() : null;
                _loadedKey = key;
            }
            IsServerBacked = serverBacked;
            // The startup cache and background reconciliation must not imply a user intentionally changed
            // their dashboard.
            if (notifyListeners) SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        // ------------------------------------------------------------------
        // CACHE
        // ------------------------------------------------------------------

        private static (string UserId, string OrganizationId) CurrentKeyParts()
        {
            // A blank user or organization id counts as absent, the same as no signed-in user.
            var user = AuthService.Instance.CurrentUser;
            var userId = string.IsNullOrWhiteSpace(user?.UserId) ? null : user.UserId;
            var organizationId = string.IsNullOrWhiteSpace(user?.OrganizationId) ? null : user.OrganizationId;
            return (userId, organizationId);
        }

        /// <summary>
        /// For example, user "u1" in organization "o7" gives "u1:o7".
        /// </summary>
        private static string CacheKey(string userId, string organizationId) => userId + ":" + organizationId;

        private static List<string> ReadCache(string key)
        {
            try
            {
                // A missing file is not an error; it simply means nothing has been cached yet.
                if (!System.IO.File.Exists(StateFile)) return null;
                var all = System.Text.Json.JsonSerializer.Deserialize<
                    Dictionary<string, List<string>>>(System.IO.File.ReadAllText(StateFile));
                return all != null && all.TryGetValue(key, out var ids) ? ids : null;
            }
            catch (Exception ex)
            {
                AppLog.Instance.Warn("Dashboard", "Dashboard module cache could not be read: " + ex.Message);
                return null;
            }
        }

        private static void WriteCache(string key, IReadOnlyCollection<string> moduleIds)
        {
            try
            {
                System.IO.Directory.CreateDirectory(StateDir);
                // The whole file is read, one key is replaced and the whole file is written back,
                // so other accounts' entries survive.
                Dictionary<string, List<string>> all = new Dictionary<string, List<string>>();
                if (System.IO.File.Exists(StateFile))
                {
                    all = System.Text.Json.JsonSerializer.Deserialize<
                        Dictionary<string, List<string>>>(System.IO.File.ReadAllText(StateFile)) ?? new Dictionary<string, List<string>>();
                }
                all[key] = moduleIds.ToList();
                System.IO.File.WriteAllText(StateFile, System.Text.Json.JsonSerializer.Serialize(all));
            }
            catch (Exception ex)
            {
                AppLog.Instance.Warn("Dashboard", "Dashboard module cache could not be written: " + ex.Message);
            }
        }
    }
}
