/*
 * Loads the product catalogue into Products and keeps a local cart whose size is mirrored in
 * CartCount. Server-push events remove, replace or append entries directly in the bound Products
 * collection, without a reload.
 */
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using App.Models;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels;

public partial class ShopViewModel : ObservableObject, ISignalRPatchable
{
    [ObservableProperty] private int _cartCount;

    public ObservableCollection<Product>  Products { get; } = new();
    public ObservableCollection<CartItem> Cart     { get; } = new();

    public async Task LoadAsync()
    {
        // There is no try here, so an API failure propagates to the caller and leaves Products
        // untouched.
        var data = await ApiService.Instance.GetShopAsync();
        Products.Clear();
        foreach (var p in data.Products) Products.Add(p);
    }

    [RelayCommand]
    private void AddToCart(Product product)
    {
        // Adding the same product twice gives two lines of quantity 1, and CartCount becomes 2
        // because it counts lines, not quantities.
        Cart.Add(new CartItem(product.Id, 1));
        CartCount = Cart.Count;
    }

    // ── Server-push ─────
    public bool ApplyNotification(NotificationPayload payload)
    {
        try
        {
            if (payload.Action?.ToLowerInvariant() == "deleted"
                && !string.IsNullOrEmpty(payload.EntityId))
            {
                // The match on Id ignores case, and false is returned if the product is not
                // listed.
                var gone = Products.FirstOrDefault(p =>
                    string.Equals(p.Id, payload.EntityId,
                                  StringComparison.OrdinalIgnoreCase));
                if (gone is null) return false;
                Products.Remove(gone);
                return true;
            }

            if (payload.Response is not { } body
                || body.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                return false;
            var p = System.Text.Json.JsonSerializer
                .Deserialize<Product>(body.GetRawText(), _patchJson);
            if (p is null) return false;

            // The loop finds the index, so an existing product is replaced in place and keeps its
            // position in the bound list.
            var idx = -1;
            for (int i = 0; i < Products.Count; i++)
                if (string.Equals(Products[i].Id, p.Id, StringComparison.OrdinalIgnoreCase))
                { idx = i; break; }

            if (idx >= 0) Products[idx] = p;   // price / availability / detail
            else Products.Add(p);              // new product
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Case-insensitive property matching accepts camelCase JSON in push bodies.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _patchJson =
        new() { PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
