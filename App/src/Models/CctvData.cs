/*
 * Immutable records that hold a list of cameras, each described by five strings.
 */
using System.Collections.Generic;

namespace App.Models;

public record CctvData(List<Camera> Cameras);

public record Camera(
    string Id,
    string Name,
    string Address,
    string Status,
    string Location
);
