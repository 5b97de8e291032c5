/*
 * Wraps the outcome of one server request. The constructor sorts the raw transport result into an
 * ErrorType, lower-cases header names, and for successful replies parses the body with MiniJSON.
 * Callers then check the result with the VerifyNoError and VerifyJsonObject methods and read
 * fields through TryGetObject or TryGetValue, which report failures as Error objects through
 * optional callbacks. RequestManager reads Error, ErrorResponseCode and Request.TimedOut to decide
 * whether to retry a request or hand it to its callback.
 */
using EVVONEX.Session;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace EVVONEX.Server
{
	public sealed class Response
	{
		/// <summary>
		/// Compared case-insensitively with the start of the transport error text to detect
		/// timeouts.
		/// </summary>
		public const string cTimedOutMessage = "Cannot connect to host. Request timed out.";

		public ErrorType Error;
		public string ErrorMessage;
		public int ErrorResponseCode;
		public string Text;
		public object Data;
		public Dictionary<string, object> JSONObject;
		/// <summary>
		/// Shared by all responses; -1 means unset, and ToString leaves it out in that case.
		/// </summary>
		public static long BFID = -1;
		public Request Request;

		public Dictionary<string, string> ResponseHeaders { get; private set; }

		/// <summary>
		/// Missing headers mean nothing came back, so they count as Connection whatever the error
		/// text says. With headers and no error text the result is None, or Cancelled if the
		/// request was marked timed out. Error text is matched in order: the timeout prefix, then
		/// host and resolving phrases for Connection, and otherwise Transport.
		/// </summary>
		public Response(Request req, string responseText, Dictionary<string, string> responseHeaders, string error)
		{
			this.ErrorMessage = error;
			this.Request = req;
			Text = responseText;

			if (responseHeaders == null || responseHeaders.Count == 0)
			{
				Error = ErrorType.Connection;
			}
			else if (string.IsNullOrEmpty(error))
			{
				if (req.TimedOut)
				{
					Error = ErrorType.Cancelled;
				}
			}
			else
			{
				//Extremely basic check for the error, don't want to crash due to a SchemaURLNotSupportedByCLi exception
				error = error.ToLower();
				// Only the local copy was lower-cased; ErrorMessage keeps the original text for
				// the status-code parse below.
				if (error.StartsWith(cTimedOutMessage, StringComparison.OrdinalIgnoreCase))
				{
					//return a timeout
					Error = ErrorType.TimedOut;
				}
				else if (error.Contains("resolve host") || error.Contains("connect to host") || error.Contains("hostname") || error.Contains("offline") || error.Contains("resolving"))
				{
					Error = ErrorType.Connection;
				}
				else
				{
					Error = ErrorType.Transport;
				}
			}

			ResponseHeaders = new Dictionary<string, string>();
			if (responseHeaders != null)
			{
				foreach (var headerKvp in responseHeaders)
				{
					// Keys are lower-cased so GetResponseHeader can match them case-insensitively;
					// keys that differ only in case keep the last value.
					ResponseHeaders[headerKvp.Key.ToLower()] = headerKvp.Value;
				}
			}

			try
			{
				if (IsError)
				{
					// Takes a 3xx, 4xx or 5xx code from the start of the message; for example,
					// "503 Service Unavailable" gives 503, and other messages leave
					// ErrorResponseCode at 0. A null message throws here, and the catch keeps the
					// classification already made.
					var match = Regex.Match(ErrorMessage, "^([345][0-9][0-9])");
					if (match.Success)
					{
						int.TryParse(match.Captures[0].Value, out ErrorResponseCode);
					}
				}
				else if (!string.IsNullOrEmpty(Text))
				{
					// A successful reply whose top-level JSON object has an error key becomes a
					// Server error, or SharedState when the value equals the string
					// SharedStateError. A body that is not a JSON object leaves JSONObject null
					// but keeps Data.
					Data = MiniJSON.Json.Deserialize(Text);
					JSONObject = Data as Dictionary<string, object>;
					if (JSONObject != null)
					{
						if (JSONObject.ContainsKey("error"))
						{
							if (object.Equals(JSONObject["error"], "SharedStateError"))
							{
								ErrorMessage = JSONObject["error"].ToString();
								Error = ErrorType.SharedState;
							}
							else
							{
								ErrorMessage = JSONObject["error"].ToString();
								Error = ErrorType.Server;
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		public enum ErrorType
		{
			None,
			Connection,
			Cancelled,
			TimedOut,
			Transport,
			Server,
			SharedState
		}

		public bool IsError { get { return Error != ErrorType.None; } }

		public override string ToString()
		{
			if (IsError)
			{
				string bfidStr = string.Empty;
				if (BFID != -1)
					bfidStr = string.Format("BFID={0} ", BFID);

				if (this.Request != null)
				{
					return string.Format("[Response]: '{0}'  {1}{2} Error: {3}", Request.URL, bfidStr, Error, ErrorMessage);
				}
				else
				{
					return string.Format("[Response]: {0}{1} Error: {2}", bfidStr, Error, ErrorMessage);
				}
			}
			else
			{
				return string.Format("[Response]: {0}", Text);
			}
		}            
	   
		/// <summary>
		/// False for a null or empty object.
		/// </summary>
		public bool HasJsonObjectData { get { return JSONObject != null && JSONObject.Count != 0; } }

		public string GetResponseHeader(string key, string default_ = null)
		{
			string value;
			// The key is lower-cased to match the stored header names.
			if (!ResponseHeaders.TryGetValue(key.ToLower(), out value))
				value = default_;

			return value;
		}

		/// <summary>
		/// Returns true when there is no error; otherwise it builds an Error from this response and
		/// passes it to onError if one is given.
		/// </summary>
		public bool VerifyNoError(string methodName, Action<Error> onError = null)
		{
			if (!IsError)
				return true;

			var error = new Error(this, methodName, null);
			if (onError != null)
				onError(error);
			return false;            
		}

		/// <summary>
		/// Same check, with the Error turned into text through its explicit string conversion.
		/// </summary>
		public bool VerifyNoError(string methodName, Action<string> onError)
		{
			if (!IsError)
				return true;

			var error = new Error(this, methodName, null);
			if (onError != null)
				onError((string)error);
			return false;
		}

		/// <summary>
		/// Checks that the body parsed to a JSON object; an empty object passes here but fails
		/// VerifyJsonObjectData.
		/// </summary>
		public bool VerifyJsonObject(string methodName, Action<Error> onError = null)
		{
			if (JSONObject != null)
				return true;

			var error = new Error("response not valid JSON object.", methodName, null);
			if (onError != null)
				onError(error);
			return false;
		}

		public bool VerifyJsonObject(string methodName, Action<string> onError)
		{
			if (JSONObject != null)
				return true;

			var error = new Error("response not valid JSON object.", methodName, null);
			if (onError != null)
				onError((string)error);
			return false;
		}

		public bool VerifyJsonObjectData(string methodName, Action<Error> onError = null)
		{
			if (HasJsonObjectData)
				return true;

			var error = new Error("response has no JSON object data.", methodName, null);
			if (onError != null)
				onError(error);
			return false;
		}

		public bool VerifyJsonObjectData(string methodName, Action<string> onError)
		{
			if (HasJsonObjectData)
				return true;

			var error = new Error("response has no JSON object data.", methodName, null);
			if (onError != null)
				onError((string)error);
			return false;
		}
		#region TryGetObject and TryGetValue

		/// <summary>
		/// Returns an error message to be used if something didn't exist in a Json/response
		/// </summary>
		private static string BuildTryGetErrorMessage<T>(object item, string objName, string objDesc)
		{
			// A null item means the key was absent or held JSON null; otherwise the message names
			// the expected and actual types.
			if (item != null)
			{
				return string.Format("response {0} ('{1}') is not a {2} it is {3}", objDesc, objName, typeof(T), item.GetType());
			}

			return string.Format("response missing {0} ('{1}')", objDesc, objName);
		}

		/// <summary>
		/// Gets a reference object of the specified key from the response Json.
		/// </summary>
		/// <param name="obj">Receives the object found under the key.</param>
		/// <param name="objName">The desired key name.</param>
		/// <param name="objDesc">The description.</param>
		public bool TryGetObject<T>(string methodName, Action<Error> onError, ref T obj, string objName, string objDesc, bool logAsError = true) where T : class
		{
			// Returns false without calling onError when there is no JSON object. Otherwise a
			// missing key, or a value of another type, is reported with the built message. On a
			// type mismatch the as cast sets obj to null; a missing key leaves obj unchanged.
			if (JSONObject == null)
				return false;

			object objData;
			if (!JSONObject.TryGetValue(objName, out objData) || !((obj = objData as T) != null))
			{
				string message = BuildTryGetErrorMessage<T>(objData, objName, objDesc);
				var error = new Error(message, methodName, null);
				if (onError != null)
					onError(error);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gets a value type from the response Json.
		/// </summary>
		/// <param name="obj">Receives the value upon success, left unchanged upon failure.</param>
		/// <param name="objName">The desired key string.</param>
		/// <param name="objDesc">The description.</param>
		public bool TryGetValue<T>(string methodName, Action<Error> onError, ref T obj, string objName, string objDesc, bool logAsError = true) where T : struct
		{
			if (JSONObject == null)
				return false;

			object objData;
			// Matches by exact boxed type, so T must be the type the parser produced; a boxed long
			// does not match int. obj is written only on success.
			if (!JSONObject.TryGetValue(objName, out objData) || !(objData is T))
			{
				string message = BuildTryGetErrorMessage<T>(objData, objName, objDesc);
				var error = new Error(message, methodName, null);
				if (onError != null)
					onError(error);
				return false;
			}

			obj = (T)objData;
			return true;
		}

		/// <summary>
		/// Optionally gets a value type from the response Json, without any error checking
		/// </summary>
		/// <param name="obj">default object value if no parameter (obj can also be left unchanged).</param>
		/// <param name="objName">The desired key string.</param>
		public bool TryGetValueOpt<T>(ref T obj, string objName) where T : struct
		{
			object objData = null;
			// Silent variant: no error is built, and obj keeps its prior value as the default when
			// the key is absent or holds another type.
			if (JSONObject != null && JSONObject.TryGetValue(objName, out objData) && (objData is T))
			{
				obj = (T)objData;
				return true;
			}
			return false;
		}
		#endregion

    }
}
