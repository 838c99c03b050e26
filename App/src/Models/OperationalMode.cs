/*
 * Names a mode and holds the device actions it covers.
 */
using System.Collections.Generic;

namespace App.Models
{
    public record OperationalMode(
        string Id,
        string Name,
        string Description,
        List<DeviceAction> Actions);
}
