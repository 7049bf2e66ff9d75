using System;

/// <summary>
/// Source of stream data.
/// </summary>
internal abstract partial class StreamSource : IDisposable
{
	#region Constructor

	/// <summary>
	/// Initializes a new instance of the <see cref="StreamSource"/> class.
	/// </summary>
	protected StreamSource()
	{
	}

	#endregion

	#region Methods

	/// <summary>
	/// Determines whether data is pending.
	/// </summary>
	public abstract bool HasPending();

	/// <summary>
	/// Releases data up to the given position.
	/// </summary>
	/// <param name="position">The position.</param>
	public abstract void Release(long position);

	/// <summary>
	/// Advances from the given position.
	/// </summary>
	/// <param name="position">The position.</param>
	/// <param name="count">The count.</param>
	public abstract long Advance(long position, int count);

	/// <summary>
	/// Sets the position.
	/// </summary>
	/// <param name="position">The position.</param>
	public abstract void SetPosition(long position);

	/// <summary>
	/// Releases the source.
	/// </summary>
	public void Dispose()
	{
		// Disposal releases without a position, so all held data is let go; this overload is
		// declared outside this part of the class.
		Release();
	}

	/// <summary>
	/// Releases everything held.
	/// </summary>
	public void Release()
	{
		Release(long.MaxValue);
	}

	#endregion
}
