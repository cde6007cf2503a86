// Stand-in for the MiniJSON script that Unity games carry: JSON to and from Hashtable, ArrayList,
// double, string, bool and null, handed on to System.Text.Json.
using System;
using System.Collections;
using System.Text.Json;

public class MiniJSON
{
	/// <summary>
	/// Text that is not JSON, the empty string included, gives null.
	/// </summary>
	public static object JsonDecode( string json )
	{
		try
		{
			using( JsonDocument document = JsonDocument.Parse( json ) )
				return ToObject( document.RootElement );
		}
		catch( Exception )
		{
			return null;
		}
	}

	public static string JsonEncode( object json )
	{
		return JsonSerializer.Serialize( json );
	}

	private static object ToObject( JsonElement element )
	{
		switch( element.ValueKind )
		{
			case JsonValueKind.Object:
				Hashtable table = new Hashtable();
				foreach( JsonProperty property in element.EnumerateObject() )
					table[property.Name] = ToObject( property.Value );
				return table;
			case JsonValueKind.Array:
				ArrayList list = new ArrayList();
				foreach( JsonElement item in element.EnumerateArray() )
					list.Add( ToObject( item ) );
				return list;
			case JsonValueKind.Number: return element.GetDouble();
			case JsonValueKind.String: return element.GetString();
			case JsonValueKind.True: return true;
			case JsonValueKind.False: return false;
			default: return null;
		}
	}
}
