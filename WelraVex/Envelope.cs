/*
 * Wraps an operation's outcome as a success flag, an error message and a nullable cancellation
 * marker, with a result value in the generic form. The two records convert into each other: With
 * attaches a result to a plain envelope, and WithoutContents drops the result while keeping the
 * flag, error and cancellation.
 */
using Nito.AsyncEx.Synchronous;
using System;
using WelraVex.Extensions;

namespace WelraVex
{
	/// <summary>
	/// An object that encapsulates the returned result of a non-void Exception function
	/// </summary>
	internal record Envelope<T>(bool IsSuccessful, string Error, T Result, bool? IsCancellation = false)
	{
		/// <summary>
		/// Copies status from a plain envelope and attaches the given result, which is default when
		/// omitted.
		/// </summary>
		public Envelope(Envelope e, T result = default) : this(e.IsSuccessful, e.Error, result, e.IsCancellation)
		{
		}

		public Envelope WithoutContents()
		{
			return new Envelope(this.IsSuccessful, this.Error, this.IsCancellation);
		}

		public static Envelope<T> Success(T result)
		{
			return new Envelope<T>(true, null, result);
		}

		public static Envelope<T> Failure(string error, bool isCancellation = false)
		{
			return new Envelope<T>(false, error, default, isCancellation);
		}

		public static Envelope<T> Failure(Exception ex)
		{
			// Reports the innermost exception's message instead of the outer one's.
			return new Envelope<T>(false, ex.GetInnermostException().Message, default, ex.IsCancellation());
		}
	}

	/// <summary>
	/// An object that encapsulates the returned result of a void Exception function
	/// </summary>
	internal record Envelope(bool IsSuccessful, string Error = null, bool? IsCancellation = false)
	{
		public Envelope<T> With<T>(T result)
		{
			return new Envelope<T>(this, result);
		}

		public static Envelope Success()
		{
			return new Envelope(true);
		}

		public static Envelope Failure(string error, bool isCancellation = false)
		{
			return new Envelope(false, error, isCancellation);
		}

		public static Envelope Failure(Exception ex)
		{
			// Uses the exception's own message, not the innermost one as the generic Failure does.
			return new Envelope(false, ex.Message, ex.IsCancellation());
		}
	}
}
