/*
 * Records the outcome of a session command, which fails either through a nonzero server response
 * error or through a local session flag. Each constructor fills one of these two sources, and
 * ToString formats the result for logging.
 */
using System;
using EVVONEX.Server;

namespace EVVONEX.Session
{
	/// <summary>
	/// Represents Session Command error info;
	/// </summary>
	public sealed class Error
	{
		public bool IsError { get { return ResponseError != 0 || SessionError; } }
		
		public Response.ErrorType ResponseError;
		public bool SessionError;
		public string Message;
		public string Method;
		public Exception Exception;

		public Error() { }

		public Error( string msg_, string method_ = null, Exception exception_ = null )
		{
			SessionError = true;
			Message = msg_;
			Method = method_;
			Exception = exception_;
		}
		/// <summary>
		/// SessionError stays false here, so IsError depends only on the response's error value.
		/// </summary>
		public Error( Response res_, string method_ = null, Exception exception_ = null )
		{
			if ( res_ == null )
				throw new ArgumentNullException( "res_" );

			ResponseError = res_.Error;
			Message = res_.ErrorMessage;
			Method = method_;
			Exception = exception_;
		}

		public void SetSessionError( string msg_ )
		{
			SessionError = true;
			Message = msg_;
		}

		public override string ToString()
		{
			// For example, a session error for method "Login" with message "timeout" gives "Error
			// (Session)  Login: timeout", with two spaces before the method name.
			return IsError
				? string.Format( "Error ({0}){1}: {2}", SessionError ? "Session" : ResponseError.ToString(), Method != null ? "  " + Method : string.Empty, Message )
				: "Success " + ( Method ?? string.Empty );
		}

		/// <summary>
		/// Converts <see cref="Error"/> to string.
		/// </summary>
		public static implicit operator string( Error error_ )
		{
			// Converting a null Error throws a NullReferenceException.
			return error_.ToString();
		}
	}
}
