/*
 * Holds the outcome of one license activation as a read-only snapshot. The internal constructor is
 * the only place values are set: it passes all eight arguments through private setters, so code
 * outside the class can only read them. Name, type, state and both expiry values are public, while
 * the id, path and count stay internal to the assembly.
 */
using System.Diagnostics; using System.Runtime.CompilerServices;using System;
namespace Ixdalin.Licensing.Server
{
	public class ActivationInfo
	{
		/// <summary>
		/// Hiding the backing fields keeps debugger windows from showing every value twice, once as
		/// a field and once as its property.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string licenseName;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private LicenseType licType;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ActivationState actiState;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private long expiry;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private long expiryRaw;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string licenseId;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string licensePath;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private long count;

        [MethodImpl(MethodImplOptions.NoInlining)]
		internal ActivationInfo(LicenseType licType, string licenseName, ActivationState state, long expiry, long expiryRaw, string licId, string licPath, long count)
		{
			LicenseName = licenseName;
			LicType = licType;
			ActiState = state;
			Expiry = expiry;
			ExpiryRaw = expiryRaw;
			LicenseId = licId;
			LicensePath = licPath;
			Count = count;
		}

		public string LicenseName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return licenseName;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				licenseName = value;
			}
		}

		public LicenseType LicType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return licType;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				licType = value;
			}
		}

		public ActivationState ActiState
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return actiState;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				actiState = value;
			}
		}

		public long Expiry
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return expiry;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				expiry = value;
			}
		}

		public long ExpiryRaw
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return expiryRaw;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				expiryRaw = value;
			}
		}

		/// <summary>
		/// Being internal, this and the two properties below can be read only by code in the same
		/// assembly, not by callers of the public type.
		/// </summary>
		internal string LicenseId
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return licenseId;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				licenseId = value;
			}
		}

		internal string LicensePath
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return licensePath;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				licensePath = value;
			}
		}

		internal long Count
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return count;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				count = value;
			}
		}

		public enum ActivationState : int
		{
			/// <summary>
			/// Zero has no name here, so a default or zero-initialized ActivationState matches none
			/// of these members, including Unknown.
			/// </summary>
			Unknown = -1,
			KeyMissing = 1,
			KeyMismatch = 2,
			KeyMatching = 3,
			KeyExpired = 4,
		}
	}
}
