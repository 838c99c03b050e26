/*
 * Holds the camera list for the CCTV view and keeps it in step with pushed notifications.
 * LoadAsync replaces the list from the API and selects the first camera. After that,
 * ApplyNotification either removes a camera on a "deleted" action or upserts the camera
 * deserialized from the payload, matching ids case-insensitively.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using App.Models;
using App.Services;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;

namespace App.ViewModels
{
    public partial class CctvViewModel : ObservableObject, ISignalRPatchable
    {
        public async Task LoadAsync()
        {
            var data = await ApiService.Instance.GetCctvAsync();
            Cameras.Clear();
            foreach (var c in data.Cameras)
                Cameras.Add(c);

            // With no cameras returned, SelectedCamera keeps whatever value it had.
            if (Cameras.Count > 0)
                SelectedCamera = Cameras[0];
        }

        [ObservableProperty]
        private Camera? _selectedCamera;

        public ObservableCollection<Camera> Cameras { get; } = new();

        /// <summary>
        /// Payload JSON is read with camelCase naming and case-insensitive property matching.
        /// </summary>
        private static readonly JsonSerializerOptions _patchJson = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Returns true only when the collection changed; any exception, such as malformed JSON, is
        /// swallowed and reported as false.
        /// </summary>
        public bool ApplyNotification(NotificationPayload payload)
        {
            try
            {
                // deleted carries only the id (Response is null) — upsert
                // finds nothing to deserialize and reports no change.
                if (payload.Action?.ToLowerInvariant() == "deleted"
                    && !string.IsNullOrEmpty(payload.EntityId))
                {
                    var gone = Cameras.FirstOrDefault(c =>
                        string.Equals(c.Id, payload.EntityId, System.StringComparison.OrdinalIgnoreCase));
                    // An unknown id means nothing to remove, so it reports no change.
                    if (gone is null) return false;
                    Cameras.Remove(gone);
                    return true;
                }

                // A missing response is a default JsonElement whose kind is Undefined, so there is
                // nothing to apply.
                if (payload.Response is not { ValueKind: not JsonValueKind.Undefined } response)
                    return false;
                var updated = JsonSerializer.Deserialize<Camera>(response.GetRawText(), _patchJson);
                if (updated is null) return false;

                int existingIndex = -1;
                for (int i = 0; i < Cameras.Count; i++)
                {
                    if (string.Equals(Cameras[i].Id, updated.Id, System.StringComparison.OrdinalIgnoreCase))
                    {
                        existingIndex = i;
                        break;
                    }
                }

                // Assigning by index replaces the item in place, so bound views update that camera
                // without it moving to the end of the list.
                if (existingIndex >= 0)
                    Cameras[existingIndex] = updated;
                else
                    Cameras.Add(updated);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
