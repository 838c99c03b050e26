/*
 * Turns device catalog entries into floorplan assets and per-type metadata, and accepts an entry's
 * JSON descriptor only if every field passes. Build sends each described entry through
 * ValidateDescriptor, which wraps MapCore and its Try helpers so that a failure comes back as a
 * null asset plus a readable reason, not an exception. Accepted assets are then walked in ordinal
 * id order, and a shared claimed map of names and aliases turns later clashes into rejections.
 * Entries with no descriptor, a bad one or a clash get a default box, unless their own name is
 * unusable or already taken. Text taken from the data passes through Printable before it goes into
 * a diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Models;

namespace App.Services.Floorplan
{
    /// <summary>
    /// The floorplan catalog projection. It reads the declarative descriptor from each
    /// catalog entry's JSON data. The node-safe deviceType NAME is the stable key.
    /// floorplan.aliases are alternative inbound names. A type with no descriptor gets a
    /// default box asset keyed by its name, never &quot;undefined&quot;.
    ///
    /// The descriptor may carry the asset inline: a base64 GLB, checked by
    /// <see cref="FloorplanGlb"/> and bounded by <see cref="MaxModelBase64Chars"/>. It also
    /// carries physical metres, a #rrggbb tint, a mount role and a floor elevation. It is
    /// validated STRICT and WHOLE. A descriptor that is present but malformed is reported
    /// as a rejection, and the type then gets a default box marked as refused.
    /// </summary>
    public static class FloorplanCatalog
    {
        /// <summary>The exact value of a catalog entry's floorplan.schema.</summary>
        public const string DescriptorSchema = "what.floorplan.device/1";

        /// <summary>The longest floorplan.model.base64 text accepted.</summary>
        public const int MaxModelBase64Chars = 100000;

        /// <summary>Most aliases (floorplan.aliases) one device type may carry.</summary>
        public const int MaxAliases = 8;

        /// <summary>The longest palette group name accepted.</summary>
        public const int MaxGroupLength = 64;

        /// <summary>The longest display name accepted.</summary>
        public const int MaxNameLength = 120;

        /// <summary>The longest floorplan.source.url accepted.</summary>
        public const int MaxSourceUrlLength = 300;

        /// <summary>The longest floorplan.source.note accepted.</summary>
        public const int MaxSourceNoteLength = 200;

        /// <summary>Upper bound for width, depth and height.</summary>
        public const double MaxSizeMetres = 50;

        /// <summary>Upper bound for the floor elevation of a wall or ceiling mount.</summary>
        public const double MaxElevationMetres = 10;

        /// <summary>The default box edge for a type without a descriptor.</summary>
        public const double DefaultBoxMetres = 0.40;

        /// <summary>The default tint for a type without a descriptor.</summary>
        public const string DefaultColor = "#9AA3AD";

        /// <summary>The group a type without a descriptor is filed under.</summary>
        public const string OtherGroup = "Other";

        /// <summary>Most named sizes one opening may offer as a menu.</summary>
        public const int MaxOpeningSizes = 20;

        /// <summary>
        /// Identifier shape used for device types, aliases and opening size ids. \A and \z anchor
        /// the whole string, so a trailing newline does not match the way it would with $.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(@"\A[A-Za-z0-9_.-]{1,64}\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Narrower character set with no '.' or '-', so a device type name can be a 3D node name
        /// unchanged: "rack_2U" matches, "rack-2U" matches only IdPattern.
        /// </summary>
        private static readonly Regex NodePattern = new Regex(@"\A[A-Za-z0-9_]{1,64}\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Exactly '#' and six hex digits in either case; the three-digit shorthand and eight-digit
        /// alpha forms fail.
        /// </summary>
        private static readonly Regex ColorPattern = new Regex(@"\A#[0-9a-fA-F]{6}\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Allowed floorplan.mount values, matched by Array.IndexOf with ordinal, case-sensitive
        /// equality, so "Wall" is refused.
        /// </summary>
        private static readonly string[] Mounts = { "floor", "wall", "ceiling" };

        /// <summary>
        /// Allowed floorplan.shape values; MapCore uses "box" when the field is absent.
        /// </summary>
        private static readonly string[] ShapeValues = { "box", "safe" };

        /// <summary>
        /// Allowed floorplan.source.basis values, matched the same way as Mounts.
        /// </summary>
        private static readonly string[] SourceBases = { "datasheet", "web", "estimate" };

        /// <summary>
        /// Projects catalog entries into deterministic assets and type metadata - catalog
        /// only, no inventory input. A malformed descriptor is reported as a rejection; a
        /// type with no usable descriptor gets the default box (never "undefined").
        /// </summary>
        public static FloorplanCatalogResult Build(IEnumerable<FloorplanCatalogEntry> entries,
            int skippedDocuments = 0)
        {
            if (entries == null) throw new ArgumentNullException("entries");

            // Reasons for descriptors that fail validation or clash with an earlier claim; sorted
            // by device type before it is returned.
            List<FloorplanRejection> rejected = new List<FloorplanRejection>();
            // Validated assets kept with their entries, so that an entry whose asset later loses a
            // name clash can still be sent to the default path.
            List<(FloorplanAsset Asset, FloorplanCatalogEntry Entry)> candidates =
                new List<(FloorplanAsset, FloorplanCatalogEntry)>();
            // Entries waiting for a default box: those without a descriptor plus every entry
            // rejected in either pass.
            List<FloorplanCatalogEntry> undescribed = new List<FloorplanCatalogEntry>();
            // Reference identity keeps two distinct entries apart even if they compare equal by
            // value, so only the entry that was really rejected gets a refused box.
            HashSet<FloorplanCatalogEntry> rejectedEntries =
                new HashSet<FloorplanCatalogEntry>(ReferenceEqualityComparer.Instance);
            foreach (FloorplanCatalogEntry entry in entries)
            {
                // A null entry stops the whole build rather than being reported, since there is no
                // device type to key a rejection by.
                if (entry == null) throw new ArgumentException(
                    "The catalog holds an empty entry.", "entries");
                // No descriptor is not an error: the type goes straight to the default path and
                // adds nothing to the rejection list.
                if (!entry.Floorplan.HasValue)
                {
                    undescribed.Add(entry);
                    continue;
                }

                string reason;
                FloorplanAsset asset = ValidateDescriptor(entry, out reason);
                if (asset == null)
                {
                    // The raw device type may be invalid or very long, so it is cut to 64
                    // characters plus an ellipsis, with control characters replaced, before it
                    // becomes the rejection key.
                    rejected.Add(new FloorplanRejection(Printable(entry.DeviceType,
                        MaxGroupLength), reason));
                    rejectedEntries.Add(entry);
                    // A rejected entry still competes for a default box below; rejectedEntries is
                    // what marks that box as refused.
                    undescribed.Add(entry);
                    continue;
                }
                // Nothing is claimed yet: clashes between entries are decided only after all
                // candidates are sorted.
                candidates.Add((asset, entry));
            }

            // Sorting by id makes clash resolution independent of input order. If ids "cam" and
            // "cam2" both list alias "dome", "cam" is handled first and keeps it, and "cam2" is
            // rejected.
            List<(FloorplanAsset Asset, FloorplanCatalogEntry Entry)> ordered = candidates
                .OrderBy(c => c.Asset.Id, StringComparer.Ordinal).ToList();

            List<FloorplanAsset> assets = new List<FloorplanAsset>(ordered.Count);
            Dictionary<string, FloorplanCatalogType> types =
                new Dictionary<string, FloorplanCatalogType>(StringComparer.Ordinal);
            // Maps each claimed name or alias to the id that owns it. An id maps to itself, which
            // is how FindConflict and DefaultProblem tell "same type twice" apart from "already an
            // alias".
            Dictionary<string, string> claimed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach ((FloorplanAsset asset, FloorplanCatalogEntry entry) in ordered)
            {
                // Checked before anything is recorded, so a rejected asset leaves no names or
                // aliases claimed.
                string problem = FindConflict(asset, claimed);
                if (problem != null)
                {
                    rejected.Add(new FloorplanRejection(asset.Id, problem));
                    rejectedEntries.Add(entry);
                    undescribed.Add(entry);
                    continue;
                }
                assets.Add(asset);
                claimed[asset.Id] = asset.Id;
                // An alias claims its slot only once its id has passed. Aliases in one list are
                // not checked against each other here because MapCore already refused duplicates
                // within a list.
                foreach (string alias in asset.Aliases) claimed[alias] = asset.Id;
                // Keyed by device type. An id reaches this line only if it was unclaimed, so an
                // earlier type is never overwritten.
                types[asset.Id] = TypeOf(entry, asset.Name);
            }

            List<FloorplanAsset> defaults = new List<FloorplanAsset>();
            List<FloorplanRejection> unplaceable = new List<FloorplanRejection>();
            // Defaults come after every described asset has claimed its names, so an alias held by
            // a described type blocks a default box of the same name. The ordinal comparer sorts a
            // null device type first instead of throwing.
            foreach (FloorplanCatalogEntry entry in undescribed.OrderBy(e => e.DeviceType,
                StringComparer.Ordinal))
            {
                // A null device type becomes "", which IdPattern rejects, so the entry ends up
                // unplaceable rather than causing a null dereference.
                string name = entry.DeviceType ?? "";
                // Also catches repeats among entries on this path: the first in ordinal order
                // claims the name, and the next gets "appears more than once".
                string problem = DefaultProblem(name, claimed);
                if (problem != null)
                {
                    // An entry already in the rejection list is not reported a second time; it
                    // just gets no asset.
                    if (!rejectedEntries.Contains(entry))
                    {
                        unplaceable.Add(new FloorplanRejection(Printable(name, MaxGroupLength),
                            problem));
                    }
                    continue;
                }

                // Built by the same code as DefaultBoxFor, so the public method and the build
                // agree on what a default looks like.
                FloorplanAsset fallback = DefaultAsset(entry);
                if (rejectedEntries.Contains(entry))
                {
                    // A copy of the default with SizeBasis replaced, so consumers can tell a
                    // refused descriptor from a type that never had one.
                    fallback = fallback with { SizeBasis = "refused" };
                }
                defaults.Add(fallback);
                // Claiming here is what makes a second entry with the same name fail
                // DefaultProblem on a later turn of this loop.
                claimed[name] = name;
                types[name] = TypeOf(entry, fallback.Name);
            }

            List<FloorplanRejection> ordering = rejected
                .OrderBy(r => r.DeviceType, StringComparer.Ordinal).ToList();
            // Final order is accepted descriptors by id, then defaults by device type, so the same
            // catalog yields the same list whatever order it arrives in.
            assets.AddRange(defaults);
            // skippedDocuments is passed through unchanged. Unplaceable holds types that ended
            // with neither a descriptor asset nor a default, excluding those already in the
            // rejection list.
            return new FloorplanCatalogResult(assets, ordering, skippedDocuments)
            {
                Unplaceable = unplaceable,
                Types = types,
            };
        }

        /// <summary>
        /// Validates one entry's floorplan descriptor STRICT and WHOLE and maps it to an
        /// asset named by the type's NAME. Returns null (the reason says what is wrong)
        /// when the entry holds no descriptor at all or the descriptor is malformed.
        /// </summary>
        public static FloorplanAsset ValidateDescriptor(FloorplanCatalogEntry entry,
            out string reason)
        {
            // The same validation Build uses, for checking one entry on its own. An entry with no
            // descriptor gets a null asset and the reason "floorplan is missing".
            if (entry == null) throw new ArgumentNullException("entry");
            return Map(entry, out reason);
        }

        /// <summary>
        /// The default box asset the catalog assigns a type WITHOUT a descriptor - keyed by
        /// the stable name, never &quot;undefined&quot;.
        /// </summary>
        public static FloorplanAsset DefaultBoxFor(FloorplanCatalogEntry entry)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            // Built the same way as in Build, but with no name or claim checks, so the slug here
            // may not be a valid node name.
            return DefaultAsset(entry);
        }

        /// <summary>True when <paramref name="slug"/> is usable as a 3D node name
        /// (letters, digits and underscore only, 1 to 64 characters) with no rewriting.</summary>
        public static bool IsNodeName(string slug)
        {
            // Both patterns must match; a null slug returns false instead of throwing.
            return slug != null && IdPattern.IsMatch(slug) && NodePattern.IsMatch(slug);
        }

        /// <summary>
        /// Default-path name checks. The messages match MapCore's first two checks, and after them
        /// comes a lookup in the shared claim map.
        /// </summary>
        private static string DefaultProblem(string slug,
            Dictionary<string, string> claimed)
        {
            if (!IdPattern.IsMatch(slug))
            {
                return "deviceType must be 1 to 64 characters: letters, digits, '_', '.' or '-'";
            }
            if (!NodePattern.IsMatch(slug))
            {
                return "deviceType '" + slug + "' cannot be a 3D node name: only letters, digits and '_' are allowed (it is not rewritten)";
            }
            string owner;
            if (claimed.TryGetValue(slug, out owner))
            {
                // An owner other than the slug itself means a described type listed this name as
                // one of its aliases.
                if (owner != slug)
                {
                    return "the device type name is already an alias of '" + owner + "' (floorplan.aliases)";
                }
                return "the device type appears more than once in the catalog";
            }
            return null;
        }

        private static FloorplanAsset DefaultAsset(FloorplanCatalogEntry entry)
        {
            string slug = entry.DeviceType;
            // Display name used by the default box.
            string name = (entry.Name ?? "").Trim();
            // Unlike MapCore, an over-long display name does not reject here. It falls back to the
            // slug, just as a blank one does.
            if (name.Length == 0 || name.Length > MaxNameLength) name = slug;
            string group = (entry.Category ?? "").Trim();
            // The trimmed category is the group when it has 1 to 64 characters; otherwise
            // OtherGroup is used.
            if (group.Length == 0 || group.Length > MaxGroupLength) group = OtherGroup;
            // A 0.40 m cube in DefaultColor keyed by the slug, with no model, no aliases,
            // elevation 0, shape "box" and no opening. The boolean argument is true here and false
            // in MapCore.
            return new FloorplanAsset(slug, slug, name, group,
                DefaultColor, null,
                new FloorplanBox(DefaultBoxMetres, DefaultBoxMetres, DefaultBoxMetres),
                0d, Array.Empty<string>(), true,
                "default", "box", null);
        }

        private static FloorplanCatalogType TypeOf(FloorplanCatalogEntry entry, string name)
        {
            // Copies the catalog fields through unchanged, along with the display name chosen on
            // the asset's path.
            return new FloorplanCatalogType(entry.DeviceType, name, entry.Vendor, entry.Category,
                entry.ProductLine, entry.Model, entry.ConnectOnCreate);
        }

        private static string FindConflict(FloorplanAsset asset,
            Dictionary<string, string> claimed)
        {
            string owner;
            // The asset's own id must be unclaimed, whether the earlier claim was another type's
            // id or an alias.
            if (claimed.TryGetValue(asset.Id, out owner))
            {
                if (owner != asset.Id)
                {
                    return "the device type name is already an alias of '" + owner + "' (floorplan.aliases)";
                }
                return "the device type appears more than once in the catalog";
            }
            // Reports only the first clashing alias. The same self-mapping test decides whether
            // the alias is another type's name or another type's alias.
            foreach (string alias in asset.Aliases)
            {
                string aliasOwner;
                if (claimed.TryGetValue(alias, out aliasOwner))
                {
                    return aliasOwner == alias
                        ? string.Format(CultureInfo.InvariantCulture,
                            "floorplan.aliases: '{0}' is the name of the device type '{1}'",
                            alias, aliasOwner)
                        : string.Format(CultureInfo.InvariantCulture,
                            "floorplan.aliases: '{0}' is already an alias of '{1}'",
                            alias, aliasOwner);
                }
            }
            return null;
        }

        private static FloorplanAsset Map(FloorplanCatalogEntry entry, out string reason)
        {
            // Only these exception kinds become rejections; any other exception still propagates
            // and stops Build. The message is cut to 160 characters.
            try
            {
                return MapCore(entry, out reason);
            }
            catch (Exception ex) when (ex is InvalidOperationException ||
                                       ex is ArgumentException || ex is FormatException ||
                                       ex is JsonException)
            {
                // A descriptor whose values cannot be read is malformed - reject it rather
                // than let a value read throw and break the whole catalog load.
                reason = "floorplan could not be read: " + Printable(ex.Message, 160);
                return null;
            }
        }

        private static FloorplanAsset MapCore(FloorplanCatalogEntry entry, out string reason)
        {
            // Null becomes "" so the pattern check fails with its normal message.
            string slug = entry.DeviceType ?? "";
            if (!IdPattern.IsMatch(slug))
            {
                return Fail(out reason,
                    "deviceType must be 1 to 64 characters: letters, digits, '_', '.' or '-'");
            }
            if (!NodePattern.IsMatch(slug))
            {
                // Checked before the descriptor is read, so an unusable name is reported even when
                // the descriptor itself is valid.
                return Fail(out reason, "deviceType '" + slug + "' cannot be a 3D node name: only letters, digits and '_' are allowed (it is not rewritten)");
            }

            // Every read of the descriptor is guarded by a kind check, so a value of the
            // wrong kind reports the field as malformed rather than throwing.
            if (!entry.Floorplan.HasValue)
            {
                return Fail(out reason, "floorplan is missing");
            }
            // The checks below run in a fixed order and the first failure returns, so a descriptor
            // with several faults reports only the earliest: schema, group, color, width, depth,
            // height, mount, elevation, model, shape, opening, source, aliases, then name.
            JsonElement fp = entry.Floorplan.Value;
            if (fp.ValueKind != JsonValueKind.Object)
            {
                return Fail(out reason, "floorplan must be an object (it is " + Kind(fp) + ")");
            }

            JsonElement schemaValue;
            // Absent and explicit null both land here, through Present.
            if (!Present(fp, "schema", out schemaValue))
            {
                return Fail(out reason, "floorplan.schema is missing (expected \"" + DescriptorSchema + "\")");
            }
            if (schemaValue.ValueKind != JsonValueKind.String)
            {
                return Fail(out reason, "floorplan.schema must be the string \"" + DescriptorSchema + "\" (it is " + Kind(schemaValue) + ")");
            }
            // Ordinal comparison, so different case or a trailing space in the schema fails.
            if (!string.Equals(schemaValue.GetString(), DescriptorSchema, StringComparison.Ordinal))
            {
                return Fail(out reason, "floorplan.schema must be \"" + DescriptorSchema + "\" exactly (it is " + Echo(schemaValue) + ")");
            }

            string group;
            JsonElement groupValue;
            if (Present(fp, "group", out groupValue))
            {
                if (groupValue.ValueKind != JsonValueKind.String)
                {
                    return Fail(out reason, "floorplan.group must be a string of 1 to " + MaxGroupLength + " characters (it is " + Kind(groupValue) + ")");
                }
                // A whitespace-only group trims to empty and then falls back to the category
                // below, the same as an absent group.
                group = groupValue.GetString().Trim();
                if (group.Length > MaxGroupLength)
                {
                    return Fail(out reason, "floorplan.group must be 1 to " + MaxGroupLength + " characters (it has " + group.Length + ")");
                }
            }
            else
            {
                group = "";
            }
            // An explicit non-empty group wins. Otherwise the trimmed category is used, and it
            // must itself be 1 to 64 characters or the descriptor is rejected, whereas the default
            // path would use OtherGroup.
            if (group.Length == 0)
            {
                group = (entry.Category ?? "").Trim();
                if (group.Length == 0)
                {
                    return Fail(out reason, "floorplan.group is missing and the device type has no category to use instead");
                }
                if (group.Length > MaxGroupLength)
                {
                    return Fail(out reason, "floorplan.group is missing and the category is longer than " + MaxGroupLength + " characters");
                }
            }

            JsonElement colorValue;
            if (!Present(fp, "color", out colorValue))
            {
                return Fail(out reason, "floorplan.color is missing (a #rrggbb colour is required)");
            }
            // The kind is tested first, so GetString is only called on a string.
            if (colorValue.ValueKind != JsonValueKind.String || !ColorPattern.IsMatch(colorValue.GetString()))
            {
                return Fail(out reason, "floorplan.color must be #rrggbb (it is " + Echo(colorValue) + ")");
            }
            string color = colorValue.GetString();

            // Each dimension must be present, finite, above 0, at most 50 and a whole number of
            // centimetres. TryDimension has already written the reason, so null is returned
            // directly.
            double width;
            if (!TryDimension(fp, "width", out width, out reason)) return null;
            double depth;
            if (!TryDimension(fp, "depth", out depth, out reason)) return null;
            double height;
            if (!TryDimension(fp, "height", out height, out reason)) return null;

            JsonElement mountValue;
            if (!Present(fp, "mount", out mountValue))
            {
                return Fail(out reason, "floorplan.mount is missing (floor, wall or ceiling)");
            }
            // Once this passes, mountValue is known to be a string, so the opening checks can read
            // it again safely.
            if (mountValue.ValueKind != JsonValueKind.String || Array.IndexOf(Mounts, mountValue.GetString()) < 0)
            {
                return Fail(out reason, "floorplan.mount must be \"floor\", \"wall\" or \"ceiling\" (it is " + Echo(mountValue) + ")");
            }

            // An absent elevation stays 0 whatever the mount. The 0 to 10 m range is enforced only
            // when a value is given, and the mount is not consulted.
            double elevation = 0;
            JsonElement elevationValue;
            if (Present(fp, "elevation", out elevationValue))
            {
                // A non-number, an unreadable number or a non-finite value fails here.
                if (elevationValue.ValueKind != JsonValueKind.Number ||
                    !elevationValue.TryGetDouble(out elevation) || !double.IsFinite(elevation))
                {
                    return Fail(out reason, "floorplan.elevation must be a finite number (it is " + Echo(elevationValue) + ")");
                }
                if (elevation < 0 || elevation > MaxElevationMetres)
                {
                    return Fail(out reason, "floorplan.elevation must be between 0 and " + MaxElevationMetres.ToString(CultureInfo.InvariantCulture) + " metres (it is " + Number(elevation) + ")");
                }
            }

            // Stays null when there is no model; a null glb later selects the box form of the
            // asset.
            byte[] glb = null;
            JsonElement modelValue;
            if (Present(fp, "model", out modelValue))
            {
                if (!TryModel(modelValue, out glb, out reason)) return null;
            }

            string shape = "box";
            JsonElement shapeValue;
            if (Present(fp, "shape", out shapeValue))
            {
                if (shapeValue.ValueKind != JsonValueKind.String ||
                    Array.IndexOf(ShapeValues, shapeValue.GetString()) < 0)
                {
                    return Fail(out reason, "floorplan.shape must be \"box\" or \"safe\" (it is " + Echo(shapeValue) + ")");
                }
                // Only "box" or "safe" can reach here.
                shape = shapeValue.GetString();
            }
            // TryOpening checks the object on its own. The cross-field rules follow: the mount
            // must be wall, the asset needs a box shape or a model, width and height must each be
            // at least 0.1 m, the elevation must be in whole centimetres, and a door must have
            // elevation 0.
            FloorplanOpening opening = null;
            JsonElement openingValue;
            if (Present(fp, "opening", out openingValue))
            {
                if (!TryOpening(openingValue, out opening, out reason)) return null;
                if (mountValue.GetString() != "wall")
                {
                    return Fail(out reason, "floorplan.opening requires floorplan.mount to be \"wall\"");
                }
                // A "safe" shape with no model therefore cannot carry an opening.
                if (glb == null && shape != "box")
                {
                    return Fail(out reason, "floorplan.opening requires a box shape or a 3D model");
                }
                // Width and height are already rounded to centimetres by TryDimension.
                if (width < 0.1 || height < 0.1)
                {
                    return Fail(out reason, "floorplan.opening requires width and height of at least 0.1 metres");
                }
                // Elevation is never rounded the way dimensions are, so its resolution is checked
                // here: 0.9 passes, 0.905 fails.
                if (!IsCentimetreSize(elevation))
                {
                    return Fail(out reason, "floorplan.elevation must have a resolution of 0.01 metres for an opening");
                }
                if (opening.Kind == "door" && elevation != 0)
                {
                    return Fail(out reason, "floorplan.elevation must be 0 for a door opening");
                }
            }

            string sourceBasis = null;
            JsonElement sourceValue;
            if (Present(fp, "source", out sourceValue))
            {
                string basis;
                // Only the basis comes back from TrySource. The url and note are validated but not
                // stored on the asset.
                if (!TrySource(sourceValue, out basis, out reason)) return null;
                sourceBasis = basis;
            }

            List<string> aliases = new List<string>();
            JsonElement aliasesValue;
            if (Present(fp, "aliases", out aliasesValue))
            {
                if (aliasesValue.ValueKind != JsonValueKind.Array)
                {
                    return Fail(out reason, "floorplan.aliases must be an array of up to " + MaxAliases + " strings (it is " + Kind(aliasesValue) + ")");
                }
                // The count is checked before iterating, so an oversized array is refused without
                // reading its items.
                int count = aliasesValue.GetArrayLength();
                if (count > MaxAliases)
                {
                    return Fail(out reason, "floorplan.aliases may hold at most " + MaxAliases + " entries (it has " + count + ")");
                }
                int index = 0;
                foreach (JsonElement alias in aliasesValue.EnumerateArray())
                {
                    // Aliases follow IdPattern, not NodePattern, so '.' and '-' are allowed in an
                    // alias even though they are not allowed in a device type.
                    if (alias.ValueKind != JsonValueKind.String || !IdPattern.IsMatch(alias.GetString()))
                    {
                        return Fail(out reason, "floorplan.aliases[" + index + "] must be 1 to 64 characters: letters, digits, '_', '.' or '-' (it is " + Echo(alias) + ")");
                    }
                    string text = alias.GetString();
                    // Ordinal equality with the entry's own slug.
                    if (text == slug)
                    {
                        return Fail(out reason, "floorplan.aliases[" + index + "] ('" + text + "') is the device type's own name");
                    }
                    // Ordinal List.Contains over at most 8 items. Clashes with other types are
                    // left to FindConflict in Build.
                    if (aliases.Contains(text))
                    {
                        return Fail(out reason, "floorplan.aliases[" + index + "] ('" + text + "') appears twice");
                    }
                    aliases.Add(text);
                    // index counts accepted aliases. This equals the array position because any
                    // failure returns before the increment.
                    index++;
                }
            }

            // A blank name falls back to the slug, but an over-long one rejects the descriptor,
            // unlike in DefaultAsset.
            string name = (entry.Name ?? "").Trim();
            if (name.Length == 0) name = slug;
            else if (name.Length > MaxNameLength)
            {
                return Fail(out reason, "name (the catalog name) must be at most " + MaxNameLength + " characters (it has " + name.Length + ")");
            }

            reason = "";
            // The box is dropped when model bytes exist, so exactly one of the two is set. The
            // reason is "" on success, not null.
            return new FloorplanAsset(slug, slug, name, group,
                color, glb,
                glb == null ? new FloorplanBox(width, depth, height) : null,
                elevation, aliases, false,
                sourceBasis, shape, opening);
        }

        /// <summary>The reason carried out beside a rejected asset.</summary>
        private static FloorplanAsset Fail(out string reason, string message)
        {
            // Lets a check set the reason and return the null asset in a single statement.
            reason = message;
            return null;
        }

        /// <summary>
        /// True when the property is present and holds something usable - an EXPLICIT
        /// json null reads as absent, so every reader falls through to its invalid/missing
        /// path instead of dereferencing the null value.
        /// </summary>
        private static bool Present(JsonElement owner, string name, out JsonElement value)
        {
            // An absent property and one set to null behave the same, so "color": null reports
            // "floorplan.color is missing".
            return owner.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null;
        }

        private static bool TryDimension(JsonElement fp, string field, out double value, out string reason)
        {
            value = 0;
            JsonElement element;
            if (!Present(fp, field, out element))
            {
                reason = "floorplan." + field + " is missing (a size in metres is required)";
                return false;
            }
            double raw;
            // Catches anything that is not a number, a number TryGetDouble cannot read, and NaN or
            // infinity.
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out raw) ||
                !double.IsFinite(raw))
            {
                reason = "floorplan." + field + " must be a finite JSON number (it is " + Echo(element) + ")";
                return false;
            }
            // For example, 0 and -1 fail, 50 passes and 50.01 fails.
            if (raw <= 0 || raw > MaxSizeMetres)
            {
                reason = "floorplan." + field + " must be more than 0 and at most " + MaxSizeMetres.ToString(CultureInfo.InvariantCulture) + " metres (it is " + Number(raw) + ")";
                return false;
            }
            // Binary doubles rarely multiply to an exact integer, so the test allows a tolerance.
            // 0.07 * 100 gives about 7.000000000000001, which is within 1e-6 and passes, while
            // 0.255 gives 25.5 and fails.
            double centimetres = raw * 100;
            if (Math.Abs(centimetres - Math.Round(centimetres)) > 1e-6)
            {
                reason = "floorplan." + field + " must have a resolution of 0.01 metres (it is " + Number(raw) + ")";
                return false;
            }
            // Rounding to two places removes residue that the tolerance let through: 1.2300000001
            // passes the check above and is stored as 1.23.
            double rounded = Math.Round(raw, 2, MidpointRounding.AwayFromZero);
            if (rounded <= 0)
            {
                reason = "floorplan." + field + " must be more than 0 and at most " + MaxSizeMetres.ToString(CultureInfo.InvariantCulture) + " metres (it is " + Number(raw) + ")";
                return false;
            }
            value = rounded;
            reason = "";
            return true;
        }

        private static bool TrySource(JsonElement source, out string basis, out string reason)
        {
            basis = "";
            // Only basis is required; url and note are optional but are checked when present.
            if (source.ValueKind != JsonValueKind.Object)
            {
                reason = "floorplan.source must be an object {basis, url, note} (it is " + Kind(source) + ")";
                return false;
            }
            JsonElement basisValue;
            if (!Present(source, "basis", out basisValue))
            {
                reason = "floorplan.source.basis is missing (datasheet, web or estimate)";
                return false;
            }
            if (basisValue.ValueKind != JsonValueKind.String ||
                Array.IndexOf(SourceBases, basisValue.GetString()) < 0)
            {
                reason = "floorplan.source.basis must be \"datasheet\", \"web\" or \"estimate\" (it is " + Echo(basisValue) + ")";
                return false;
            }
            JsonElement urlValue;
            if (Present(source, "url", out urlValue))
            {
                if (urlValue.ValueKind != JsonValueKind.String)
                {
                    reason = "floorplan.source.url must be an http or https address of at most " + MaxSourceUrlLength + " characters (it is " + Kind(urlValue) + ")";
                    return false;
                }
                string url = urlValue.GetString();
                // The length is checked in UTF-16 code units before any parsing.
                if (url.Length > MaxSourceUrlLength)
                {
                    reason = "floorplan.source.url must be at most " + MaxSourceUrlLength + " characters (it has " + url.Length + ")";
                    return false;
                }
                // The length limit has already been applied, so only the address form is judged
                // here.
                if (!IsHttpUrl(url))
                {
                    reason = "floorplan.source.url must be an http or https address (it is " + Echo(urlValue) + ")";
                    return false;
                }
            }
            JsonElement noteValue;
            if (Present(source, "note", out noteValue))
            {
                if (noteValue.ValueKind != JsonValueKind.String)
                {
                    reason = "floorplan.source.note must be text of at most " + MaxSourceNoteLength + " characters (it is " + Kind(noteValue) + ")";
                    return false;
                }
                // string.Length counts UTF-16 code units, so a character outside the Basic
                // Multilingual Plane counts as two.
                int noteLength = noteValue.GetString().Length;
                if (noteLength > MaxSourceNoteLength)
                {
                    reason = "floorplan.source.note must be at most " + MaxSourceNoteLength + " characters (it has " + noteLength + ")";
                    return false;
                }
            }
            basis = basisValue.GetString();
            reason = "";
            return true;
        }

        /// <summary>True for an http or https address with a host and no control or whitespace.</summary>
        private static bool IsHttpUrl(string text)
        {
            if (text.Length == 0) return false;
            // Any whitespace or control character rejects the text before Uri parsing is
            // attempted.
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c)) return false;
            }
            Uri uri;
            // The text must parse as an absolute URI with scheme http or https; other schemes and
            // relative forms fall through to false.
            if (Uri.TryCreate(text, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // The host must be non-empty.
                return uri.Host.Length > 0;
            }
            return false;
        }

        /// <summary>
        /// Validates the inline GLB: strict canonical base64 within the cap, then a usable
        /// GLB container.
        /// </summary>
        private static bool TryModel(JsonElement model, out byte[] glb, out string reason)
        {
            glb = null;
            // The floorplan.model value may itself be any JSON - an array here must read
            // as malformed (reject), never as "missing" or as a crash.
            if (model.ValueKind != JsonValueKind.Object)
            {
                reason = "floorplan.model must be an object {format, base64} (it is " + Kind(model) + ")";
                return false;
            }
            JsonElement format;
            // The format must be exactly lower-case "glb". Absence, null, another kind and another
            // value all share one message.
            if (!Present(model, "format", out format) || format.ValueKind != JsonValueKind.String ||
                !string.Equals(format.GetString(), "glb", StringComparison.Ordinal))
            {
                reason = "floorplan.model.format must be \"glb\"";
                return false;
            }
            JsonElement b64;
            if (!Present(model, "base64", out b64) || b64.ValueKind != JsonValueKind.String)
            {
                reason = "floorplan.model.base64 must be a non-empty string";
                return false;
            }
            string text = b64.GetString();
            // Empty text is refused before the cap and the alphabet checks.
            if (text.Length == 0)
            {
                reason = "floorplan.model.base64 must be a non-empty string";
                return false;
            }
            // Checked before decoding; 100000 base64 characters decode to at most 75000 bytes.
            if (text.Length > MaxModelBase64Chars)
            {
                reason = "floorplan.model.base64 has " + text.Length.ToString("N0", CultureInfo.InvariantCulture) + " characters, the limit is " + MaxModelBase64Chars.ToString("N0", CultureInfo.InvariantCulture);
                return false;
            }
            // Convert.FromBase64String skips whitespace, so this strict alphabet check runs first
            // to refuse whitespace and the URL-safe '-' and '_'.
            if (!IsStandardBase64(text))
            {
                reason = "floorplan.model.base64 is not standard base64 (A-Z a-z 0-9 + / with = padding, no whitespace, no URL-safe characters)";
                return false;
            }
            byte[] bytes;
            try
            {
                // The catch turns any decoder refusal into a rejection, like the other checks.
                bytes = Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                reason = "floorplan.model.base64 is not valid base64";
                return false;
            }
            // Canonical form: re-encoding must reproduce the exact text (no stray bits in
            // the final group).
            if (!string.Equals(Convert.ToBase64String(bytes), text, StringComparison.Ordinal))
            {
                reason = "floorplan.model.base64 is not canonical base64";
                return false;
            }
            // Inspect returns null for a usable container or a problem text, which is cut to 160
            // characters.
            string problem = FloorplanGlb.Inspect(bytes);
            if (problem != null)
            {
                reason = "floorplan.model is not a usable GLB: " + Printable(problem, 160);
                return false;
            }
            // glb is set only on full success; every failing path leaves it null.
            glb = bytes;
            reason = "";
            return true;
        }

        /// <summary>True for a strict RFC 4648 canonical (not URL-safe) base64 text.</summary>
        private static bool IsStandardBase64(string text)
        {
            // A length that is not a multiple of 4 fails before any character is read; a
            // 6-character text is refused.
            if (text.Length == 0 || text.Length % 4 != 0) return false;
            int payload = text.Length;
            // At most two trailing '=' are left out of the payload. Any other '=' falls inside the
            // payload and fails the alphabet test, so "A=BC" is refused.
            if (text[payload - 1] == '=')
            {
                payload--;
                if (text[payload - 1] == '=') payload--;
            }
            // Only the standard alphabet is allowed; the URL-safe '-' and '_' fail.
            for (int i = 0; i < payload; i++)
            {
                char c = text[i];
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                          (c >= '0' && c <= '9') || c == '+' || c == '/';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Short kind name for a diagnostic - what was actually read.</summary>
        private static string Kind(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object: return "an object";
                case JsonValueKind.Array: return "an array";
                case JsonValueKind.String: return "a string";
                case JsonValueKind.Number: return "a number";
                case JsonValueKind.True:
                case JsonValueKind.False: return "a boolean";
                case JsonValueKind.Null: return "null";
                // Covers Undefined, the kind of a default JsonElement.
                default: return "nothing";
            }
        }

        /// <summary>The offending value as a bounded, single-line snippet: "'text'" or a number.</summary>
        private static string Echo(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    // Strings are quoted and cut to 40 characters. Numbers keep their JSON
                    // spelling, so 1e2 is echoed as 1e2, not 100.
                    return "'" + Printable(element.GetString(), 40) + "'";
                case JsonValueKind.Number:
                    return Printable(element.GetRawText(), 40);
                default:
                    return Kind(element);
            }
        }

        private static string Number(double value)
        {
            // "R" gives a round-trip form, and the invariant culture means decimals always use
            // '.', so 0.255 prints as 0.255 in any locale.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>String received FROM a device or a descriptor, prepared for any diagnostic text that will travel further.</summary>
        internal static string Printable(string text, int max = 48)
        {
            // Null and empty both yield "".
            if (string.IsNullOrEmpty(text)) return "";
            // Room for max characters plus the three-dot ellipsis; this is only a starting
            // capacity.
            StringBuilder sb = new StringBuilder(Math.Min(text.Length, max + 3));
            int count = 0;
            // Counts Unicode scalar values, so a surrogate pair counts as one character and is
            // never split.
            foreach (Rune rune in text.EnumerateRunes())
            {
                // The limit is checked before appending, so a text of exactly max runes gets no
                // ellipsis. With max 3, "abc" stays "abc" and "abcd" becomes "abc...".
                if (count >= max)
                {
                    sb.Append("...");
                    break;
                }
                // Control characters and the Unicode line and paragraph separators become "?", so
                // the result stays on one line.
                sb.Append(Rune.IsControl(rune) || rune.Value == 0x2028 || rune.Value == 0x2029 ?
                    "?" : rune.ToString());
                count++;
            }
            return sb.ToString();
        }

        private static bool TryOpening(JsonElement element, out FloorplanOpening opening, out string reason)
        {
            opening = null;
            // The opening must be an object; only kind is required.
            if (element.ValueKind != JsonValueKind.Object)
            {
                reason = "floorplan.opening must be an object {kind, sizes?, operation?, panels?}";
                return false;
            }
            JsonElement kindElement;
            // An ordinal, case-sensitive match, so "Door" fails.
            if (!Present(element, "kind", out kindElement) || kindElement.ValueKind != JsonValueKind.String ||
                kindElement.GetString() is not ("door" or "window"))
            {
                reason = "floorplan.opening.kind must be \"door\" or \"window\"";
                return false;
            }
            string kind = kindElement.GetString();
            JsonElement op;
            string operation = null;
            if (Present(element, "operation", out op))
            {
                // The kind is tested before the value, so any operation on a window is refused,
                // even a valid one.
                if (kind != "door")
                {
                    reason = "floorplan.opening.operation is only valid for a door opening";
                    return false;
                }
                if (op.ValueKind != JsonValueKind.String ||
                    op.GetString() is not ("hinged" or "sliding"))
                {
                    reason = "floorplan.opening.operation must be \"hinged\" or \"sliding\"";
                    return false;
                }
                operation = op.GetString();
            }
            int? panels = null;
            JsonElement p;
            if (Present(element, "panels", out p))
            {
                // Panels requires a sliding door. Operation is read first and has no default, so
                // it must be given explicitly as "sliding".
                if (kind != "door" || operation != "sliding")
                {
                    reason = "floorplan.opening.panels is only valid for a sliding door opening";
                    return false;
                }
                double value;
                if (p.ValueKind != JsonValueKind.Number ||
                    !p.TryGetDouble(out value) || value is not (1 or 2))
                {
                    reason = "floorplan.opening.panels must be the integer 1 or 2";
                    return false;
                }
                panels = (int)value;
            }
            // Stays null when sizes is absent; an empty array gives an empty list.
            List<FloorplanOpeningSize> sizes = null;
            JsonElement open;
            if (Present(element, "sizes", out open))
            {
                // Wrong kind and too many items share one message.
                if (open.ValueKind != JsonValueKind.Array || open.GetArrayLength() > MaxOpeningSizes)
                {
                    reason = $"floorplan.opening.sizes must be an array of at most {MaxOpeningSizes} presets";
                    return false;
                }
                sizes = new List<FloorplanOpeningSize>();
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonElement entry in open.EnumerateArray())
                {
                    // sizes.Count equals the current array index, because each accepted item is
                    // added before the next is read and any failure returns.
                    string path = $"floorplan.opening.sizes[{sizes.Count}]";
                    JsonElement id;
                    if (entry.ValueKind != JsonValueKind.Object || !Present(entry, "id", out id) ||
                        id.ValueKind != JsonValueKind.String || !IdPattern.IsMatch(id.GetString()))
                    {
                        reason = path + ".id must be 1 to 64 characters: letters, digits, '_', '.' or '-'";
                        return false;
                    }
                    // Ids must be unique (ordinal) within this opening only.
                    if (!ids.Add(id.GetString()))
                    {
                        reason = path + ".id appears twice";
                        return false;
                    }
                    double width;
                    double height;
                    double sill;
                    // Width and height must be 0.1 to 50 m and sill 0 to 10 m. Short-circuit
                    // evaluation stops at the first failing field, whose reason is the one passed
                    // out.
                    if (!TryOpeningSize(entry, "width", path, 0.1, MaxSizeMetres, out width, out reason) ||
                        !TryOpeningSize(entry, "height", path, 0.1, MaxSizeMetres, out height, out reason) ||
                        !TryOpeningSize(entry, "sill", path, 0, MaxElevationMetres, out sill, out reason))
                    {
                        return false;
                    }
                    // The door rule applies to each preset too: a window preset may have a sill, a
                    // door preset may not.
                    if (kind == "door" && sill != 0)
                    {
                        reason = path + ".sill must be 0 for a door opening";
                        return false;
                    }
                    // Stored as read, since preset values are only checked for resolution and
                    // never rounded.
                    sizes.Add(new FloorplanOpeningSize(id.GetString(), width, height, sill));
                }
            }
            // Operation and panels may be null; a hinged door, for instance, has no panels.
            opening = new FloorplanOpening(kind, sizes, operation, panels);
            reason = "";
            return true;
        }

        private static bool TryOpeningSize(JsonElement owner, string field, string path,
            double min, double max, out double value, out string reason)
        {
            value = 0;
            JsonElement element;
            // Absence, wrong kind, non-finite value and out-of-range value all share one message.
            // Unlike TryDimension, the value is not rounded to two places.
            if (!Present(owner, field, out element) || element.ValueKind != JsonValueKind.Number ||
                !element.TryGetDouble(out value) || !double.IsFinite(value) ||
                value < min || value > max)
            {
                reason = $"{path}.{field} must be a finite number between {Number(min)} and {Number(max)} metres";
                return false;
            }
            if (!IsCentimetreSize(value))
            {
                reason = path + "." + field + " must have a resolution of 0.01 metres";
                return false;
            }
            reason = "";
            return true;
        }

        private static bool IsCentimetreSize(double value)
        {
            // Same 1e-6 tolerance as TryDimension: 1.2 passes and 1.205 fails.
            return Math.Abs((value * 100) - Math.Round(value * 100)) <= 1e-6;
        }
    }
}
