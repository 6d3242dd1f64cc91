using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace QuaveNex.Data;

/// <summary>
/// Manages SQLite database operations for QuaveNex with enhanced versioning support
/// </summary>
public sealed partial class DatabaseManager
{
	public readonly partial struct AttributionUpdate : IEquatable<AttributionUpdate>
	{
		public override bool Equals( object? obj )
		{
			// Any non-AttributionUpdate object, including null or a boxed other type, compares
			// unequal.
			return obj is AttributionUpdate other && Equals( other );
		}

		public bool Equals( AttributionUpdate other )
		{
			// Equality is field by field over all three stored values, so two updates for the same
			// event and time with different attributions are not equal.
			return EqualityComparer<long>.Default.Equals( _fileEventId, other._fileEventId )
				&& EqualityComparer<DateTime>.Default.Equals( _detectedUtc, other._detectedUtc )
				&& EqualityComparer<QuaveNex.Attribution.FileAttribution>.Default.Equals( _attribution, other._attribution );
		}

		/// <summary>
		/// Lets callers write var (id, detectedUtc, attribution) = update; the out names match the
		/// properties so named deconstruction reads naturally.
		/// </summary>
		public void Deconstruct( out long FileEventId, out DateTime DetectedUtc, out QuaveNex.Attribution.FileAttribution Attribution )
		{
			FileEventId = this.FileEventId;
			DetectedUtc = this.DetectedUtc;
			Attribution = this.Attribution;
		}
	}

	/// <summary>
	/// Being a record, two references with the same Id and LastUtc compare equal.
	/// </summary>
	public sealed record AgentSessionRef( long Id, DateTime LastUtc );

	public readonly record struct DatabaseLocation( string DatabasePath, string Note );

	public sealed record SnapshotStats( long Versions, long Copies, long StoredBytes, long OriginalBytes, int FoldersOn );
}

/// <summary>
/// Beta report for an attributed agent line in a day.
/// </summary>
public sealed record BetaReportAgent(
        string Agent,
        int Sessions,
        int SessionsLastWeek);

/// <summary>
/// Beta report for one Undo-On device folder in a day.
/// </summary>
public sealed record BetaReportFolder(
        int Number,
        bool UndoOn,
        DateTime? UndoOnSinceUtc);
