using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace App.Models
{
    /// <summary>
    /// Positional record whose dates, status and priority are plain strings, so no format is
    /// checked here. Record equality compares Events by list reference, not by its contents.
    /// </summary>
    public record TaskItem(
        string Id,
        string Title,
        string Description,
        string Status,
        string Category,
        string AssignedTo,
        string AssignedToName,
        string CreatedBy,
        string CreatedByName,
        string UpdatedBy,
        string UpdatedByName,
        string Priority,
        string DueDate,
        string CreatedAt,
        string UpdatedAt,
        string OrganizationId,
        string StoreId,
        string ZoneId,
        string DeviceId,
        List<TaskEvent> Events)
    {
        // Campos para tareas virtuales de turno
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsVirtualShiftTask { get; init; }
        /// <summary>
        /// JsonIgnore keeps this and the neighbouring shift properties out of System.Text.Json
        /// output and input, so they are lost on a serialize/deserialize round trip. Being
        /// init-only, they can be set only at construction or through a with-expression.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string SourceShiftId { get; init; }
        [System.Text.Json.Serialization.JsonIgnore]
        public string SourceShiftDate { get; init; }
    }

    /// <summary>
    /// One entry in a task's Events history, recording a status change from FromStatus to ToStatus
    /// by a user.
    /// </summary>
    public record TaskEvent(
        string Timestamp,
        string FromStatus,
        string ToStatus,
        string UserId,
        string UserName,
        // Campos específicos para eventos de asignación
        string AssignedFrom,
        string AssignedFromName,
        string AssignedToEmail,
        string AssignedToName);

    // Clases para parsear el JSON de suppliers con estructura específica
    public record SuppliersData(List<Supplier> Suppliers);
}
