using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// The device side of the floor plan editor's link mode. It fills the editor's intake table (a list of
/// the store's devices the editor offers as link targets), carries a new device from the dialog
/// to a created device, and keeps the permission the create-device surface needs to itself.
/// </summary>
public static class FloorplanDeviceService
{
	/// <summary>
	/// The most device rows the editor offers as intake at once.
	///
	/// A result with more devices than this is cut to its first rows; the counts the result reports
	/// stay over the whole list.
	/// </summary>
	public const int MaxDevicesOffered = 2_000;

	/// <summary>
	/// How many device creations run at once when a floor plan is accepted with new devices.
	/// </summary>
	public const int MaxConcurrentCreations = 3;

	/// <summary>
	/// The scope creating a device requires.
	/// </summary>
	public const string CreateScope = "device-management.write";

	/// <summary>
	/// The scope that grants every administrative operation, and therefore device creation.
	/// </summary>
	public const string SuperAdminScope = "super.admin";

	/// <summary>
	/// Whether the caller may create a device: holds the create-device scope, or the scope that holds every
	/// administrative operation.
	/// </summary>
	public static bool CanCreate(IReadOnlyList<string> scopes) =>
		scopes is not null
		&& (scopes.Contains(CreateScope, StringComparer.Ordinal)
		    || scopes.Contains(SuperAdminScope, StringComparer.Ordinal));

	/// <summary>
	/// Reads the devices, reduced to what the linker takes for the given store.
	/// </summary>
	public static async Task<FloorplanDeviceList> ListAsync(ApiService api, string storeId, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(api);
		return Reduce(await api.GetFloorplanDevicesAsync(ct), storeId);
	}

	/// <summary>
	/// Reduces a device listing to the devices the linker takes, against a stated store.
	///
	/// A record with no identifier, or with no device type, is dropped and counted.
	///
	/// A record carrying a store identifier is offered only when it names the stated one, compared
	/// ordinally and ignoring case. A record carrying no store identifier is also offered, after the
	/// store's own devices. Each group is ordered by name, then by identifier.
	/// </summary>
	public static FloorplanDeviceList Reduce(IEnumerable<DeviceRecord> records, string storeId)
	{
		ArgumentNullException.ThrowIfNull(records);

		var scoped = new List<FloorplanDevice>();
		var unscoped = new List<FloorplanDevice>();
		var counts = new Dictionary<string, int>(StringComparer.Ordinal);
		var names = new List<string>();
		var droppedWithoutUsableFields = 0;
		// With a null or blank store, the needle is empty and never matches, because a match also
		// needs a non-empty record store. In that case only records without a store are offered.
		var needle = (storeId ?? "").Trim();

		foreach (var record in records)
		{
			var id = record?.Id;
			var deviceType = record?.DeviceType?.Trim();
			// Device type is trimmed first, so a whitespace-only type is dropped like a missing
			// one. Records skipped for naming another store are not counted here.
			if (record is null || string.IsNullOrWhiteSpace(id) || string.IsNullOrEmpty(deviceType))
			{
				droppedWithoutUsableFields++;
				continue;
			}

			var recordStore = record.StoreId?.Trim();
			var matchesStore = !string.IsNullOrEmpty(recordStore)
				   && string.Equals(recordStore, needle, StringComparison.OrdinalIgnoreCase);
			// A record naming a different store is skipped silently. It appears in no count and no
			// total.
			if (!matchesStore && !string.IsNullOrEmpty(recordStore))
				continue;

			var device = new FloorplanDevice(id, DisplayName(record.DeviceName, id), deviceType);
			if (matchesStore)
			{
				scoped.Add(device);
				// Counts are keyed by the trimmed type, compared ordinally, so "Camera" and
				// "camera" are tallied apart. Only the store's own devices are counted; unscoped
				// devices are offered but not tallied.
				counts[deviceType] = counts.TryGetValue(deviceType, out var n) ? n + 1 : 1;
				// The name list, like the per-type count, is over the full reduced list, so it stays
				// exact where the offered rows are cut off.
				names.Add((record.DeviceName ?? "").Trim());
			}
			else
			{
				unscoped.Add(device);
			}
		}

		// The store's devices come before unscoped ones, so the cap removes unscoped rows first.
		// For example, 1,990 store devices and 30 unscoped give 2,000 offered rows, all 1,990
		// store devices included, and a total of 2,020.
		var devices = scoped
			.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.Id, StringComparer.Ordinal)
			.Concat(unscoped.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
				.ThenBy(d => d.Id, StringComparer.Ordinal))
			.ToList();
		// Every count and name list the result reports is over the full reduced list; only the offered
		// rows are capped, so a cut-off store still reports total truthfully.
		return new FloorplanDeviceList(
			devices.Count > MaxDevicesOffered ? devices.GetRange(0, MaxDevicesOffered) : devices,
			devices.Count, counts, names.Where(n => n.Length > 0).ToList(), droppedWithoutUsableFields);
	}

	/// <summary>
	/// The device's display name: the given name, or the identifier when no name is given, cut to
	/// 120 characters.
	/// </summary>
	internal static string DisplayName(string deviceName, string id)
	{
		var name = (deviceName ?? "").Trim();
		if (name.Length == 0)
			name = id.Trim();
		if (name.Length <= 120)
			return name;

		// Never split a surrogate pair at the cut.
		var cut = name[..120];
		// The result can be 119 characters, and fewer once trailing spaces are trimmed.
		if (char.IsHighSurrogate(cut[^1]))
			cut = cut[..^1];
		return cut.TrimEnd();
	}

	/// <summary>
	/// Builds the create-device request body for a new floor plan device.
	///
	/// The body carries <paramref name="deviceId"/> both as its <c>id</c> and as its <c>deviceId</c>, so
	/// the caller can pass one identifier the whole creation shares with the floor plan editor. The
	/// optional fields are left unset.
	/// </summary>
	public static object BuildBody(NewFloorplanDevice device, string deviceId)
	{
		ArgumentNullException.ThrowIfNull(device);
		ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

		return new
		{
			id = deviceId,
			deviceId,
			organizationId = device.OrganizationId,
			deviceName = device.Name,
			deviceType = device.Type.DeviceType,
			connectOnCreate = device.Type.ConnectOnCreate,
			vendor = device.Type.Vendor,
			category = device.Type.Category,
			productLine = device.Type.ProductLine,
			model = device.Type.Model,
			storeId = device.StoreId,
			description = default(string?),
			location = default(string?),
			extras = new
			{
				serialNumber = default(string?),
				firmwareVersion = default(string?),
				notes = default(string?),
			},
		};
	}

	/// <summary>Creates one device from the dialog's input, with a fresh identifier carried from dialog to device.</summary>
	public static async Task<CreatedFloorplanDevice> CreateAsync(
		ApiService api, NewFloorplanDevice device, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(api);
		ArgumentNullException.ThrowIfNull(device);

		// The identifier goes into the body as both id and deviceId. The returned device takes its
		// identifier from the response.
		var id = Guid.NewGuid().ToString();
		var response = await api.CreateFloorplanDeviceAsync(device.OrganizationId, BuildBody(device, id), ct);
		return new CreatedFloorplanDevice(response.Id, device.Name);
	}

	/// <summary>
	/// Creates the given devices up to <paramref name="maxConcurrent"/> at a time, running
	/// <paramref name="afterCreated"/> for each created device, and reports the devices created with the
	/// first failure encountered.
	///
	/// After the first failure no further device is claimed; a creation that is already under way runs
	/// to completion. A cancellation stops claiming as well, without being reported as a failure.
	/// </summary>
	public static async Task<DeviceCreationOutcome> CreateAllAsync(
		IReadOnlyList<NewFloorplanDevice> devices,
		Func<NewFloorplanDevice, CancellationToken, Task<CreatedFloorplanDevice>> create,
		Func<NewFloorplanDevice, CreatedFloorplanDevice, Task> afterCreated,
		CancellationToken ct,
		int maxConcurrent = MaxConcurrentCreations)
	{
		ArgumentNullException.ThrowIfNull(devices);
		ArgumentNullException.ThrowIfNull(create);
		ArgumentNullException.ThrowIfNull(afterCreated);

		var gate = new object();
		var created = new List<CreatedFloorplanDevice>();
		DeviceCreationFailure? failure = null;
		var stopped = 0;
		// This starts at -1 so the first Interlocked.Increment claims index 0. Each index is
		// claimed by exactly one worker.
		var next = -1;

		async Task RunWorker()
		{
			// Both stop signals are checked only before claiming, so a creation or follow-up
			// already running is never interrupted.
			while (Volatile.Read(ref stopped) == 0 && !ct.IsCancellationRequested)
			{
				var index = Interlocked.Increment(ref next);
				// A worker that draws an index past the end just exits; next may go beyond Count
				// without harm.
				if (index >= devices.Count) return;

				var device = devices[index];
				CreatedFloorplanDevice createdDevice;
				// An OperationCanceledException while ct is cancelled ends the worker quietly. Any
				// other exception is recorded as a failure, and so is a cancellation that ct did
				// not request.
				try
				{
					createdDevice = await create(device, ct);
				}
				catch (Exception ex) when (ex is not OperationCanceledException
				                        || !ct.IsCancellationRequested)
				{
					RecordFailure(device, ex, whileLinking: false);
					return;
				}
				catch (OperationCanceledException)
				{
					return;
				}

				// The device is added before afterCreated runs. A device whose follow-up fails is
				// therefore still reported as created, with the failure marked whileLinking.
				lock (gate) created.Add(createdDevice);
				try
				{
					await afterCreated(device, createdDevice);
				}
				catch (Exception ex)
				{
					RecordFailure(device, ex, whileLinking: true);
					return;
				}
			}
		}

		void RecordFailure(NewFloorplanDevice device, Exception error, bool whileLinking)
		{
			// ??= keeps only the first failure. Failures that later workers hit at the same time
			// are dropped.
			lock (gate)
				failure ??= new DeviceCreationFailure(device, error, whileLinking);
			Volatile.Write(ref stopped, 1);
		}

		// The worker count is the smaller of maxConcurrent and the device count, but never below
		// 1. With 5 devices and the default there are 3 workers. An empty list, or a maxConcurrent
		// of 0, still runs one worker, and an empty list's worker exits at once.
		var workers = Enumerable.Range(0, Math.Max(1, Math.Min(maxConcurrent, devices.Count)))
			.Select(_ => RunWorker()).ToArray();
		await Task.WhenAll(workers);

		// The list is copied under the lock, so the outcome does not share the list the workers
		// filled.
		lock (gate)
			return new DeviceCreationOutcome(created.ToList(), failure);
	}
}
