/*
 * Wraps one HTTP request made through Unity's WWW class. The request is built with chained calls
 * that add form fields, a JSON body or headers, and is then run as a coroutine. A form and a JSON
 * body are exclusive: whichever is set first makes the other throw. Start polls each frame and
 * stops on completion, Abort or MarkAsTimedOut, then reports to the callback unless the request
 * was aborted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EVVONEX.Server
{
	public sealed class Request
	{
		public enum State
		{
			Pending = 0,
			Started,
			Completed,
			TimedOut,
			Aborted,
		}

		private Dictionary<string, string> _headers;
		private WWWForm _form;
		private byte[] _body;
		private string _url;

		/// <summary>
		/// When this is positive, Start waits this long before sending.
		/// </summary>
		public TimeSpan Delay;

		public Request( string url_, RequestCategory category )
		{
			_url = url_;
			CurrentState = State.Pending;
			Category = category;
		}

		public State CurrentState { get; private set; }
		public bool TimedOut { get { return CurrentState == State.TimedOut; } }
		public bool Running { get { return CurrentState == State.Started; } }
		public string URL { get { return _url; } }
		public RequestCategory Category { get; private set; }

		public override string ToString()
		{
			return string.Format( "{0}: {1}", CurrentState, URL );
		}

		/// <summary>
		/// Empty keys or values are dropped without an error, and the form is created when the
		/// first field is accepted.
		/// </summary>
		public Request AddField( string key_, string value_ )
		{
			if( _body != null )
				throw new InvalidOperationException( "Cannot AddField to form when body is set." );

			if( string.IsNullOrEmpty( value_ ) || string.IsNullOrEmpty( key_ ) )
				return this;

			_form = _form ?? new WWWForm();
			_form.AddField( key_, value_ );
			return this;
		}

		public Request AddFields( string key, params string[] values )
		{
			if( _body != null )
				throw new InvalidOperationException( "Cannot AddField to form when body is set." );

			foreach( string value in values )
			{
				AddField( key, value );
			}
			return this;
		}

		public Request AddFields( string key, IEnumerable<string> values )
		{
			if( _body != null )
				throw new InvalidOperationException( "Cannot AddField to form when body is set." );

			foreach( string value in values )
			{
				AddField( key, value );
			}
			return this;
		}

		public Request SetJsonBody( object body_ )
		{
			if( _form != null )
				throw new InvalidOperationException( "Cannot SetJsonBody while using form fields." );

			AddHeader( "Content-Type", "application/json" );
			string json = MiniJSON.Json.Serialize( body_, false, 0 );
			_body = System.Text.Encoding.UTF8.GetBytes( json );
			return this;
		}

		/// <summary>
		/// A repeated key replaces its earlier value.
		/// </summary>
		public Request AddHeader( string key, string value )
		{
			_headers = _headers ?? new Dictionary<string, string>();
			_headers[ key ] = value;
			return this;
		}

		/// <summary>
		/// Because this is an iterator, none of its code, including the already-running check, runs
		/// until the coroutine is first advanced.
		/// </summary>
		public IEnumerator Start( Action<Response> callback_ )
		{
			if( Running )
				throw new InvalidOperationException( string.Format( "Request ({0}) is already running.", _url ) );

			CurrentState = State.Started;

			if( Delay > TimeSpan.Zero )
				yield return new WaitForSeconds( (float)Delay.TotalSeconds );

			// AddHeader overwrites the old value, so starting again doesn't add this header twice.
			if( Application.platform != RuntimePlatform.Android )
				AddHeader( "Accept-Encoding", "gzip" );

			WWW www;
			if( _body != null )
				www = new WWW( _url, _body, _headers );
			else if( _form != null )
				www = new WWW( _url, _form.data, _headers );
			else
				www = new WWW( _url, null, _headers );

			while( true )
			{
				// Abort and MarkAsTimedOut only change the state; the loop sees the change on the
				// next frame and stops waiting.
				if( CurrentState == State.Aborted || CurrentState == State.TimedOut )
				{
					Console.WriteLine( "About to Dispose.  " + _url );
					break;
				}

				if( www.isDone )
				{
					CurrentState = State.Completed;
					break;
				}

				yield return null;
			}

			if( callback_ != null && CurrentState != State.Aborted )
			{
				Response response;
				// A timeout produces a response with no text or headers and a fixed error message.
				if( CurrentState == State.TimedOut )
					response = new Response( this, null, null, "Cannot connect to host. Request timed out." );
				else if( string.IsNullOrEmpty( www.error ) )
					response = new Response( this, www.text, www.responseHeaders, null );
				else
					response = new Response( this, null, www.responseHeaders, www.error );

				callback_( response );
			}

			www.Dispose();
		}

		public void Abort()
		{
			// A completed request keeps its state, so a late Abort or timeout can't cancel a
			// result already reported.
			if( CurrentState != State.Completed )
				CurrentState = State.Aborted;
		}

		public void MarkAsTimedOut()
		{
			if( CurrentState != State.Completed )
			{
				CurrentState = State.TimedOut;
				BFDebug.LogDeviceOutput( "{0}", this );
			}
		}
	}
}
