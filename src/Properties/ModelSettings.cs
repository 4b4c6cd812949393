/*
 * Keeps the back end's user-scoped switches and the connection speed index through
 * ApplicationSettingsBase. Each property reads and writes the base indexer under a key equal to
 * its own name, and the stored object is cast back to the property's type. Default values come
 * from the DefaultSettingValue strings. Default is one shared instance, marked synchronized so
 * that reads and writes from several threads go through the base class's locking.
 */
using System.Configuration;

namespace ALDATO.Properties
{
	/// <summary>
	/// The user's settings of the back end. The loc* switches are this machine's own, the others
	/// the account's.
	/// </summary>
	public sealed class ModelSettings : ApplicationSettingsBase
	{
		/// <summary>
		/// All callers share this one instance, so a value set in one place is seen everywhere.
		/// </summary>
		public static ModelSettings Default { get; } = (ModelSettings)Synchronized(new ModelSettings());

		/// <summary>
		/// 0 (slow) to 4 (fast); -1 until the speed test has run.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("-1")]
		public int ConnectionSpeedIndex
		{
			get { return (int)this["ConnectionSpeedIndex"]; }
			set { this["ConnectionSpeedIndex"] = value; }
		}

		/// <summary>
		/// Each switch exists twice, once plain and once with the loc prefix, and each of the two
		/// keeps its own stored value; setting one leaves the other unchanged.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("True")]
		public bool UseLocalCache
		{
			get { return (bool)this["UseLocalCache"]; }
			set { this["UseLocalCache"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("True")]
		public bool locUseLocalCache
		{
			get { return (bool)this["locUseLocalCache"]; }
			set { this["locUseLocalCache"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("True")]
		public bool UseCloudCache
		{
			get { return (bool)this["UseCloudCache"]; }
			set { this["UseCloudCache"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("True")]
		public bool locUseCloudCache
		{
			get { return (bool)this["locUseCloudCache"]; }
			set { this["locUseCloudCache"] = value; }
		}

		/// <summary>
		/// Unlike the other switches, this one defaults to off, while its loc twin defaults to on.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("False")]
		public bool UseFullCache
		{
			get { return (bool)this["UseFullCache"]; }
			set { this["UseFullCache"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("True")]
		public bool locUseFullCache
		{
			get { return (bool)this["locUseFullCache"]; }
			set { this["locUseFullCache"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("True")]
		public bool AlbumModeActive
		{
			get { return (bool)this["AlbumModeActive"]; }
			set { this["AlbumModeActive"] = value; }
		}
	}
}
