using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;
using App.Navigation;
using App.Services;
using System.Globalization;

namespace App.ViewModels
{
    /// <summary>
    /// The Data Manager: what the organisation's information IS (types) and the
    /// information itself (entries). Types are edited, published and installed
    /// from templates; entries are created, saved as you go, linked to a parent
    /// and to related entries, and deleted.
    /// </summary>
    public partial class DataManagerViewModel : ObservableObject, IRoutable, IRefreshable, IAutoSaveHost, IHasUnsavedEdits, IGuardsLeave
    {
        public RouteInfo Route { get; } = new("dataManager", "dashboard", PageType.SectionRoot, HeaderMode.InApp, "Data Manager");

        /// <summary>
        /// One shared client for every call. Callers learn of failure from a null or false result,
        /// or from LastDataError, which is read right after each awaited call because a later call
        /// would replace it.
        /// </summary>
        private readonly ApiService _api = ApiService.Instance;

        public DataManagerViewModel()
        {
            AutoSave = new AutoSaveCoordinator(this, "Data");
            // The entry is registered with the coordinator under the "the entry" label:
            // EntryRevision is the property it watches, EntryDirty tells whether there is anything
            // to save, CommitEntryAsync does the save and ValidateEntry is the check. A new entry
            // has no SelectedObject, so EntryDirty is false for it and CommitEntryAsync returns
            // without saving.
            AutoSave.Track("the entry", AutoSaveTrigger.Debounced, new[] { nameof(EntryRevision) }, () => EntryDirty, CommitEntryAsync, ValidateEntry);
            // Start follows Track, so the entry is registered before the coordinator begins.
            AutoSave.Start();
            // Adding or removing a type form row counts as an edit. MarkTypeDirty ignores the
            // change while the form is being filled from a type, or when no type editor is open.
            TypeFields.CollectionChanged += (_, _) => MarkTypeDirty();
        }

        public AutoSaveCoordinator AutoSave { get; }
        /// <summary>
        /// Three separate sources of unsaved work: whatever the coordinator reports, an unapplied
        /// type form, and a new entry that has input. A new entry is never committed by autosave,
        /// so NewEntryHasInput is the only way its input is counted here.
        /// </summary>
        public bool HasUnsavedEdits => AutoSave.HasUnsavedEdits || IsTypeDirty || NewEntryHasInput;

        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _hasLoaded;
        [ObservableProperty] private string? _errorMessage;
        [ObservableProperty] private string? _statusMessage;
        // Visible states of the two lists. A failed read is its own state — it
        // is never drawn the same as "you have none yet".
        [ObservableProperty] private bool _typesUnreadable;
        [ObservableProperty] private bool _entriesUnreadable;

        /// <summary>
        /// A problem that is about to protect you rather than stop you: entries
        /// that no longer fit a type you changed. These must speak up — quietly
        /// hiding them would make the change look like a plain success.
        /// Shown in amber, until replaced.
        /// </summary>
        [ObservableProperty] private string? _warningMessage;

        /// <summary>0 = Types, 1 = Data.</summary>
        [ObservableProperty] private int _selectedTab;
        /// <summary>
        /// Any SelectedTab value other than 0 or 1 makes both flags false.
        /// </summary>
        public bool IsDefinitionsTab => SelectedTab == 0;
        public bool IsDataTab => SelectedTab == 1;

        /// <summary>
        /// Jump to the Types tab from an offer of it, on a screen that has no
        /// tabs of its own.
        /// </summary>
        [RelayCommand] private void GoToTypes() => SelectedTab = 0;

        // Computed from the lists, so no generated notification covers them;
        // NotifyStates announces them where the lists change.
        /// <summary>There is a type to work with.</summary>
        public bool HasTypes => Types.Count > 0;
        /// <summary>
        /// Write the empty state, not the workspace, when there is nothing.
        /// </summary>
        public bool HasNoTypes => HasLoaded && Types.Count == 0;
        /// <summary>
        /// TypeCount and EntryCount are plain counts, announced by NotifyStates, BuildTypeTree and
        /// BuildObjectTree.
        /// </summary>
        public int TypeCount => Types.Count;
        public int EntryCount => Objects.Count;

        // The two empty states of the Types tab. They must never both be
        // visible, so each is stated against the other.
        public bool ShowFirstLoad => IsLoading && !HasLoaded;
        /// <summary>
        /// The empty state also gives way while the template library or a type form is open, so
        /// starting the first type or browsing templates replaces it.
        /// </summary>
        public bool ShowTypesEmpty => HasLoaded && !TypesUnreadable && Types.Count == 0 && !IsLibraryOpen && !IsEditingType;
        /// <summary>The tabs themselves — only when there is something to put in them.</summary>
        public bool ShowTypesWorkspace => HasLoaded && !ShowTypesEmpty && !ShowLoadFailed;

        // ── The Data tab's three called-for states ──
        /// <summary>No entries, because there is nothing to make entries of —
        /// the one state that names where to go rather than how to add.</summary>
        public bool ShowDataNoTypes => HasLoaded && !TypesUnreadable && Types.Count == 0;

        /// <summary>No types were readable — a distinct state from "none yet".</summary>
        public bool ShowLoadFailed => HasLoaded && TypesUnreadable && Types.Count == 0;
        /// <summary>Types exist, and there are no entries — an invitation, not absence.</summary>
        public bool ShowDataNoEntries => HasLoaded && !EntriesUnreadable && Types.Count > 0 && Objects.Count == 0 && !IsEditing;

        /// <summary>
        /// The workspace is whatever remains once loading is done and none of the three states
        /// above applies. If the type read fails with no types yet, ShowLoadFailed is true and the
        /// workspace hides. If it fails on a refresh, LoadAsync returns before clearing Types, so
        /// the earlier list stays, ShowLoadFailed is false and the workspace keeps showing those
        /// types.
        /// </summary>
        public bool ShowDataWorkspace => HasLoaded && !ShowDataNoTypes && !ShowDataNoEntries && !ShowLoadFailed;

        /// <summary>
        /// Every computed state that reads the lists or the editor flags is raised here by name. A
        /// new computed state of that sort has to be added to this array, or bound views will not
        /// redraw when it changes.
        /// </summary>
        private void NotifyStates()
        {
            foreach (var name in new[] {
                nameof(HasTypes), nameof(HasNoTypes), nameof(TypeCount), nameof(EntryCount), nameof(ShowFirstLoad), nameof(ShowLoadFailed),
                nameof(ShowTypesEmpty), nameof(ShowTypesWorkspace), nameof(ShowDataNoTypes), nameof(ShowDataNoEntries), nameof(ShowDataWorkspace),
                nameof(ShowTypesRestingHint), nameof(ShowDataRestingHint), nameof(CanAddObject),
            })
            { OnPropertyChanged(name); }
        }

        /// <summary>
        /// Runs without being awaited. After five seconds it clears the message only if it is still
        /// the one this call was started for. If "Saved A." is followed two seconds later by "Saved
        /// B.", the first timer finds a different text and leaves it, and the second clears B three
        /// seconds after that.
        /// </summary>
        private async Task ClearStatusLaterAsync(string shown)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (StatusMessage == shown) StatusMessage = null;
        }

        /// <summary>Clear the error, once read.</summary>
        [RelayCommand] private void DismissError() => ErrorMessage = null;
        /// <summary>Clear the warning, once read.</summary>
        [RelayCommand] private void DismissWarning() => WarningMessage = null;

        /// <summary>
        /// A refresh is a full reload: types, templates, vocabulary if still missing, and entries.
        /// </summary>
        public async Task RefreshAsync() => await LoadAsync();

        [RelayCommand]
        public async Task LoadAsync()
        {
            // The finally block sets HasLoaded even when a read failed or threw, so after the
            // first attempt the screen can leave the first-load state for the failed or empty
            // state.
            IsLoading = true;
            ErrorMessage = null;
            try
            {
                var types = await _api.GetDataTypesAsync(OrgId);
                var error = _api.LastDataError;
                // On failure the method returns before Types is touched, so the earlier list
                // remains, and the templates, vocabulary and entries are not read in this pass.
                // The finally block still runs.
                if (error != null) { ErrorMessage = "Could not read the types: " + error; TypesUnreadable = true; return; }
                TypesUnreadable = false;
                Types.Clear();
                // Sorted by display name using the current culture, ignoring case.
                foreach (var t in types.OrderBy(t => t.DisplayName, StringComparer.CurrentCultureIgnoreCase)) Types.Add(t);

                // Translate dependency ids to their labels, so the library can
                // name what a template needs rather than an id the user has
                // never seen.
                var sets = await _api.GetStandardTypeSetsAsync(OrgId);
                // A failed template read keeps the earlier StandardSets and carries on with the
                // rest of the load.
                if (_api.LastDataError != null) ErrorMessage = "Could not read the templates: " + _api.LastDataError;
                else
                {
                    StandardSets.Clear();
                    // Each set is copied with RequiresNames filled in. A required id that matches
                    // another set's SetId becomes that set's Label, and an id with no match stays
                    // as the id. So Requires ["base", "x"], where "base" is labelled "Basics" and
                    // no set is "x", gives ["Basics", "x"].
                    foreach (var set in sets) StandardSets.Add(set with
                    {
                        RequiresNames = set.Requires?.ConvertAll(id => sets.FirstOrDefault(s => s.SetId == id)?.Label ?? id),
                    });
                }

                // The vocabulary is read only while Kinds is empty, so once read it is kept across
                // refreshes. A failed read leaves Kinds empty and the next load tries again.
                if (Kinds.Count == 0)
                {
                    var vocab = await _api.GetDataVocabularyAsync(OrgId);
                    if (vocab == null) ErrorMessage = "Could not read the kinds and formats: " + (_api.LastDataError ?? "no reply");
                    else
                    {
                        foreach (var kind in vocab.Kinds ?? new()) Kinds.Add(kind);
                        // Only the Format string of each format entry is kept.
                        foreach (var format in vocab.Formats ?? new()) Formats.Add(format.Format);
                    }
                }

                // Keep a type selected across a refresh; an open entry whose
                // type is gone is closed, and says so.
                var keepId = SelectedType?.TypeId;
                // keepId is the type of the entry open in the editor. The entry is closed only
                // when that type is no longer in the list. The type picker is left alone, because
                // no entry of a type exists there yet.
                if (keepId != null && IsEditing && !IsChoosingType && Types.All(t => t.TypeId != keepId))
                {
                    CloseEntry();
                    ErrorMessage = "The type of the entry that was open no longer exists, so the entry was closed.";
                }
                // The same type is selected again by id. If it is gone, the first type is
                // selected, or null when there are none.
                SelectedType = Types.FirstOrDefault(t => t.TypeId == keepId) ?? Types.FirstOrDefault();
                // Entries are read only when there is at least one type. Otherwise Objects is left
                // as it was.
                if (Types.Count > 0) await LoadObjectsAsync();
                BuildTypeTree();
            }
            catch (Exception ex)
            {
                // Any exception in the load is logged and shown. The finally block below still
                // ends the load and announces the states.
                AppLog.Instance.Error("Data", "Data Manager failed to load", ex);
                ErrorMessage = "Could not load the Data Manager: " + ex.Message;
            }
            finally { IsLoading = false; HasLoaded = true; NotifyStates(); }
        }

        // ── The lists ──
        public ObservableCollection<DataType> Types { get; } = new();
        public ObservableCollection<StandardTypeSet> StandardSets { get; } = new();
        public ObservableCollection<DataObject> Objects { get; } = new();

        // ── The entry editor: the open thing's fields, built from its type ──
        public ObservableCollection<DataFieldRowViewModel> Fields { get; } = new();
        public ObservableCollection<DataObjectRow> ChildRows { get; } = new();
        public ObservableCollection<DataObject> ParentChoices { get; } = new();
        public ObservableCollection<ObjectLinkViewModel> RelatedChoices { get; } = new();
        /// <summary>
        /// Computed from ChildRows, so it is raised by hand wherever ChildRows is rebuilt.
        /// </summary>
        public bool HasChildRows => ChildRows.Count > 0;

        /// <summary>
        /// The fields of an entry's form: the kind's core fields first, then
        /// the type's own, in the order the type's display asks for.
        ///
        /// The form is complete for the CHOSEN type, so an entry is never
        /// created with only some of the fields its type reads.
        /// </summary>
        internal List<DataField> FormFields(DataType type)
        {
            // The type's own fields, taken from its stored list of fields without the core-flagged
            // ones.
            var own = (type.Fields ?? new()).Where(f => !f.Core).ToList();
            // The kind's core fields come from the vocabulary. If the vocabulary has no entry for
            // this kind (not loaded, or unknown kind), the type's own core-flagged fields stand in
            // for them.
            var kindCore = Kinds.FirstOrDefault(k => k.Kind == type.Kind)?.Core;
            var core = kindCore == null
                ? (type.Fields ?? new()).Where(f => f.Core).ToList()
                : kindCore.Select(c => new DataField { Name = c.Name, Format = c.Format, Label = c.Label, Required = c.Required, Enum = c.Enum, Default = c.Default, Core = true }).ToList();
            // An own field whose name matches a core field is dropped, so the core definition
            // wins.
            var fields = core.Concat(own.Where(f => core.All(c => c.Name != f.Name))).ToList();
            var order = type.Display?.FieldOrder;
            if (order == null || order.Count <= 0) return fields;
            // Each name in FieldOrder is mapped to its first position, so a repeated name keeps
            // the earliest rank.
            var rank = order.Select((name, i) => (name, i)).GroupBy(p => p.name).ToDictionary(g => g.Key, g => g.First().i);
            // Names not in FieldOrder are ranked order.Count plus their position, which puts them
            // after every listed field in their original order. OrderBy keeps ties stable. With
            // order [b, a] and fields [a, b, c], the ranks are a=1, b=0 and c=2+2=4, giving b, a,
            // c.
            return fields.Select((f, i) => (f, rank: rank.TryGetValue(f.Name, out var r) ? r : order.Count + i))
                .OrderBy(p => p.rank).Select(p => p.f).ToList();
        }

        // ── The types ──
        public ObservableCollection<KindInfo> Kinds { get; } = new();
        /// <summary>
        /// Format names from the vocabulary, handed to every type field row so its format choice
        /// offers them.
        /// </summary>
        public ObservableCollection<string> Formats { get; } = new();
        /// <summary>The type's own fields, as rows of the type form.</summary>
        public ObservableCollection<TypeFieldRowViewModel> TypeFields { get; } = new();
        /// <summary>The types this type may name as its parent, and as related.</summary>
        public ObservableCollection<RelationOptionViewModel> ParentOptions { get; } = new();
        public ObservableCollection<RelationOptionViewModel> RelatedOptions { get; } = new();
        /// <summary>
        /// The types as a hierarchy — each nested under its first parent among
        /// the types. Built from the one type list; no second call and no
        /// second notion of it.
        /// </summary>
        public ObservableCollection<DataTypeNode> TypeTree { get; } = new();
        [ObservableProperty] private string _typeName = "";
        [ObservableProperty] private string _typeId = "";
        [ObservableProperty] private string _typeEmoji = "";
        [ObservableProperty] private KindInfo? _typeKind;
        [ObservableProperty] private bool _typePublished;

        /// <summary>
        /// Set while code moves the tree highlight. The selection-changed handlers check it so a
        /// programmatic highlight does not open an editor.
        /// </summary>
        private bool _restoringSelection;
        [ObservableProperty] private DataTypeNode? _selectedTypeNode;

        /// <summary>Pick a type in the tree; a second click on the picked one opens it again.</summary>
        [RelayCommand]
        private void SelectTypeNode(DataTypeNode? node)
        {
            if (node == null) return;
            // A click on the type already open in the editor does nothing.
            if (IsEditingType && EditingType?.TypeId == node.Type.TypeId) return;
            LeaveTypeEditor(() =>
            {
                // Setting SelectedTypeNode to the node it already holds raises no change, so a
                // click on the highlighted node (for example after the editor was cancelled) opens
                // the type directly. Any other node is opened by OnSelectedTypeNodeChanged.
                if (node == SelectedTypeNode) _ = EditTypeAsync(node.Type);
                else SelectedTypeNode = node;
                return Task.CompletedTask;
            });
        }

        // ── The open entry ──
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EntryEmoji), nameof(EntrySubtitle), nameof(ParentTypesText), nameof(RelatedTypesText), nameof(MissingParentHint), nameof(ParentPrompt))]
        private DataType? _selectedType;
        /// <summary>
        /// A null SelectedObject with IsEditing true means a new entry's form or the type picker.
        /// With IsEditing false, nothing is open.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EntryTitle), nameof(EntryEmoji), nameof(EntrySubtitle), nameof(IsNewEntry), nameof(IsExistingEntry), nameof(ConfirmDeleteObjectText))]
        private DataObject? _selectedObject;
        /// <summary>
        /// The new entry's short id. Writes made through SetSlug are told apart from typing by
        /// _settingSlug, and only typing sets _slugTouched.
        /// </summary>
        [ObservableProperty] private string _newSlug = "";
        [ObservableProperty] private bool _isEditing;

        /// <summary>The same fixed widths the admin and the church console use.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsStacked))]
        [NotifyPropertyChangedFor(nameof(IsSideBySide))]
        private DashboardLayoutMode _layoutMode = DashboardLayoutMode.Desktop;
        /// <summary>
        /// Any mode other than Desktop stacks the list and the editor.
        /// </summary>
        public bool IsStacked => LayoutMode != DashboardLayoutMode.Desktop;
        public bool IsSideBySide => !IsStacked;
        /// <summary>
        /// A width of zero or less is ignored and the current mode is kept.
        /// </summary>
        public void UpdateForContentWidth(double contentWidth)
        {
            if (contentWidth > 0) LayoutMode = DashboardLayoutResolver.ResolveMode(contentWidth);
        }

        /// <summary>
        /// Side by side, the list is a fixed 340 wide. Stacked, the list takes the full width until
        /// something opens, and then it collapses to zero.
        /// </summary>
        public GridLength ListColumnWidth => IsSideBySide ? new GridLength(340) : IsSomethingOpen ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        /// <summary>
        /// The editor's width is the opposite of the list's when stacked, and it always fills the
        /// remaining width side by side.
        /// </summary>
        public GridLength EditorColumnWidth => IsSideBySide || IsSomethingOpen ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        /// <summary>
        /// What counts as open depends on the tab. On the Types tab it is the type editor or the
        /// library. On any other tab it is the entry editor, which includes the type picker because
        /// IsEditing is set for it.
        /// </summary>
        private bool IsSomethingOpen => SelectedTab == 0 ? IsEditingType || IsLibraryOpen : IsEditing;
        public bool IsListVisible => IsSideBySide || !IsSomethingOpen;
        public bool IsEditorVisible => IsSideBySide || IsSomethingOpen;
        public bool IsBackVisible => IsStacked && IsSomethingOpen;
        public bool IsAddVisible => IsSideBySide || !IsSomethingOpen;

        /// <summary>
        /// A hint about the list being usable from the start. Shown only while
        /// nothing is open, so it clears itself when an editor takes over.
        /// </summary>
        public bool ShowTypesRestingHint => IsSideBySide && !IsEditingType && !IsLibraryOpen && Types.Count > 0;
        public bool ShowDataRestingHint => IsSideBySide && !IsEditing && Objects.Count > 0;

        partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowFirstLoad));
        partial void OnHasLoadedChanged(bool value) => NotifyStates();
        /// <summary>
        /// Each non-empty message starts its own clearing timer. Clearing to null starts none.
        /// </summary>
        partial void OnStatusMessageChanged(string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            _ = ClearStatusLaterAsync(value);
        }
        partial void OnSelectedTabChanged(int value) { OnPropertyChanged(nameof(IsDefinitionsTab)); OnPropertyChanged(nameof(IsDataTab)); NotifyLayout(); }
        /// <summary>
        /// Changing the parent bumps EntryRevision so the coordinator sees it as an edit, like a
        /// field change.
        /// </summary>
        partial void OnChosenParentChanged(DataObject? value) { OnPropertyChanged(nameof(CanClearParent)); EntryRevision++; }
        /// <summary>
        /// Keeps the nodes' IsSelected flags in step with the selection, and opens the newly picked
        /// type unless the highlight is only being restored.
        /// </summary>
        partial void OnSelectedTypeNodeChanged(DataTypeNode? oldValue, DataTypeNode? newValue)
        {
            if (oldValue != null) oldValue.IsSelected = false;
            if (newValue != null) newValue.IsSelected = true;
            if (newValue != null && !_restoringSelection) _ = EditTypeAsync(newValue.Type);
        }
        partial void OnEditingTypeChanged(DataType? value) => NotifyTypeHeader();
        partial void OnIsEditingTypeChanged(bool value) => NotifyLayout();
        partial void OnIsNewTypeChanged(bool value) => NotifyTypeHeader();
        partial void OnIsLibraryOpenChanged(bool value) => NotifyLayout();
        partial void OnTypeNameChanged(string value)
        {
            OnPropertyChanged(nameof(ConfirmDeleteTypeText));
            OnPropertyChanged(nameof(DiscardTypeText));
            OnPropertyChanged(nameof(TypeGlyph));
            // While a new type's id has not been typed by the user, it follows the name. A name of
            // "Team Members" sets the id to Slugify("Team Members").
            if (IsNewType && !_typeIdTouched) SetTypeId(DataVocabulary.Slugify(value));
            MarkTypeDirty();
        }
        partial void OnTypeIdChanged(string value)
        {
            // A write to TypeId that does not come through SetTypeId, on a new type, is taken as
            // the user's own id. From then on the name stops overwriting it.
            if (!_settingTypeId && IsNewType) _typeIdTouched = true;
        }
        partial void OnTypeEmojiChanged(string value) { OnPropertyChanged(nameof(TypeGlyph)); MarkTypeDirty(); }
        partial void OnTypeKindChanged(KindInfo? value)
        {
            OnPropertyChanged(nameof(KindCoreSummary));
            OnPropertyChanged(nameof(TypeSubtitle));
            MarkTypeDirty();
        }
        /// <summary>
        /// The published flag counts as an edit only on a new type. An existing type's publication
        /// is changed through TogglePublishedAsync, which saves at once.
        /// </summary>
        partial void OnTypePublishedChanged(bool value) { if (IsNewType) MarkTypeDirty(); }
        /// <summary>
        /// Only typing marks the slug as the user's. After that, SuggestSlug stops replacing it.
        /// </summary>
        partial void OnNewSlugChanged(string value) { if (!_settingSlug) _slugTouched = true; }
        partial void OnIsEditingChanged(bool value) => NotifyLayout();
        partial void OnTypesUnreadableChanged(bool value) => NotifyStates();
        partial void OnEntriesUnreadableChanged(bool value) => NotifyStates();
        /// <summary>
        /// An edit cancels a pending publish confirmation. CanTogglePublished also goes false, so
        /// the type cannot be published while the form differs from what is saved.
        /// </summary>
        partial void OnIsTypeDirtyChanged(bool value)
        {
            OnPropertyChanged(nameof(CanTogglePublished));
            if (value) IsConfirmingPublish = false;
        }
        partial void OnIsPublishingChanged(bool value) => NotifyTypeBusy();
        partial void OnIsApplyingTypeChanged(bool value) => NotifyTypeBusy();
        /// <summary>
        /// The same selection handling as for type nodes, for entry nodes. A newly picked entry
        /// opens unless the highlight is only being restored.
        /// </summary>
        partial void OnSelectedNodeChanged(DataObjectNode? oldValue, DataObjectNode? newValue)
        {
            if (oldValue != null) oldValue.IsSelected = false;
            if (newValue != null) newValue.IsSelected = true;
            if (newValue != null && !_restoringSelection) _ = OpenEntryAsync(newValue.Object);
        }
        partial void OnIsOpeningEntryChanged(bool value) => OnPropertyChanged(nameof(IsEntryLocked));
        partial void OnIsChoosingTypeChanged(bool value) => NotifyLayout();
        partial void OnIsCreatingObjectChanged(bool value) => OnPropertyChanged(nameof(IsEntryLocked));

        partial void OnLayoutModeChanged(DashboardLayoutMode value) => NotifyLayout();
        partial void OnSelectedTypeChanged(DataType? value) => OnPropertyChanged(nameof(CanAddObject));
        /// <summary>
        /// Also calls NotifyStates, because several empty and workspace states read IsEditing,
        /// IsEditingType and IsLibraryOpen.
        /// </summary>
        private void NotifyLayout()
        {
            OnPropertyChanged(nameof(ListColumnWidth)); OnPropertyChanged(nameof(EditorColumnWidth));
            OnPropertyChanged(nameof(IsListVisible)); OnPropertyChanged(nameof(IsEditorVisible)); OnPropertyChanged(nameof(IsBackVisible));
            OnPropertyChanged(nameof(IsAddVisible));
            NotifyStates();
        }

        /// <summary>Back: in an editor, ask whether unsaved changes go first.</summary>
        [RelayCommand]
        private async Task CloseOpenPaneAsync()
        {
            // On the Types tab, Back closes both the library and the type editor through the
            // discard check. On the Data tab, the entry is closed through the leave check, with
            // its tree highlight kept.
            if (SelectedTab == 0)
            {
                LeaveTypeEditor(() => { IsLibraryOpen = false; CancelTypeEdit(); return Task.CompletedTask; });
                return;
            }
            await LeaveEntryEditor(() => { CloseEntry(keepHighlight: true); return Task.CompletedTask; });
        }

        /// <summary>
        /// Null when no user is signed in. It is passed to the API as it is.
        /// </summary>
        private string? OrgId => AuthService.Instance.CurrentUser?.OrganizationId;

        // ── The type tree ──

        private void BuildTypeTree()
        {
            // Ids of collapsed nodes are remembered so the rebuilt tree keeps them collapsed.
            // Types that are new in this build start expanded.
            var collapsed = DataTypeNode.Flatten(TypeTree).Where(n => !n.IsExpanded).Select(n => n.Type.TypeId).ToHashSet();
            var keepId = SelectedTypeNode?.Type.TypeId;
            TypeTree.Clear();
            // Type ids must be unique here, because ToDictionary throws on a repeated key.
            var byId = Types.ToDictionary(t => t.TypeId);
            var nodes = Types.ToDictionary(t => t.TypeId, t => new DataTypeNode(t, TypeDisplayName) { IsExpanded = !collapsed.Contains(t.TypeId) });
            foreach (var type in Types)
            {
                // The parent is the first listed parent id that is neither the type itself nor
                // missing from the list. Parent ["self", "gone", "area"] gives "area"; with no
                // such id, the type goes to the top level.
                var parentId = (type.Relations?.Parent ?? new List<string>()).FirstOrDefault(id => id != type.TypeId && byId.ContainsKey(id));
                if (parentId != null && nodes.TryGetValue(parentId, out var parent)) parent.AddChild(nodes[type.TypeId]);
                else TypeTree.Add(nodes[type.TypeId]);
            }
            // Types whose parents form a loop are reached from no top-level
            // type: lift each to the top, so none goes missing.
            var reached = DataTypeNode.Flatten(TypeTree).Select(n => n.Type.TypeId).ToHashSet();
            // If type A names B as its parent and B names A, each becomes the other's child and
            // neither reaches the top. The pass finds A unreached, detaches it from B and adds it
            // at the top. Flatten then marks A and B reached, so B is skipped and stays under A.
            foreach (var type in Types)
            {
                if (reached.Contains(type.TypeId)) continue;
                var node = nodes[type.TypeId];
                node.Parent?.RemoveChild(node);
                TypeTree.Add(node);
                foreach (var n in DataTypeNode.Flatten(new[] { node })) reached.Add(n.Type.TypeId);
            }
            // The type that was highlighted before the rebuild is highlighted again without being
            // reopened.
            RestoreTypeSelection(keepId);
            OnPropertyChanged(nameof(TypeCount));
        }

        /// <summary>Highlight a type in the tree without opening it again.</summary>
        private void RestoreTypeSelection(string? typeId)
        {
            // Every ancestor of the node is expanded so the highlighted type is visible. An
            // unknown or null id clears the highlight.
            var node = typeId == null ? null : DataTypeNode.Flatten(TypeTree).FirstOrDefault(n => n.Type.TypeId == typeId);
            for (var parent = node?.Parent; parent != null; parent = parent.Parent) parent.IsExpanded = true;
            _restoringSelection = true;
            try { SelectedTypeNode = node; }
            finally { _restoringSelection = false; }
        }

        /// <summary>
        /// Falls back to the raw id when no type has it.
        /// </summary>
        private string TypeDisplayName(string typeId) => Types.FirstOrDefault(t => t.TypeId == typeId)?.DisplayName ?? typeId;

        public bool CanAddObject => Types.Count > 0;

        // ── The data tree ──
        /// <summary>Top level objects — no parent, or a parent that is gone.</summary>
        public ObservableCollection<DataObjectNode> Tree { get; } = new();

        private async Task LoadObjectsAsync()
        {
            IsLoading = true;
            try
            {
                // Reads every entry in the organisation. The two nulls pass no narrowing to the
                // API call.
                var objects = await _api.GetDataObjectsAsync(OrgId, null, null);
                var error = _api.LastDataError;
                // On failure the earlier Objects and tree stay as they were, and EntriesUnreadable
                // blocks creating entries until a read succeeds.
                if (error != null) { ErrorMessage = "Could not read the entries: " + error; EntriesUnreadable = true; return; }
                EntriesUnreadable = false;
                Objects.Clear();
                foreach (var o in objects) Objects.Add(o);
                BuildObjectTree();
            }
            finally { IsLoading = false; NotifyStates(); }
        }

        private void BuildObjectTree()
        {
            // Collapsed state is remembered only for real nodes. Link nodes repeat entries that
            // live elsewhere in the tree.
            var collapsed = DataObjectNode.Flatten(Tree).Where(n => !n.IsLink && !n.IsExpanded).Select(n => n.Object.Id).ToHashSet();
            var keepId = SelectedNode?.Object.Id;
            var all = Objects.ToList();
            var byParent = new Dictionary<string, List<DataObject>>();
            foreach (var o in all)
            {
                // Entries with no parent are grouped under the empty key.
                var key = o.ParentId ?? "";
                if (!byParent.TryGetValue(key, out var children)) byParent[key] = children = new List<DataObject>();
                children.Add(o);
            }
            // GroupBy keeps the first entry for a repeated id instead of throwing.
            var byId = all.GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First());
            var typesById = Types.GroupBy(t => t.TypeId).ToDictionary(g => g.Key, g => g.First());
            // An entry is a root when it has no parent, or when its parent id names no entry in
            // the list.
            var roots = all.Where(o => string.IsNullOrEmpty(o.ParentId) || !byId.ContainsKey(o.ParentId)).ToList();
            Tree.Clear();
            var seen = new HashSet<string>();
            // The seen set is shared across all roots, so each entry is placed as a real node
            // once. If it is reached again, it is not descended into a second time.
            foreach (var o in roots) Tree.Add(BuildNode(o, byParent, byId, seen, typesById));
            // Entries whose parents form a loop are reached from no root: show them at the top.
            foreach (var o in all)
                if (!seen.Contains(o.Id)) Tree.Add(BuildNode(o, byParent, byId, seen, typesById));
            // The remembered collapsed state is applied only after all nodes exist, because
            // BuildNode creates them fresh.
            foreach (var node in DataObjectNode.Flatten(Tree))
                if (!node.IsLink && collapsed.Contains(node.Object.Id)) node.IsExpanded = false;
            RestoreObjectSelection(keepId);
            OnPropertyChanged(nameof(EntryCount));
        }

        /// <summary>
        /// One entry with its children below it, and its related entries as
        /// links. An entry already placed is not descended into again.
        /// </summary>
        private static DataObjectNode BuildNode(DataObject o, Dictionary<string, List<DataObject>> byParent, Dictionary<string, DataObject> byId,
            HashSet<string> seen, Dictionary<string, DataType> typesById)
        {
            // The node is made before the seen check, so an entry reached a second time still
            // returns a leaf node without children.
            var node = new DataObjectNode(o, typesById.GetValueOrDefault(o.TypeId), false);
            if (!seen.Add(o.Id)) return node;
            // Children already placed elsewhere are skipped. This also stops a parent loop from
            // recursing without end.
            if (byParent.TryGetValue(o.Id, out var children))
                foreach (var child in children)
                    if (!seen.Contains(child.Id)) node.AddChild(BuildNode(child, byParent, byId, seen, typesById));
            // Related entries are added as link nodes marked true. They are not descended into, so
            // related links cannot recurse. A related id with no matching entry is dropped.
            foreach (var relatedId in o.RelatedIds ?? new List<string>())
                if (byId.TryGetValue(relatedId, out var related))
                    node.AddChild(new DataObjectNode(related, typesById.GetValueOrDefault(related.TypeId), true));
            return node;
        }

        /// <summary>Highlight an entry in the tree without opening it again.</summary>
        private void RestoreObjectSelection(string? objectId)
        {
            var node = FindObjectNode(objectId);
            for (var parent = node?.Parent; parent != null; parent = parent.Parent) parent.IsExpanded = true;
            _restoringSelection = true;
            try { SelectedNode = node; }
            finally { _restoringSelection = false; }
        }

        /// <summary>
        /// Link nodes are skipped, so the entry's real place in the tree is the one found.
        /// </summary>
        private DataObjectNode? FindObjectNode(string? objectId) =>
            objectId != null ? DataObjectNode.Flatten(Tree).FirstOrDefault(n => !n.IsLink && n.Object.Id == objectId) : null;

        // ── Type editor ──
        [ObservableProperty] private bool _isLibraryOpen;
        /// <summary>
        /// Holds the saved type that the form started from. It stays null for a new type.
        /// </summary>
        [ObservableProperty] private DataType? _editingType;            // existing type, or null when the type is new
        [ObservableProperty] private bool _isEditingType;
        [ObservableProperty] private bool _isNewType;
        [ObservableProperty] private bool _isTypeDirty;
        /// <summary>
        /// True while the form is being filled or cleared by code, so MarkTypeDirty ignores the
        /// property changes that causes.
        /// </summary>
        private bool _populatingType;
        /// <summary>
        /// The action to run if the user confirms discarding type changes. It is set only while
        /// that confirmation is showing.
        /// </summary>
        private Func<Task>? _pendingTypeLeave;
        [ObservableProperty] private bool _isConfirmingDiscardType;
        /// <summary>
        /// Set once the user types a new type's id, so the name stops generating it.
        /// </summary>
        private bool _typeIdTouched;
        private bool _settingTypeId;
        public string DiscardTypeText => "Your changes to " + (string.IsNullOrWhiteSpace(TypeName) ? "this type" : TypeName) + " have not been applied.";

        [RelayCommand]
        private async Task DiscardTypeChangesAsync()
        {
            // The pending action is read first, because CancelTypeEdit clears _pendingTypeLeave.
            var leave = _pendingTypeLeave;
            CancelTypeEdit();
            if (leave != null) await leave();
        }

        [RelayCommand] private void KeepEditingType() { IsConfirmingDiscardType = false; _pendingTypeLeave = null; }
        [ObservableProperty] private bool _isChoosingType;

        /// <summary>
        /// Only user changes in an open type editor count as edits.
        /// </summary>
        private void MarkTypeDirty() { if (_populatingType || !IsEditingType) return; IsTypeDirty = true; }

        private void LeaveTypeEditor(Func<Task> next)
        {
            // While a type save or publish is in progress, every way of leaving the type editor is
            // ignored.
            if (IsTypeBusy) return; // The type is on its way — No to every way of abandoning it.
            if (IsEditingType && IsTypeDirty) { _pendingTypeLeave = next; IsConfirmingDiscardType = true; return; }
            // next runs at once and its Task is not awaited. Every caller passes a body that
            // finishes synchronously and returns a completed task.
            next();
        }

        /// <summary>
        /// Returns true when it has held the leave behind a confirmation. It returns false
        /// otherwise, including while a type is saving or publishing or an entry is being created.
        /// </summary>
        public bool HoldLeave(Action leave)
        {
            if (IsTypeBusy || IsCreatingObject) return false;
            if (IsEditingType && IsTypeDirty)
            {
                SelectedTab = 0;
                _pendingTypeLeave = () => { leave(); return Task.CompletedTask; };
                IsConfirmingDiscardType = true;
                return true;
            }

            // A reason is looked for only when the open entry differs from its baseline. If the
            // last autosave failed, its message is used (or "" so that the entry still holds).
            // Otherwise the validator's message is used. A dirty entry that is valid and has no
            // failed save gives null, so navigation is not held for it.
            var problem = EntryDirty ? (AutoSave.Status.State == AutoSaveState.Failed ? AutoSave.Status.Message ?? "" : ValidateEntry()) : null;
            if (NewEntryHasInput || problem != null)
            {
                // Switches to the Data tab so the discard confirmation is visible.
                SelectedTab = 1;
                HoldEntryLeave(() => { leave(); return Task.CompletedTask; }, problem);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Open the type for re-reading — the fields of a type are a blueprint,
        /// not something typed once and filed away.
        /// </summary>
        [RelayCommand]
        private async Task EditTypeAsync(DataType type)
        {
            if (type == null) return;
            // The guard covers every form write below, so filling the form never marks it dirty.
            // IsTypeDirty is reset once the guard is off.
            _populatingType = true;
            try
            {
                IsLibraryOpen = false;
                IsNewType = false;
                IsEditingType = true;
                IsConfirmingTypeDelete = false;
                IsConfirmingDiscardType = false;
                IsConfirmingPublish = false;
                EditingType = type;
                TypeName = type.DisplayName;
                TypeId = type.TypeId;
                TypeEmoji = type.Emoji ?? "";
                TypePublished = type.Published;
                // Null when the vocabulary has no entry for the type's kind.
                TypeKind = Kinds.FirstOrDefault(k => k.Kind == type.Kind);
                RebuildTypeFields(type);
            }
            finally { _populatingType = false; }
            IsTypeDirty = false;
            // Highlights the type in the tree. The restoring flag keeps the highlight from
            // reopening it.
            RestoreTypeSelection(type.TypeId);
            // The method does no asynchronous work. It stays a Task so it can be bound as an async
            // command and discarded with _ =.
            await Task.CompletedTask;
        }

        // ── The type editor's header ──
        public string TypeGlyph => DataGlyph.For(TypeEmoji, TypeName);
        public string TypeSubtitle
        {
            get
            {
                // The kind label comes from the form's kind, then from the saved type. The field
                // count is read from the saved type, not from the form rows.
                var kind = TypeKind?.Label ?? EditingType?.KindLabel ?? "";
                var fields = EditingType?.Fields?.Count ?? 0;
                if (IsNewType || EditingType == null) return kind;
                // Singular or plural: 1 gives "1 field", 3 gives "3 fields". With kind "Content"
                // and 3 fields the result is "Content · 3 fields". A new type shows the kind
                // alone.
                var n = fields == 1 ? "1 field" : $"{fields} fields";
                return string.IsNullOrEmpty(kind) ? n : kind + " · " + n;
            }
        }
        public bool EditingTypePublished => EditingType?.Published ?? false;
        private void NotifyTypeHeader()
        {
            OnPropertyChanged(nameof(TypeGlyph));
            OnPropertyChanged(nameof(TypeSubtitle));
            OnPropertyChanged(nameof(EditingTypePublished));
            OnPropertyChanged(nameof(DiscardTypeText));
            OnPropertyChanged(nameof(ConfirmDeleteTypeText));
            OnPropertyChanged(nameof(PublishConfirmText));
        }

        [ObservableProperty] private bool _isPublishing;
        [ObservableProperty] private bool _isConfirmingPublish;
        [ObservableProperty] private bool _isConfirmingTypeDelete;
        [ObservableProperty] private string? _typeDeleteError;
        [ObservableProperty] private bool _isDeletingType;
        public bool IsTypeBusy => IsApplyingType || IsPublishing;
        private void NotifyTypeBusy() { OnPropertyChanged(nameof(IsTypeBusy)); OnPropertyChanged(nameof(CanTogglePublished)); }
        /// <summary>
        /// Publication can change only when the form matches what is saved and nothing is in
        /// flight.
        /// </summary>
        public bool CanTogglePublished => !IsTypeDirty && !IsTypeBusy;
        public string PublishConfirmText
        {
            get
            {
                var name = string.IsNullOrWhiteSpace(TypeName) ? "this type" : TypeName;
                if (EditingTypePublished) return "Screens showing " + name + " will stop showing it straight away.";
                var basic = "Screens that need no sign-in will be able to read " + name + ". Private fields are never sent.";
                // The template note is added only when publishing a type that came from the
                // library. Unpublishing uses the first message alone.
                return (EditingType?.IsFromLibrary ?? false) ? basic + " " + name + " came from a template: from now on it is your own version, and template updates no longer change it." : basic;
            }
        }

        [RelayCommand]
        private void RequestTogglePublished()
        {
            if (!CanTogglePublished || EditingType == null) return;
            // The text is announced again before the confirmation shows, so it reflects the
            // current name and publication state.
            OnPropertyChanged(nameof(PublishConfirmText));
            IsConfirmingPublish = true;
        }
        [RelayCommand] private void CancelTogglePublished() => IsConfirmingPublish = false;
        [RelayCommand]
        private async Task ConfirmTogglePublishedAsync()
        {
            IsConfirmingPublish = false;
            // Checked again, because the form may have been edited or a save may have started
            // while the confirmation was open.
            if (CanTogglePublished) await TogglePublishedAsync(EditingType);
        }

        public string ConfirmDeleteTypeText => "Delete “" + TypeName + "”? This cannot be undone.";

        [RelayCommand]
        private void RequestDeleteType() { TypeDeleteError = null; IsConfirmingTypeDelete = true; }

        [RelayCommand] private void CancelDeleteType() { IsConfirmingTypeDelete = false; TypeDeleteError = null; }

        [RelayCommand]
        private async Task ConfirmDeleteTypeAsync()
        {
            if (EditingType == null) return;
            IsDeletingType = true;
            TypeDeleteError = null;
            StatusMessage = null;
            try
            {
                // On failure the error is shown inside the still-open confirmation. The return
                // skips the reload below, while the finally block still clears IsDeletingType.
                if (!await _api.DeleteDataTypeAsync(OrgId, EditingType.TypeId))
                { TypeDeleteError = _api.LastDataError ?? "Could not delete the type."; return; }
                StatusMessage = "Deleted " + EditingType.DisplayName + ".";
                IsConfirmingTypeDelete = false;
                IsTypeDirty = false;
                // Closes the editor. The type's node is gone after the reload that follows.
                CancelTypeEdit();
            }
            finally { IsDeletingType = false; }
            // Reached only after a successful delete.
            await LoadAsync();
        }

        [RelayCommand]
        private void CancelTypeEdit()
        {
            IsConfirmingTypeDelete = false;
            IsConfirmingDiscardType = false;
            IsConfirmingPublish = false;
            _pendingTypeLeave = null;
            // IsEditingType goes false before the rows are cleared, so even without the guard the
            // clearing could not mark the form dirty.
            IsEditingType = false;
            EditingType = null;
            _populatingType = true;
            try{ TypeFields.Clear();}finally{_populatingType=false;}
            IsTypeDirty=false;
            // Clears the tree highlight. The restoring flag keeps the change from opening
            // anything.
            RestoreTypeSelection(null);
        }

        /// <summary>
        /// Build the type form's rows from an existing type — or an empty form
        /// when there is no type. The type's own (non-core) fields, in order;
        /// the kind's fields are shown separately, read-only.
        /// </summary>
        private void RebuildTypeFields(DataType? type)
        {
            // A snapshot of every type as a choice, handed to reference-format rows.
            var targets = Types.Select(t => new TypeChoice(t.TypeId, t.Heading)).ToList();
            TypeFields.Clear();
            foreach (var f in type?.Fields ?? new List<DataField>())
                if (!f.Core) TypeFields.Add(WatchTypeRow(new TypeFieldRowViewModel(f, Formats, targets)));

            // The parent and related choices of the type, empty for a new type.
            var parents = type?.Relations?.Parent ?? new List<string>();
            var related = type?.Relations?.Related ?? new List<string>();
            ParentOptions.Clear();
            RelatedOptions.Clear();
            // Every type, including the one being edited, is offered as both parent and related.
            // NeedsParent treats a type whose only parent is itself as having an optional parent.
            foreach (var t in Types)
            {
                ParentOptions.Add(WatchRelation(new RelationOptionViewModel(t, parents.Contains(t.TypeId))));
                RelatedOptions.Add(WatchRelation(new RelationOptionViewModel(t, related.Contains(t.TypeId))));
            }
        }

        /// <summary>
        /// Any change to the type's own shape counts as an edit — what would
        /// otherwise let cancel throw it away unasked.
        /// </summary>
        private TypeFieldRowViewModel WatchTypeRow(TypeFieldRowViewModel row)
        {
            // Any change to a row marks the form dirty. MarkTypeDirty drops it while the form is
            // being filled.
            row.PropertyChanged += (_, _) => MarkTypeDirty();
            return row;
        }

        private RelationOptionViewModel WatchRelation(RelationOptionViewModel option)
        {
            option.PropertyChanged += (_, _) => MarkTypeDirty();
            return option;
        }

        /// <summary>
        /// A new blank row is also watched. Adding it changes TypeFields, which marks the form
        /// dirty.
        /// </summary>
        [RelayCommand]
        private void AddTypeField() => TypeFields.Add(WatchTypeRow(new TypeFieldRowViewModel(new DataField(), Formats, Types.Select(t => new TypeChoice(t.TypeId, t.Heading)).ToList())));

        [RelayCommand]
        private void RemoveTypeField(TypeFieldRowViewModel row)
        {
            // Only rows of fields that already exist on the saved type are checked against views.
            // New rows are removed freely.
            if (row == null) return;
            // An existing field that some view still draws is not removed.
            // The view would keep a reference to a field the type no longer
            // declares — every one of its rows would go blank, with nothing
            // saying why. Take the view off first.
            if (row.IsExisting && ViewUsing(row.Name) is { } view)
            {
                ErrorMessage = (string.IsNullOrWhiteSpace(row.Label) ? row.Name : row.Label) + " can't be removed: " +
                    $"the screen view “{view}” uses it.";
                return;
            }
            TypeFields.Remove(row);
        }

        /// <summary>The first of the type's live views that references a field.</summary>
        private string? ViewUsing(string field)
        {
            foreach (var view in EditingType?.Views ?? new List<DataView>())
            {
                // The placeholder form the renderer substitutes, so `{name}` does not also hit `{names}`.
                var marker = "{" + field + "}";
                // The check is a case-sensitive ordinal substring search on the row template.
                if (view.RowTemplate?.Contains(marker, StringComparison.Ordinal) == true) return view.ViewId;

                foreach (var key in new[] { "filter", "sort" })
                {
                    // Filter and sort clauses are read from the view's Extra data, each as a JSON
                    // array of objects with a string "field". A sort clause {"field":"date"}
                    // blocks removing "date".
                    if (view.Extra?.TryGetValue(key, out var clauses) != true || clauses.ValueKind != JsonValueKind.Array) continue;
                    if (clauses.EnumerateArray().Any(r => r.ValueKind == JsonValueKind.Object
                        && r.TryGetProperty("field", out var f) && f.ValueKind == JsonValueKind.String && f.GetString() == field))
                        return view.ViewId;
                }
            }
            return null;
        }

        /// <summary>A summary of the kind's own fields, shown read-only beside the type's.</summary>
        public string KindCoreSummary => TypeKind?.CoreSummary ?? "";

        private void SetTypeId(string value)
        {
            _settingTypeId = true;
            // Writes the id without it counting as the user's own id.
            try { TypeId = value; }
            finally { _settingTypeId = false; }
        }

        [RelayCommand]
        private async Task SaveTypeAsync()
        {
            // All three messages are cleared first, so only this attempt's outcome shows. The
            // checks below stop at the first problem they find.
            ErrorMessage = null;
            StatusMessage = null;
            WarningMessage = null;
            if (string.IsNullOrWhiteSpace(TypeName)) { ErrorMessage = "Give the type a name."; return; }
            // A new type's id is normalised through Slugify before it is checked. An existing
            // type's id is left as it is.
            if (IsNewType) SetTypeId(DataVocabulary.Slugify(TypeId));
            if (string.IsNullOrWhiteSpace(TypeId)) { ErrorMessage = "Give the type a short id — the letters a–z, digits and hyphens. It is used in links."; return; }
            // Only new rows that have some content need a valid key. Blank new rows pass here and
            // are dropped by ComposeType.
            var keyless = TypeFields.FirstOrDefault(r => r.IsNew && r.HasContent && !TypeFieldRowViewModel.IsValidKey(r.Name));
            if (keyless != null)
            {
                var what = string.IsNullOrWhiteSpace(keyless.Label) ? "A new field" : "“" + keyless.Label.Trim() + "”";
                ErrorMessage = what + " needs a key: the letters a–z and digits, starting with a letter. It is the name every entry stores the value under.";
                return;
            }
            if (IsNewType && TypeKind == null) { ErrorMessage = "Choose what kind of thing this is."; return; }
            // The trimmed icon may be at most two text elements, counted with StringInfo. A single
            // emoji built from several code points counts as one element.
            if (!string.IsNullOrWhiteSpace(TypeEmoji) && new StringInfo(TypeEmoji.Trim()).LengthInTextElements > 2) { ErrorMessage = "Use one emoji as the icon."; return; }
            var typeId = TypeId.Trim();
            // The duplicate check applies only to new types and compares ids ordinally, so "Team"
            // and "team" are different ids here.
            if (IsNewType && Types.Any(t => string.Equals(t.TypeId, typeId, StringComparison.Ordinal)))
            {
                ErrorMessage = "There is already a type called “" + TypeDisplayName(typeId) + "”. Give this one a different name.";
                return;
            }
            // Taken before the reload, which can replace EditingType.
            var basis = IsNewType ? null : EditingType;
            var type = ComposeType();
            IsApplyingType = true;
            try
            {
                var reply = await _api.SaveDataTypeAsync(OrgId, type);
                if (reply == null) { ErrorMessage = _api.LastDataError ?? "Could not save the type."; return; }
                StatusMessage = basis == null ? "Created " + type.DisplayName + "." : "Applied the changes to " + type.DisplayName + ".";
                // Null when the reply lists no unfit entries, which clears any earlier warning.
                WarningMessage = DescribeUnfitEntries(type.DisplayName, reply.InvalidObjects);
                IsTypeDirty = false;
                // Reloads, then reopens the type from the fresh list. If the types could not be
                // read, the copy in the reply is used. If there is still no type, the editor is
                // closed. An open entry of this type is rebuilt against its new fields.
                await LoadAsync();
                var fresh = TypesUnreadable ? reply.Type : Types.FirstOrDefault(t => t.TypeId == typeId);
                if (fresh != null)
                {
                    await EditTypeAsync(fresh);
                    // An open entry of this type is rebuilt against its new shape.
                    if (SelectedType?.TypeId == typeId) RebuildOpenEntry(fresh);
                }
                else CancelTypeEdit();
            }
            finally { IsApplyingType = false; }
        }

        /// <summary>Name the entries that no longer fit the changed type, and the first one's reasons.</summary>
        private string? DescribeUnfitEntries(string typeName, List<InvalidDataObject>? unfit)
        {
            // Null or empty means every entry still fits, and nothing is shown.
            if (unfit == null || unfit.Count <= 0) return null;
            // At most five names are listed. Each uses the entry's title, then its slug, then its
            // id, and falls back to the reported id when the entry is not in Objects.
            var names = unfit.Take(5).Select(u => Objects.FirstOrDefault(o => o.Id == u.Id) is { } o ? o.Title ?? o.Slug ?? o.Id : u.Id).ToList();
            // With 7 unfit entries, five names are listed followed by " and 2 more".
            var more = unfit.Count > names.Count ? $" and {unfit.Count - names.Count} more" : "";
            var count = unfit.Count == 1 ? "1 entry no longer fits" : $"{unfit.Count} entries no longer fit";
            var errors = unfit[0].Errors;
            // Only the first entry's reasons are quoted, joined by semicolons.
            var reasons = errors != null && errors.Count > 0 ? $" ({names[0]}: {string.Join("; ", errors)})" : "";
            return $"{count} {typeName}: {string.Join(", ", names)}{more}{reasons}. Open each on the Data tab to fix it.";
        }

        /// <summary>The type as the form now describes it, built on the type being edited.</summary>
        internal DataType ComposeType()
        {
            var basis = IsNewType ? null : EditingType;
            var name = TypeName.Trim();
            // Rows with an empty key are dropped from the composed type.
            var fields = TypeFields.Select(r => r.ToField()).Where(f => !string.IsNullOrWhiteSpace(f.Name)).ToList();
            // The kind comes from the form, falling back to the saved type's kind, and then to "".
            var kind = TypeKind?.Kind ?? basis?.Kind ?? "";
            var kindInfo = Kinds.FirstOrDefault(k => k.Kind == kind);
            // The core list is known only when the vocabulary has this kind. A null tells
            // FollowDependencies that the core fields are unknown. The core list is used only for
            // that check and is not added to Fields.
            var core = kindInfo != null
                ? (kindInfo.Core ?? new List<KindCoreField>()).Select(c => new DataField { Name = c.Name, Format = c.Format, Enum = c.Enum, Core = true }).ToList()
                : null;
            fields = FollowDependencies(fields, core);
            // Names of own fields that the saved type had and the form no longer has, so the
            // display settings can drop them.
            var removed = (basis?.Fields ?? new List<DataField>())
                .Where(f => !f.Core && fields.All(n => n.Name != f.Name))
                .Select(f => f.Name)
                .ToHashSet(StringComparer.Ordinal);
            // Built with `with` on the saved type, so any of its properties that the form does not
            // cover are carried over unchanged.
            return (basis ?? new DataType()) with
            {
                TypeId = TypeId.Trim(),
                Kind = kind,
                Name = basis != null && string.Equals(name, basis.DisplayName, StringComparison.Ordinal) ? basis.Name : name,
                Emoji = string.IsNullOrWhiteSpace(TypeEmoji) ? null : TypeEmoji.Trim(),
                Published = basis?.Published ?? TypePublished,
                Fields = fields,
                Display = PruneDisplay(basis?.Display, removed),
                Relations = (basis?.Relations ?? new DataRelations()) with
                {
                    Parent = ParentOptions.Where(o => o.IsSelected).Select(o => o.TypeId).ToList(),
                    Related = RelatedOptions.Where(o => o.IsSelected).Select(o => o.TypeId).ToList(),
                },
            };
        }

        /// <summary>
        /// Keep each dependent choice consistent with the field it depends on:
        /// the link is dropped when the source is not a choice list, and the
        /// per-option lists keep only options both sides still have.
        /// </summary>
        private static List<DataField> FollowDependencies(List<DataField> fields, List<DataField>? core)
        {
            var all = (core ?? new List<DataField>()).Concat(fields).ToList();
            // Each field is returned unchanged unless it depends on another one.
            return fields.Select(f =>
            {
                if (f.DependsOn == null) return f;
                var source = all.FirstOrDefault(s => s.Name == f.DependsOn);
                // Without the kind's core fields the source may be one of them: leave it as it is.
                if (source == null && core == null && f.Format == "enum") return f;
                // The dependency is dropped unless both the field and its source are choice lists,
                // and the source has at least one option.
                if (f.Format != "enum" || source == null || source.Format != "enum" || source.Enum is not { Count: > 0 })
                    return f with { DependsOn = null, OptionsBy = null };
                var own = f.Enum ?? new List<string>();
                // Only options of the source that still exist are kept, and under each, only the
                // field's own options that still exist. If source "size" has [S, M, L] and the
                // field has [red, blue], then OptionsBy {S: [red, green], X: [blue]} becomes {S:
                // [red]}.
                var optionsBy = (f.OptionsBy ?? new Dictionary<string, List<string>>())
                    .Where(kv => source.Enum.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value.Where(own.Contains).ToList());
                return f with { OptionsBy = optionsBy };
            }).ToList();
        }

        /// <summary>Drop removed fields from the type's display settings.</summary>
        private static DataDisplay? PruneDisplay(DataDisplay? display, HashSet<string> removed)
        {
            // With nothing removed, the display settings are returned as they were.
            if (display == null || removed.Count == 0) return display;
            var template = display.SubtitleTemplate;
            // If removed holds "price", a TitleField of "price" becomes null, "price" leaves
            // FieldOrder, and a subtitle template containing "{price}" is dropped whole.
            return display with
            {
                TitleField = display.TitleField != null && removed.Contains(display.TitleField) ? null : display.TitleField,
                FieldOrder = display.FieldOrder?.Where(n => !removed.Contains(n)).ToList(),
                SubtitleTemplate = template != null && removed.Any(n => template.Contains("{" + n + "}")) ? null : display.SubtitleTemplate,
            };
        }

        [RelayCommand]
        private async Task TogglePublishedAsync(DataType? type)
        {
            // With no argument, the type being edited is used.
            type ??= EditingType;
            if (type == null) return;
            IsPublishing = true;
            IsConfirmingPublish = false;
            ErrorMessage = null;
            try
            {
                // The type is sent as given, with only Published flipped. Form edits are not
                // included.
                var updated = type with { Published = !type.Published };
                var reply = await _api.SaveDataTypeAsync(OrgId, updated);
                if (reply == null) { ErrorMessage = _api.LastDataError ?? "Could not change publication."; return; }
                StatusMessage = updated.Published
                    ? updated.DisplayName + " is now readable by screens."
                    : updated.DisplayName + " is no longer readable by screens.";
                await LoadAsync();
                // If the reload could not read the types, the reply's copy is used, then the
                // locally flipped copy.
                var fresh = TypesUnreadable ? reply.Type ?? updated : Types.FirstOrDefault(t => t.TypeId == type.TypeId);
                if (IsEditingType && EditingType?.TypeId == type.TypeId && fresh != null)
                {
                    // The editor is updated only if it still shows this type. The guard keeps
                    // these writes from marking it dirty.
                    _populatingType = true;
                    try
                    {
                        EditingType = fresh;
                        TypePublished = fresh.Published;
                    }
                    finally { _populatingType = false; }
                }
            }
            finally { IsPublishing = false; }
        }

        // ── The template library ──

        [RelayCommand]
        private async Task InstallSetAsync(StandardTypeSet? set)
        {
            // A set whose types are all installed already is ignored.
            if (set == null || set.FullyInstalled) return;
            IsLoading = true; StatusMessage = null; ErrorMessage = null;
            try
            {
                var result = await _api.InstallStandardTypeSetAsync(OrgId, set.SetId);
                if (result == null) { ErrorMessage = _api.LastDataError ?? "Could not install " + set.Label + "."; return; }
                var installed = result.Installed?.Count ?? 0;
                var skipped = result.Skipped?.Count ?? 0;
                // Installed and skipped counts come from the reply. Missing lists count as zero.
                StatusMessage = skipped > 0
                    ? $"Installed {installed} type(s); {skipped} were already there and were left as they are."
                    : $"Installed {installed} type(s).";
                IsLibraryOpen = false;
            }
            finally { IsLoading = false; }
            // Reached only after a successful install.
            await LoadAsync();
        }

        /// <summary>
        /// Opening the library goes through the discard check and closes the type editor first.
        /// </summary>
        [RelayCommand] private void OpenLibrary() => LeaveTypeEditor(() => { CancelTypeEdit(); IsLibraryOpen = true; return Task.CompletedTask; });
        [RelayCommand] private void CloseLibrary() => IsLibraryOpen = false;

        // ── Making a type ──

        [RelayCommand]
        private void NewType() => LeaveTypeEditor(() =>
        {
            // Every form write below happens under the guard, so the blank form starts clean.
            _populatingType = true;
            try
            {
                IsLibraryOpen = false;
                IsNewType = true; IsEditingType = true;
                IsConfirmingDiscardType = IsConfirmingPublish = false;
                EditingType = null;
                // The id is blanked through SetTypeId and _typeIdTouched is reset, so the new name
                // generates the id again.
                TypeName = ""; SetTypeId(""); _typeIdTouched = false; TypeEmoji = ""; TypePublished = false;
                TypeKind = null;
                RebuildTypeFields(null);
            }
            finally { _populatingType = false; }
            IsTypeDirty = false;
            RestoreTypeSelection(null);
            return Task.CompletedTask;
        });

        [ObservableProperty] private bool _isApplyingType;
        [ObservableProperty] private DataObjectNode? _selectedNode;
        [ObservableProperty] private bool _isOpeningEntry;
        [ObservableProperty] private bool _isCreatingObject;
        /// <summary>
        /// Each entry open takes the next number. Only the open holding the newest number may fill
        /// the editor.
        /// </summary>
        private int _openSequence;
        private Func<Task>? _pendingEntryLeave;
        private string? _entryLeaveReason;
        [ObservableProperty] private bool _isConfirmingDiscardEntry;
        /// <summary>
        /// While an entry is opening or being created, the entry form is locked.
        /// </summary>
        public bool IsEntryLocked => IsOpeningEntry || IsCreatingObject;

        /// <summary>Pick an entry in the tree; a second click on the picked one opens it again.</summary>
        [RelayCommand]
        private async Task SelectObjectNodeAsync(DataObjectNode? node)
        {
            if (node == null) return;
            // A related link stands for the entry itself: pick it where it lives in the tree.
            if (node.IsLink && FindObjectNode(node.Object.Id) is { } home) node = home;
            // A click on the entry already open does nothing.
            if (IsEditing && SelectedObject?.Id == node.Object.Id) return;
            await LeaveEntryEditor(() =>
            {
                // As with types, a click on the node already highlighted opens its entry directly,
                // because setting the same node raises no change.
                if (node == SelectedNode) return OpenEntryAsync(node.Object);
                SelectedNode = node;
                return Task.CompletedTask;
            });
        }

        [RelayCommand]
        private async Task OpenObjectAsync(DataObject? item)
        {
            if (item == null) return;
            await LeaveEntryEditor(() => OpenEntryAsync(item));
        }

        /// <summary>
        /// Open one entry and its attachments. Only the newest open reaches
        /// the screen; a slower reply is left behind, whatever order it came in.
        /// </summary>
        private async Task OpenEntryAsync(DataObject item)
        {
            // If A is opened (number 1) and then B (number 2), A's reply that arrives later finds
            // 1 ≠ 2 and is dropped. Only B's open may clear IsOpeningEntry.
            var sequence = ++_openSequence;
            IsLoading = true;
            IsOpeningEntry = true;
            try
            {
                var detail = await _api.GetDataObjectAsync(OrgId, item.Id);
                if (sequence != _openSequence) return; // Navigated away meanwhile — discard.
                if (detail == null) { ErrorMessage = _api.LastDataError ?? "Could not open that entry."; return; }
                // An entry whose type is not in the list is not opened. The previous editor state
                // stays as it was.
                var type = Types.FirstOrDefault(t => t.TypeId == detail.TypeId);
                if (type == null)
                {
                    ErrorMessage = $"“{detail.Title ?? detail.Id}” is a {detail.TypeId}, and that type no longer exists, " +
                        "so it can't be edited here until the type is back.";
                    return;
                }
                // Suspending autosave while the form is filled keeps the EntryRevision bumps
                // caused by building the rows from being taken as edits.
                using (AutoSave.Suspend())
                {
                    SelectedType = type;
                    SelectedObject = detail;
                    IsChoosingType = false;
                    IsEditing = true;
                    IsConfirmingObjectDelete = false;
                    SetSlug(detail.Slug ?? "");
                    ChildRows.Clear();
                    foreach (var child in detail.Children ?? new List<DataObject>()) ChildRows.Add(Row(child));
                    OnPropertyChanged(nameof(HasChildRows));
                    BuildFields(detail.Fields);
                }
                // The baseline is taken after the form is filled, so the freshly opened entry
                // compares as unchanged.
                _entryBaseline = EntrySnapshot();
                RestoreObjectSelection(detail.Id);
            }
            finally
            {
                if (sequence == _openSequence) IsOpeningEntry = false;
                IsLoading = false;
            }
        }
        /// <summary>
        /// Bumping the number makes any open still waiting for its reply drop that reply.
        /// </summary>
        private void CancelPendingOpen() { _openSequence++; IsOpeningEntry = false; }

        private async Task LeaveEntryEditor(Func<Task> next)
        {
            // Nothing can leave the entry editor while an entry is being created.
            if (IsCreatingObject) return;
            // The type picker has no entry yet, so it never asks before leaving.
            if (IsEditing && !IsChoosingType)
            {
                if (SelectedObject != null)
                {
                    // Pending autosave work is flushed first. Only an entry that still differs
                    // from its baseline afterwards holds the leave. A new entry holds it whenever
                    // it has input.
                    await AutoSave.FlushAsync();
                    if (EntryDirty) { HoldEntryLeave(next); return; }
                }
                else if (NewEntryHasInput) { HoldEntryLeave(next); return; }
            }
            await next();
        }

        private void HoldEntryLeave(Func<Task> next, string? reason = null)
        {
            _pendingEntryLeave = next;
            // With no reason given, the coordinator's current status message is shown.
            _entryLeaveReason = reason ?? AutoSave.Status.Message;
            OnPropertyChanged(nameof(DiscardEntryText));
            IsConfirmingDiscardEntry = true;
        }

        public string DiscardEntryText => SelectedObject != null
            ? "Your last changes to " + EntryTitle + " could not be saved" + (string.IsNullOrWhiteSpace(_entryLeaveReason) ? "." : ": " + _entryLeaveReason)
            : "This new " + (SelectedType?.DisplayName ?? "entry") + " has not been created yet.";

        [RelayCommand]
        private async Task DiscardEntryChangesAsync()
        {
            IsConfirmingDiscardEntry = false;
            var next = _pendingEntryLeave;
            _pendingEntryLeave = null;
            // The pending save is abandoned and autosave restarted before the entry closes. The
            // parked action runs last.
            AutoSave.Abandon();
            AutoSave.Start();
            CloseEntry(keepHighlight: true);
            if (next != null) await next();
        }

        [RelayCommand]
        private void KeepEditingEntry()
        {
            IsConfirmingDiscardEntry = false;
            _pendingEntryLeave = null;
            // The tree highlight goes back onto the entry that stays open.
            if (SelectedObject != null) RestoreObjectSelection(SelectedObject.Id);
        }

        private DataObjectRow Row(DataObject o) => new(o, Types.FirstOrDefault(t => t.TypeId == o.TypeId));

        // ── Starting a new object ──

        [RelayCommand]
        private async Task NewObjectAsync()
        {
            // With no types there is nothing to make an entry of.
            if (Types.Count == 0) return;
            await LeaveEntryEditor(() => { StartNewEntry(); return Task.CompletedTask; });
        }

        /// <summary>
        /// A new entry is a standing form, not a modal. One type goes straight
        /// to its form; several offer a type picker first, so the blueprint can
        /// never be changed after the entry already has content.
        /// </summary>
        private void StartNewEntry()
        {
            // A late reply from an earlier open would otherwise replace the new form.
            CancelPendingOpen();
            using (AutoSave.Suspend())
            {
                SelectedObject = null;
                _entryBaseline = null;
                SetSlug("");
                _slugTouched = false;
                ChildRows.Clear();
                OnPropertyChanged(nameof(HasChildRows));
                Fields.Clear();
                IsConfirmingObjectDelete = false;
                // With exactly one type, its form opens at once and its baseline is taken. With
                // more, the picker shows and no baseline exists, so NewEntryHasInput stays false
                // until a type is chosen.
                if (Types.Count == 1)
                {
                    SelectedType = Types[0];
                    IsChoosingType = false;
                    IsEditing = true;
                    BuildFields(null);
                    _entryBaseline = EntrySnapshot();
                    return;
                }
                IsChoosingType = true;
                IsEditing = true;
            }
        }

        [RelayCommand]
        private void ChooseNewType(DataType? type)
        {
            if (type == null) return;
            using (AutoSave.Suspend())
            {
                // Choosing a type builds its blank form with defaults and takes a new baseline, so
                // unedited defaults do not count as input.
                SelectedType = type;
                IsChoosingType = false;
                SetSlug("");
                _slugTouched = false;
                BuildFields(null);
                _entryBaseline = EntrySnapshot();
            }
        }

        [RelayCommand]
        private async Task CancelEditAsync()
        {
            // A new entry's form, or the picker, closes at once, input and all. An existing entry
            // goes through the leave check.
            if (SelectedObject == null) { CloseEntry(); return; }
            await LeaveEntryEditor(() => { CloseEntry(); return Task.CompletedTask; });
        }
        private void CloseEntry(bool keepHighlight = false)
        {
            CancelPendingOpen();
            using (AutoSave.Suspend())
            {
                IsChoosingType = false;
                IsEditing = false;
                SelectedObject = null;
                _entryBaseline = null;
                _slugTouched = false;
                Fields.Clear();
                ChildRows.Clear();
                OnPropertyChanged(nameof(HasChildRows));
            }
            // keepHighlight leaves the entry highlighted in the tree after its editor closes.
            if (!keepHighlight) RestoreObjectSelection(null);
            // Closing changes what counts as unsaved, so HasUnsavedEdits is announced.
            OnPropertyChanged(nameof(HasUnsavedEdits));
        }

        private void BuildFields(Dictionary<string, object?>? values)
        {
            // The link choices are built first, because this also resets ChosenParent to the
            // stored or preselected parent.
            BuildLinkChoices();
            Fields.Clear();
            _titleRow = null;
            if (SelectedType == null) return;
            foreach (var field in FormFields(SelectedType))
            {
                // With no stored values (a new entry), each field starts at its default. An opened
                // entry takes its stored value, or null for a field it has no value for, without
                // the default.
                var value = values == null ? field.Default : values.TryGetValue(field.Name, out var v) ? v : null;
                var row = new DataFieldRowViewModel(field, value);
                // Every edit to a value, choice or reference bumps EntryRevision, which is the
                // signal autosave watches.
                row.PropertyChanged += (_, e) => { if(e.PropertyName is nameof(DataFieldRowViewModel.TextValue) or nameof(DataFieldRowViewModel.BoolValue) or nameof(DataFieldRowViewModel.SelectedOption) or nameof(DataFieldRowViewModel.SelectedTarget)) EntryRevision++;};
                Fields.Add(row);
            }
            // Options are read from the other entries only now — everything has
            // to exist first, because the controlling field's current value
            // decides which of them show.
            foreach (var row in Fields.Where(r => r.IsReference))
                row.BindTargets(Objects, values?.TryGetValue(row.Field.Name, out var current) == true ? current?.ToString() : null);
            // Dependent rows are bound to their source row once all rows exist. A dependency on a
            // field that is not in the form is left unbound.
            foreach (var row in Fields.Where(r => r.Field.DependsOn != null))
            {
                var source = Fields.FirstOrDefault(r => r.Field.Name == row.Field.DependsOn);
                if (source != null) row.BindSource(source);
            }
            // Find the title row by the field its kind declares, not by its
            // name: a content type's first field may be called "name", not
            // "title". The first plain text field stands in otherwise.
            var titleField = Kinds.FirstOrDefault(k => k.Kind == SelectedType.Kind)?.TitleField;
            // If the kind's title field is not in the form, the first plain text row is the title.
            // There may be none.
            _titleRow = Fields.FirstOrDefault(r => r.Field.Name == titleField) ?? Fields.FirstOrDefault(r => r.IsPlainText);
            // Typing in the title row proposes a short id. SuggestSlug does this only for new
            // entries the user has not given one.
            if (_titleRow != null) _titleRow.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DataFieldRowViewModel.TextValue)) SuggestSlug(); };
        }

        private void RebuildOpenEntry(DataType fresh)
        {
            // Nothing is rebuilt when no entry form is open, or while the picker shows.
            if (!IsEditing || IsChoosingType) return;
            // The current values are captured by field name and reapplied to the new form. Values
            // of fields the type no longer has are dropped.
            var values = Fields.ToDictionary(r => r.Field.Name, r => r.CurrentValue());
            var parentId = ChosenParent?.Id;
            var relatedIds = RelatedChoices.Where(r => r.IsSelected).Select(r => r.Object.Id).ToHashSet();
            // Whether anything was unsaved is decided before the rebuild, because the rebuild
            // replaces the form that the snapshot would read.
            var pending = SelectedObject == null ? NewEntryHasInput : EntryDirty;
            using (AutoSave.Suspend())
            {
                SelectedType = fresh;
                BuildFields(values);
                // The previous parent and related picks are restored, where they are still valid
                // choices under the new type.
                ChosenParent = ParentChoices.FirstOrDefault(o => o.Id == parentId);
                foreach (var related in RelatedChoices) related.IsSelected = relatedIds.Contains(related.Object.Id);
            }
            // The baseline is taken once the rebuild is done, and only when
            // nothing was pending: unsaved input stays unsaved.
            if (!pending) _entryBaseline = EntrySnapshot();
        }

        private void BuildLinkChoices()
        {
            ParentChoices.Clear();
            RelatedChoices.Clear();
            ChosenParent = null;
            var parentTypes = SelectedType?.Relations?.Parent ?? new();
            // Parent choices are entries of the allowed parent types, other than the entry itself.
            foreach (var o in Objects.Where(o => parentTypes.Contains(o.TypeId) && o.Id != SelectedObject?.Id))
                ParentChoices.Add(o);
            var relatedTypes = SelectedType?.Relations?.Related ?? new();
            var relatedIds = SelectedObject?.RelatedIds ?? new();
            foreach (var candidate in Objects.Where(o => relatedTypes.Contains(o.TypeId) && o.Id != SelectedObject?.Id))
            {
                var choice = new ObjectLinkViewModel(candidate, Types.FirstOrDefault(t => t.TypeId == candidate.TypeId), relatedIds.Contains(candidate.Id));
                // Ticking or unticking a related entry counts as an edit.
                choice.PropertyChanged += (_, e) => { if(e.PropertyName == nameof(ObjectLinkViewModel.IsSelected)) EntryRevision++;};
                RelatedChoices.Add(choice);
            }

            // An existing entry shows its stored parent. A new entry preselects the entry
            // highlighted in the tree when that entry is an allowed parent.
            ChosenParent = SelectedObject != null
                ? ParentChoices.FirstOrDefault(o => o.Id == SelectedObject.ParentId)
                : ParentChoices.FirstOrDefault(o => o.Id == SelectedNode?.Object.Id);
            NotifyLinks();
        }

        private void NotifyLinks()
        {
            OnPropertyChanged(nameof(CanHaveParent));
            OnPropertyChanged(nameof(NeedsParent));
            OnPropertyChanged(nameof(HasParentChoices));
            OnPropertyChanged(nameof(ShowMissingParent));
            OnPropertyChanged(nameof(CanClearParent));
            OnPropertyChanged(nameof(ParentTypesText));
            OnPropertyChanged(nameof(ParentPrompt));
            OnPropertyChanged(nameof(MissingParentHint));
            OnPropertyChanged(nameof(HasRelatedChoices));
            OnPropertyChanged(nameof(RelatedTypesText));
        }
        // ── Parent and related links ──
        public bool CanHaveParent => SelectedType?.Relations?.Parent?.Count > 0;
        /// <summary>
        /// A parent is required only when parent types are listed and the type itself is not among
        /// them. Parent ["category"] requires one; Parent [own id] or [own id, "category"] makes it
        /// optional.
        /// </summary>
        public bool NeedsParent => SelectedType?.Relations?.Parent is { } p && p.Count > 0 && !p.Contains(SelectedType.TypeId);
        public bool HasParentChoices => ParentChoices.Count > 0;
        /// <summary>
        /// Required, but no entry of a parent type exists to choose.
        /// </summary>
        public bool ShowMissingParent => NeedsParent && !HasParentChoices;
        /// <summary>
        /// An optional parent can be cleared once one is chosen. A required parent cannot.
        /// </summary>
        public bool CanClearParent => !NeedsParent && ChosenParent != null;

        [RelayCommand] private void ClearParent() => ChosenParent = null;
        public bool HasRelatedChoices => RelatedChoices.Count > 0;
        public string ParentTypesText => string.Join(" or ", (SelectedType?.Relations?.Parent ?? new()).Select(TypeDisplayName));
        public string RelatedTypesText => string.Join(", ", (SelectedType?.Relations?.Related ?? new()).Select(TypeDisplayName));
        public string ParentPrompt => "Choose which " + ParentTypesText + " this belongs to.";
        public string MissingParentHint => "No " + ParentTypesText + " exists yet — create one first.";

        [ObservableProperty] private DataObject? _chosenParent;
        /// <summary>
        /// Bumped on every entry edit. Its value means nothing, and only the change matters.
        /// </summary>
        [ObservableProperty] private int _entryRevision;
        /// <summary>
        /// The entry form as last opened or saved, serialized by EntrySnapshot. Null when no entry
        /// has a baseline, which makes both dirty tests false.
        /// </summary>
        private string? _entryBaseline;

        private bool _slugTouched, _settingSlug;
        private DataFieldRowViewModel? _titleRow;

        /// <summary>
        /// Leaving an unsaved entry asks first. Not dirty when there was
        /// nothing to save to begin with — never opened, or nothing changed.
        /// </summary>
        private bool EntryDirty => SelectedObject != null && IsEditing && !IsChoosingType && _entryBaseline != null && EntrySnapshot() != _entryBaseline;
        /// <summary>
        /// A new entry counts as having input when its values differ from the blank form, or when
        /// the user typed a short id even with the fields unchanged.
        /// </summary>
        public bool NewEntryHasInput => SelectedObject == null && IsEditing && !IsChoosingType && _entryBaseline != null && (_slugTouched || EntrySnapshot() != _entryBaseline);
        public bool IsNewEntry => SelectedObject == null;
        public bool IsExistingEntry => SelectedObject != null;
        /// <summary>
        /// Title, then slug, then id. Empty when nothing is open.
        /// </summary>
        public string EntryTitle => SelectedObject is { } o ? o.Title ?? o.Slug ?? o.Id : "";
        public string EntryEmoji => DataGlyph.For(SelectedObject?.Emoji ?? SelectedType?.Emoji, SelectedObject?.Title ?? SelectedType?.DisplayName);
        public string EntrySubtitle
        {
            get
            {
                var type = SelectedType?.DisplayName ?? "";
                var pid = SelectedObject?.ParentId;
                // The parent's title is added only when the parent is among the loaded entries and
                // has a title.
                var parent = pid != null ? Objects.FirstOrDefault(o => o.Id == pid)?.Title : null;
                return string.IsNullOrEmpty(parent) ? type : type + " · " + parent;
            }
        }

        /// <summary>What the entry form holds now, to compare against what was saved.</summary>
        private string EntrySnapshot() => JsonSerializer.Serialize(new
        {
            parentId = ChosenParent?.Id,
            relatedIds = RelatedChoices.Where(r => r.IsSelected).Select(r => r.Object.Id).OrderBy(id => id, StringComparer.Ordinal),
            fields = Fields.Select(r => new object?[] { r.Field.Name, r.CurrentValue() }),
        });

        /// <summary>Why the open entry can't be saved as it is, or null.</summary>
        private string? ValidateEntry()
        {
            // Only existing entries are checked here. New entries are checked by CreateObjectAsync
            // before they are created.
            if (SelectedObject == null || SelectedType == null) return null;
            // A required parent is checked first, with the message matching whether any parent
            // exists yet.
            if (NeedsParent && ChosenParent == null) return HasParentChoices ? ParentPrompt : MissingParentHint;
            var missing = Fields.FirstOrDefault(r => r.Field.Required && r.CurrentValue() == null);
            if (missing != null) return missing.Field.DisplayLabel + " is required.";
            // A number row whose current value is still a string is reported.
            var notNumber = Fields.FirstOrDefault(r => r.IsNumber && r.CurrentValue() is string);
            if (notNumber != null) return notNumber.Field.DisplayLabel + " must be a number.";
            return null;
        }

        /// <summary>
        /// Fields whose current value is null are left out of the body.
        /// </summary>
        private object EntryBody(string slug) => new
        {
            typeId = SelectedType!.TypeId,
            slug,
            parentId = ChosenParent?.Id,
            // Relations to save — built from the same items the UI shows, so
            // what is saved and what is shown cannot diverge.
            relatedIds = RelatedChoices.Where(r => r.IsSelected).Select(r => r.Object.Id).ToList(),
            fields = Fields.Select(r => new { name = r.Field.Name, v = r.CurrentValue() }).Where(p => p.v != null).ToDictionary(p => p.name, p => p.v),
        };

        /// <summary>Save the open entry; autosave calls this once it has changed.</summary>
        private async Task CommitEntryAsync()
        {
            // The entry and its form state are captured before the await. If the user keeps typing
            // during the save, the baseline set afterwards is the older snapshot, so the newer
            // edits still count as unsaved and are committed next time.
            var current = SelectedObject;
            if (current == null || SelectedType == null) return;
            var snapshot = EntrySnapshot();
            var parentId = ChosenParent?.Id;
            var relatedIds = RelatedChoices.Where(r => r.IsSelected).Select(r => r.Object.Id).ToList();
            // The stored slug is sent back unchanged, or the id when the entry has none.
            var saved = await _api.UpdateDataObjectAsync(OrgId, current.Id, EntryBody(current.Slug ?? current.Id));
            // A refused save is reported by throwing with the API's error message.
            if (saved == null) throw new InvalidOperationException(_api.LastDataError ?? "the server refused the change");
            var index = Objects.ToList().FindIndex(o => o.Id == current.Id);
            // The list copy takes the server's reply, with parent and related ids from what was
            // sent.
            if (index >= 0) Objects[index] = saved with { RelatedIds = relatedIds, ParentId = parentId };
            // Another entry was opened meanwhile: only the list takes the change.
            if (SelectedObject?.Id != current.Id) { BuildObjectTree(); return; }
            // Only now, with the same entry still open, does the saved state become the baseline.
            _entryBaseline = snapshot;
            // The open entry keeps its own data, taking the title and subtitle from the server
            // when these are present.
            SelectedObject = current with { Title = saved.Title ?? current.Title, Subtitle = saved.Subtitle ?? current.Subtitle, ParentId = parentId, RelatedIds = relatedIds };
            BuildObjectTree();
        }

        private void SetSlug(string value)
        {
            _settingSlug = true;
            try { NewSlug = value; }
            finally { _settingSlug = false; }
        }

        /// <summary>Offer a short id made from the title, until the user types one.</summary>
        private void SuggestSlug()
        {
            // Suggestions are made only for a new entry with a title row, until the user types a
            // short id.
            if (SelectedObject != null || _slugTouched || _titleRow == null || SelectedType == null) return;
            var taken = Objects.Where(o => o.TypeId == SelectedType.TypeId).Select(o => o.Slug);
            // The slug is made unique among the slugs of entries of the same type.
            SetSlug(DataVocabulary.UniqueSlug(DataVocabulary.Slugify(_titleRow.TextValue), taken));
        }

        [RelayCommand]
        private async Task CreateObjectAsync()
        {
            // Only a new entry, with its type chosen, can be created.
            if (SelectedType == null || SelectedObject != null) return;
            // The same title may be made twice, but the short id — which
            // links and URLs are built from — must be unique within its type.
            var slug = DataVocabulary.Slugify(NewSlug);
            // Slugify can reduce the input to nothing, for example punctuation alone, and nothing
            // is sent then.
            if (string.IsNullOrWhiteSpace(slug)) { ErrorMessage = "Give this a name first — its short id is made from it."; return; }
            // The list of entries is what the uniqueness is checked against, so
            // without it the check can't be made. Say so instead.
            if (EntriesUnreadable) { ErrorMessage = "The entries could not be read, so this one can't be checked against " + "them. Reload the page first."; return; }
            // Duplicates are looked for only among the loaded entries of the same type.
            if (Objects.Any(o => o.TypeId == SelectedType.TypeId && o.Slug == slug)) { ErrorMessage = $"There is already a {SelectedType.DisplayName} with the short id “{slug}”. Change the short id."; return; }
            if (NeedsParent && ChosenParent == null) { ErrorMessage = HasParentChoices ? ParentPrompt : MissingParentHint; return; }
            IsCreatingObject = true;
            ErrorMessage = null;
            StatusMessage = null;
            try
            {
                var created = await _api.CreateDataObjectAsync(OrgId, EntryBody(slug));
                if (created == null) { ErrorMessage = _api.LastDataError ?? "Could not create it."; return; }
                StatusMessage = "Created " + (created.Title ?? created.Id) + ".";
                var opened = created;
                // The baseline and the typed-slug flag are cleared so that, during the reload and
                // the open, the form no longer counts as unsaved new input.
                _entryBaseline = null;
                _slugTouched = false;
                // The list is reloaded first, so the new entry is in the tree when OpenEntryAsync
                // highlights it.
                await LoadObjectsAsync();
                await OpenEntryAsync(opened);
                // If the open failed or a later open replaced it, the new form is closed instead
                // of being left as unsaved input.
                if (SelectedObject?.Id != opened.Id) CloseEntry();
            }
            finally { IsCreatingObject = false; }
        }

        // ── Delete ──
        [ObservableProperty] private bool _isConfirmingObjectDelete;
        [ObservableProperty] private string? _objectDeleteError;
        [ObservableProperty] private bool _isDeletingObject;
        /// <summary>
        /// Uses EntryTitle, so the prompt names the title, slug or id.
        /// </summary>
        public string ConfirmDeleteObjectText => "Delete “" + EntryTitle + "”? This cannot be undone.";

        [RelayCommand]
        private void RequestDeleteObject()
        {
            // With nothing open there is nothing to delete.
            if (SelectedObject == null) return;
            ObjectDeleteError = null;
            IsConfirmingObjectDelete = true;
        }
        [RelayCommand] private void CancelDeleteObject() { IsConfirmingObjectDelete = false; ObjectDeleteError = null; }

        [RelayCommand]
        private async Task ConfirmDeleteObjectAsync()
        {
            var target = SelectedObject;
            if (target == null) return;
            IsDeletingObject = true;
            ObjectDeleteError = null;
            StatusMessage = null;
            try
            {
                // Pending autosave work is flushed before deleting, and autosave stays suspended
                // during the delete.
                await AutoSave.FlushAsync();
                using (AutoSave.Suspend())
                {
                    // On failure the confirmation stays open with the error, and the return skips
                    // the reload below.
                    if (!await _api.DeleteDataObjectAsync(OrgId, target.Id)) { ObjectDeleteError = _api.LastDataError ?? "Could not delete."; return; }
                    IsConfirmingObjectDelete = false;
                    StatusMessage = "Deleted " + (target.Title ?? target.Id) + ".";
                    CloseEntry();
                    // Any save still queued for the deleted entry is abandoned, and autosave
                    // restarts for the next entry.
                    AutoSave.Abandon();
                    AutoSave.Start();
                }
            }
            finally { IsDeletingObject = false; }
            // Reached only after a successful delete, and it refreshes the list and tree without
            // the entry.
            await LoadObjectsAsync();
        }
    }

}
