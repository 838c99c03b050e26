/*
 * Shows the floorplan layouts of one store at a time: it loads the organization's stores, picks
 * one, then loads that store's layouts into row view models. Every async step records the
 * organization generation, a local epoch and, for layout loads, a layouts token before awaiting,
 * and drops its result if any of them has moved on. Deleting takes two steps: RequestDelete marks
 * a pending row, and ConfirmDeleteAsync calls the server. Editor save and delete callbacks change
 * Rows directly, with no reload. Organization, session and language events arrive through a
 * weak-reference forwarder, and Dispose cancels the token shared by all server calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Localization;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

/// <summary>
/// 매장별 평면 배치도(<c>StoreLayout</c>) 목록 화면 — 선택 매장 · 목록 · 삭제 상태머신.
///
/// 목록은 서버가 돌려준 순서를 그대로 보여주고, 상한(20) 초과 여부는 "more exist" 안내로만 쓴다.
/// 행 클릭 = 그 문서를 들고 편집 화면으로 이동. 삭제는 행 위 2단계 확인 후 실행한다.
/// 편집 화면의 저장/삭제 완료 콜백이 열려 있는 목록 행에 바로 반영된다.
/// </summary>
public sealed partial class FloorplanViewModel : ObservableObject, IRoutable, IDisposable
{
    /// <summary>navigation content 키.</summary>
    public const string RouteKey = "floorplan";

    /// <summary>
    /// Log category for every error this view model writes.
    /// </summary>
    private const string LogTag = "Floorplan";
    /// <summary>
    /// RefreshAccess grants write access when the scopes contain either this scope or
    /// SuperAdminScope, compared by exact ordinal match.
    /// </summary>
    private const string WriteScope = "device-generic-data.write";
    private const string SuperAdminScope = "super.admin";

    private readonly FloorplanDataRequests _requests;
    private readonly EventForwarder _events;
    /// <summary>
    /// Passed to every server call and cancelled only in Dispose, so pending requests end when the
    /// screen goes away.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// True while ApplyStores or ClearAll set SelectedStore, so OnSelectedStoreChanged does not
    /// invalidate or reload the layouts; those callers handle that themselves.
    /// </summary>
    private bool _syncingItems;
    private bool _disposed;
    private bool _storesLoaded;
    /// <summary>
    /// Only ClearAll increments this. Any load or delete that captured an older value treats its
    /// result as stale.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// Incremented by each LoadLayoutsAsync, InvalidateLayouts and ClearAll, so only the most
    /// recent layout load may write Rows or clear IsLoadingLayouts.
    /// </summary>
    private int _layoutsToken;
    /// <summary>
    /// LoadAsync hands back this task while it is unfinished, so repeated screen entries share one
    /// load.
    /// </summary>
    private Task _loadTask = Task.CompletedTask;
    private Task _layoutsTask = Task.CompletedTask;
    private Task _orgChangeTask = Task.CompletedTask;
    /// <summary>
    /// Row awaiting the second delete step; null means no confirmation bar is shown.
    /// </summary>
    private FloorplanRowViewModel? _pendingDelete;

    /// <summary>매장 콤보박스 원본.</summary>
    public ObservableCollection<Store> Stores { get; } = [];

    /// <summary>평면 배치도 행.</summary>
    public ObservableCollection<FloorplanRowViewModel> Rows { get; } = [];

    [ObservableProperty]
    private Store? _selectedStore;

    [ObservableProperty]
    private bool _isLoadingStores;

    [ObservableProperty]
    private bool _isLoadingLayouts;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>true = 이 매장에 상한(20)보다 많은 배치도 존재.</summary>
    [ObservableProperty]
    private bool _maybeMore;

    /// <summary>현재 선택 매장의 목록 로딩이 (실패 없이) 끝났는지. IsEmpty 판정의 게이팅 — false인 동안엔
    /// "목록이 비었습니다"를 말하지 않는다.</summary>
    [ObservableProperty]
    private bool _layoutsLoaded;

    /// <summary>세션 없음(미로그인).</summary>
    [ObservableProperty]
    private bool _isSignedOut;

    [ObservableProperty]
    private bool _isDeleting;

    /// <summary>
    /// Starts as true, but the constructor calls RefreshAccess, which replaces it with the real
    /// scope check.
    /// </summary>
    [ObservableProperty]
    private bool _hasWriteScope = true;

    /// <summary>
    /// Uses the default FloorplanDataRequests; the internal overload accepts another instance.
    /// </summary>
    public FloorplanViewModel() : this(null)
    {
    }

    internal FloorplanViewModel(FloorplanDataRequests? requests)
    {
        _requests = requests ?? new FloorplanDataRequests();

        Route = new RouteInfo(
            RouteKey,
            "dashboard",
            PageType.SectionRoot,
            HeaderMode.InApp,
            LogTag);

        // Several computed properties depend on the counts of Stores and Rows, so every change to
        // either collection raises all of them.
        Stores.CollectionChanged += (_, _) => RaiseState();
        Rows.CollectionChanged += (_, _) => RaiseState();

        RefreshAccess();
        // Created last because it subscribes to the global events immediately, and a handler may
        // call back into this instance.
        _events = new EventForwarder(this);
    }

    public RouteInfo Route { get; }

    public bool IsLoading => IsLoadingStores || IsLoadingLayouts;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>매장이 하나라도 있을 때 true.</summary>
    public bool HasStores => Stores.Count > 0;

    /// <summary>페치가 성공해 끝난 뒤 비었을 때만 true — 로딩/에러 중엔 "매장 없음" 안내를 말하지 않는다.</summary>
    public bool NoStores => _storesLoaded && Stores.Count == 0 && !IsLoadingStores && !IsSignedOut;

    public bool HasRows => Rows.Count > 0;

    /// <summary>매장이 선택됐고 불러온 배치도 목록이 실제로 비었을 때.</summary>
    public bool IsEmpty => LayoutsLoaded && Rows.Count == 0 && SelectedStore is not null && !IsLoadingLayouts;

    /// <summary>상한(20) 초과 안내 노트 표시 여부.</summary>
    public bool ShowMoreNote => MaybeMore && HasRows;

    /// <summary>
    /// The 20 matches the cap that OnEditorSavedAsync enforces when it trims Rows.
    /// </summary>
    public string MoreNote => Localizer.Instance.Format("Floorplan_MoreNote", 20);

    public string RoleNotice =>
        !HasWriteScope && !IsSignedOut ? Localizer.Instance["Floorplan_Notice_Role"] : "";

    public string SessionNotice => IsSignedOut ? Localizer.Instance["Floorplan_Notice_SignedOut"] : "";

    /// <summary>새로 만들기 버튼 활성화 — 쓰기 scope와 선택 매장이 있어야 한다.</summary>
    public bool CanCreate => HasWriteScope && !IsSignedOut && SelectedStore is not null;

    /// <summary>매장 뷰 진입 버튼 활성화 — 선택 매장이 있고, 목록이 불러와졌으며, 열 수 있는 행이
    /// 하나라도 있을 때만.</summary>
    public bool CanOpenStoreView =>
        SelectedStore is not null && !IsSignedOut && LayoutsLoaded && Rows.Any(static r => r.CanOpen);

    public bool IsConfirmingDelete => _pendingDelete is not null;

    public string DeleteBarMessage =>
        _pendingDelete is null
            ? ""
            : Localizer.Instance.Format("Floorplan_Confirm_DeleteMessage", _pendingDelete.Name);

    /// <summary>
    /// The computed properties have no backing fields, so each input change re-raises all of them,
    /// along with the CanExecute state of the commands and of every row.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(HasStores));
        OnPropertyChanged(nameof(NoStores));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowMoreNote));
        OnPropertyChanged(nameof(MoreNote));
        OnPropertyChanged(nameof(RoleNotice));
        OnPropertyChanged(nameof(SessionNotice));
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(CanOpenStoreView));
        OnPropertyChanged(nameof(IsConfirmingDelete));
        OnPropertyChanged(nameof(DeleteBarMessage));
        NewCommand.NotifyCanExecuteChanged();
        OpenStoreViewCommand.NotifyCanExecuteChanged();
        ConfirmDeleteCommand.NotifyCanExecuteChanged();
        foreach (var row in Rows)
        {
            row.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Runs for both user and code changes. Example: the user switches from store A to B while A is
    /// still loading; InvalidateLayouts bumps the token, LoadLayoutsAsync bumps it again, and A's
    /// result then fails the token check and is dropped.
    /// </summary>
    partial void OnSelectedStoreChanged(Store? value)
    {
        RaiseState();
        if (_syncingItems || _disposed)
        {
            return;
        }

        InvalidateLayouts();
        if (value is null)
        {
            return;
        }

        _layoutsTask = LoadLayoutsAsync(false);
    }

    partial void OnIsLoadingStoresChanged(bool value) => RaiseState();

    partial void OnIsLoadingLayoutsChanged(bool value) => RaiseState();

    partial void OnErrorMessageChanged(string? value) => RaiseState();

    partial void OnMaybeMoreChanged(bool value) => RaiseState();

    partial void OnLayoutsLoadedChanged(bool value) => RaiseState();

    partial void OnHasWriteScopeChanged(bool value) => RaiseState();

    partial void OnIsSignedOutChanged(bool value) => RaiseState();

    partial void OnIsDeletingChanged(bool value) => RaiseState();

    /// <summary>화면 진입 트리거 — 진행 중인 로드가 있으면 그 Task를 돌려주고, 없으면 새로 시작한다.</summary>
    public Task LoadAsync()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        // A finished task is replaced by a new run; an unfinished one is returned as is, so
        // callers wait on the same work.
        return _loadTask.IsCompleted ? _loadTask = RunLoadAsync() : _loadTask;
    }

    private async Task RunLoadAsync()
    {
        // Captured before any await so IsStale can detect an organization switch or a ClearAll
        // that happens during the request.
        var generation = _requests.OrganizationGeneration();
        var epoch = _epoch;

        RefreshAccess();

        // An empty organization id is treated as signed out: all state is cleared and nothing is
        // requested.
        if (string.IsNullOrEmpty(_requests.OrganizationId()))
        {
            ClearAll();
            IsSignedOut = true;
            return;
        }

        IsSignedOut = false;
        ErrorMessage = null;
        IsLoadingStores = true;

        try
        {
            var stores = await _requests.GetStores(_lifetime.Token).ConfigureAwait(true);

            // After an organization switch or ClearAll, the stores belong to another context, so
            // they are not applied.
            if (IsStale(generation, epoch))
            {
                return;
            }

            ApplyStores(stores);
            // Set only after a successful fetch, so NoStores never reports an empty store list
            // during loading or after a failure.
            _storesLoaded = true;
            RaiseState();
        }
        catch (OperationCanceledException) when (_disposed || IsStale(generation, epoch))
        {
            // 조직 전환(또는 종료)에 중단됨 — 새 로드가 상태를 이어받는다.
            return;
        }
        catch (Exception ex)
        {
            if (IsStale(generation, epoch))
            {
                return; // 전환된 조직에 속한 오류 — 라벨에 새로 적지 않는다.
            }

            AppLog.Instance.Error(LogTag, "Loading the stores failed", ex);

            // The stores stay unloaded, so NoStores stays false and only the error label is shown.
            _storesLoaded = false;
            ErrorMessage = Localizer.Instance.Format("Floorplan_Error_Stores", ex.Message);
            return;
        }
        finally
        {
            // If the epoch moved, ClearAll has already reset the flag and a newer load may own it,
            // so it is left alone.
            if (epoch == _epoch)
            {
                IsLoadingStores = false;
            }
        }

        // 기본 선택 매장의 목록.
        _layoutsTask = LoadLayoutsAsync(false);
        // ApplyStores selected a store with _syncingItems set, so no layout load ran; this starts
        // it, and awaiting it makes LoadAsync finish only after the layouts settle. The stale and
        // error returns above skip this step.
        await _layoutsTask.ConfigureAwait(true);
    }

    private void ApplyStores(IEnumerable<Store> stores)
    {
        // The previous selection is kept by Id. Example: "s2" still in the new list is selected
        // again; if it is gone, the first store is chosen; an empty list leaves null.
        var previousId = SelectedStore?.Id;
        _syncingItems = true;
        try
        {
            // Cleared before the collection is emptied so the selection never refers to a store
            // that is no longer in the list.
            SelectedStore = null;
            Stores.Clear();
            foreach (var store in stores)
            {
                Stores.Add(store);
            }

            SelectedStore = (previousId is null ? null : Stores.FirstOrDefault(s => s.Id == previousId))
                            ?? Stores.FirstOrDefault();
        }
        finally
        {
            _syncingItems = false;
        }
    }

    /// <summary>
    /// Bumping the token makes any in-flight layout result stale. The pending delete is dropped
    /// because its row is removed.
    /// </summary>
    private void InvalidateLayouts()
    {
        _layoutsToken++;
        Rows.Clear();
        MaybeMore = false;
        LayoutsLoaded = false;
        IsLoadingLayouts = false;
        _pendingDelete = null;
    }

    private async Task LoadLayoutsAsync(bool keepMessage)
    {
        var store = SelectedStore;
        // Incremented even when no store is selected, so older loads still lose the right to write
        // Rows.
        var token = ++_layoutsToken;
        if (store is null)
        {
            Rows.Clear();
            MaybeMore = false;
            LayoutsLoaded = false;
            IsLoadingLayouts = false;
            return;
        }

        var generation = _requests.OrganizationGeneration();
        var epoch = _epoch;

        if (!keepMessage)
        {
            ErrorMessage = null;
        }

        IsLoadingLayouts = true;
        try
        {
            // A store without an Id is requested with an empty string.
            var list = await _requests.GetLayouts(store.Id ?? "", _lifetime.Token).ConfigureAwait(true);

            // Drops the result after Dispose, an organization switch, ClearAll, or a newer layout
            // load.
            if (IsStale(generation, epoch, token))
            {
                return;
            }

            // Rows are replaced as a whole, in the order the server returned.
            Rows.Clear();
            foreach (var row in list.Rows)
            {
                Rows.Add(new FloorplanRowViewModel(row, this));
            }

            MaybeMore = list.MaybeMore;
            LayoutsLoaded = true;
            RaiseState();
        }
        catch (OperationCanceledException) when (_disposed || IsStale(generation, epoch, token))
        {
            return;
        }
        catch (Exception ex)
        {
            if (IsStale(generation, epoch, token))
            {
                return;
            }

            AppLog.Instance.Error(LogTag, "Loading the floor plans failed", ex);

            // On failure the list is emptied and LayoutsLoaded stays false, so IsEmpty does not
            // claim the store has no layouts.
            Rows.Clear();
            MaybeMore = false;
            LayoutsLoaded = false;
            ErrorMessage = Localizer.Instance.Format("Floorplan_Error_Layouts", store.Name, ex.Message);
        }
        finally
        {
            // Only the newest load in the current epoch clears the loading flag; an older one
            // would hide the spinner of the load that replaced it.
            if (token == _layoutsToken && epoch == _epoch)
            {
                IsLoadingLayouts = false;
            }
        }
    }

    /// <summary>
    /// The layouts token is checked only when one is passed. Store loads and deletes omit it, so a
    /// newer layout load alone does not make them stale.
    /// </summary>
    private bool IsStale(int generation, int epoch, int? layoutsToken = null) =>
        _disposed
        || epoch != _epoch
        || generation != _requests.OrganizationGeneration()
        || (layoutsToken is { } token && token != _layoutsToken);

    private void RefreshAccess()
    {
        var scopes = _requests.Scopes();
        HasWriteScope = scopes.Contains(WriteScope, StringComparer.Ordinal)
                        || scopes.Contains(SuperAdminScope, StringComparer.Ordinal);
    }

    /// <summary>
    /// Bumping both the epoch and the token makes every in-flight load and delete stale. Resetting
    /// _loadTask lets the next LoadAsync start a new run instead of joining the stale one.
    /// </summary>
    private void ClearAll()
    {
        _epoch++;
        _layoutsToken++;
        _loadTask = Task.CompletedTask;
        _storesLoaded = false;
        _pendingDelete = null;
        // Prevents OnSelectedStoreChanged from starting a layout load while the selection is
        // cleared.
        _syncingItems = true;
        try
        {
            SelectedStore = null;
            Stores.Clear();
        }
        finally
        {
            _syncingItems = false;
        }

        Rows.Clear();
        MaybeMore = false;
        LayoutsLoaded = false;
        IsLoadingStores = false;
        IsLoadingLayouts = false;
        IsDeleting = false;
        ErrorMessage = null;
        RaiseState();
    }

    /// <summary>새로 만들기 — 서버 왕복 없이 새 문서를 들고 편집 화면으로 이동한다.</summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private void New()
    {
        // Checked again because the command can run without its CanExecute gate, for example when
        // invoked from code.
        var store = SelectedStore;
        if (store is null || !CanCreate)
        {
            return;
        }

        var organizationId = _requests.OrganizationId();
        if (string.IsNullOrEmpty(organizationId) || string.IsNullOrEmpty(store.Id))
        {
            ErrorMessage = Localizer.Instance["Floorplan_Error_Create"];
            return;
        }

        ErrorMessage = null;
        // A blank email is passed as null.
        var email = _requests.UserEmail();
        var document = StoreLayoutDocument.CreateNew(
            store.Id,
            store.Name,
            Localizer.Instance["Floorplan_DefaultName"],
            organizationId,
            string.IsNullOrWhiteSpace(email) ? null : email,
            _requests.Now());
        OpenEditor(document, isNew: true);
    }

    /// <summary>
    /// 행 클릭 — 행이 가진 문서로 편집 화면 이동. 문서가 없는 행은 아무것도 하지 않는다.
    /// </summary>
    internal void OpenRow(FloorplanRowViewModel row)
    {
        // A row without a document cannot be edited, so the click is ignored.
        var document = row.Row.Document;
        if (document is null)
        {
            return;
        }

        ErrorMessage = null;
        OpenEditor(document, isNew: false);
    }

    /// <summary>매장 뷰 진입 — 선택 매장을 편집 불가 모드의 편집 화면으로 연다.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenStoreView))]
    private void OpenStoreView()
    {
        var store = SelectedStore;
        if (store is null || !CanOpenStoreView)
        {
            return;
        }

        var organizationId = _requests.OrganizationId();
        if (string.IsNullOrEmpty(organizationId) || string.IsNullOrEmpty(store.Id))
        {
            ErrorMessage = Localizer.Instance["Floorplan_Error_StoreView"];
            return;
        }

        ErrorMessage = null;
        // Null document plus null callbacks open the editor without an editable document.
        var editor = new FloorplanEditorViewModel(
            new FloorplanStoreRef(organizationId, store.Id, store.Name),
            null,
            false,
            _requests.EditorServices,
            null,
            null);
        _requests.OpenEditor(editor);
    }

    private void OpenEditor(StoreLayoutDocument document, bool isNew)
    {
        // The callbacks carry this generation and ignore results once the organization has changed
        // after the editor opened.
        var generation = _requests.OrganizationGeneration();

        // Declared before assignment so the delete callback can capture the variable; it holds the
        // editor by the time the callback runs.
        FloorplanEditorViewModel? editor = null;
        editor = new FloorplanEditorViewModel(
            document,
            isNew,
            _requests.EditorServices,
            saved => OnEditorSavedAsync(saved, generation),
            id => OnEditorDeletedAsync(id, generation, editor));

        _requests.OpenEditor(editor);
    }

    /// <summary>
    /// 편집 화면 저장 완료 — 현재 보이는 매장의 문서면 옛 행을 지우고 새 행을 맨 위에 넣는다.
    /// 20개를 넘으면 꼬리를 잘라내고 "more exist"로 표시한다.
    /// </summary>
    internal Task OnEditorSavedAsync(StoreLayoutDocument saved, int generation)
    {
        if (_disposed || generation != _requests.OrganizationGeneration())
        {
            return Task.CompletedTask;
        }

        // A save for another store is not applied to the rows of the store on screen.
        if (SelectedStore is null || !string.Equals(SelectedStore.Id, saved.StoreId, StringComparison.Ordinal))
        {
            return Task.CompletedTask; // 다른 매장 목록 — 그 매장을 다음에 열 때 서버에서 새로 읽힌다
        }

        // Example: with 20 rows, saving a new document gives 21, the last row is removed and
        // MaybeMore becomes true; saving an existing one removes it and reinserts it at the top,
        // leaving 20 and MaybeMore as it was.
        var existing = Rows.FirstOrDefault(r => string.Equals(r.Id, saved.Id, StringComparison.Ordinal));
        if (existing is not null)
        {
            Rows.Remove(existing);
        }

        Rows.Insert(0, new FloorplanRowViewModel(RowFor(saved), this));
        if (Rows.Count > 20)
        {
            Rows.RemoveAt(Rows.Count - 1); // 20개 자르기
            MaybeMore = true;
        }

        // The saved row exists, so the list counts as loaded for IsEmpty and CanOpenStoreView.
        LayoutsLoaded = true;
        RaiseState();
        return Task.CompletedTask;
    }

    /// <summary>
    /// 편집 화면 삭제 완료 — 행을 제거하고, 그 편집 화면이 아직 현재 페이지면 뒤로 돌아간다.
    /// </summary>
    internal Task OnEditorDeletedAsync(string id, int generation, FloorplanEditorViewModel? editor)
    {
        // The row is removed only within the same organization, but the step back below runs in
        // every case.
        if (!_disposed && generation == _requests.OrganizationGeneration())
        {
            var row = Rows.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
            if (row is not null)
            {
                Rows.Remove(row);
            }

            RaiseState();
        }

        // Goes back only if that editor is still the current page, so a page the user has already
        // left is not popped.
        if (editor is not null && _requests.IsCurrentPage(editor))
        {
            _requests.GoBack();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// An empty name falls back to the Id. UpdatedAt is parsed with the invariant culture and
    /// round-trip kind; text that does not parse becomes null.
    /// </summary>
    internal static StoreLayoutRow RowFor(StoreLayoutDocument document) => new()
    {
        Id = document.Id,
        Name = string.IsNullOrEmpty(document.Name) ? document.Id : document.Name,
        StoreId = document.StoreId,
        UpdatedAt = DateTimeOffset.TryParse(
            document.UpdatedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var updatedAt)
            ? updatedAt
            : null,
        UpdatedBy = document.UpdatedBy,
        Document = document
    };

    /// <summary>
    /// Requires write access, a session, no delete already running, and a row that has an Id.
    /// </summary>
    internal bool CanDelete(FloorplanRowViewModel row) =>
        HasWriteScope && !IsSignedOut && !IsDeleting && !string.IsNullOrEmpty(row.Id);

    internal void RequestDelete(FloorplanRowViewModel row)
    {
        if (!CanDelete(row))
        {
            return;
        }

        // Only records the row; a second request replaces the first, so at most one confirmation
        // is pending.
        _pendingDelete = row;
        RaiseState();
    }

    [RelayCommand]
    private void CancelDelete()
    {
        _pendingDelete = null;
        RaiseState();
    }

    private bool CanConfirmDelete() => _pendingDelete is not null && !IsDeleting;

    [RelayCommand(CanExecute = nameof(CanConfirmDelete))]
    private async Task ConfirmDeleteAsync()
    {
        var row = _pendingDelete;
        // Checked again because access or session may have changed between the request and the
        // confirmation.
        if (row is null || !CanDelete(row))
        {
            return;
        }

        var generation = _requests.OrganizationGeneration();
        var epoch = _epoch;

        IsDeleting = true;
        ErrorMessage = null;

        try
        {
            await _requests.Delete(row.Id, _lifetime.Token).ConfigureAwait(true);

            if (IsStale(generation, epoch))
            {
                return;
            }

            // The pending marker and the row are cleared only after the server confirms the
            // delete.
            _pendingDelete = null;
            Rows.Remove(row);
            LayoutsLoaded = true;
        }
        catch (OperationCanceledException) when (_disposed || IsStale(generation, epoch))
        {
            return;
        }
        catch (Exception ex)
        {
            if (IsStale(generation, epoch))
            {
                return; // 전환된 조직에 속하는 실패를 현재 목록에 적지 않는다
            }

            AppLog.Instance.Error(LogTag, $"Deleting floor plan '{row.Id}' failed", ex);

            // Also cleared on failure, so the confirmation bar closes and the error label takes
            // over.
            _pendingDelete = null;

            // HTTP 404 = 이미 사라진 배치 — 표시값이 낡았으므로 목록을 다시 불러온다.
            var notFound = ex.Data["HttpStatus"] is 404;

            // When the exception carries an HttpStatus entry, its message is shown as is;
            // otherwise it is wrapped with the row name. A boxed int 404 sets notFound.
            ErrorMessage = ex.Data.Contains("HttpStatus")
                ? ex.Message
                : Localizer.Instance.Format("Floorplan_Error_DeleteFailed", row.Name, ex.Message);

            if (notFound)
            {
                // The list is reloaded with keepMessage set, so the error stays visible while the
                // stale rows are refreshed.
                _layoutsTask = LoadLayoutsAsync(keepMessage: true);
            }
        }
        finally
        {
            // Same epoch guard as the loads. RaiseState runs in every case so the commands
            // re-check CanExecute.
            if (epoch == _epoch)
            {
                IsDeleting = false;
            }

            RaiseState();
        }
    }

    [RelayCommand]
    private Task Retry() => LoadAsync();

    /// <summary>
    /// ClearAll resets _loadTask, so LoadAsync starts a new run for the new organization instead of
    /// returning the old one.
    /// </summary>
    internal Task HandleOrganizationChanged()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        ClearAll();
        IsSignedOut = false;
        return _orgChangeTask = LoadAsync();
    }

    /// <summary>
    /// Clears everything and re-reads the scopes, but does not reload: with no session there is
    /// nothing to fetch.
    /// </summary>
    internal void HandleSessionEnded()
    {
        if (_disposed)
        {
            return;
        }

        ClearAll();
        RefreshAccess();
        IsSignedOut = true;
    }

    /// <summary>
    /// Row text and the localized computed strings are rebuilt; the data itself is not reloaded.
    /// </summary>
    internal void HandleLanguageChanged()
    {
        if (_disposed)
        {
            return;
        }

        foreach (var row in Rows)
        {
            row.RefreshText();
        }

        RaiseState();
    }

    /// <summary>가장 최근에 시작된 매장별 목록 로드 Task.</summary>
    internal Task WhenLayoutsSettledAsync() => _layoutsTask;

    /// <summary>조직 변경에 시작된 비우기→재로드 Task.</summary>
    internal Task WhenOrganizationReloadSettledAsync() => _orgChangeTask;

    /// <summary>인스턴스 이벤트 구독 중인지 노출.</summary>
    internal bool IsListening => _events.IsHooked;

    /// <summary>
    /// Safe to call more than once. Setting _disposed first makes every pending continuation stale,
    /// and unhooking stops further event callbacks.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _events.Unhook();

        try
        {
            _lifetime.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        _lifetime.Dispose();
    }

    /// <summary>전역 이벤트를 약한 참조로 뷰모델에 전달한다 — 뷰모델이 사라졌으면 구독을 푼다.</summary>
    private sealed class EventForwarder
    {
        /// <summary>
        /// A weak reference, so the global events do not keep the view model alive. The forwarder
        /// stays subscribed until Unhook runs.
        /// </summary>
        private readonly WeakReference<FloorplanViewModel> _target;

        public EventForwarder(FloorplanViewModel target)
        {
            _target = new WeakReference<FloorplanViewModel>(target);
            AuthService.Instance.OrganizationChanged += OnOrganizationChanged;
            AuthService.SessionEnded += OnSessionEnded;
            Localizer.Instance.LanguageChanged += OnLanguageChanged;
            IsHooked = true;
        }

        public bool IsHooked { get; private set; }

        public void Unhook()
        {
            if (!IsHooked)
            {
                return;
            }

            IsHooked = false;
            AuthService.Instance.OrganizationChanged -= OnOrganizationChanged;
            AuthService.SessionEnded -= OnSessionEnded;
            Localizer.Instance.LanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// If the view model has been collected, the first event that arrives removes all three
        /// subscriptions.
        /// </summary>
        private void OnOrganizationChanged(object? sender, OrganizationChangedEventArgs e)
        {
            if (_target.TryGetTarget(out var target))
            {
                target.HandleOrganizationChanged();
                return;
            }

            Unhook();
        }

        private void OnSessionEnded(bool revokeWatch)
        {
            if (_target.TryGetTarget(out var target))
            {
                target.HandleSessionEnded();
                return;
            }

            Unhook();
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            if (_target.TryGetTarget(out var target))
            {
                target.HandleLanguageChanged();
                return;
            }

            Unhook();
        }
    }
}
