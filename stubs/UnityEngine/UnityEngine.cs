// Stand-in for the Unity engine, which this machine lacks: only the members that the plug-in calls.
// Coroutines run to their end at once, as there are no frames; WWW makes real HTTP requests;
// PlayerPrefs are kept in memory and saved to one file in the working directory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; }

		/// <summary>
		/// This stub's body is empty, whereas in Unity this call keeps the object alive when a new
		/// scene loads.
		/// </summary>
		public static void DontDestroyOnLoad( Object target )
		{}
	}

	public class Component : Object
	{}

	public class Coroutine
	{}

	public class MonoBehaviour : Component
	{
		public Coroutine StartCoroutine( IEnumerator routine )
		{
			while( routine.MoveNext() )
			{
				WWW www = routine.Current as WWW;
				if( www != null )
					www.task.Wait();
				else
					Thread.Sleep( 5 ); // one frame
			}
			return new Coroutine();
		}
	}

	public class GameObject : Object
	{
		/// <summary>
		/// Creates the component through its non-public constructor and leaves it unattached to
		/// this object, unlike Unity, where AddComponent attaches it.
		/// </summary>
		public T AddComponent<T>() where T : Component
		{
			return (T)Activator.CreateInstance( typeof( T ), true );
		}
	}

	public class WWW
	{
		private static readonly HttpClient client = new HttpClient();
		internal readonly Task task;

		public string text { get; private set; }
		public string error { get; private set; }
		public bool isDone { get { return task.IsCompleted; } }

		public WWW( string url, byte[] postData, Dictionary<string, string> headers )
		{
			text = "";
			task = Task.Run( async () => {
				try
				{
					HttpRequestMessage request = new HttpRequestMessage( HttpMethod.Post, url );
					request.Content = new ByteArrayContent( postData );
					foreach( KeyValuePair<string, string> header in headers )
					{
						if( !request.Headers.TryAddWithoutValidation( header.Key, header.Value ) )
							request.Content.Headers.TryAddWithoutValidation( header.Key, header.Value );
					}
					using( HttpResponseMessage response = await client.SendAsync( request ) )
					{
						text = await response.Content.ReadAsStringAsync();
						if( !response.IsSuccessStatusCode )
							error = (int)response.StatusCode + " " + response.ReasonPhrase;
					}
				}
				catch( Exception e )
				{
					error = e.Message;
				}
			} );
		}
	}

	public static class PlayerPrefs
	{
		private const string FILE = "PlayerPrefs.json";
		private static Dictionary<string, object> values;

		private static Dictionary<string, object> Values
		{
			get
			{
				if( values == null )
				{
					values = new Dictionary<string, object>();
					if( File.Exists( FILE ) )
					{
						foreach( KeyValuePair<string, JsonElement> pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>( File.ReadAllText( FILE ) ) )
							values[pair.Key] = pair.Value.ValueKind == JsonValueKind.Number ? pair.Value.GetInt32() : pair.Value.GetString();
					}
				}
				return values;
			}
		}

		public static bool HasKey( string key ) { return Values.ContainsKey( key ); }
		public static string GetString( string key ) { object value; return Values.TryGetValue( key, out value ) && value is string ? (string)value : ""; }
		public static int GetInt( string key ) { object value; return Values.TryGetValue( key, out value ) && value is int ? (int)value : 0; }
		public static void SetString( string key, string value ) { Values[key] = value; }
		public static void SetInt( string key, int value ) { Values[key] = value; }
		public static void Save() { File.WriteAllText( FILE, JsonSerializer.Serialize( Values ) ); }
		public static void DeleteAll() { values = new Dictionary<string, object>(); }
	}

	public static class Application
	{
		/// <summary>
		/// This stub always returns false, unlike Unity, which gives true when running in the web
		/// player.
		/// </summary>
		public static bool isWebPlayer { get { return false; } }
	}

	public static class Debug
	{
		public static void Log( object message ) { Console.WriteLine( message ); }
		public static void LogWarning( object message ) { Console.WriteLine( "Warning: " + message ); }
	}
}
