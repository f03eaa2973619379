/*
 * Reads, parses and applies 3D view camera orientations as JSON. Apply takes either a named
 * direction or an object with forward and optional up and eye. It normalises forward, derives an
 * up vector perpendicular to it, and picks an eye point. It then sets the orientation and reads it
 * back through Describe, so the result reports what Revit stored.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Shared ViewOrientation3D handling for the 3D view tools: read,
    /// parse the several argument shapes an orientation can take, and apply.
    /// </summary>
    static class Orientation3D
    {
        /// <summary>The named viewing directions a 3D view can be parked at.</summary>
        static readonly Dictionary<string, XYZ> Named =
            new Dictionary<string, XYZ>(StringComparer.OrdinalIgnoreCase)
        {
            ["SE"] = new XYZ(-1, 1, -1), ["SW"] = new XYZ(1, 1, -1),
            ["NE"] = new XYZ(-1, -1, -1), ["NW"] = new XYZ(1, -1, -1),
            ["top"] = new XYZ(0, 0, -1), ["bottom"] = new XYZ(0, 0, 1),
            ["south"] = new XYZ(0, 1, 0), ["north"] = new XYZ(0, -1, 0),
            ["east"] = new XYZ(-1, 0, 0), ["west"] = new XYZ(1, 0, 0),
        };

        /// <summary>
        /// Exposes the accepted names. Lookups against them ignore case.
        /// </summary>
        public static IEnumerable<string> Names => Named.Keys;

        /// <summary>
        /// Park <paramref name="v3"/>'s camera. Returns the orientation
        /// actually now in place as Revit resolved it.
        ///
        /// Accepted shapes: a name ("SE", "top"...) from <see cref="Named"/>;
        /// or an object {forward, up?, eye?}.
        /// </summary>
        public static JObject Apply(View3D v3, JToken spec)
        {
            // The current orientation is read first, because its eye is the fallback focus and the
            // distance reference.
            ViewOrientation3D cur = v3.GetOrientation();
            XYZ forward, upReq = null;
            XYZ eyeReq = null;
            string named = null;

            // Only a string token is a name. Numbers and other plain values fall through to the
            // final error, because they are not objects either.
            var nameSpec = spec as JValue;
            if (nameSpec?.Type == JTokenType.String)
            {
                named = (string)nameSpec;
                // Matching ignores case, so "se" selects SE. Unknown names fail and list all keys.
                if (!Named.TryGetValue(named, out forward))
                    throw new McpException(-32602,
                        $"orientation '{named}' is not one of {String.Join(", ", Named.Keys)}, " +
                        $"or an object {{forward, up?, eye?}}.",
                        new JObject { ["kind"] = "InvalidOrientation" });
            }
            else if (spec is JObject o)
            {
                // forward is required, while up and eye stay null when absent.
                forward = ArgParse.ReadVector(o["forward"] as JObject, "orientation.forward",
                    required: true, zeroAllowed: false);
                upReq = ArgParse.ReadVector(o["up"] as JObject, "orientation.up",
                    required: false, zeroAllowed: false);
                eyeReq = ArgParse.ReadPoint(o["eye"] as JObject, "orientation.eye",
                    required: false, zFallback: 0, imperialInches: false);
            }
            else throw new McpException(-32602,
                "orientation is a name (NE, NW, SE, SW, top, bottom, north, south, east, west) " +
                "or {forward, up?, eye?}.",
                new JObject { ["kind"] = "InvalidOrientation" });

            // The length guard runs on both paths, with a tolerance of 1e-9.
            if (forward.GetLength() < 1e-9)
                throw new McpException(-32602,
                    "orientation.forward must be a non-zero vector.",
                    new JObject { ["kind"] = "InvalidOrientation" });
            // For example, SE (-1,1,-1) normalises to about (-0.577,0.577,-0.577).
            forward = forward.Normalize();

            XYZ up;
            if (upReq == null)
            {
                // A view looking straight up or down has no intrinsic up, so Y serves there.
                XYZ hint = Math.Abs(forward.Z) > 0.999 ? XYZ.BasisY : XYZ.BasisZ;
                // The hint's component along forward is removed. For SE with hint Z the dot is
                // -0.577, giving (-0.333,0.333,0.667), which normalises to about
                // (-0.408,0.408,0.816). For top, forward Z is -1, so hint Y gives up (0,1,0).
                up = (hint - forward * hint.DotProduct(forward)).Normalize();
            }
            else
            {
                // The requested up is projected before normalising, so an up vector (nearly)
                // parallel to forward leaves a tiny remainder and is rejected.
                up = upReq - forward * upReq.DotProduct(forward);
                if (up.GetLength() < 1e-6)
                    throw new McpException(-32602,
                        "orientation.up is parallel to forward.",
                        new JObject { ["kind"] = "InvalidOrientation" });
                up = up.Normalize();
            }

            XYZ eye;
            if (eyeReq != null)
            {
                // An explicit eye is used as given, with no distance adjustment.
                eye = eyeReq;
            }
            else
            {
                XYZ focus = null;
                // With an active section box, the focus is its centre transformed into model
                // coordinates; otherwise it is the current eye.
                if (v3.IsSectionBoxActive)
                {
                    BoundingBoxXYZ box = v3.GetSectionBox();
                    focus = box.Transform.OfPoint((box.Min + box.Max) / 2);
                }
                focus = focus ?? cur.EyePosition;
                // A perspective camera backs off from the focus by at least 10 internal units.
                // With no section box, focus equals the current eye, so the distance is 0, becomes
                // 10, and the eye moves 10 units back along forward. Orthographic views put the
                // eye at the focus.
                double dist = v3.IsPerspective
                    ? Math.Max(10, cur.EyePosition.DistanceTo(focus)) : 0;
                eye = focus - forward * dist;
            }

            // The constructor takes eye, up and forward in that order, and up is already
            // perpendicular to forward.
            v3.SetOrientation(new ViewOrientation3D(eye, up, forward));

            // The result is read back rather than echoing the inputs, so it shows what Revit
            // actually applied.
            ViewOrientation3D now = v3.GetOrientation();
            var j = Describe(now);
            // The name is echoed only when a named direction was used.
            if (named != null) j["name"] = named;
            if (v3.CropBoxActive)
                j["note"] = "The crop region turned with the camera and may no longer frame the " +
                    "model: refit it with cropToElementIds (or turn cropBoxActive off).";
            return j;
        }

        /// <summary>
        /// Serialises the eye as a point and forward and up as directions through McpGeom.
        /// </summary>
        public static JObject Describe(ViewOrientation3D o) => new JObject
        {
            ["eye"] = McpGeom.Point(o.EyePosition),
            ["forward"] = McpGeom.Direction(o.ForwardDirection),
            ["up"] = McpGeom.Direction(o.UpDirection),
        };
    }
}
