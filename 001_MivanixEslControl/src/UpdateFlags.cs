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

		// Other names the callers use. Image and firmware states are the bits above under the
		// names of the image updater (ImgUpd_*), the label status (Image*/Is*) and the firmware
		// status (Firmware*); the STATUS column of the images table stores these numbers.
		Undefined = Idle,
		None = Idle,
		ImgUpd_Pending = Pending,
		ImgUpd_Queued = Queued,
		ImgUpd_Failed = Failed,
		ImgUpd_Completed = Completed,
		ImgUpd_Error = Error,
		IsPending = Pending,
		ImageQueued = Queued,
		IsFail = Failed,
		ImageOk = Completed,
		ImageFailed = Error,
		FirmwarePending = Pending,
		FirmwareQueued = Queued,
		FirmwareFailed = Failed,
		FirmwareOk = Completed,

		// A failed transfer that is sent again after the retry back-off: pending and failed at once.
		ImgUpd_PendingRetry = Pending | Failed,
		// Queued or failed transfer of a label that went offline: counts as failed.
		ImgUpd_Aborted = Failed | (1 << 7),
		ImgUpd_Verifying = (1 << 8),
		// With Pending: the image is still to be rendered before it is sent.
		ImgUpd_Generate = (1 << 9),
		// Transfer bookkeeping, kept when an image is set back to pending.
		ImgUpd_Transaction = (1 << 10),
		ImgUpd_Final = (1 << 11),
		// Set on pages other than 0 before they are added to the label.
		NotAdded = (1 << 12),
		// Per-image marker (the image went through a transfer); removed from the summed label status.
		IsDone = (1 << 13),
		Done = (1 << 14),

		// Results of image generation (EslImageGenerator.GenerateImage), passed on as the update
		// flag of the product changed event. NO_CHANGE: nothing to report. CHANGED: a new image or
		// changed info, so the label is updated (carries Pending). UNCHANGED: no image could be
		// made. NO_CHANGE_ON_ESL: the page was processed, the label keeps its image.
		NO_CHANGE = Idle,
		CHANGED = Pending | (1 << 15),
		UNCHANGED = (1 << 16),
		NO_CHANGE_ON_ESL = (1 << 17),

		// Flag passed with the changed event after a label package was stored: the new images are sent.
		SaveFlags = CHANGED,
		// States from an earlier package or API call that still need the label to be updated.
		JsonApiFlags = Pending | Queued | Error,
	}
}
