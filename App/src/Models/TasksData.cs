using System.Collections.Generic;

namespace App.Models;

/// <summary>
/// Represents the data for task items
/// </summary>
public record TasksData(List<TaskItem> Tasks);
