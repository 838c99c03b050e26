/*
 * Holds a fixed, ordered list of module tiles, built once into a static read-only list when the
 * class is first used. Every entry goes through the Module helper, which sets the same kind and
 * trailing arguments on each tile, so entries differ only in id, title and icon.
 */
using System.Collections.Generic;

namespace App.Models;

/// <summary>
/// Every module the dashboard and the drawer can open, in the drawer's order. Debug Log is not
/// here: the drawer adds it as a fixed entry.
/// </summary>
public static class ModuleRegistry
{
    /// <summary>
    /// The order of this collection is the display order. Ids are distinct here, but icons repeat
    /// (box, key, store, profile, users) and titles do not follow ids (clients shows as People
    /// Counting), so look tiles up by id.
    /// </summary>
    public static IReadOnlyList<ModuleTile> All { get; } =
    [
        Module("myProfile", "My Profile", "profile"),
        Module("userManagement", "User Management", "management"),
        Module("storeMode", "Store Mode", "store"),
        Module("personManager", "Visitor Manager", "people"),
        Module("taskManager", "Tasks", "bullets"),
        Module("tickets", "Tickets", "ticket"),
        Module("alarms", "Alarms", "bell"),
        Module("clients", "People Counting", "chart"),
        Module("temperature", "Temperature", "thermometer"),
        Module("exitGates", "Exit Gates", "gate"),
        Module("perimeterProtection", "Perimeter Protection", "layers"),
        Module("deviceManager", "Device Manager", "device"),
        Module("accessRights", "Access Control", "key"),
        Module("hardwareTest", "Hardware Test", "hardware"),
        Module("productManager", "Product Manager", "box"),
        Module("dataManager", "Data Manager", "database"),
        Module("floorplan", "Floorplan", "floorplan"),
        Module("customerManager", "Customer Manager", "users"),
        Module("cctv", "CCTV", "movie"),
        Module("suppliers", "Suppliers", "box"),
        Module("shop", "Shop", "store"),
        Module("safes", "Safes", "safe"),
        Module("deliveries", "Deliveries", "box"),
        Module("locks", "Locks", "key"),
        Module("employee", "Employee", "profile"),
        Module("userProfiles", "Persons", "users"),
    ];

    /// <summary>
    /// Each tile gets the same last three constructor arguments ("module", true, 0); a tile that
    /// needs other values must be built without this helper.
    /// </summary>
    private static ModuleTile Module(string id, string title, string icon) => new(id, title, icon, "module", true, 0);
}
