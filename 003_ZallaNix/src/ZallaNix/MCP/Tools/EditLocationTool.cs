/*
 * Reads and writes a Revit document's geographic site location and the active project location's
 * angle to true north. Row builds a JSON snapshot of the site location and north angle, with each
 * property read guarded on its own so one failing read leaves the rest in place. ExecuteAsync
 * checks the requested values up front, then on Revit's thread resolves the target document, takes
 * a before snapshot, applies only the supplied fields inside a write scope, regenerates, and
 * returns before and after snapshots.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// edit_project_location: the geographic location (Manage > Location). Weather design TEMPERATURES are the one
    /// remainder of that dialog the API cannot read or set - only the weather STATION id, which is surfaced read-only.
    /// </summary>
    internal static class EditLocationTool
    {
        /// <summary>
        /// Multiplying by Deg turns radians into degrees and dividing turns degrees back into
        /// radians, because SiteLocation and ProjectPosition hold angles in radians.
        /// </summary>
        private const double Deg = 180.0 / Math.PI;

        public static JObject Row(Document doc)
        {
            var o = new JObject();
            var sl = doc.SiteLocation;
            if (sl != null)
            {
                try { o["placeName"] = sl.PlaceName; } catch { }
                try { o["latitudeDegrees"] = Math.Round(sl.Latitude * Deg, 6); } catch { }
                try { o["longitudeDegrees"] = Math.Round(sl.Longitude * Deg, 6); } catch { }
                try { o["timeZoneHours"] = sl.TimeZone; } catch { }
                try { o["elevation"] = McpUnits.Quantity(doc, SpecTypeId.Length, sl.Elevation); } catch { }
                try { o["weatherStation"] = sl.WeatherStationName; } catch { }
                try { if (!string.IsNullOrEmpty(sl.GeoCoordinateSystemId)) o["geoCoordinateSystemId"] = sl.GeoCoordinateSystemId; } catch { }
            }
            try
            {
                var pl = doc.ActiveProjectLocation;
                o["projectLocation"] = pl.Name;
                var pp = pl.GetProjectPosition(XYZ.Zero);
                double north = Math.Round(-pp.Angle * Deg, 6) % 360.0;
                if (north < 0) north += 360.0;
                // If adding 360 lands exactly on 360, report 0 so the value stays within 0 to
                // under 360.
                o["angleToTrueNorthDegrees"] = north == 360.0 ? 0.0 : north;
            }
            catch { }
            o["note"] = "Weather design temperatures (Manage > Location > Weather) are not readable or settable through Revit's API. " +
                        "weatherStation is Revit's station id (read-only); Systems Analysis fetches that station's weather for the location.";
            return o;
        }

        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // A null args becomes an empty object, which then fails the nothing-to-change check
            // below.
            args = args ?? new JObject();
            string[] changes = { "placeName", "latitudeDegrees", "longitudeDegrees", "timeZoneHours", "angleToTrueNorthDegrees" };
            if (!changes.Any(k => args[k] != null))
                throw new McpException(McpErrorCodes.InvalidParams, "Nothing to change: pass " + string.Join(", ", changes) + ".");
            double? lat = args.Value<double?>("latitudeDegrees");
            double? lon = args.Value<double?>("longitudeDegrees");
            double? tz = args.Value<double?>("timeZoneHours");
            double? north = args.Value<double?>("angleToTrueNorthDegrees");
            // A comparison with a null nullable is false, so an argument that is absent passes
            // every range check; there is no range check on the north angle.
            if (lat < -90 || lat > 90) throw new McpException(McpErrorCodes.InvalidParams, "latitudeDegrees must be -90 to 90 (north positive).");
            if (lon < -180 || lon > 180) throw new McpException(McpErrorCodes.InvalidParams, "longitudeDegrees must be -180 to 180 (east positive).");
            if (tz < -12 || tz > 14) throw new McpException(McpErrorCodes.InvalidParams, "timeZoneHours must be -12 to 14 (UTC offset).");

            // The validation errors above are thrown synchronously by ExecuteAsync, before any
            // work is dispatched to Revit.
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                // The before snapshot is taken outside the write scope, so it shows the state
                // before any setter runs.
                var before = Row(doc);
                return McpWriteScope.Write(uiapp, doc, "Project location", () =>
                {
                    var sl = doc.SiteLocation;
                    // Degrees are converted to radians for the API, e.g. 45 / Deg ≈ 0.7854.
                    if (lat != null) sl.Latitude = lat.Value / Deg;
                    if (lon != null) sl.Longitude = lon.Value / Deg;
                    if (tz != null) sl.TimeZone = tz.Value;
                    if (args["placeName"] != null) sl.PlaceName = args.Value<string>("placeName");
                    if (north != null)
                    {
                        var pl = doc.ActiveProjectLocation;
                        var pp = pl.GetProjectPosition(XYZ.Zero);
                        // The east-west, north-south and elevation offsets at the origin are kept,
                        // and only the angle is replaced by the negated request, mirroring the
                        // sign flip in Row: north 30 stores -0.5236 rad, and Row reads that back
                        // as 30.
                        pl.SetProjectPosition(XYZ.Zero, new ProjectPosition(pp.EastWest, pp.NorthSouth, pp.Elevation, -north.Value / Deg));
                    }
                    // Regenerating before the second Row call lets the after snapshot show the new
                    // values.
                    doc.Regenerate();
                    return new JObject { ["before"] = before, ["after"] = Row(doc) };
                });
            });
        }
    }
}
