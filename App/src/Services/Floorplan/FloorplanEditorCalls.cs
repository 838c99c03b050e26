using System.Collections.Frozen;

namespace App.Services.Floorplan;

/// <summary>
/// The names the host and the floor plan editor exchange, and how long each is given.
///
/// These constants are what the host sends and what the editor is written to expect. A rename,
/// removal, addition, or change of a call's reply type is a coordinated change to the editor and
/// this host.
/// </summary>
public static class FloorplanEditorCalls
{
	/// <summary>The protocol version this host speaks.</summary>
	public const int ProtocolVersion = 1;

	/// <summary>
	/// Each name must also be listed in All, or IsKnown rejects it. It must also have a case in
	/// DefaultTimeout, which throws for any name it does not list.
	/// </summary>
	public const string Ping = "ping";
	public const string Configure = "configure";
	public const string RegisterAssets = "registerAssets";
	public const string NewLayout = "newLayout";
	public const string LoadLayout = "loadLayout";
	public const string GetState = "getState";
	public const string GetDraft = "getDraft";
	public const string BeginExport = "beginExport";
	public const string ExportStatus = "exportStatus";
	public const string TakeExport = "takeExport";
	public const string MarkSaved = "markSaved";
	public const string RegisterDevices = "registerDevices";
	public const string GetDevicePlan = "getDevicePlan";
	public const string LinkDevices = "linkDevices";

	/// <summary>
	/// Registers the zones the linker offers as link targets.
	/// </summary>
	public const string RegisterZones = "registerZones";

	/// <summary>
	/// Reports the room zones currently linked, and the eligible room zones when a zone is selected for
	/// linking.
	/// </summary>
	public const string GetRoomZonePlan = "getRoomZonePlan";

	/// <summary>
	/// Links room zones: one pair of room zone and device zone per element.
	/// </summary>
	public const string LinkRoomZones = "linkRoomZones";

	public const string LoadStore = "loadStore";
	public const string SetMode = "setMode";
	public const string ShowDesign = "showDesign";

	/// <summary>Whether <paramref name="name"/> is a call of this protocol.</summary>
	public static bool IsKnown(string name) => name is not null && AllSet.Contains(name);

	/// <summary>
	/// The default timeout for a call.
	///
	/// Queries that only read the document and calls that only change a mode are short; the calls that
	/// parse or load a whole document, and take export parts, get longer.
	/// </summary>
	public static TimeSpan DefaultTimeout(string name) => name switch
	{
		Ping => TimeSpan.FromSeconds(1),
		GetState or MarkSaved or Configure or ExportStatus or SetMode =>
			TimeSpan.FromSeconds(2),
		GetDraft or NewLayout or BeginExport => TimeSpan.FromSeconds(5),
		LinkDevices or GetDevicePlan or LinkRoomZones or GetRoomZonePlan => TimeSpan.FromSeconds(5),
		ShowDesign => TimeSpan.FromSeconds(5),
		RegisterZones or RegisterDevices or RegisterAssets => TimeSpan.FromSeconds(10),
		LoadStore or LoadLayout => TimeSpan.FromSeconds(15),
		TakeExport => TimeSpan.FromSeconds(20),
		_ => throw new ArgumentException($"'{name}' is not a call of the editor protocol.", nameof(name)),
	};

	/// <summary>All call names.</summary>
	public static readonly IReadOnlyList<string> All =
	[
		Ping, Configure, RegisterAssets, NewLayout, LoadLayout, GetState, GetDraft,
		BeginExport, ExportStatus, TakeExport, MarkSaved, RegisterDevices, GetDevicePlan,
		LinkDevices, RegisterZones, GetRoomZonePlan, LinkRoomZones, LoadStore, SetMode, ShowDesign,
	];

	/// <summary>
	/// Static fields initialize in textual order. All must stay above this line, or it is still
	/// null when the set is built.
	/// </summary>
	public static readonly IReadOnlySet<string> AllSet = All.ToFrozenSet(StringComparer.Ordinal);

	/// <summary>
	/// The overall allowance for a whole export — beginning it and every part. It bounds the export
	/// as a whole rather than any one of those calls, whose own timeouts <see cref="DefaultTimeout"/>
	/// gives.
	/// </summary>
	public static readonly TimeSpan ExportOverallTimeout = TimeSpan.FromSeconds(30);
}
