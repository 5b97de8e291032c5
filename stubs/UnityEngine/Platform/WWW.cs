// Stand-in for the Unity engine: WWW and WWWForm, doing real HTTP (GET without data, POST with
// it, the given headers) on a background task, and file:// reads. A coroutine yielding a WWW
// resumes when it is done. Also AssetBundle/AssetBundleRequest: the engine's bundle format is
// not read here, so no bundle is loaded (WWW.assetBundle gives null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	/// <summary>A download (or upload with POST data) from a URL.</summary>
	public class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient s_Client = CreateClient();

		readonly string m_Url;
		readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
		volatile bool m_Done;
		byte[] m_Bytes = new byte[0];
		string m_Text;
		string m_Error;
		Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		long m_BytesDownloaded;
		bool m_Disposed;

		static HttpClient CreateClient()
		{
			HttpClientHandler handler = new HttpClientHandler();
			handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			handler.UseCookies = false;
			HttpClient client = new HttpClient(handler);
			client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
			return client;
		}

		public WWW(string url) : this(url, null, null)
		{
		}

		/// <summary>GET when postData is null, else POST of postData; headers go on the request.</summary>
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			m_Url = url;
			Dictionary<string, string> copy = headers != null ? new Dictionary<string, string>(headers) : new Dictionary<string, string>();
			Task.Run(() => Run(url, postData, copy));
		}

		public bool isDone
		{
			get { return m_Done; }
		}

		public override bool keepWaiting
		{
			get { return !m_Done; }
		}

		public float progress
		{
			get { return m_Done ? 1f : 0f; }
		}

		public int bytesDownloaded
		{
			get { return (int)Interlocked.Read(ref m_BytesDownloaded); }
		}

		/// <summary>Null on success; "404 Not Found" and the like for an HTTP error, or the failure.</summary>
		public string error
		{
			get { return m_Done ? m_Error : null; }
		}

		public Dictionary<string, string> responseHeaders
		{
			get { return m_Done ? m_ResponseHeaders : new Dictionary<string, string>(); }
		}

		public byte[] bytes
		{
			get
			{
				if (!m_Done)
				{
					Debug.LogError("You are trying to load data from a www stream which has not completed the download yet.");
					return new byte[0];
				}
				return m_Bytes;
			}
		}

		public string text
		{
			get
			{
				if (!m_Done)
				{
					Debug.LogError("You are trying to load data from a www stream which has not completed the download yet.");
					return "";
				}
				if (m_Text == null)
					m_Text = TextAsset.DecodeUtf8(m_Bytes);
				return m_Text;
			}
		}

		/// <summary>A texture of the downloaded image's size (PNG header read; 8x8 otherwise). Pixels are not decoded.</summary>
		public Texture2D texture
		{
			get
			{
				byte[] data = bytes;
				int w = 8, h = 8;
				if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
				{
					w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
					h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
				}
				Texture2D tex = new Texture2D(w, h);
				tex.name = Path.GetFileNameWithoutExtension(m_Url ?? "");
				return tex;
			}
		}

		public AudioClip GetAudioClip()
		{
			AudioClip clip = new AudioClip();
			clip.name = Path.GetFileNameWithoutExtension(m_Url ?? "");
			return clip;
		}

		/// <summary>The engine's bundle format is not read: logs the error Unity gives for data that is no bundle, and gives null.</summary>
		public AssetBundle assetBundle
		{
			get
			{
				if (!m_Done)
					return null;
				Debug.LogError("The AssetBundle '" + m_Url + "' can't be loaded because it is not a valid AssetBundle.");
				return null;
			}
		}

		public void Dispose()
		{
			if (m_Disposed)
				return;
			m_Disposed = true;
			m_Cancel.Cancel();
		}

		async Task Run(string url, byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				Uri uri;
				if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
				{
					m_Error = "Malformed URL";
					return;
				}
				if (uri.IsFile)
				{
					string path = uri.LocalPath;
					if (!File.Exists(path))
					{
						m_Error = "Couldn't open file " + path;
						return;
					}
					m_Bytes = File.ReadAllBytes(path);
					Interlocked.Exchange(ref m_BytesDownloaded, m_Bytes.Length);
					return;
				}
				using (HttpRequestMessage request = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, uri))
				{
					if (postData != null)
						request.Content = new ByteArrayContent(postData);
					bool contentTypeSet = false;
					foreach (KeyValuePair<string, string> kv in headers)
					{
						if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
						{
							if (request.Content != null)
							{
								request.Content.Headers.Remove("Content-Type");
								request.Content.Headers.TryAddWithoutValidation("Content-Type", kv.Value);
								contentTypeSet = true;
							}
							continue;
						}
						if (!request.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && request.Content != null)
							request.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
					}
					if (request.Content != null && !contentTypeSet)
						request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
					using (HttpResponseMessage response = await s_Client.SendAsync(request, m_Cancel.Token).ConfigureAwait(false))
					{
						Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
						responseHeaders["STATUS"] = "HTTP/" + response.Version + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
						foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers)
							responseHeaders[h.Key] = string.Join(", ", h.Value);
						if (response.Content != null)
						{
							foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers)
								responseHeaders[h.Key] = string.Join(", ", h.Value);
							m_Bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
						}
						Interlocked.Exchange(ref m_BytesDownloaded, m_Bytes.Length);
						m_ResponseHeaders = responseHeaders;
						int code = (int)response.StatusCode;
						if (code >= 400)
							m_Error = code + " " + response.ReasonPhrase;
					}
				}
			}
			catch (OperationCanceledException)
			{
				m_Error = "Request aborted";
			}
			catch (HttpRequestException e)
			{
				m_Error = "Cannot connect to destination host (" + (e.InnerException != null ? e.InnerException.Message : e.Message) + ")";
			}
			catch (Exception e)
			{
				m_Error = e.Message;
			}
			finally
			{
				m_Done = true;
			}
		}

		/// <summary>Percent-encodes a string's UTF-8 bytes for a URL (spaces as '+').</summary>
		public static string EscapeURL(string s)
		{
			if (s == null)
				return null;
			StringBuilder sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(s))
			{
				char c = (char)b;
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '*')
					sb.Append(c);
				else if (c == ' ')
					sb.Append('+');
				else
					sb.Append('%').Append(((int)b).ToString("x2"));
			}
			return sb.ToString();
		}

	}

	/// <summary>Form fields for a POST, url-encoded.</summary>
	public class WWWForm
	{
		readonly List<string> m_Names = new List<string>();
		readonly List<string> m_Values = new List<string>();

		public void AddField(string fieldName, string value)
		{
			m_Names.Add(fieldName);
			m_Values.Add(value ?? "");
		}

		public byte[] data
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < m_Names.Count; i++)
				{
					if (i > 0)
						sb.Append('&');
					sb.Append(WWW.EscapeURL(m_Names[i])).Append('=').Append(WWW.EscapeURL(m_Values[i]));
				}
				return Encoding.UTF8.GetBytes(sb.ToString());
			}
		}
	}

	/// <summary>A bundle of assets. The engine's bundle files are not read, so a bundle holds no assets.</summary>
	public class AssetBundle : Object
	{
		public Object LoadAsset(string name, Type type)
		{
			return null;
		}

		public AssetBundleRequest LoadAssetAsync<T>(string name)
		{
			return LoadAssetAsync(name, typeof(T));
		}

		public AssetBundleRequest LoadAssetAsync(string name, Type type)
		{
			AssetBundleRequest r = new AssetBundleRequest();
			Engine.CompleteNextFrame(r);
			return r;
		}

		public T[] LoadAllAssets<T>() where T : Object
		{
			return new T[0];
		}
	}

	/// <summary>An asynchronous load from an AssetBundle: a bundle holds no assets, so it finds none.</summary>
	public class AssetBundleRequest : AsyncOperation
	{
		public Object asset
		{
			get { return null; }
		}
	}
}
