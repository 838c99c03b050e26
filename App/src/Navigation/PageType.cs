namespace App.Navigation;

/// <summary>
/// Declares what kind of page a ViewModel represents. Drives back-stack,
/// breadcrumb construction, and PageHost defaults (nav behavior, header variant,
/// scroll position persistence).
/// </summary>
public enum PageType
{
    /// <summary>The root app-home page (not a section).</summary>
    Dashboard,

    /// <summary>A section root, e.g. Orders / Reports / Settings / Admin.</summary>
    SectionRoot,

    /// <summary>A list or grid of entities with filters, sort, channel scope.</summary>
    CollectionList,

    /// <summary>A single entity with its own cockpit + tabbed content.</summary>
    EntityDetail,

    /// <summary>A sub-page of an entity detail, deep-linkable (e.g. Order > Returns).</summary>
    EntitySubPage,

    /// <summary>A multi-step flow presented non-modally (e.g. Create Order).</summary>
    ModalWizard,

    /// <summary>A global search results page.</summary>
    SearchResults,
}
