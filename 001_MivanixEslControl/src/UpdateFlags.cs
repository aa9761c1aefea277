using System;
using System.ComponentModel.DataAnnotations;

namespace Mivanix.EslControl
{
	[Flags]
	public enum UpdateFlags
	{
		[Display(Name = "Unknown")]
		Unknown = -1,

		[Display(Name = "Idle")]
		Idle = 0,

		[Display(Name = "Pending")]
		Pending = (1 << 0),

		[Display(Name = "Queued")]
		Queued = (1 << 1),

		[Display(Name = "Failed")]
		Failed = (1 << 2),

		/// <summary>
		/// The display name is "Complete" while the member is Completed, so lookups by display name
		/// and by member name differ.
		/// </summary>
		[Display(Name = "Complete")]
		Completed = (1 << 3),

		[Display(Name = "Error")]
		Error = (1 << 4),

		[Display(Name = "NoRefresh")]
		NoRefresh = (1 << 5),

		[Display(Name = "Processing")]
		Processing = (1 << 6),
	}
}
