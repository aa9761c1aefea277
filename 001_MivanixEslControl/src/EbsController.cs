/*
 * Keeps the base station list in step with the saved settings and runs at most one ESL
 * reactivation at a time. Start subscribes to network events once, registers the local EBS50 when
 * hosted on one, then adds every station from the "Variant:IP:Port[:MAC]" config entries and marks
 * table rows without a matching entry as removed. A reactivation is started by
 * TryStartReactivation on a background thread running DoReactivate, which resends the wake-up
 * command until it is stopped. The run ends when a one-shot keep-alive timer expires, unless
 * callers keep extending it. All reactivation state is static, guarded by ReactivateLock, which is
 * also the monitor the loop waits on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Mivanix.EslControl.Languages;
using Mivanix.EslControl.Properties;

namespace Mivanix.EslControl;

public class EbsController
{
	/// <summary>
	/// Carries an empty Error after each successful pass of the reactivation loop and the failure
	/// text when a run ends badly.
	/// </summary>
	public class ReactivateEventArgs : EventArgs
	{
		public string Error { get; set; }
	}

	/// <summary>
	/// Non-null exactly while a run is active; it doubles as the "running" flag and is cleared only
	/// in DoReactivate's cleanup.
	/// </summary>
	private static Thread ReactivateThread;
	/// <summary>
	/// Guards all reactivation fields; DoReactivate also waits on it, so Monitor.PulseAll in
	/// RequestReactivationStop cuts that wait short.
	/// </summary>
	private static readonly object ReactivateLock = new object();
	/// <summary>
	/// Holds MAC Int64 values, so an ESL reporting several times is counted once; cleared at each
	/// start and kept after a run ends.
	/// </summary>
	private static readonly HashSet<ulong> ReactivatedESLs = new HashSet<ulong>();
	/// <summary>
	/// Identifies the current run, so the counting handler of an older run and status or stop calls
	/// carrying an old id are ignored.
	/// </summary>
	private static Guid reactivationId;
	private static bool stopRequested;
	/// <summary>
	/// UTC keep-alive deadline, null when none is pending; TimeOut compares against it because the
	/// timer can fire before it.
	/// </summary>
	private static DateTime? timerEnd;
	private static string ReactivateStarter;
	// the helper's table as it is now: the status tables are read again when the logging database is back
	private static DataTable BaseStationTable => TableHelper.BaseStations;
	/// <summary>
	/// End message of the last run; GetStatus returns it in place of the count whenever it is
	/// non-empty.
	/// </summary>
	private static string error = "";
	private static bool HandlersInstalled = false;
	/// <summary>
	/// Created disarmed (-1 is an infinite due time); the callback runs TimeOut on a thread-pool
	/// thread.
	/// </summary>
	private static readonly Timer ReactivateTimeoutTimer = new Timer(delegate
	{
		TimeOut();
	}, null, -1, -1);
	/// <summary>
	/// Counts fatal timeouts of the local EBS50; reset whenever any base station reports that it is
	/// connected.
	/// </summary>
	private static int _EbsFailures = 0;

	public static event EventHandler<ReactivateEventArgs> ProgressEvent;

	public static event Action ReactivationStateChanged;

	public static void Start(bool reinit)
	{
		// Start can run again, so handlers are subscribed only on the first call.
		if (!HandlersInstalled)
		{
			HandlersInstalled = true;
			EslNetworkController.BaseStationConnectionEvent += EbsController_BaseStationConnectionEvent;
			EslNetworkController.EslAssociateEvent += EbsController_EslAssociateEvent;
			EslNetworkController.BaseStationCommandEvent += EbsController_BaseStationCommandEvent;
			EslNetworkController.BaseStationTimeoutEvent += EbsController_TimeoutEvent;
		}
		if (SystemHelper.HostedOnEBS50)
		{
			// Tries the host's own IP twice, one second apart, then falls back to 0.0.0.0. The
			// port is the host port (443 if unknown) without remote connections, otherwise 1002.
			try
			{
				AddBaseStation(IPAddress.Parse(SystemHelper.GetIPAddress()), (ushort)((!Settings.Default.AllowRemoteConnections) ? (EslNetworkController.HostInformation?.Port ?? 443) : 1002), EslBaseStationVariant.EBS50, new MAC_Address(EslNetworkController.HostInformation?.MAC));
			}
			catch (Exception)
			{
				Thread.Sleep(1000);
				try
				{
					AddBaseStation(IPAddress.Parse(SystemHelper.GetIPAddress()), (ushort)((!Settings.Default.AllowRemoteConnections) ? (EslNetworkController.HostInformation?.Port ?? 443) : 1002), EslBaseStationVariant.EBS50, new MAC_Address(EslNetworkController.HostInformation?.MAC));
				}
				catch (Exception)
				{
					AddBaseStation(IPAddress.Parse("0.0.0.0"), (ushort)((!Settings.Default.AllowRemoteConnections) ? (EslNetworkController.HostInformation?.Port ?? 443) : 1002), EslBaseStationVariant.EBS50, new MAC_Address(EslNetworkController.HostInformation?.MAC));
				}
			}
		}
		ProcessBaseStationsFromConfig();
	}

	public static void ProcessBaseStationsFromConfig()
	{
		// Row indexes found while adding configured stations tell the removal pass which table
		// rows to keep.
		RemoveBaseStationsFromConfig(ReadBaseStationsFromConfig());
	}

	/// <summary>
	/// Parses each entry split on ':'; entries with fewer than three parts are skipped, and a
	/// failing entry is logged without stopping the rest.
	/// </summary>
	private static List<int> ReadBaseStationsFromConfig()
	{
		string[] entries = new string[Settings.Default.BaseStations.Count];
		Settings.Default.BaseStations.CopyTo(entries, 0);
		List<int> found = new List<int>();
		for (int i = 0; i < entries.Length; i++)
		{
			string[] parts = entries[i]?.Split(':') ?? Array.Empty<string>();
			if (parts.Length < 3)
			{
				continue;
			}
			try
			{
				// The result is ignored, so an unknown variant name leaves variant at the enum's
				// default value.
				Enum.TryParse<EslBaseStationVariant>(parts[0], out var variant);
				IPAddress ip = IPAddress.Parse(parts[1]);
				ushort port = ushort.Parse(parts[2]);
				MAC_Address mac = null;
				if (parts.Length >= 4)
				{
					string value = parts[3];
					// A MAC of 16 or more characters is cut to 12 from characters 0-5 and 10-15,
					// e.g. "0011223344556677" becomes "001122556677".
					if (parts[3].Length >= 16)
					{
						value = value.Substring(0, 6) + value.Substring(10, 6);
					}
					mac = new MAC_Address(value);
				}
				// Only one EBS50 is registered; a configured EBS50 is skipped once one exists,
				// such as the local one added by Start.
				if (variant == EslBaseStationVariant.EBS50 && EslNetworkController.BaseStations.Find((EslBaseStation obj) => obj.Variant == EslBaseStationVariant.EBS50) != null)
				{
					continue;
				}
				EslBaseStation eslBaseStation = AddBaseStation(ip, port, variant, mac);
				// Records the row's position, not its key, so the removal pass depends on the
				// table keeping its row order between the two steps.
				if (BaseStationTable != null && eslBaseStation.MAC != null && BaseStationTable.Rows.Contains(eslBaseStation.MAC.ToHex48String()))
				{
					DataRow dataRow = BaseStationTable.Rows.Find(eslBaseStation.MAC.ToHex48String());
					found.Add(BaseStationTable.Rows.IndexOf(dataRow));
				}
			}
			catch (Exception ex)
			{
				EslController.LogException("ReadBaseStationsFromConfig: " + ex.Message);
			}
		}
		return found;
	}

	/// <summary>
	/// Every table row whose index was not found is treated as gone. Matching stations are dropped,
	/// except the local EBS50 and EslConnect, and the row is marked "Removed". Errors per row are
	/// swallowed.
	/// </summary>
	private static void RemoveBaseStationsFromConfig(List<int> Found)
	{
		for (int i = 0; i < (BaseStationTable?.Rows?.Count ?? 0); i++)
		{
			if (Found.Contains(i))
			{
				continue;
			}
			try
			{
				MAC_Address mac = new MAC_Address(BaseStationTable.Rows[i]["MAC"].ToString());
				foreach (EslBaseStation baseStation in EslNetworkController.BaseStations)
				{
					if (baseStation.MAC != null && baseStation.MAC.Int64 == mac.Int64 && !EslNetworkController.IsLocalEbs50(baseStation) && !EslNetworkController.IsEslConnect(baseStation))
					{
						EslNetworkController.RemoveBaseStation(baseStation);
					}
				}
				BaseStationTableHelper.UpdateBaseStationRow(mac, null, info_changed: true, "Removed");
			}
			catch
			{
			}
		}
	}

	public static void RemoveBaseStation(IPAddress ip)
	{
		// The config entry is looked up by IP before the station is removed from the network; if
		// it is not found, the config step just returns.
		RemoveBaseStationFromConfig(EslNetworkController.FindBaseStation(ip));
		EslNetworkController.RemoveBaseStation(ip);
	}

	public static void Stop()
	{
		EslNetworkController.EslAssociateEvent -= EbsController_EslAssociateEvent;
		EslNetworkController.Stop();
	}

	/// <summary>
	/// The operation id is discarded, so callers of this wrapper can only stop a run with the
	/// id-less StopReactivate.
	/// </summary>
	public static string ReactivateStart(MAC_Address mac, string type, string from, string to, string user = null, bool requireKeepAlive = true, int keepAliveMillis = 8000)
	{
		string message;
		Guid operationId;
		TryStartReactivation(mac, type, from, to, user, out operationId, out message, requireKeepAlive, keepAliveMillis);
		return message;
	}

	/// <summary>
	/// Refuses when a run is active, the station is missing or disconnected, or a keep-alive is
	/// required with a non-positive duration. With type, from and to all empty, every ESL in range
	/// is woken.
	/// </summary>
	public static bool TryStartReactivation(MAC_Address mac, string type, string from, string to, string user, out Guid operationId, out string message, bool requireKeepAlive = true, int keepAliveMillis = 8000)
	{
		lock (ReactivateLock)
		{
			operationId = Guid.Empty;
			if (ReactivateThread != null)
			{
				message = string.Format(Strings.UserAlreadyReactivating, ReactivateStarter ?? Strings.Someone);
				return false;
			}
			EslBaseStation baseStation = EslNetworkController.FindBaseStation(mac);
			if (baseStation == null || !baseStation.Connected)
			{
				message = Strings.CantConnectToBasestation;
				return false;
			}
			if (requireKeepAlive && keepAliveMillis <= 0)
			{
				message = "Reactivation duration must be positive.";
				return false;
			}
			string note = "NOTE: This will reactivate ALL ESLs in range";
			MAC_Address rangeStart = null;
			MAC_Address rangeEnd = null;
			EslVariant eslVariant = EslVariant.UNKNOWN;
			// If any one of the three is given, the variant must be recognised and both addresses
			// must be valid; a range outside the variant's known range only adds a warning note.
			if (!string.IsNullOrEmpty(type) || !string.IsNullOrEmpty(from) || !string.IsNullOrEmpty(to))
			{
				eslVariant = (string.IsNullOrEmpty(type) ? EslVariant.UNKNOWN : new EslVariant(type));
				if (eslVariant == EslVariant.UNKNOWN)
				{
					message = "Variant not recognized. Did you spell it correctly, and is your ESL Web Server up to date?";
					return false;
				}
				rangeStart = new MAC_Address(from);
				rangeEnd = new MAC_Address(to);
				if (!rangeStart.IsValid || !rangeEnd.IsValid)
				{
					message = Strings.InvalidRange;
					return false;
				}
				note = string.Empty;
				if (!EslNetworkController.EslRangeByVariant(eslVariant, out var Start, out var End) || rangeStart.Int64 < Start.Int64 || rangeEnd.Int64 > End.Int64)
				{
					note = "NOTE: Values for range outside of known range. Your ESLs may ignore the wakeup call if the variant is incorrect.";
				}
				Settings.Default.ReactivateVariant = eslVariant.ToString();
				Settings.Default.ReactivateRangeStart = from;
				Settings.Default.ReactivateRangeEnd = to;
				SettingsManager.Save();
			}
			// Resets the shared state under the lock before launch; the new id makes handlers left
			// from earlier runs do nothing.
			Guid id = Guid.NewGuid();
			reactivationId = id;
			ReactivatedESLs.Clear();
			error = string.Empty;
			stopRequested = false;
			ReactivateStarter = user;
			// Takes the lock because the set is shared with the status methods, and counts only
			// while this run's id is current and the thread is set.
			EventHandler<EslEventArgs> countActivation = delegate(object sender, EslEventArgs args)
			{
				lock (ReactivateLock)
				{
					if (reactivationId == id && ReactivateThread != null)
					{
						ReactivatedESLs.Add(args.esl.MAC.Int64);
					}
				}
			};
			// The new thread's first lock blocks until this method releases ReactivateLock, so it
			// sees the fully set-up state.
			ReactivateThread = new Thread((ThreadStart)delegate
			{
				DoReactivate(baseStation, rangeStart, rangeEnd, eslVariant, countActivation);
			});
			// Subscribed before the thread starts so no early reply is missed; DoReactivate's
			// cleanup unsubscribes it.
			baseStation.EslReactivateEvent += countActivation;
			try
			{
				if (requireKeepAlive)
				{
					SetTimeOut(keepAliveMillis);
				}
				ReactivateThread.Start();
			}
			catch
			{
				// If arming the timer or starting the thread throws, the run is undone while still
				// under the lock, and the exception is rethrown.
				RequestReactivationStop();
				baseStation.EslReactivateEvent -= countActivation;
				ReactivateThread = null;
				throw;
			}
			operationId = id;
			// Without a range, the message shows the defaults, e.g. "range from B0000000 to
			// BFFFFFFF."
			message = $"Reactivation started on EBS {baseStation.Name}, range from {rangeStart?.ToString() ?? "B0000000"} to {rangeEnd?.ToString() ?? "BFFFFFFF"}.{((note.Length == 0) ? "" : (" " + note))}";
			return true;
		}
	}

	private static void SetTimeOut(int keepAliveMillis = 8000)
	{
		// Every caller holds ReactivateLock; this arms a one-shot timer and records the matching
		// deadline.
		if (keepAliveMillis <= 0)
		{
			throw new ArgumentOutOfRangeException("keepAliveMillis");
		}
		ReactivateTimeoutTimer.Change(keepAliveMillis, -1);
		timerEnd = DateTime.UtcNow.AddMilliseconds(keepAliveMillis);
	}

	/// <summary>
	/// If the timer fires before the deadline, it is re-armed for the rest, rounded up (12.3 ms
	/// left gives 13 ms). A cleared deadline means a stop already happened.
	/// </summary>
	private static void TimeOut()
	{
		lock (ReactivateLock)
		{
			if (!timerEnd.HasValue)
			{
				return;
			}
			double totalMilliseconds = (timerEnd.Value - DateTime.UtcNow).TotalMilliseconds;
			if (totalMilliseconds > 0.0)
			{
				ReactivateTimeoutTimer.Change((int)Math.Ceiling(totalMilliseconds), -1);
			}
			else
			{
				RequestReactivationStop();
			}
		}
	}

	/// <summary>
	/// Must run while holding ReactivateLock, since Monitor.PulseAll throws otherwise. It sets the
	/// flag, clears and disarms the timer, and wakes the waiting loop.
	/// </summary>
	private static void RequestReactivationStop()
	{
		stopRequested = true;
		timerEnd = null;
		ReactivateTimeoutTimer.Change(-1, -1);
		Monitor.PulseAll(ReactivateLock);
	}

	/// <summary>
	/// Each pass sends the start command with a 20 ms reply wait. A reply of -1 while connected is
	/// retried: replies -1, -1 log and retry after 500 ms, and a third -1 ends with a connection
	/// error. -2 or -3 ask for an upgrade message.
	/// </summary>
	private static void DoReactivate(EslBaseStation baseStation, MAC_Address rangeStart, MAC_Address rangeEnd, EslVariant variant, EventHandler<EslEventArgs> countActivation)
	{
		const int RESPONSE_MILLIS = 20;
		const int LOOP_MILLIS = 3000;
		const int MAX_CONSECUTIVE_TIMEOUTS = 3;
		string message = null;
		bool startSent = false;
		int consecutiveTimeouts = 0;
		try
		{
			while (true)
			{
				lock (ReactivateLock)
				{
					if (stopRequested)
					{
						break;
					}
				}
				if (!baseStation.Connected)
				{
					message = Strings.EBSConnectionError;
					break;
				}
				// Set before sending, so the stop command is still sent in cleanup if the send
				// throws.
				startSent = true;
				int result = ((rangeStart == null || rangeEnd == null) ? baseStation.ReactivateESLs(start: true, RESPONSE_MILLIS) : baseStation.ReactivateESLs(start: true, RESPONSE_MILLIS, rangeStart, rangeEnd, variant));
				// Checked again after the blocking send, so a stop during it skips the state
				// change and the wait.
				lock (ReactivateLock)
				{
					if (stopRequested)
					{
						break;
					}
				}
				if (result >= 0)
				{
					consecutiveTimeouts = 0;
					if (!baseStation.Reactivating)
					{
						baseStation.Reactivating = true;
						ReactivationStateChanged?.Invoke();
					}
				}
				else if (result == -1 && baseStation.Connected && ++consecutiveTimeouts < MAX_CONSECUTIVE_TIMEOUTS)
				{
					EslController.LogMessage(baseStation, $"No reactivation reply ({consecutiveTimeouts}/{MAX_CONSECUTIVE_TIMEOUTS}); retrying.");
				}
				else
				{
					message = ((result == -2 || result == -3) ? ((baseStation.Variant == EslBaseStationVariant.EBS30) ? Strings.UpgradeEBS30 : Strings.UpgradeEBS40) : Strings.EBSConnectionError);
					EslController.LogException(baseStation, $"Reactivation command failed with result {result}.");
					break;
				}
				// Waits 3000 ms after a success and 500 ms after a timeout; a stop pulses the
				// monitor and ends the wait at once.
				lock (ReactivateLock)
				{
					if (!stopRequested)
					{
						Monitor.Wait(ReactivateLock, (result == -1) ? 500 : LOOP_MILLIS);
					}
					if (stopRequested)
					{
						break;
					}
				}
				if (result >= 0)
				{
					// Progress is raised only after a successful pass has finished its full wait.
					ProgressEvent?.Invoke(null, new ReactivateEventArgs
					{
						Error = string.Empty
					});
				}
			}
		}
		catch (Exception ex)
		{
			message = Strings.EBSConnectionError;
			EslController.LogException(baseStation, "Reactivation failed: " + ex.Message);
		}
		finally
		{
			// Marks the run as stopping first, so keep-alives no longer extend it while the stop
			// command is sent.
			lock (ReactivateLock)
			{
				RequestReactivationStop();
			}
			try
			{
				if (startSent)
				{
					// The stop command is sent with no reply wait. A non-zero result sets the
					// error only if no earlier message exists.
					if (baseStation.ReactivateESLs(start: false, 0) != 0 && message == null)
					{
						message = Strings.EBSConnectionError;
					}
					if (baseStation.Variant == EslBaseStationVariant.EBS30 || baseStation.Variant == EslBaseStationVariant.EBS305 || baseStation.Variant == EslBaseStationVariant.EBS40 || baseStation.Variant == EslBaseStationVariant.EBS405)
					{
						baseStation.SendReset();
					}
				}
			}
			catch (Exception ex)
			{
				message = message ?? Strings.EBSConnectionError;
				EslController.LogException(baseStation, "Could not stop reactivation: " + ex.Message);
			}
			finally
			{
				// After this, ReactivateThread is null and a new start is allowed; the state event
				// is raised outside the lock.
				lock (ReactivateLock)
				{
					baseStation.EslReactivateEvent -= countActivation;
					baseStation.Reactivating = false;
					error = message ?? string.Empty;
					ReactivateThread = null;
				}
				ReactivationStateChanged?.Invoke();
			}
		}
		// The final event is raised only on failure, and handler exceptions are logged because
		// nothing above this thread would catch them.
		if (message == null)
		{
			return;
		}
		try
		{
			ProgressEvent?.Invoke(null, new ReactivateEventArgs
			{
				Error = message
			});
		}
		catch (Exception ex)
		{
			EslController.LogException(baseStation, "Could not report reactivation failure: " + ex.Message);
		}
	}

	public static void StopReactivate()
	{
		StopReactivate(null);
	}

	/// <summary>
	/// A null id stops any run and a different id is ignored. The join happens outside the lock
	/// because the thread's cleanup needs the lock.
	/// </summary>
	public static void StopReactivate(Guid? operationId)
	{
		Thread thread;
		lock (ReactivateLock)
		{
			thread = ReactivateThread;
			if (thread == null || (operationId.HasValue && operationId.Value != reactivationId))
			{
				return;
			}
			RequestReactivationStop();
		}
		// Skips joining when called from the reactivation thread itself, e.g. from one of its
		// event handlers, and gives up after 4 seconds.
		if (thread != Thread.CurrentThread && !thread.Join(4000))
		{
			Trace.WriteLine("Reactivation thread join timed out");
		}
	}

	public static void AddLocalEBS50ToList(ref List<EbsInfo> EbsList)
	{
		EslBaseStation eslBaseStation = EslNetworkController.BaseStations.Find((EslBaseStation obj) => EslNetworkController.IsLocalEbs50(obj));
		if (eslBaseStation != null)
		{
			EbsList.Add(new EbsInfo(eslBaseStation));
		}
	}

	/// <summary>
	/// Extends only a live run, so a late keep-alive never re-arms the timer after a stop. A
	/// non-positive value throws in SetTimeOut.
	/// </summary>
	public static void KeepAlive(int millis)
	{
		lock (ReactivateLock)
		{
			if (ReactivateThread != null && !stopRequested)
			{
				SetTimeOut(millis);
			}
		}
	}

	public static void KeepAlive()
	{
		KeepAlive(8000);
	}

	public static string GetStatusAndKeepAlive()
	{
		lock (ReactivateLock)
		{
			// Monitor locks are re-entrant, so the nested locks in KeepAlive and GetStatus do not
			// block here.
			KeepAlive();
			return GetStatus();
		}
	}

	/// <summary>
	/// Returns either the error text or the count as a string; the count of a finished run stays
	/// until the next start.
	/// </summary>
	public static string GetStatus()
	{
		lock (ReactivateLock)
		{
			if (!string.IsNullOrEmpty(error))
			{
				return error;
			}
			return ReactivatedESLs.Count.ToString();
		}
	}

	/// <summary>
	/// An unknown id gives (false, null, null). A deadline that has passed before the timer
	/// callback runs stops the run here instead of extending it by 8000 ms.
	/// </summary>
	public static (bool Running, int? Count, string Error) GetStatusAndKeepAlive(Guid operationId)
	{
		lock (ReactivateLock)
		{
			if (operationId != reactivationId)
			{
				return (Running: false, Count: null, Error: null);
			}
			if (ReactivateThread != null && !stopRequested)
			{
				DateTime? dateTime = timerEnd;
				DateTime utcNow = DateTime.UtcNow;
				if (dateTime.HasValue && dateTime.GetValueOrDefault() <= utcNow)
				{
					RequestReactivationStop();
				}
				else
				{
					SetTimeOut();
				}
			}
			// Running stays true while a stopping thread is still cleaning up.
			return (Running: ReactivateThread != null, Count: ReactivatedESLs.Count, Error: error);
		}
	}

	/// <summary>
	/// The second string is a TimeSpan, e.g. "00:00:07.5000000 remaining", and is empty when no run
	/// is active or no deadline is set.
	/// </summary>
	public static string[] GetReactivateStatus()
	{
		lock (ReactivateLock)
		{
			bool running = ReactivateThread != null && !stopRequested;
			return new string[2]
			{
				running ? $"{ReactivatedESLs.Count} units woken up (approximately)" : "not activating",
				(running && timerEnd.HasValue) ? $"{timerEnd.Value - DateTime.UtcNow} remaining" : ""
			};
		}
	}

	/// <summary>
	/// Does nothing further when the network controller returns null. The local EBS50 and
	/// EslConnect are started and shown but never written to config.
	/// </summary>
	public static EslBaseStation AddBaseStation(IPAddress ip, ushort port, EslBaseStationVariant variant, MAC_Address mac)
	{
		EslBaseStation eslBaseStation = EslNetworkController.AddBaseStation(ip, mac, port, variant, "", "");
		if (eslBaseStation != null)
		{
			eslBaseStation.Start();
			if (!EslNetworkController.IsLocalEbs50(eslBaseStation) && !EslNetworkController.IsEslConnect(eslBaseStation))
			{
				SaveBaseStationToConfig(eslBaseStation, ip, variant, mac);
			}
			UpdateBaseStationStatus(eslBaseStation, info_changed: true);
		}
		return eslBaseStation;
	}

	/// <summary>
	/// Takes the address from ip, else from the station, and saves nothing without one; a station
	/// lacking a MAC adopts the given one.
	/// </summary>
	private static void SaveBaseStationToConfig(EslBaseStation ebs, IPAddress ip, EslBaseStationVariant variant, MAC_Address mac)
	{
		string address = ip?.ToString() ?? ebs.IpAddress?.ToString();
		if (string.IsNullOrWhiteSpace(address))
		{
			return;
		}
		string entry = ebs.Variant.ToString() + ":" + address + ":" + ebs.Port;
		if (ebs.MAC == null && mac != null)
		{
			ebs.MAC = mac;
		}
		for (int i = 0; i < Settings.Default.BaseStations.Count; i++)
		{
			string savedEntry = Settings.Default.BaseStations[i];
			// Drops null entries and entries whose IP field matches; i-- keeps the index on the
			// next entry after RemoveAt.
			if (savedEntry == null || savedEntry.Contains(":" + address + ":"))
			{
				Settings.Default.BaseStations.RemoveAt(i--);
			}
			else if ((ebs.MAC?.Int64 ?? 0) != 0L && savedEntry.Contains(":" + ebs.MAC.ToLongString()))
			{
				Settings.Default.BaseStations.RemoveAt(i--);
			}
		}
		// With a known MAC, the saved entry uses the station's current IP, and an entry built from
		// a differing passed IP is removed.
		if ((ebs.MAC?.Int64 ?? 0) != 0L)
		{
			if (!ip.ToString().Equals(ebs.IpAddress?.ToString() ?? "-"))
			{
				entry = ebs.Variant.ToString() + ":" + ip.ToString() + ":" + ebs.Port + ":" + ebs.MAC.ToLongString();
				if (Settings.Default.BaseStations.Contains(entry))
				{
					Settings.Default.BaseStations.Remove(entry);
				}
			}
			entry = ebs.Variant.ToString() + ":" + ebs.IpAddress.ToString() + ":" + ebs.Port + ":" + ebs.MAC.ToLongString();
		}
		// The entry is added and the settings are saved only when it is not already present.
		if (!Settings.Default.BaseStations.Contains(entry))
		{
			Settings.Default.BaseStations.Add(entry);
			SettingsManager.Save();
		}
	}

	/// <summary>
	/// Refuses the local EBS50 and EslConnect with a log. Otherwise it unregisters, marks the row
	/// "Removed", drops the config entry and disposes; any exception is swallowed.
	/// </summary>
	public static void RemoveBaseStation(EslBaseStation ebs)
	{
		try
		{
			if (EslNetworkController.IsLocalEbs50(ebs))
			{
				EslController.LogException("Not allowed to remove own EBS50 base station");
				return;
			}
			if (EslNetworkController.IsEslConnect(ebs))
			{
				EslController.LogException("Disable EslConnect in application settings");
				return;
			}
			EslNetworkController.RemoveBaseStation(ebs);
			UpdateBaseStationStatus(ebs, info_changed: true, "Removed");
			RemoveBaseStationFromConfig(ebs);
			ebs.Dispose();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Removes only MQTT gateway variants and returns true once RemoveBaseStation is called, even
	/// if that call swallowed a failure.
	/// </summary>
	public static bool RemoveBaseStationByMac(MAC_Address mac)
	{
		if (mac == null)
		{
			return false;
		}
		try
		{
			EslBaseStation eslBaseStation = EslNetworkController.FindBaseStation(mac);
			if (eslBaseStation != null)
			{
				if (!MqttGatewayModel.IsMqttGateway(eslBaseStation.Variant))
				{
					return false;
				}
				RemoveBaseStation(eslBaseStation);
				return true;
			}
			return false;
		}
		catch
		{
			return false;
		}
	}

	public static void RemoveBaseStationFromConfig(EslBaseStation ebs)
	{
		try
		{
			if (ebs?.IpAddress == null)
			{
				return;
			}
			string address = ebs.IpAddress.ToString();
			// Tries the three-part entry first, then the same entry with the MAC's long string
			// appended.
			string entry = ebs.Variant.ToString() + ":" + address + ":" + ebs.Port;
			if (!Settings.Default.BaseStations.Contains(entry) && ebs.MAC != null)
			{
				entry = entry + ":" + ebs.MAC.ToLongString();
			}
			if (Settings.Default.BaseStations.Contains(entry))
			{
				Settings.Default.BaseStations.Remove(entry);
				SettingsManager.Save();
			}
		}
		catch
		{
		}
	}

	public static DataRow GetBaseStation(MAC_Address MAC)
	{
		// Rows.Contains and Find look up the table's primary key, the 48-bit hex MAC string; an
		// absent MAC gives null.
		if (BaseStationTable.Rows.Contains(MAC.ToHex48String()))
		{
			return BaseStationTable.Rows.Find(MAC.ToHex48String());
		}
		return null;
	}

	public static DataTable GetBaseStations()
	{
		return BaseStationTable;
	}

	private static void EbsController_BaseStationResetEvent(EbsEventArgs args)
	{
		UpdateBaseStationStatus(args.ebs, info_changed: true);
	}

	/// <summary>
	/// A connection from any station resets the local EBS50 failure counter.
	/// </summary>
	private static void EbsController_BaseStationConnectionEvent(EbsEventArgs args)
	{
		if (args.ebs.Connected)
		{
			_EbsFailures = 0;
		}
		UpdateBaseStationStatus(args.ebs, info_changed: true);
	}

	private static void EbsController_BaseStationCommandEvent(EbsEventArgs args)
	{
		EslBaseStation ebs = args.ebs;
		// For the local EBS50, info changes rerun the avahi script. For other stations, a
		// completed reply longer than 8 bytes starting with 7 or 3 re-saves the config entry.
		if (args.InfoChanged)
		{
			if (EslNetworkController.IsLocalEbs50(ebs))
			{
				SystemHelper.ExecuteBashCommand("update_avahi.sh");
			}
			else if (args.CommandCompleted && args.data != null && args.data.Length > 8 && (args.data[0] == 7 || args.data[0] == 3) && ebs.IpAddress != null)
			{
				SaveBaseStationToConfig(ebs, ebs.IpAddress, ebs.Variant, ebs.MAC);
			}
		}
		// The row is refreshed on every command; the flag passes on whether station info changed.
		UpdateBaseStationStatus(ebs, args.InfoChanged);
	}

	private static void EbsController_TimeoutEvent(EbsEventArgs args)
	{
		// Only fatal errors of the local EBS50 count. The first nine restart the M4, and the tenth
		// and every later one run the reboot script until a connection resets the counter.
		if (EslNetworkController.IsLocalEbs50(args.ebs) && args.FatalError)
		{
			if (++_EbsFailures >= 10)
			{
				EslController.LogException(args.ebs, "Base station disconnected. Rebooting...");
				SystemHelper.ExecuteBashCommand("reboot_if_m4_fails.sh");
			}
			else
			{
				EslController.LogMessage(args.ebs, "Base station disconnected. Restarting M4");
				SystemHelper.ExecuteBashCommand("restart_m4.sh");
			}
		}
	}

	private static void EbsController_EslAssociateEvent(EslBaseStation ebs, EslEventArgs args)
	{
		UpdateBaseStationStatus(ebs, info_changed: false);
	}

	public static void UpdateBaseStationStatus(EslBaseStation ebs, bool info_changed, string status = null)
	{
		// Stations without a MAC have no table row, so they are skipped.
		MAC_Address mac = ebs?.MAC;
		if (!(mac == null))
		{
			BaseStationTableHelper.UpdateBaseStationRow(mac, ebs, info_changed, status);
		}
	}
}
