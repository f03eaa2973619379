using System;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;

namespace ZallaNix
{
	/// <summary>
	/// Reading the tools' arguments: angles, points, lengths, ids, levels, list limits.
	/// </summary>
	internal static partial class ArgParse
	{
		/// <summary>Radians to degrees.</summary>
		public static double Degrees( double radians )
		{
			return radians * 180.0 / Math.PI;
		}

		/// <summary>maxResults: a positive whole number, defaultValue when absent.</summary>
		public static int ReadMaxResults( JObject args, int defaultValue )
		{
			JToken tok = args?["maxResults"];
			if( tok == null || tok.Type == JTokenType.Null )
				return defaultValue;
			if( ( tok.Type == JTokenType.Integer || tok.Type == JTokenType.Float ) && tok.Value<double>() >= 1 && tok.Value<double>() % 1 == 0 )
				return (int)Math.Min( int.MaxValue, tok.Value<double>() );
			throw new McpException( -32602, "maxResults must be a whole number of at least 1 (got '" + tok + "').",
				new JObject { ["kind"] = "BadMaxResults" } );
		}

		/// <summary>Marks a list that shows fewer rows than there are: truncated, the total, and how to narrow it.</summary>
		public static void AttachTruncation( JObject result, int total, int shown, string hint )
		{
			if( shown >= total )
				return;
			result["truncated"] = true;
			result["totalCount"] = total;
			result["truncatedNote"] = "Showing " + shown + " of " + total + " (maxResults). " + hint;
		}
	}
}
