/*
 * Immutable records for a product list and cart, where each cart item holds a ProductId string and
 * an integer quantity.
 */
using System.Collections.Generic;

namespace App.Models
{
    public record ShopData(List<Product> Products, List<CartItem> Cart);
    public record Product(string Id, string Name, string Description, double Price, string Currency, string ImageUrl);
    public record CartItem(string ProductId, int Quantity);
}
