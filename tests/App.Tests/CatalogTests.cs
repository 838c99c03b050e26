/*
 * Drives the catalogue, tag and data-manager view models the way the UI would, then reads the
 * results back through ApiService to check what the backend stored. Each test first awaits
 * Backend.SignedIn, which points the app at the backend and waits out a login page that may still
 * be signing in. Records a test makes get names from Unique, so they stay apart from other tests'
 * records. Pages that commands open are taken from NavigationService, either caught as they open
 * by OpenedAsync or read from CurrentPage afterwards. Edits reach the backend only once a test
 * awaits AutoSave.FlushAsync, and background loads are polled with Until.
 */
using App.Models;
using App.Services;
using App.Services.Floorplan;
using App.ViewModels;
using Avalonia;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Xunit;

namespace App.Tests;

/// <summary>The product catalogue, tags and data manager, through their view models against the stand-in.</summary>
public class CatalogTests
{
    /// <summary>
    /// Appends the first six hex digits of a new GUID in "N" format (32 hex digits, no hyphens) to
    /// the prefix, so Unique("Room ") gives something like "Room 3f9a1c".
    /// </summary>
    static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Reads once, then rereads every 50 ms up to 100 times, about five seconds in all. Unlike
    /// Backend.Until it never asserts: it hands back the last value, so the caller must check it.
    /// </summary>
    static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        // After the 100th failed check the loop ends and the value that still fails is returned.
        for (var i = 0; i < 100 && !done(value); i++) { await Task.Delay(50); value = await read(); }
        return value;
    }

    /// <summary>The page an async command opens. A login page left by another test may still navigate to
    /// the dashboard while the command awaits, so the page is taken as it is opened.</summary>
    static async Task<T> OpenedAsync<T>(Func<Task> command) where T : class
    {
        // Holds the first page of type T opened during the command; it stays null if none opens.
        T? opened = null;
        void Take(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A page of another type, such as a dashboard opened by a lingering login, casts to
            // null and is ignored, and ??= keeps the first match even if navigation moves on.
            if (e.PropertyName == nameof(NavigationService.CurrentPage)) opened ??= NavigationService.Instance.CurrentPage as T;
        }
        // The handler must be attached before the command runs, or a page opened during it would
        // be missed.
        NavigationService.Instance.PropertyChanged += Take;
        // The finally block detaches the handler even when the command throws, so it cannot catch
        // pages in a later test.
        try { await command(); }
        finally { NavigationService.Instance.PropertyChanged -= Take; }
        return opened ?? throw new Xunit.Sdk.XunitException($"{typeof(T).Name} was not opened");
    }

    /// <summary>Creates a product type through the manager's New page, as a supervisor would.</summary>
    static async Task<(ProductManagerViewModel Manager, string Key)> NewProductTypeAsync()
    {
        await Backend.SignedIn();
        var manager = new ProductManagerViewModel();
        await manager.LoadAsync();
        // The New command opens the editor page, which OpenedAsync returns so the test can fill it
        // in.
        var create = await OpenedAsync<ProductTypeEditorViewModel>(() => manager.NewProductTypeCommand.ExecuteAsync(null));
        var key = Unique("TestType");
        create.DeviceTypeKey = key;
        create.Name = "Test " + key;
        create.Vendor = "SafeHold";
        create.Category = "Safe";
        await create.CreateCommand.ExecuteAsync(null);
        // A failed create stops the calling test here rather than at a later, less telling
        // assertion.
        Assert.Null(create.ErrorMessage);
        return (manager, key);
    }

    static async Task<ProductTypeEditorViewModel> OpenEditorAsync(ProductManagerViewModel manager, string key)
    {
        var editor = await OpenedAsync<ProductTypeEditorViewModel>(() => manager.EditProductTypeCommand.ExecuteAsync(key));
        // The editor's ErrorMessage is the assertion text, so a failed load says why.
        Assert.True(editor.IsEditable, editor.ErrorMessage);
        return editor;
    }

    [AvaloniaFact]
    public async Task ProductManagerShowsTheCatalogueInItsTabs()
    {
        await Backend.SignedIn();
        var manager = new ProductManagerViewModel();
        await manager.LoadAsync();

        Assert.Null(manager.ErrorMessage);
        // These rows are catalogue data the backend already holds; the test creates none of them.
        Assert.Contains(manager.Tree, n => n.Title == "Access Control");
        Assert.Contains(manager.Vendors, v => v.Model.Code == "lockco");
        Assert.Contains(manager.Categories, c => c.Model.Code == "storage");
        Assert.Contains(manager.Products, p => p.Code == "vt-22");
        Assert.Contains(manager.Documents, d => d.Kind == "Manual" && d.Title == "Installation guide");

        // Setting SearchText filters the tree at once: a single category is left, and the matching
        // product type sits three levels below it.
        manager.SearchText = "SL-200";
        var category = Assert.Single(manager.Tree);
        Assert.Equal("SmartLock", category.Children[0].Children[0].Children[0].DeviceTypeKey);

        // The filters apply as they are set; each Assert.All checks every row left in the list.
        manager.SelectedMajorCategoryFilter = "Accessory";
        Assert.All(manager.Products, p => Assert.Equal("Accessory", p.MajorCategory));
        manager.SelectedDocumentKind = "Manuals";
        Assert.All(manager.Documents, d => Assert.Equal("Manual", d.Kind));

        // Tab 5 shows the tags, which load in the background, so the count is polled before the
        // check.
        manager.SelectedTab = 5;
        await Until(() => Task.FromResult(manager.Tags.Tags.Count), n => n > 0);
        Assert.NotEmpty(manager.Tags.Tags);
    }

    [AvaloniaFact]
    public async Task ProductTypeEditorAutoSavesThePassportSections()
    {
        var (manager, key) = await NewProductTypeAsync();
        // A new product type shows up at the fourth level of the manager's tree without a refresh.
        Assert.Contains(manager.Tree.SelectMany(c => c.Children).SelectMany(v => v.Children).SelectMany(l => l.Children),
            p => p.DeviceTypeKey == key);

        var editor = await OpenEditorAsync(manager, key);
        editor.Description = "Fire-rated safe";
        editor.ManufacturerName = "SafeHold AB";
        // Each Add command appends an empty row, whose first field the next line fills in.
        editor.AddMaterialCommand.Execute(null);
        editor.Materials[0].Type = "Steel";
        editor.AddEnvironmentalImpactCommand.Execute(null);
        editor.EnvironmentalImpacts[0].Type = "ClimateChangeFossil";
        editor.AddEndOfLifeOptionCommand.Execute(null);
        editor.EndOfLifeOptions[0].Type = "Recycling";
        editor.AddRegulatoryComplianceCommand.Execute(null);
        editor.RegulatoryCompliance[0].ComplianceName = "EN 1143-1";
        editor.AddQualityCertificationCommand.Execute(null);
        editor.QualityCertifications[0].CertificationName = "ISO 9001";
        editor.AddSupplierCommand.Execute(null);
        editor.Suppliers[0].Name = "Acme Metals";
        editor.AddDocumentCommand.Execute(null);
        editor.Documents[0].Type = "Brochure";
        editor.Documents[0].Url = "https://docs.example/test.pdf";
        editor.CertificationsText = "CE";
        // Awaiting the flush sends every pending edit at once; the reads below see them all.
        await editor.AutoSave.FlushAsync();

        var saved = await ApiService.Instance.GetProductTypeAsync(key, true);
        var passport = saved!.ProductPassport!;
        Assert.Equal("Fire-rated safe", saved.Description);
        Assert.Equal("SafeHold AB", passport.ProductIdentification.Manufacturer.Name);
        Assert.Equal("Steel", Assert.Single(passport.MaterialComposition.MaterialList).Type);
        Assert.Equal("ClimateChangeFossil", Assert.Single(passport.EnvironmentalImpact).Type);
        Assert.Equal("Recycling", Assert.Single(passport.EndOfLifeOptions).Type);
        Assert.Equal("EN 1143-1", Assert.Single(passport.ComplianceAndCertifications.RegulatoryCompliance).ComplianceName);
        Assert.Equal("ISO 9001", Assert.Single(passport.ComplianceAndCertifications.QualityCertifications).CertificationName);
        Assert.Equal("Acme Metals", Assert.Single(passport.SupplyChainInformation.SupplierDetails).Name);
        Assert.Equal("https://docs.example/test.pdf", Assert.Single(passport.ProductDocumentation).Url);
        Assert.Equal(["CE"], saved.Certifications);

        // An editor torn down while its save is on the way still ends that save.
        editor.Description = "Saved on the way out";
        // The flush starts a save, and Dispose runs while that save is still under way.
        var leaving = editor.AutoSave.FlushAsync();
        editor.AutoSave.Dispose();
        // Awaiting the started save shows that Dispose does not cancel it; the next line reads
        // back the description it carried.
        await leaving;
        Assert.Equal("Saved on the way out", (await ApiService.Instance.GetProductTypeAsync(key, true))!.Description);

        await manager.DeleteProductTypeCommand.ExecuteAsync(key);
        // After the delete the type can no longer be fetched, so GetProductTypeAsync returns null.
        Assert.Null(await ApiService.Instance.GetProductTypeAsync(key, true));
    }

    [AvaloniaFact]
    public async Task AnIncompleteRowOrBadNumberIsRefusedAndNothingIsWritten()
    {
        var (manager, key) = await NewProductTypeAsync();
        var editor = await OpenEditorAsync(manager, key);

        editor.Description = "never saved";
        // The new supplier row has no name, which makes the whole save fail.
        editor.AddSupplierCommand.Execute(null);
        await editor.AutoSave.FlushAsync();
        // The status reports the failure and names the supplier row.
        Assert.Equal(AutoSaveState.Failed, editor.AutoSave.Status.State);
        Assert.Contains("supplier", editor.AutoSave.Status.Message);

        editor.Suppliers[0].Name = "Acme";
        // "24.5" cannot be a whole number of months, so this flush is refused as well.
        editor.WarrantyMonthsText = "24.5";
        await editor.AutoSave.FlushAsync();
        Assert.Contains("whole number", editor.AutoSave.Status.Message);
        // The description edit from before is still not stored: a refused save writes nothing.
        Assert.Null((await ApiService.Instance.GetProductTypeAsync(key, true))!.Description);

        // With both faults gone the next flush succeeds.
        editor.WarrantyMonthsText = "24";
        await editor.AutoSave.FlushAsync();
        var saved = await ApiService.Instance.GetProductTypeAsync(key, true);
        Assert.Equal(24, saved!.WarrantyMonths);
        // The description held back by the failed saves is sent along with the warranty.
        Assert.Equal("never saved", saved.Description);
    }

    [AvaloniaFact]
    public async Task DesignSizeShapeAndMeshEditsReachTheStoredBlock()
    {
        var (manager, key) = await NewProductTypeAsync();
        var editor = await OpenEditorAsync(manager, key);
        // OpenDesignCommand navigates before it returns, so CurrentPage already holds the design
        // page.
        editor.OpenDesignCommand.Execute(null);
        var design = Assert.IsType<ProductDesignViewModel>(NavigationService.Instance.CurrentPage);

        // The design block is created and flushed first; the edits below are then sent as changes
        // to it.
        design.CreateDesignCommand.Execute(null);
        await editor.AutoSave.FlushAsync();
        // Text that is not a number sets WidthError on the spot, without a save.
        design.WidthText = "abc";
        Assert.NotNull(design.WidthError);
        // A width typed as 550 is stored as 0.55, a thousandth of the text, as the assert on Width
        // shows.
        design.WidthText = "550";
        // Setting IsShapeSafe is stored as the shape "safe".
        design.IsShapeSafe = true;
        design.ColorText = "#1D4ED8";
        Assert.Null(design.WidthError);
        await editor.AutoSave.FlushAsync();

        // Only what changed goes up as a merge patch; the stored block keeps the rest.
        var block = (await ApiService.Instance.GetProductTypeAsync(key, true))!.ExtraFields["floorplan"];
        var stored = FloorplanDesign.FromBlock(block);
        Assert.Equal(0.55, stored.Width);
        Assert.Equal("safe", stored.Shape);
        Assert.Equal("#1D4ED8", stored.Color);
        // Check validates the stored block against the type's key, name and category.
        Assert.True(FloorplanDesign.Check(block, key, editor.Name, editor.Category).IsValid);

        // Mesh editing has to be on before the mesh has geometry to change.
        design.ModelEditor.IsGeometryEditing = true;
        var mesh = design.ModelEditor.Mesh;
        Assert.True(mesh.HasGeometry);
        // The vertex text is parsed and written back with CurrentCulture, so the decimal separator
        // matches what the text field holds; the vertex moves 20 units along X.
        mesh.VertexXText = (float.Parse(mesh.VertexXText, System.Globalization.CultureInfo.CurrentCulture) - 20).ToString(System.Globalization.CultureInfo.CurrentCulture);
        mesh.ApplyVertexCommand.Execute(null);
        Assert.Null(mesh.ErrorMessage);
        // Applying a vertex edit gives the design a model, which the next flush stores.
        Assert.True(design.HasModel);
        await editor.AutoSave.FlushAsync();

        block = (await ApiService.Instance.GetProductTypeAsync(key, true))!.ExtraFields["floorplan"];
        Assert.True(FloorplanDesign.FromBlock(block).HasModel);
        Assert.True(FloorplanDesign.Check(block, key, editor.Name, editor.Category).IsValid);
        // The design page is disposed, since no navigation tears it down in this test.
        design.Dispose();
    }

    [AvaloniaFact]
    public async Task VendorAndCategoryAreCreatedEditedAndDeleted()
    {
        await Backend.SignedIn();
        var manager = new ProductManagerViewModel();
        await manager.LoadAsync();

        manager.NewCategoryCommand.Execute(null);
        var create = Assert.IsType<CatalogEntityEditorViewModel>(NavigationService.Instance.CurrentPage);
        // Creating with nothing filled in is refused with the message below.
        await create.CreateCommand.ExecuteAsync(null);
        Assert.Equal("A code (or a title to derive it from) is required.", create.ErrorMessage);
        var title = Unique("Cold Storage ");
        create.Title = title;
        await create.CreateCommand.ExecuteAsync(null);
        var row = Assert.Single(manager.Categories, c => c.Model.Title == title);
        // The code is derived from the title by lower-casing it and turning spaces into hyphens,
        // so "Cold Storage 3f9a1c" becomes "cold-storage-3f9a1c".
        Assert.Equal(title.ToLowerInvariant().Replace(' ', '-'), row.Model.Code);

        // The Edit command opens the editor before it returns, so CurrentPage can be read at once.
        manager.EditCategoryCommand.Execute(row.Model);
        var edit = Assert.IsType<CatalogEntityEditorViewModel>(NavigationService.Instance.CurrentPage);
        edit.Description = "Freezers";
        edit.Published = true;
        await edit.AutoSave.FlushAsync();
        // The manager's rows still hold their earlier copy until RefreshAsync reloads them.
        await manager.RefreshAsync();
        row = Assert.Single(manager.Categories, c => c.Model.Code == row.Model.Code);
        Assert.Equal("Freezers", row.Model.Description);
        Assert.True(row.Model.Published);

        manager.NewVendorCommand.Execute(null);
        var vendor = Assert.IsType<CatalogEntityEditorViewModel>(NavigationService.Instance.CurrentPage);
        vendor.Code = Unique("vendor-");
        vendor.Title = "Vendor " + vendor.Code;
        await vendor.CreateCommand.ExecuteAsync(null);
        var vendorRow = Assert.Single(manager.Vendors, v => v.Model.Code == vendor.Code);

        // Deleting removes the rows from the manager's lists without a refresh, as the two checks
        // below show.
        await manager.DeleteCategoryCommand.ExecuteAsync(row.Model);
        await manager.DeleteVendorCommand.ExecuteAsync(vendorRow.Model);
        Assert.DoesNotContain(manager.Categories, c => c.Model.Code == row.Model.Code);
        Assert.DoesNotContain(manager.Vendors, v => v.Model.Code == vendor.Code);
    }

    [AvaloniaFact]
    public async Task ProductLinksFollowTheKindAndAutoSave()
    {
        await Backend.SignedIn();
        var manager = new ProductManagerViewModel();
        await manager.LoadAsync();
        // The product must already be in the catalogue; Assert.Single fails if it is missing or
        // listed twice.
        var stand = Assert.Single(manager.Products, p => p.Code == "vt-stand").Model;

        manager.EditProductLinkCommand.Execute(stand);
        var links = Assert.IsType<ProductLinkEditorViewModel>(NavigationService.Instance.CurrentPage);
        Assert.True(links.IsAccessoryLike);
        // A product is never offered as a link target for itself.
        Assert.DoesNotContain(links.LinkTargets, t => t.Key == "vt-stand");
        var lockTarget = Assert.Single(links.LinkTargets, t => t.Key == "sl-200");
        lockTarget.IsSelected = true;
        // The product already links one product, so choosing a second one makes two.
        Assert.Equal("2 linked.", links.LinkedLabel);
        // The flush stores the chosen targets as the product's FitsProductCodes.
        await links.AutoSave.FlushAsync();

        var saved = (await ApiService.Instance.GetCatalogProductsAsync()).Single(p => p.Code == "vt-stand");
        Assert.Contains("sl-200", saved.FitsProductCodes!);

        // A service links nothing; switching back restores the picks.
        links.SelectedMajorCategory = "Service";
        Assert.False(links.ShowPicker);
        links.SelectedMajorCategory = "Accessory";
        // Switching back to Accessory restores the earlier picks instead of clearing them.
        Assert.True(Assert.Single(links.LinkTargets, t => t.Key == "sl-200").IsSelected);
        links.LinkTargets.Single(t => t.Key == "sl-200").IsSelected = false;
        await links.AutoSave.FlushAsync();
        saved = (await ApiService.Instance.GetCatalogProductsAsync()).Single(p => p.Code == "vt-stand");
        // Unselecting the new target leaves only the link the product had before.
        Assert.Equal(["vt-22"], saved.FitsProductCodes!);
    }

    [AvaloniaFact]
    public async Task DocumentIsLinkedToProductsRenamedAndDeleted()
    {
        var (manager, key) = await NewProductTypeAsync();

        // Opened from a product, the document editor starts out linked to that one product.
        manager.AddDocumentForProductCommand.Execute(key);
        var doc = Assert.IsType<DocumentEditorViewModel>(NavigationService.Instance.CurrentPage);
        Assert.StartsWith("Linked to 1 product", doc.LinkedProductLabel);
        doc.Kind = "Manual";
        doc.Url = "https://docs.example/" + key + ".pdf";
        doc.Title = "Operator manual";
        await doc.CreateCommand.ExecuteAsync(null);
        Assert.Null(doc.ErrorMessage);
        // The new document is listed in the manager under the product's key.
        var listed = Assert.Single(manager.Documents, d => d.DeviceTypeKey == key);
        Assert.Equal("Manual", listed.Kind);

        manager.EditDocumentCommand.Execute(listed);
        var edit = Assert.IsType<DocumentEditorViewModel>(NavigationService.Instance.CurrentPage);
        edit.Title = "Operator manual v2";
        await edit.AutoSave.FlushAsync();
        var documentation = (await ApiService.Instance.GetProductTypeAsync(key, true))!.ProductPassport!.ProductDocumentation;
        var entry = Assert.Single(documentation);
        Assert.Equal("Operator manual v2", entry.Title);
        // The editor's kind "Manual" is stored in the passport as the type "UserManual".
        Assert.Equal("UserManual", entry.Type);

        await manager.RefreshAsync();
        // The row handed to the delete is taken from the list as freshly reloaded.
        await manager.DeleteDocumentCommand.ExecuteAsync(manager.Documents.Single(d => d.DeviceTypeKey == key));
        // Deleting the document removes its entry from the product's passport documentation.
        Assert.Empty((await ApiService.Instance.GetProductTypeAsync(key, true))!.ProductPassport!.ProductDocumentation);
        Assert.DoesNotContain(manager.Documents, d => d.DeviceTypeKey == key);
    }

    [AvaloniaFact]
    public async Task TagsAreMintedFilteredAndNotMarkedWithoutAFile()
    {
        await Backend.SignedIn();
        var tags = new TagsViewModel();
        await tags.LoadAsync();
        var before = tags.NewCount;

        // A count of 0 mints nothing, so the New count is unchanged.
        tags.GenerateCount = 0;
        await tags.GenerateCommand.ExecuteAsync(null);
        Assert.Equal(before, tags.NewCount);
        // Minting two tags raises the New count by exactly two.
        tags.GenerateCount = 2;
        await tags.GenerateCommand.ExecuteAsync(null);
        Assert.Equal(before + 2, tags.NewCount);

        // Pills are OR-ed; the counts cover every tag whatever the filter.
        tags.ShowBlocked = true;
        Assert.All(tags.FilteredTags, t => Assert.Equal("Blocked", t.Status));
        // Turning on New as well adds to what is shown rather than narrowing it, so the shown
        // count is the sum of both counts.
        tags.ShowNew = true;
        Assert.Equal(tags.NewCount + tags.BlockedCount, tags.FilteredTags.Count);

        // Without a place to save the file nothing is exported or marked.
        await tags.ExportCsvCommand.ExecuteAsync(null);
        Assert.NotNull(tags.ErrorMessage);
        await tags.LoadAsync();
        Assert.Equal(before + 2, tags.NewCount);
    }

    [AvaloniaFact]
    public async Task TagDetailShowsTheQrCodeAndPairsAProduct()
    {
        await Backend.SignedIn();
        // The tag is minted straight through the API, then found in the list by its VirtualId.
        var minted = (await ApiService.Instance.MintTagsAsync(1))!.Single();
        var tags = new TagsViewModel();
        await tags.LoadAsync();
        tags.OpenTagCommand.Execute(tags.Tags.Single(t => t.VirtualId == minted.VirtualId));
        var detail = Assert.IsType<TagDetailViewModel>(NavigationService.Instance.CurrentPage);
        Assert.NotNull(detail.Tag.QrCode);
        Assert.True(detail.CanPair);
        // The device type choices load in the background, so they are polled before pairing.
        await Until(() => Task.FromResult(detail.DeviceTypeOptions.Count), n => n > 0);

        // Pairing with no product chosen is refused with the message below.
        await detail.PairProductCommand.ExecuteAsync(null);
        Assert.Equal("Choose a product from the catalog first.", detail.PairError);
        detail.SelectedDeviceType = "SmartLock";
        detail.PairSerial = "SN-1";
        await detail.PairProductCommand.ExecuteAsync(null);
        Assert.Null(detail.PairError);
        // Once paired the tag cannot be paired again, and its product line shows the type and
        // serial.
        Assert.False(detail.CanPair);
        Assert.Equal("SmartLock · SN SN-1", detail.Tag.ProductText);

        var stored = (await ApiService.Instance.GetTagsAsync())!.Single(t => t.VirtualId == minted.VirtualId);
        Assert.True(stored.IsPaired);
        Assert.Equal("SmartLock", stored.ProductDeviceType);

        // A blocked tag is refused by the catalogue and stays unpaired here.
        var blocked = new TagDetailViewModel(tags.Tags.First(t => t.IsBlocked)) { SelectedDeviceType = "SmartLock" };
        await blocked.PairProductCommand.ExecuteAsync(null);
        // The backend refuses the pairing, so an error is shown and the tag stays unpaired.
        Assert.NotNull(blocked.PairError);
        Assert.False(blocked.Tag.IsPaired);
    }

    [AvaloniaFact]
    public async Task ATagRowOpensItsDetailWhereverItIsClicked()
    {
        await Backend.SignedIn();
        var tags = new TagsViewModel();
        await tags.LoadAsync();
        // A headless window shows the real tags view so that a click can be hit-tested.
        var window = new Avalonia.Controls.Window { Width = 900, Height = 600, Content = new global::App.Views.TagsView { DataContext = tags } };
        window.Show();
        // Running the queued UI jobs lays the window out, so the row's Bounds are set before the
        // point is worked out.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The first Button whose DataContext is a tag item is taken as a row.
        var row = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<Avalonia.Controls.Button>()
            .First(b => b.DataContext is TagItemViewModel);
        // Right of the id, away from any text: the row's own background must take the click.
        var point = row.TranslatePoint(new Avalonia.Point(row.Bounds.Width / 2, row.Bounds.Height / 2), window)!.Value;
        // The press and release at the row's centre make one click, which opens the detail page
        // for that row's own tag item.
        window.MouseDown(point, Avalonia.Input.MouseButton.Left);
        window.MouseUp(point, Avalonia.Input.MouseButton.Left);
        Assert.Same(row.DataContext, Assert.IsType<TagDetailViewModel>(NavigationService.Instance.CurrentPage).Tag);
        window.Close();
    }

    /// <summary>A new type that belongs to Bygning, with one field; returns the page with it saved and open.</summary>
    static async Task<(DataManagerViewModel Page, string TypeId)> NewDataTypeAsync()
    {
        await Backend.SignedIn();
        var page = new DataManagerViewModel();
        await page.LoadAsync();
        // NewTypeCommand starts a blank type form on the page, which the lines below fill in.
        page.NewTypeCommand.Execute(null);
        page.TypeName = Unique("Room ");
        page.TypeKind = page.Kinds.Single(k => k.Kind == "place");
        page.AddTypeFieldCommand.Execute(null);
        // The label "Floor" is saved as the field name "floor", which the test below looks up.
        page.TypeFields[0].Label = "Floor";
        page.TypeFields[0].Format = page.Formats.Single(f => f == "integer");
        // Building is chosen both as the parent and as a related type; the parent choice is what
        // later makes an entry need a parent.
        page.ParentOptions.Single(o => o.TypeId == "building").IsSelected = true;
        page.RelatedOptions.Single(o => o.TypeId == "building").IsSelected = true;
        await page.SaveTypeCommand.ExecuteAsync(null);
        Assert.Null(page.ErrorMessage);
        // TypeId is read after the save, once the page holds the saved type.
        return (page, page.TypeId);
    }

    [AvaloniaFact]
    public async Task DataTypesAreDefinedPublishedInstalledAndDeleted()
    {
        var (page, typeId) = await NewDataTypeAsync();
        var type = Assert.Single(page.Types, t => t.TypeId == typeId);
        Assert.Contains(type.Fields!, f => f.Name == "floor");
        Assert.Equal(["building"], type.Relations!.Parent);
        // A new type starts out unpublished.
        Assert.False(type.Published);

        // Publishing takes a request and then a confirmation; the request alone changes nothing.
        page.RequestTogglePublishedCommand.Execute(null);
        await page.ConfirmTogglePublishedCommand.ExecuteAsync(null);
        Assert.True(page.Types.Single(t => t.TypeId == typeId).Published);

        var offers = page.StandardSets.Single(s => s.SetId == "offers");
        // Installing the standard set "offers" adds at least one type of kind "offer".
        await page.InstallSetCommand.ExecuteAsync(offers);
        Assert.Null(page.ErrorMessage);
        Assert.Contains(page.Types, t => t.Kind == "offer");

        // The type must be open for editing before a delete can be requested and confirmed.
        await page.EditTypeCommand.ExecuteAsync(page.Types.Single(t => t.TypeId == typeId));
        page.RequestDeleteTypeCommand.Execute(null);
        await page.ConfirmDeleteTypeCommand.ExecuteAsync(null);
        Assert.DoesNotContain(page.Types, t => t.TypeId == typeId);
        // The type is gone from the backend too, not only from the page's list.
        Assert.DoesNotContain(await ApiService.Instance.GetDataTypesAsync(AuthService.Instance.CurrentUser!.OrganizationId!), t => t.TypeId == typeId);
    }

    [AvaloniaFact]
    public async Task DataEntriesAreCreatedUnderAParentEditedAsYouGoAndDeleted()
    {
        var (page, typeId) = await NewDataTypeAsync();
        var org = AuthService.Instance.CurrentUser!.OrganizationId!;
        // The type form is closed before the test turns to the entries on tab 1.
        page.CancelTypeEditCommand.Execute(null);
        page.SelectedTab = 1;
        await page.NewObjectCommand.ExecuteAsync(null);
        page.ChooseNewTypeCommand.Execute(page.Types.Single(t => t.TypeId == typeId));
        page.Fields.Single(f => f.Field.Name == "name").TextValue = "Meeting room";
        // The slug follows the name as it is typed: "Meeting room" becomes "meeting-room".
        Assert.Equal("meeting-room", page.NewSlug);

        // A type that needs a parent refuses an entry without one.
        page.ChosenParent = null;
        await page.CreateObjectCommand.ExecuteAsync(null);
        Assert.Equal(page.ParentPrompt, page.ErrorMessage);

        page.ChosenParent = page.ParentChoices.Single(o => o.Id == "obj-hq");
        page.RelatedChoices.Single(o => o.Object.Id == "obj-hq").IsSelected = true;
        await page.CreateObjectCommand.ExecuteAsync(null);
        Assert.Null(page.ErrorMessage);
        // Creating selects the new entry, so its id is read from SelectedObject.
        var id = page.SelectedObject!.Id;

        // A number field holding text is held by the page's own check, not sent.
        page.Fields.Single(f => f.Field.Name == "floor").TextValue = "four";
        // The page's own check stops the save and puts the message on the status line.
        await page.AutoSave.FlushAsync();
        Assert.Equal("Floor must be a number.", page.AutoSave.Status.Message);
        page.Fields.Single(f => f.Field.Name == "floor").TextValue = "4";
        await page.AutoSave.FlushAsync();
        var saved = await ApiService.Instance.GetDataObjectAsync(org, id);
        Assert.Equal("obj-hq", saved!.ParentId);
        Assert.Equal(["obj-hq"], saved.RelatedIds);
        // The saved field comes back as an object, so it is compared as text.
        Assert.Equal("4", saved.Fields!["floor"].ToString());

        // A required field cleared is not saved and the page holds the leave.
        page.Fields.Single(f => f.Field.Name == "name").TextValue = "";
        await page.AutoSave.FlushAsync();
        Assert.Equal("Meeting room", (await ApiService.Instance.GetDataObjectAsync(org, id))!.Title);
        // HoldLeave returns true because unsaved changes remain; discarding them lets the page be
        // left.
        Assert.True(page.HoldLeave(() => { }));
        await page.DiscardEntryChangesCommand.ExecuteAsync(null);

        // The entry is opened again so that its delete can be requested and confirmed.
        await page.OpenObjectCommand.ExecuteAsync(page.Objects.Single(o => o.Id == id));
        page.RequestDeleteObjectCommand.Execute(null);
        await page.ConfirmDeleteObjectCommand.ExecuteAsync(null);
        Assert.DoesNotContain(page.Objects, o => o.Id == id);
        // After the delete the entry can no longer be fetched from the backend.
        Assert.Null(await ApiService.Instance.GetDataObjectAsync(org, id));
    }
}
