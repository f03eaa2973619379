using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools;

/// <summary>
/// Compares every engineer's fixture stand-in with the architect's fixture in the linked
/// model, and lists every architect's fixture that has no stand-in. Read-only.
///
/// The stored copy (LinkedFixtureData) on each stand-in tells which side changed since the
/// stand-in was synced.
///
///   moved, rotated  the architect stood the fixture somewhere else: op follow moves the
///                   stand-in.
///   typeChanged     he put a different type in: op follow re-types it.
///   replaced        deleted and one of the same family placed nearby instead: op adopt with
///                   replacementLinkedElementId, then follow.
///   deleted         op unlink keeps the stand-in as the engineer's.
///   standInMoved    the stand-in moved.
///   linkMissing     the link is not loaded in the project.
/// </summary>
internal static class CheckLinkedFixturesTool
{
	public static Task<JToken?> ExecuteAsync(JObject? args)
	{
		// A null request fails with InvalidParams before any work is queued, so the later args!
		// are only null-forgiving.
		if (args is null) throw new McpException(McpErrorCodes.InvalidParams, "request is required.");
		// An optional linkInstanceId narrows the whole check to one link instance; without it
		// every loaded link is checked.
		var one = args!.Value<long?>("linkInstanceId");
		var includeUnchanged = args!.Value<bool?>("includeUnchanged") ?? false;
		// The cap applies only to the standIns and unmatched arrays in the result; the counts and
		// the truncated flag still describe the full lists.
		var maxResults = ArgParse.ReadMaxResults(args, 200);

		return RevitDispatcher.RunAsync<JToken>((UIApplication uiapp) =>
		{
			var doc = DocumentTarget.Resolve(uiapp, args).Document;
			var categories = LinkedFixtureShared.ReadCategories(args!);
			// When no "nearby" is given it is 2.0. It serves as the radius both for the
			// replacement search and for the horizontal adopt-candidate search.
			var nearby = McpUnits.ReadLength(args!["nearby"], "nearby") ?? 2.0;
			var d = PipeSizingShared.Read(doc);

			var links = LinkedFixtureShared.LoadedLinks(doc);
			if (one is not null)
			{
				// The single link is keyed by its instance UniqueId, like LoadedLinks, so later
				// lookups by link.Instance.UniqueId still find it.
				var only = LinkScope.Open(doc, one);
				links = new Dictionary<string, LinkScope> { [only.Instance.UniqueId] = only };
			}
			// One walk per link.
			var linkedByLink = links.ToDictionary(kv => kv.Key, kv => LinkedFixtureShared
				.Fixtures(kv.Value.Doc, categories).ToDictionary(f => f.UniqueId));
			// Link fixtures already accounted for by a stand-in.
			var claimed = new HashSet<(string Link, string Fixture)>();
			var fixtures = LinkedFixtureShared.Fixtures(doc, categories);
			var standInsPlaced = FixtureInfo.LinkedStandIns(doc)
				.Where(s => s.Location is LocationPoint).ToList();
			var standInIds = new HashSet<long>(standInsPlaced.Select(s => DmExtensions.GetIdValue(s.Id)));
			var findingCounts = new Dictionary<string, int>();
			// One entry per link that moved or turned since its stand-ins were synced.
			var linkMoved = new Dictionary<string, (LinkPlacement Was, LinkPlacement Is)>();
			void Count(string f)
			{
				findingCounts[f] = findingCounts.TryGetValue(f, out var c) ? c + 1 : 1;
			}

			var report = new List<JObject>();
			// Stand-ins whose linked fixture is gone, looked at again below for a replacement.
			var stale = new List<(JObject Json, LinkedFixtureData Stored, string LinkKey)>();
			foreach (var s in standInsPlaced.OrderBy(f => f.Id.GetIdValue()))
			{
				var stored = LinkedFixtureShared.Read(s);
				if (stored is null) continue;
				if (one is not null && !links.ContainsKey(stored.Link?.UniqueId ?? "")) continue;
				var row = new JObject { ["standInId"] = s.Id.GetIdValue() };
				row.Merge(LinkedFixtureShared.FixtureJson(s));
				var findings = new List<string>();

				// A null result means the stored link is not among the checked links, so only
				// linkMissing is reported and no comparison is made.
				var link = LinkedFixtureShared.LinkOf(doc, stored, links);
				if (link is null)
				{
					findings.Add("linkMissing");
					row["link"] = stored.Link?.Name;
				}
				else
				{
					row["linkInstanceId"] = link.InstanceIdValue;
					// One finding for the link, not one per fixture in it.
					var now = LinkedFixtureShared.LinkPlacementOf(link);
					if (LinkedFixtureCheck.LinkMoved(stored.LinkTransform, now)
						&& linkMoved.ContainsKey(link.Instance.UniqueId) is false)
						linkMoved[link.Instance.UniqueId] = (stored.LinkTransform, now);
					// A stored id that is no longer in this link's dictionary leaves was null, the
					// gone-fixture case.
					linkedByLink[link.Instance.UniqueId].TryGetValue(stored.LinkedUniqueId ?? "", out var was);
					// Claiming the fixture here keeps it out of both the replacement search and
					// the unmatched list.
					if (was is not null) claimed.Add((link.Instance.UniqueId, was.UniqueId));
					var changed = was is null ? null : LinkedFixtureShared.Placement(was);
					findings.AddRange(LinkedFixtureCheck.Compare(stored, changed, LinkedFixtureShared.Placement(s)));

					if (was is not null)
					{
						row["linkedElementId"] = was.Id.GetIdValue();
						// The distance runs from the stored point to the current point of the link
						// fixture.
						if (findings.Contains("moved"))
							McpUnits.SetNamedLength(row, "movedDistance", stored.Linked!.Point!.DistanceTo(changed!.Point!));
						if (findings.Contains("rotated"))
						{
							// Rounded to two decimals; mirroredNow appears only when the mirror
							// state differs from the stored one.
							row["rotationChange"] =
								Math.Round(LinkedFixtureCheck.AngleDifference(stored.Linked!.Rotation, changed!.Rotation), 2);
							if (stored.Linked!.Mirrored != changed.Mirrored)
								row["mirroredNow"] = changed.Mirrored;
						}
						if (findings.Contains("typeChanged"))
						{
							row["linkedBefore"] = new JObject
							{
								["family"] = stored.Linked!.Family,
								["type"] = stored.Linked!.Type,
							};
							row["linkedNow"] = new JObject { ["family"] = changed!.Family, ["type"] = changed.Type };
							// The new type's own instruction, because the old stand-in may be wrong for it.
							var m = LinkedFixtureCheck.MappingFor(d.FixtureMappings, changed.Family, changed.Type);
							if (m?.Ignore == true)
								row["mappingNow"] = "ignore";
							else if (m?.StandIn is not null && (
									!LinkedFixtureCheck.SameName(m.StandIn.Family, s.Symbol?.FamilyName) ||
									!LinkedFixtureCheck.SameName(m.StandIn.Type, s.Symbol?.Name)))
								row["standInTypeNow"] = new JObject { ["family"] = m.StandIn.Family, ["type"] = m.StandIn.Type };
						}
					}
					else
					{
						// There is no current element, so the row shows the family and type stored
						// at sync time.
						row["linked"] = new JObject
						{
							["family"] = stored.Linked?.Family, ["type"] = stored.Linked?.Type,
						};
						// The linked fixture is gone: deleted, or replaced by one placed nearby.
						stale.Add((row, stored, link.Instance.UniqueId));
					}
				}
				// "unchanged" appears only when there is no other finding; the includeUnchanged
				// filter and the notes key on it.
				if (findings.Count == 0) findings.Add("unchanged");
				row["findings"] = new JArray(findings.Cast<object>().ToArray());
				// Connected elements are listed only for changed rows, and only when there are
				// any.
				if (findings.Count != 1 || findings[0] != "unchanged")
				{
					var joined = LinkedFixtureShared.ConnectedIds(s);
					if (joined.Count > 0) row["connectedElementIds"] = joined;
				}
				report.Add(row);
			}
			// What the link has now where a stand-in's fixture used to be.
			foreach (var row in stale)
			{
				var (json, stored, linkKey) = row;
				// Without a stored point no distance can be measured, so the row keeps its
				// original findings.
				if (stored.Linked?.Point is null) continue;
				// The replacement: the nearest unclaimed fixture of the same family in the link now.
				var replacement = linkedByLink[linkKey].Values
					.Where(f => !claimed.Contains((linkKey, f.UniqueId))
						&& LinkedFixtureCheck.SameName(f.Symbol?.FamilyName, stored.Linked.Family))
					.Select(f => (Fixture: f, Distance: LinkedFixtureShared.Placement(f).Point!.DistanceTo(stored.Linked.Point)))
					.Where(x => x.Distance <= nearby)
					.OrderBy(x => x.Distance).FirstOrDefault();
				// No unclaimed fixture of the same family within nearby exists. For example, with
				// nearby 2.0 and candidates at 2.3 and 3.1, the row stays as found. With
				// candidates at 1.5 and 0.8, the 0.8 one is chosen.
				if (replacement.Fixture is null) continue;
				claimed.Add((linkKey, replacement.Fixture.UniqueId));
				var findings = (JArray)json["findings"]!;
				// Only "deleted" is rewritten; any other findings on the row stay as they were.
				var changedFindings = findings.Select(t => (string?)t)
					.Select(f => f == "deleted" ? "replaced" : f)
					.ToList();
				json["findings"] = new JArray(changedFindings.Cast<object>().ToArray());
				json["replacementLinkedElementId"] = replacement.Fixture.Id.GetIdValue();
				json["replacement"] = LinkedFixtureShared.FixtureJson(replacement.Fixture);
				McpUnits.SetNamedLength(json, "replacementDistance", replacement.Distance);
			}
			// Counting runs after the stale pass, so findingCounts show "replaced" instead of the
			// earlier "deleted".
			foreach (var row in report)
				foreach (var f in ((JArray)row["findings"]!).Select(t => (string)t!))
					Count(f);

			// The engineer's fixtures that are no linked stand-in.
			var placed = fixtures
				.Where(f => !standInIds.Contains(f.Id.GetIdValue())).ToList();

			// Link fixtures no stand-in claims, with where their stand-in would go.
			var unmatched = new List<(JObject Json, FixturePlacement At, LinkPlacement Link, FixtureMappingRow? Mapping, FixturePlacement StandInAt)>();
			var unmappedTypes = new Dictionary<(string Family, string Type), int>();
			var ignored = 0;
			// Links are visited by instance id and fixtures by element id, which keeps the output
			// order stable. Claimed fixtures are skipped, and ignored types are only counted.
			foreach (var entry in links.OrderBy(k => k.Value.InstanceIdValue))
			{
				var link = entry.Value;
				var linkAt = LinkedFixtureShared.LinkPlacementOf(link);
				foreach (var fixture in linkedByLink[entry.Key].Values.OrderBy(f => f.Id.GetIdValue()))
				{
					if (claimed.Contains((entry.Key, fixture.UniqueId))) continue;
					var at = LinkedFixtureShared.Placement(fixture);
					var mapping = LinkedFixtureCheck.MappingFor(d.FixtureMappings, at.Family, at.Type);
					if (mapping?.Ignore == true)
					{
						ignored++;
						continue;
					}
					// The point is converted from link to host coordinates, and the rotation adds
					// the link's own rotation to the fixture's.
					var json = new JObject
					{
						["linkInstanceId"] = link.InstanceIdValue,
						["linkedElementId"] = fixture.Id.GetIdValue(),
						["family"] = at.Family,
						["type"] = at.Type,
						["level"] = at.Level,
						["point"] = McpGeom.Point(link.PointToHost(LinkedFixtureShared.X(at.Point))),
						["rotation"] = LinkedFixtureShared.Deg(at.Rotation + linkAt.Rotation),
						["mapped"] = mapping?.StandIn is not null,
					};
					if (at.Mirrored) json["mirrored"] = true;
					if (mapping?.StandIn is not null)
						json["standIn"] = new JObject { ["family"] = mapping.StandIn.Family, ["type"] = mapping.StandIn.Type };
					else
					{
						// A null family or type counts under an empty name. Each pair's tally
						// tells how many unmapped fixtures share it.
						var key = (at.Family ?? "", at.Type ?? "");
						unmappedTypes[key] = unmappedTypes.TryGetValue(key, out var c) ? c + 1 : 1;
					}
					unmatched.Add((json, at, linkAt, mapping, LinkedFixtureCheck.StandInFor(at, linkAt, mapping)));
				}
			}

			// Engineer's fixtures near where an unmatched fixture's stand-in goes: same family
			// as the mapped stand-in, within the nearby distance and four feet in height.
			var candidates = new List<(int Index, FamilyInstance StandIn, bool OtherType, double Distance)>();
			for (var index = 0; index < unmatched.Count; index++)
			{
				var u = unmatched[index];
				var target = LinkedFixtureShared.X(u.StandInAt.Point);
				foreach (var s in placed)
				{
					var otherType = false;
					if (u.Mapping?.StandIn is not null)
					{
						if (!LinkedFixtureCheck.SameName(s.Symbol?.FamilyName, u.Mapping.StandIn.Family)) continue;
						otherType = !LinkedFixtureCheck.SameName(s.Symbol?.Name, u.Mapping.StandIn.Type);
					}
					var point = ((LocationPoint)s.Location).Point;
					var distance = Math.Sqrt((point.X - target.X) * (point.X - target.X)
						+ (point.Y - target.Y) * (point.Y - target.Y));
					if (distance <= nearby && Math.Abs(point.Z - target.Z) <= 4.0)
						candidates.Add((index, s, otherType, distance));
				}
			}

			// One candidate per unmatched fixture and one fixture per candidate: exact types
			// first, then the closest.
			var candidateTaken = new HashSet<long>();
			var taken = new HashSet<int>();
			// Greedy pairing in which exact types come first and then the shortest distance. If
			// two unmatched fixtures lie 0.5 and 1.0 from the same engineer fixture, the 0.5 one
			// gets it, and the other may take its next-nearest candidate.
			foreach (var c in candidates.OrderBy(x => x.OtherType).ThenBy(x => x.Distance))
			{
				if (taken.Contains(c.Index) || candidateTaken.Contains(c.StandIn.Id.GetIdValue())) continue;
				taken.Add(c.Index);
				candidateTaken.Add(c.StandIn.Id.GetIdValue());
				var u = unmatched[c.Index];
				var row = new JObject { ["standInId"] = c.StandIn.Id.GetIdValue() };
				row.Merge(LinkedFixtureShared.FixtureJson(c.StandIn));
				McpUnits.SetNamedLength(row, "distance", c.Distance);
				// A temporary sync record is built only to get the candidate's offset and rotation
				// relative to the link fixture.
				var relative = LinkedFixtureCheck.RelativeMapping(new LinkedFixtureData
				{
					Linked = u.At,
					LinkTransform = u.Link,
					StandIn = LinkedFixtureShared.Placement(c.StandIn),
				});
				row["offset"] = McpGeom.Point(LinkedFixtureShared.X(relative.Offset));
				row["rotation"] = LinkedFixtureShared.Deg(relative.Rotation);
				if (c.OtherType) row["notMappedType"] = true;
				// u.Json is the same object held in unmatched, so the candidate shows up in the
				// unmatched output and counts.
				u.Json["adoptCandidate"] = row;
			}

			// Adopt candidates are left out. The remaining fixtures are grouped by exact family
			// and type, ordered without regard to case, and each group lists its 50 lowest ids,
			// while count stays the full size.
			var engineerRows = placed
				.Where(f => !candidateTaken.Contains(f.Id.GetIdValue()))
				.GroupBy(f => (Family: f.Symbol?.FamilyName ?? "", Type: f.Symbol?.Name ?? ""))
				.OrderBy(g => g.Key.Family, StringComparer.OrdinalIgnoreCase)
				.ThenBy(g => g.Key.Type, StringComparer.OrdinalIgnoreCase)
				.Select(g => (JToken)new JObject
				{
					["family"] = g.Key.Family,
					["type"] = g.Key.Type,
					["count"] = g.Count(),
					["elementIds"] = new JArray(g.Select(f => f.Id.GetIdValue()).OrderBy(x => x)
						.Take(50).Cast<object>().ToArray()),
				})
				.ToArray();

			// Unchanged rows are dropped unless includeUnchanged is set. standInCount still counts
			// every reported row.
			var standIns = report
				.Where(r => includeUnchanged || ((JArray)r["findings"]!)
					.Any(t => (string?)t != "unchanged"))
				.ToList();

			// fixtureCount is the number of category-matching fixtures in the link. The moved
			// fields compare the stored and current link origins and rotations.
			JToken LinkJson(LinkScope l)
			{
				var json = new JObject
				{
					["linkInstanceId"] = l.InstanceIdValue,
					["name"] = l.Instance.Name,
					["fixtureCount"] = linkedByLink[l.Instance.UniqueId].Count,
				};
				if (linkMoved.TryGetValue(l.Instance.UniqueId, out var was))
				{
					json["linkMoved"] = true;
					McpUnits.SetNamedLength(json, "linkMovedDistance", was.Was.Origin.DistanceTo(was.Is.Origin));
					json["linkRotationChange"] =
						Math.Round(LinkedFixtureCheck.AngleDifference(was.Was.Rotation, was.Is.Rotation), 2);
				}
				return json;
			}

			var result = new JObject
			{
				["links"] = new JArray(links.Values.OrderBy(l => l.InstanceIdValue)
					.Select(LinkJson)
					.ToArray()),
				["standInCount"] = report.Count,
				["findingCounts"] = JObject.FromObject(findingCounts),
				["standIns"] = new JArray(standIns.Take(maxResults).Cast<JToken>().ToArray()),
				["unmatchedCount"] = unmatched.Count,
				["unmatched"] = new JArray(unmatched.Take(maxResults).Select(u => (JToken)u.Json).ToArray()),
				["adoptCandidateCount"] = unmatched.Count(u => u.Json["adoptCandidate"] is not null),
				["ignoredCount"] = ignored,
				["unmappedTypes"] = new JArray(unmappedTypes
					.OrderBy(k => k.Key.Family, StringComparer.OrdinalIgnoreCase)
					.ThenBy(k => k.Key.Type, StringComparer.OrdinalIgnoreCase)
					.Select(k => (JToken)new JObject
						{
							["family"] = k.Key.Family,
							["type"] = k.Key.Type,
							["count"] = k.Value,
						})
					.ToArray()),
				["engineerFixtures"] = new JArray(engineerRows),
			};
			// Set when either capped list lost rows.
			if (standIns.Count > maxResults || unmatched.Count > maxResults)
				result["truncated"] = true;
			if (links.Count == 0)
				result["note"] = "The project has no loaded Revit links (list_links).";
			// Each note is added only when its condition appears in this result, so an all-clean
			// check returns an empty notes array.
			var notes = new JArray();
			if (linkMoved.Count > 0)
				notes.Add("linkMoved: the link instance itself moved or turned since the stand-ins were" +
					" synced; every stand-in of it is then out of place, though the architect's fixtures did" +
					" not move in their own model. follow moves them all.");
			if (findingCounts.Keys.Any(k => k != "unchanged"))
				notes.Add("Findings: moved / rotated / typeChanged: the architect changed the fixture" +
					" (edit_linked_fixtures op follow moves, turns and re-types the stand-in; op accept" +
					" leaves it). replaced: the fixture was deleted and one of the same family placed nearby" +
					" (op adopt with replacementLinkedElementId, then follow). deleted: the fixture is gone" +
					" (delete_elements the stand-in, or op unlink to keep it as the engineer's)." +
					" standInMoved: someone moved the stand-in. connectedElementIds: the pipes to re-route.");
			if (unmatched.Any(u => u.Json["adoptCandidate"] is not null))
				notes.Add("adoptCandidate: a stand-in with no link near where this fixture's stand-in goes," +
					" probably placed for it before these tools or copied from another stand-in (a copy" +
					" doesn't keep its original's link): edit_linked_fixtures op adopt links it without moving it.");
			if (unmappedTypes.Count > 0)
				notes.Add("unmappedTypes: architect's fixture types with no mapping row: give each a stand-in" +
					" type, or ignore true, with edit_pipe_sizing_tables op set_fixture_mappings.");
			if (unmatched.Any(u => ((JToken)u.Json).Value<bool>("mapped") && u.Json["adoptCandidate"] is null))
				notes.Add("unmatched with mapped true and no adoptCandidate: edit_linked_fixtures op" +
					" place puts the mapped stand-in on each.");
			if (engineerRows.Length != 0)
				notes.Add("engineerFixtures: fixtures here with no link and nothing to link to: the" +
					" engineer's own and point-of-connection fixtures. Not a problem.");
			result["notes"] = notes;
			return result;
		});
	}
}
