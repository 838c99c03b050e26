/*
 * Holds a list of Alarm items as one positional record.
 */
using System.Collections.Generic;

namespace App.Models;

public record AlarmsData(List<Alarm> Alarms);
