using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP;

namespace ZallaNix
{
	internal static partial class ArgParse
	{
		/// <summary>A required, non-empty array of element ids (whole numbers, or text holding one), in the order given.</summary>
		public static List<long> RequireElementIds( JObject args, string key )
		{
			if( !( args?[key] is JArray arr ) || arr.Count == 0 )
				throw new McpException( -32602, key + " is required: a non-empty array of element ids.",
					new JObject { ["kind"] = "MissingIds" } );
			var ids = new List<long>();
			foreach( JToken tok in arr )
			{
				if( tok.Type == JTokenType.Integer || ( tok.Type == JTokenType.String && long.TryParse( (string)tok, out _ ) ) )
					ids.Add( tok.Type == JTokenType.Integer ? tok.Value<long>() : long.Parse( (string)tok ) );
				else
					throw new McpException( -32602, key + ": '" + tok + "' is not an element id.",
						new JObject { ["kind"] = "BadId" } );
			}
			return ids;
		}
	}
}
