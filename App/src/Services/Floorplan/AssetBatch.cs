/*
 * Bundles a JSON argument string with an item count as one immutable record.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App.Services.Floorplan;

internal sealed record AssetBatch(string ArgsJson, int Count);
