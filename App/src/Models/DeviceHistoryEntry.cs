using System;
using System.Collections.Generic;

namespace App.Models
{
    /// <summary>
    /// Friendly labels for history event types. The operator-logged set is listed in
    /// <see cref="OperatorTypes"/>; the rest are recorded automatically by the system.
    /// </summary>
    public static class DeviceHistoryTypes
    {
        /// <summary>
        /// Unknown types come back unchanged, so new system values still show. Null, empty or
        /// whitespace become "Event". These labels repeat those in OperatorTypes, so change both
        /// together.
        /// </summary>
        public static string Label(string type) => type switch
        {
            "PreventiveMaintenance" => "Preventive maintenance",
            "CorrectiveMaintenance" => "Corrective maintenance",
            "ReactiveMaintenance" => "Reactive maintenance",
            "PredictiveMaintenance" => "Predictive maintenance",
            "ProactiveMaintenance" => "Proactive maintenance",
            "ConditionBasedMaintenance" => "Condition-based maintenance",
            "ProductRepair" => "Repair",
            "SubModuleAdded" => "Part or module added",
            "SubModuleRemoved" => "Part or module removed",
            "SoldInternally" => "Sold internally",
            "SoldToSupplier" => "Sold to supplier",
            "SoldToBusiness" => "Sold to business",
            "SoldToConsumer" => "Sold to consumer",
            "ServiceRequest" => "Service request",
            "Telemetry" => "Telemetry",
            "Uptime" => "Uptime",
            "Failure" => "Failure",
            _ => string.IsNullOrWhiteSpace(type) ? "Event" : type
        };

        /// <summary>Value/label pairs for the operator log picker, in a sensible order.</summary>
        public static readonly (string Value, string Label)[] OperatorTypes =
        {
            ("PreventiveMaintenance", "Preventive maintenance"),
            ("CorrectiveMaintenance", "Corrective maintenance"),
            ("ReactiveMaintenance", "Reactive maintenance"),
            ("ProductRepair", "Repair"),
            ("ConditionBasedMaintenance", "Condition-based maintenance"),
            ("PredictiveMaintenance", "Predictive maintenance"),
            ("ProactiveMaintenance", "Proactive maintenance"),
            ("SubModuleAdded", "Part or module added"),
            ("SubModuleRemoved", "Part or module removed"),
        };
    }

    /// <summary>
    /// One event in a device's maintenance / service record - manual (logged by an
    /// operator) or automatic (written by the system).
    /// </summary>
    public class DeviceHistoryEntry
    {
        public string HistoryId { get; set; }
        /// <summary>
        /// Nullable, so an entry can exist without a date.
        /// </summary>
        public DateTimeOffset? Date { get; set; }
        public string PerformedBy { get; set; }
        /// <summary>
        /// Raw type key, matched case-sensitively by DeviceHistoryTypes.Label. A value outside
        /// OperatorTypes marks a system-recorded event.
        /// </summary>
        public string Type { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// There is no initializer, so this stays null, not an empty list, when nothing sets it.
        /// </summary>
        public List<string> AffectedModules { get; set; }
    }
}
