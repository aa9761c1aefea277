/*
 * Keeps a register of labels keyed by the 64-bit MAC value, plus a live view of it, FilteredList,
 * that is filtered and sorted and that a display reads by row index. Network and product events
 * feed Update, which creates or refreshes a register entry and then inserts or refreshes that
 * label's row in the view, raising row and count events for listeners. LiveFilter stores the
 * view's status filter, search text, column and match type, then rebuilds the view through
 * ReloadFilteredList, which re-applies the last Sort. Filter answers one-off queries from a
 * snapshot instead, with results cached until a 5-second timer drops them. _List has its own lock;
 * view code locks FilteredList, then FilteredListIndexes, and may then take the _List lock, never
 * the reverse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Timers;
using SkiaSharp;

namespace Mivanix.EslControl
{
    public class EslList
    {
        /// <summary>
        /// Register of every known label keyed by MAC_Address.Int64. Every read and write locks on
        /// this dictionary itself, and only the methods of this class change it.
        /// </summary>
        private Dictionary<UInt64, EslImageInfo> _List = new Dictionary<UInt64, EslImageInfo>();

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while events keep adding
        /// labels; changes to the copy do not reach the register.
        /// </summary>
        public Dictionary<UInt64, EslImageInfo> List
        {
            get
            {
                lock (_List)
                    return new Dictionary<UInt64, EslImageInfo>(_List);
            }
        }

        /// <summary>
        /// Assigning a fresh dictionary drops every cached query result at once, so Filter
        /// recomputes on its next call.
        /// </summary>
        private void OnResetFilteredListsCacheEvent(object source, ElapsedEventArgs e)
        {
            CachedFilteredLists = new ConcurrentDictionary<(StatusFilter, string, ESL_COLUMNS?, MatchType), List<EslImageInfo>>();
        }

        /// <summary>
        /// Reads the register size without taking its lock.
        /// </summary>
        public int Count => _List.Count;

        // list of all Filtered ESL's
        public List<EslImageInfo> FilteredList = new List<EslImageInfo>();
        /// <summary>
        /// Maps each MAC64 in the view to its position in FilteredList. Insert_Replace and the sort
        /// methods keep the two in step, and UpdateFilteredList treats presence here as meaning the
        /// label is already shown.
        /// </summary>
        private Dictionary<UInt64, int> FilteredListIndexes = new Dictionary<UInt64, int>();
        /// <summary>
        /// Live view search criteria, set together by LiveFilter and applied by UpdateFilteredList
        /// to every label that arrives or changes.
        /// </summary>
        public string _SearchString { get; set; } = "";
        public ESL_COLUMNS? _SearchColumn { get; set; }
        public MatchType _MatchType { get; set; }
        /// <summary>
        /// Status filter of the live view; RemoveCompletely reuses it when it rebuilds the view.
        /// </summary>
        private StatusFilter _Filter = StatusFilter.ANY;
        /// <summary>
        /// Last sort requested, which ReloadFilteredList re-applies after every rebuild; it starts
        /// as MAC ascending.
        /// </summary>
        private ESL_COLUMNS gSortColumn = ESL_COLUMNS.MAC;
        private SortOrder gSortOrder = SortOrder.Ascending;
        /// <summary>
        /// Results of Filter, keyed by its four arguments.
        /// </summary>
        private ConcurrentDictionary<(StatusFilter, string, ESL_COLUMNS?, MatchType), List<EslImageInfo>> CachedFilteredLists { get; set; } = new ConcurrentDictionary<(StatusFilter, string, ESL_COLUMNS?, MatchType), List<EslImageInfo>>();
        private System.Timers.Timer resetFilteredListsCacheTimer { get; set; } = new System.Timers.Timer();

        /// <summary>
        /// Bits fall into four groups: link, activity, problem severity and CLAIMED. CheckFilter
        /// ORs the checks within a group and ANDs the groups that have any bit set, so LINKED |
        /// ACTIVE shows only labels that are both not unlinked and not offline.
        /// </summary>
        [Flags]
        public enum StatusFilter
        {
            LINKED = 1 << 0,
            UNLINKED = 1 << 1,
            PENDING = 1 << 2,
            LINK_STATUS = LINKED | UNLINKED | PENDING,

            ACTIVE = 1 << 3,
            INACTIVE = 1 << 4,
            ACTIVE_STATUS = ACTIVE | INACTIVE,

            OK = 1 << 5,
            PROBLEM = 1 << 6,
            WARNING = 1 << 7,
            ERROR = 1 << 8,
            PROBLEM_STATUS = OK | WARNING | PROBLEM | ERROR,

            CLAIMED = 1 << 9,

            ANY = LINK_STATUS | ACTIVE_STATUS | PROBLEM_STATUS | CLAIMED
        }

        /// <summary>
        /// Subscribing to static controller events keeps this instance reachable from them while it
        /// stays subscribed. The cache timer starts at once and, because AutoReset is left at its
        /// default, fires every 5000 ms.
        /// </summary>
        public EslList()
        {
            EslNetworkController.EslAssociateEvent += EslAssociateEvent;
            EslNetworkController.EslPollEvent += EslPollEvent;
            EslNetworkController.EslCommandEvent += EslCommandEvent;
            EslNetworkController.EslReactivateEvent += EslReactivateEvent;
            EslNetworkController.EslInputEvent += EslInputEvent;
            EslController.ProductChangedEvent += ProductChangedEvent;
            EslController.ProductDeletedEvent += ProductChangedEvent;

            OnUpdateListCountEvent();

            resetFilteredListsCacheTimer.Interval = 5000;
            resetFilteredListsCacheTimer.Elapsed += OnResetFilteredListsCacheEvent;
            resetFilteredListsCacheTimer.Start();
        }

        /// <summary>
        /// Entry point for label events. It finds or creates the register entry, merges the label's
        /// data into it and then refreshes the live view. A new entry gets its stored status from
        /// LabelStatusHelper before the first merge, and NewEsl tells EslImageInfo.Update that this
        /// is the first merge. Any exception is logged and null is returned, so callers must allow
        /// for null.
        /// </summary>
        public EslImageInfo Update(EslLabel Esl)
        {
            try
            {
                EslImageInfo EslInfo = GetItem(Esl.MAC);

                bool NewEsl = false;
                if (EslInfo == null)
                {
                    EslInfo = new EslImageInfo(Esl);
                    LabelStatusHelper.ReadLabelStatus(ref EslInfo, EslInfo.MAC);
                    Add(EslInfo);
                    NewEsl = true;
                }

                // Poll timeouts are logged only for labels that are already linked.
                if (Esl?.Status == LabelStatus.PollTimeout && EslInfo.IsLinked)
                    EslController.LogMessage(Esl, "OnPollTimeout()");

                EslInfo.Update(Esl, NewEsl);

                // Runs after the merge so that the view's filter sees the updated status.
                UpdateFilteredList(Esl);

                return EslInfo;
            }
            catch (Exception ex) { EslController.LogException(Esl, "EslList.Update: " + ex.Message); }
            // Reached only after an exception.
            return null;
        }

        /// <summary>
        /// Returns null for a null MAC, an unknown MAC or a failed lookup, and does not throw.
        /// </summary>
        public EslImageInfo GetItem(MAC_Address mac)
        {
            try
            {
                if (mac == null)
                    return null;

                lock (_List)
                    if (_List.ContainsKey(mac.Int64))
                        return _List[mac.Int64];
            }
            catch (Exception ex) { EslController.LogException(mac, "GetItem Failed: " + ex.Message); }

            return null;
        }

        /// <summary>
        /// Adds only labels with a valid MAC that is not yet registered. A duplicate returns false
        /// and leaves the existing entry in place.
        /// </summary>
        public bool Add(EslImageInfo EslInfo)
        {
            if (EslInfo?.MAC == null || !EslInfo.MAC.IsValid)
                return false;

            try
            {
                lock (_List)
                    if (!_List.ContainsKey(EslInfo.MAC.Int64))
                    {
                        _List.Add(EslInfo.MAC.Int64, EslInfo);
                        return true;
                    }
            }
            catch (Exception ex) { EslController.LogException(EslInfo.MAC, "Insert Failed: " + ex.Message); }

            return false;
        }

        /// <summary>
        /// Frees every image bitmap, then removes the label if it was not polled in the last 15
        /// minutes; a label polled more recently stays registered but loses its Id, Content and
        /// Note. For example, a label last polled 20 minutes ago is removed, while one polled 5
        /// minutes ago is kept blank. Returns true in both cases and leaves the live view and the
        /// Filter cache untouched.
        /// </summary>
        public bool RemoveGhost(MAC_Address mac)
        {
            try
            {
                lock (_List)
                {
                    if (mac == null || !_List.ContainsKey(mac.Int64))
                        return false;

                    EslImageInfo info = _List[mac.Int64];
                    foreach (EslImage image in info.Images)
                        image.Bitmap = null;

                    if (info.LastPoll < DateTime.Now - TimeSpan.FromMinutes(15))
                        _List.Remove(mac.Int64);
                    else
                    {
                        info.Id = null;
                        info.Content = null;
                        info.Note = null;
                        _List[mac.Int64] = info;
                    }
                    return true;
                }
            }
            catch (Exception ex) { EslController.LogException(mac, "Remove Failed: " + ex.Message); }

            return false;
        }

        /// <summary>
        /// Frees image bitmaps only for labels without an assigned Id; labels with one keep theirs.
        /// Returns true whenever the MAC is registered.
        /// </summary>
        public bool Remove(MAC_Address mac)
        {
            try
            {
                lock (_List)
                {
                    if (mac == null || !_List.ContainsKey(mac.Int64))
                        return false;

                    EslImageInfo info = _List[mac.Int64];
                    
                    if (!info.HasAssignedId)
                    {
                        foreach (EslImage image in info.Images)
                            image.Bitmap = null;
                    }

                    return true;
                }
            }
            catch (Exception ex) { EslController.LogException(mac, "Remove Failed: " + ex.Message); }

            return false;
        }

        /// <summary>
        /// Frees the bitmaps and deletes the entry whatever its poll time. It then drops the Filter
        /// cache and rebuilds the live view with the current status filter, so the label disappears
        /// from both.
        /// </summary>
        public bool RemoveCompletely(MAC_Address mac)
        {
            try
            {
                bool result;
                lock (_List)
                {
                    if (mac == null || !_List.ContainsKey(mac.Int64))
                        return false;

                    EslImageInfo info = _List[mac.Int64];
                    foreach (EslImage image in info.Images)
                        image.Bitmap = null;

                    result = _List.Remove(mac.Int64);
                }

                // The rebuild runs after the _List lock is released. ReloadFilteredList takes the
                // view locks and then reads List, which locks _List, so holding _List here first
                // would reverse that order.
                if (result)
                {
                    CachedFilteredLists = new ConcurrentDictionary<(StatusFilter, string, ESL_COLUMNS?, MatchType), List<EslImageInfo>>();
                    ReloadFilteredList(_Filter);
                }
                return result;
            }
            catch (Exception ex) { EslController.LogException(mac, "Permanent remove failed: " + ex.Message); }

            return false;
        }

        /// <summary>
        /// Stores EslInfo under its MAC64, adding it if absent. When a different object held that
        /// slot, its bitmaps are freed first; passing the object already stored changes nothing.
        /// The live view is not refreshed here.
        /// </summary>
        public void Replace(EslImageInfo EslInfo)
        {
            if (EslInfo?.MAC == null || !EslInfo.MAC.IsValid)
                return;

            try
            {
                lock (_List)
                {
                    if (_List.ContainsKey(EslInfo.MAC64))
                    {
                        EslImageInfo currentInfo = _List[EslInfo.MAC64];
                        if (currentInfo != EslInfo)
                        {
                            foreach (EslImage image in currentInfo.Images)
                                image.Bitmap = null;
                            _List[EslInfo.MAC64] = EslInfo;
                        }
                    }
                    else
                    {
                        _List.Add(EslInfo.MAC64, EslInfo);
                    }
                }
            }
            catch (Exception ex) { EslController.LogException(EslInfo.MAC, "Replace Failed: " + ex.Message); }
        }

        public bool ContainsKey(MAC_Address mac)
        {
            if (mac == null)
                return false;

            lock (_List)
                return _List.ContainsKey(mac.Int64);
        }

        /// <summary>
        /// Rebuilds the view from a snapshot, then re-applies the current sort. A search string
        /// split by '|' is treated as OR, as UpdateFilteredList tests each part.
        /// </summary>
        private void ReloadFilteredList(StatusFilter Filter = (StatusFilter)(-1))
        {
            // The default value (StatusFilter)(-1) sets every bit. It is not equal to ANY, but
            // then every group's checks together cover all statuses, so only the ghost rule in
            // CheckFilter hides labels. Rows are re-added with Locked set to true, which
            // suppresses per-row events; one count event follows once the locks are released.
            lock (FilteredList)
            lock (FilteredListIndexes)
            {
                FilteredList.Clear();
                FilteredListIndexes.Clear();

                // Snapshot of the register; reading it takes the _List lock inside the view locks,
                // the order used throughout the class.
                var allEsls = List;

                foreach (var kvp in allEsls)
                {
                    // A label that fails its checks is skipped instead of stopping the rebuild.
                    try
                    {
                        var esl = kvp.Value;
                        if(esl == null) continue;

                        UpdateFilteredList(esl, Filter, true);
                    }
                    catch { }
                }

                // Monitor locks are re-entrant, so Sort can take the same view locks again on this
                // thread.
                Sort(gSortColumn, gSortOrder);
            }

            OnUpdateListCountEvent();
        }

        private void UpdateFilteredList(EslLabel Esl)
        {
            if (Esl != null)
                UpdateFilteredList(Esl.MAC);
        }

        /// <summary>
        /// Refreshes one label's row in the live view. A label not yet in the view is tested
        /// against the live filter and search and appended if it passes. A label already in the
        /// view is replaced at its stored index, and a row event is raised for that index; a newly
        /// appended row also gets one. Returns quietly when EslImageUpdater.EslList has no entry
        /// for the MAC.
        /// </summary>
        private void UpdateFilteredList(MAC_Address mac)
        {
            lock (FilteredList)
            lock (FilteredListIndexes)
            try
            {
                UInt64 mac64 = mac.Int64;
                bool Show = true;

                // Read under the view locks, so a concurrent rebuild or sort cannot change the
                // view meanwhile.
                if (!FilteredListIndexes.ContainsKey(mac64))
                {
                    EslImageInfo EslInfo = EslImageUpdater.EslList.GetItem(mac);
                    if (EslInfo == null)
                        return;

                    Show = UpdateFilteredList(EslInfo, _Filter, false);
                }

                if (Show)
                {
                    // A label not shown yields no row event.
                    int index = FilteredListIndexes[mac64];
                    if (index >= 0)
                    {
                        // Read again so that the row holds the register's current object.
                        EslImageInfo EslInfo = EslImageUpdater.EslList.GetItem(mac);

                        if (EslInfo != null)
                            FilteredList[index] = EslInfo;

                        OnUpdateListEvent(index, index);
                    }
                }
            }
            catch (Exception ex) { EslController.LogException(mac, "UpdateList: " + ex.Message); }
        }

        /// <summary>
        /// Maps one hex digit of either case to 0–15, and any other character, such as a ':'
        /// separator, to -1.
        /// </summary>
        private int HexToInt(char hexChar)
        {
            hexChar = char.ToLower(hexChar); // lower case
            if (hexChar >= '0' && hexChar <= '9')
                return hexChar - '0';
            else if (hexChar >= 'a' && hexChar <= 'f')
                return hexChar - 'a' + 10;
            else
                return -1;
        }

        /// <summary>
        /// Compares digit by digit after right-padding the search with '0' to the label's length,
        /// so a short search stands for the lowest value with that prefix. Returns -1 when the
        /// label's value is larger, 1 when it is smaller and 0 when they are equal. Example: search
        /// "1A" against "1B00" pads to "1A00", and at the second digit B (11) beats A (10), giving
        /// -1. Characters beyond the label's length in a longer search are ignored.
        /// </summary>
        private int CompareHexValues(string searchValue, string eslMacValue)
        {
            while(searchValue.Length < eslMacValue.Length)
                searchValue += "0";
            for (int i = 0; i < eslMacValue.Length; i++)
            {
                //MAC value of Esl is greater than MAC value of the search value
                if (HexToInt(eslMacValue[i]) > HexToInt(searchValue[i]))
                    return -1;
                else if (HexToInt(eslMacValue[i]) < HexToInt(searchValue[i]))
                    return 1;
            }
            return 0;
        }

        /// <summary>
        /// Uses the current culture with NumberStyles.Any, so the decimal separator follows the
        /// machine's settings.
        /// </summary>
        private static bool TryParseColumnNumber(string text, ESL_COLUMNS column, out float value)
        {
            // Standard numeric parse.
            if (float.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return true;

            // For LQI, pull the leading number off text such as "-18 dBm"
            // so it is comparable with a plain "-20.8" search.
            if (column != ESL_COLUMNS.LQI)
                return false;

            // A space at position 0, or no space at all, leaves the value unparsed.
            int unitIndex = text.IndexOf(' ');
            return unitIndex > 0 && float.TryParse(text.Substring(0, unitIndex), NumberStyles.Any,
                                                   CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Tests one search term against one column, or against every field of ToDictionary when
        /// searchColumn is null, under the flags in matchType. Without MatchCase both sides are
        /// upper-cased first. For a positive match, the first field that passes ends the loop. An
        /// empty term passes every label, and any exception yields false.
        /// </summary>
        public bool CheckSearchString(EslImageInfo EslInfo, ESL_COLUMNS? searchColumn, string searchString, MatchType matchType)
        {
            try
            {
                if (String.IsNullOrEmpty(searchString)) return true;

                string searchVal = matchType.HasFlag(MatchType.MatchCase) ? searchString : searchString?.ToUpperInvariant();

                object[] matchValues;
                bool result = false;
                int column;

                // With no column, column counts fields by their position in the dictionary,
                // starting at 0, so the column-1 MAC handling below applies to the second field.
                if(searchColumn == null)
                {
                    column = 0;
                    matchValues = EslInfo.ToStrings(EslInfo.ToDictionary().Keys.ToArray());
                }
                else
                {
                    column = (int)searchColumn;
                    matchValues = EslInfo.ToStrings(searchColumn.Value);
                }
                
                foreach (var matchValue in matchValues)
                {
                    string matchStr = null;
                    if (matchValue != null)
                    {
                        matchStr = matchValue.ToString();
                        if (!matchType.HasFlag(MatchType.MatchCase))
                            matchStr = matchStr.ToUpperInvariant();
                    }
                    // An empty field matches only an empty search. The search is never empty here,
                    // so this is false, or true with Not.
                    if (string.IsNullOrEmpty(matchStr) || string.IsNullOrEmpty(searchVal))
                        result = string.IsNullOrEmpty(searchVal) ^ matchType.HasFlag(MatchType.Not);
                    else if (matchType.HasFlag(MatchType.LessThan))
                    {
                        // Both sides must parse as numbers and differ by more than 0.001. With
                        // LQI, the field "-18 dBm" reads as -18; a less-than search for "-20.8"
                        // gives -20.8 - (-18) = -2.8, so no match, while a greater-than search
                        // gives 2.8, a match.
                        result = TryParseColumnNumber(matchStr, (ESL_COLUMNS)column, out float matchFloat) &&
                                 TryParseColumnNumber(searchVal, (ESL_COLUMNS)column, out float searchFloat)
                                  && searchFloat - matchFloat > 0.001;
                        // For column 1, a failed numeric test falls back to comparing the values
                        // as hex digits, where 1 means the label's value is below the search.
                        if (!result && column == 1)
                            result = CompareHexValues(searchVal, matchStr) == 1;
                    }
                    else if (matchType.HasFlag(MatchType.GreaterThan))
                    {
                        result = TryParseColumnNumber(matchStr, (ESL_COLUMNS)column, out float matchFloat) &&
                                 TryParseColumnNumber(searchVal, (ESL_COLUMNS)column, out float searchFloat)
                                 && matchFloat - searchFloat > 0.001;
                        // Here -1 means the label's value is above the search.
                        if (!result && column == 1)
                            result = CompareHexValues(searchVal, matchStr) == -1;

                    }
                    else if (matchType.HasFlag(MatchType.ExactMatch))
                    {
                        // For column 1, a search of at least 8 characters is also parsed into
                        // MAC_Address along with the field and compared with Equals; the plain
                        // string test below still applies.
                        if(column == 1 && searchVal.Length >= 8)
                        {
                            MAC_Address searchMac = new MAC_Address(matchStr);
                            MAC_Address currMac = new MAC_Address(searchVal);
                            result = searchMac.Equals(currMac);
                        }

                        // Not inverts the combined exact result.
                        result = (result || matchStr.Equals(searchVal)) ^ matchType.HasFlag(MatchType.Not);
                    }
                    else if (matchType.HasFlag(MatchType.Not))
                    {
                        // This branch and the default branch lower-case both sides using the
                        // original search text, so they ignore case whatever MatchCase says. A
                        // field containing the term stops the loop with false.
                        if (matchStr.ToLower().Contains(searchString.ToLower()))
                        {
                            result = false;
                            break;
                        }
                        result = true;
                    }
                    else
                    {
                        // For column 1, the term is also looked for in the MAC's long and medium
                        // string forms.
                        if(column == 1)
                            result = new MAC_Address(matchStr).ToLongString().ToLower().Contains(searchVal.ToLower()) ||
                                     new MAC_Address(matchStr).ToMediumString().ToLower().Contains(searchVal.ToLower());
                        if (!result)
                            result = matchStr.ToLower().Contains(searchString.ToLower());

                    }
                    column++;
                    // Only a positive match without Not stops early; with Not, later fields keep
                    // overwriting result unless a branch above breaks.
                    if (result && !matchType.HasFlag(MatchType.Not))
                        break;
                }

                return result;
            }
            catch (Exception ex)
            {
                EslController.LogException("Error checking search: " + ex.Message);
                return false; 
            }
        }

        /// <summary>
        /// Each local check pairs a filter bit with the matching TotalStatus condition. ERROR never
        /// passes alone: it needs the PROBLEM, INACTIVE or PENDING check to pass too, each with its
        /// own bit. So ERROR | INACTIVE lets an offline label with no errors through the severity
        /// group.
        /// </summary>
        public bool CheckFilter(StatusFilter FilterMode, EslImageInfo eslInfo)
        {
            try
            {
                EslImageInfo.TotalStatusSeverity TotalStatus = eslInfo.TotalStatus;

                bool checkProblem() => FilterMode.HasFlag(StatusFilter.PROBLEM) && TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.HasErrors);
                bool checkWarning() => FilterMode.HasFlag(StatusFilter.WARNING) && !TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.HasErrors) && TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.HasWarnings);
                bool checkOk() => FilterMode.HasFlag(StatusFilter.OK) && !TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.HasErrors) && !TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.HasWarnings);
                bool checkActive() => FilterMode.HasFlag(StatusFilter.ACTIVE) && !TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Offline);
                bool checkInactive() => FilterMode.HasFlag(StatusFilter.INACTIVE) && TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Offline);
                bool checkLinked() => FilterMode.HasFlag(StatusFilter.LINKED) && !TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Unlinked);
                bool checkPending() => FilterMode.HasFlag(StatusFilter.PENDING) && !TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Unlinked) && (TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Pending) || TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Firmware_Update_Pending) || TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Firmware_Update_Queued));
                bool checkUnlinked() => FilterMode.HasFlag(StatusFilter.UNLINKED) && TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Unlinked);
                bool checkError() => FilterMode.HasFlag(StatusFilter.ERROR) && (checkProblem() || checkInactive() || checkPending());

                // Unlinked, offline and silent for more than a day; this is tested before the ANY
                // shortcut.
                if(TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Unlinked) && TotalStatus.HasFlag(EslImageInfo.TotalStatusSeverity.Offline) && DateTime.Now - eslInfo.LastPoll > TimeSpan.FromDays(1))
                    return false; // Ghost, hide this from all filters.

                if (FilterMode == StatusFilter.ANY)
                    return true;

                // A group with no bit selected places no restriction. A selected group that no
                // check satisfies hides the label, and the later groups are not tested.
                bool shown = true;

                if ((FilterMode & StatusFilter.PROBLEM_STATUS) != 0)
                    shown = checkOk()|| checkWarning()|| checkProblem()||checkError();

                if (shown && (FilterMode & StatusFilter.ACTIVE_STATUS) != 0)
                    shown = checkActive()|| checkInactive();

                if (shown && (FilterMode & StatusFilter.LINK_STATUS) != 0)
                    shown = checkLinked()|| checkUnlinked()|| checkPending();

                return shown;
            }
            catch (Exception ex)
            {
                EslController.LogException("Error checking Filter: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Decides whether the label belongs in the view, then adds or refreshes its row. A null
        /// search becomes empty and passes every label. Locked is true when the caller already
        /// holds both view locks, as ReloadFilteredList does; then no row or count event is raised
        /// here. Returns true only when the label was newly appended.
        /// </summary>
        public bool UpdateFilteredList(EslImageInfo EslInfo, StatusFilter SelectedFilterMode, bool Locked)
        {
            try
            {
                var Show = CheckFilter(SelectedFilterMode, EslInfo) 
                        && (_SearchString ?? "").Split('|').Any(s => CheckSearchString(EslInfo, _SearchColumn, s.Trim(' '), _MatchType));

                bool update = false;
                if (!Locked)// note that FilteredList must be locked before FilteredListIndexes to avoid deadlock
                {
                    lock (FilteredList)
                        lock (FilteredListIndexes)
                            update = Insert_Replace(Show, EslInfo, Locked);
                }
                else
                    update = Insert_Replace(Show, EslInfo, Locked);

                if (update && !Locked)
                    OnUpdateListCountEvent();

                return update;
            }
            catch (Exception ex) { EslController.LogException("Error Updating Filtered List: " + ex.Message); }

            return false;
        }

        /// <summary>
        /// Callers must hold both view locks. A label not yet indexed is appended at index Count,
        /// and only when Show is true. A label already indexed is replaced at its stored position
        /// whatever Show is, so it leaves the view only on the next rebuild.
        /// </summary>
        private bool Insert_Replace(bool Show, EslImageInfo EslInfo, bool  Locked)
        {
            bool result = false;
            if (!FilteredListIndexes.ContainsKey(EslInfo.MAC64))
            {
                if (Show)
                {
                    result = true;

                    FilteredListIndexes.Add(EslInfo.MAC64, FilteredList.Count);
                    FilteredList.Add(EslInfo);
                }
            }
            else
            {
                int index = FilteredListIndexes[EslInfo.MAC64];
                FilteredList[index] = EslInfo;
                // Row events go out only when the caller is not batching them, as a rebuild does.
                if (index >= 0 && !Locked)
                    OnUpdateListEvent(index, index);
            }

            return result;
        }

        /// <summary>
        /// Only Descending changes direction in Sort and SortBySignal; None sorts the same as
        /// Ascending.
        /// </summary>
        public enum SortOrder
        {
            None = 0,
            Ascending = 1,
            Descending = 2
        }
        /// <summary>
        /// startIndex and endIndex are inclusive row positions in FilteredList; a sort reports 0 to
        /// Count - 1.
        /// </summary>
        public delegate void UpdateListEventDelegate(int startIndex, int endIndex);
        public event UpdateListEventDelegate UpdateListEvent;
        /// <summary>
        /// Raised when rows are appended or the view is rebuilt, so that listeners re-read
        /// FilteredList.Count.
        /// </summary>
        public delegate void UpdateListCountEventDelegate();
        public event UpdateListCountEventDelegate UpdateListCountEvent;

        private void OnUpdateListEvent(int startIndex, int endIndex)
        {
            UpdateListEvent?.Invoke(startIndex, endIndex);
        }

        private void OnUpdateListCountEvent()
        {
            UpdateListCountEvent?.Invoke();
        }

        /// <summary>
        /// Also handles product deletion; in both cases the label's row is re-tested and refreshed
        /// from the register.
        /// </summary>
        public void ProductChangedEvent(EslImageInfo EslInfo, UpdateFlags UpdateFlags)
        {
            if (EslInfo == null)
                return;

            UpdateFilteredList(EslInfo.MAC);
        }

        /// <summary>
        /// Acts only on a clean associate or a clean disassociate; when both flags or neither are
        /// set, nothing happens. On disassociation the label goes to
        /// EslImageUpdater.RemoveFromList, and if it is still registered afterwards, its entry and
        /// row are refreshed with the new state.
        /// </summary>
        private void EslAssociateEvent(EslBaseStation ebs, EslEventArgs args)
        {
            if (args.Associated && !args.Disassociated)
            {
                Update(args.esl);
            }
            else if (args.Disassociated && !args.Associated)
            {
                EslImageUpdater.RemoveFromList(args.esl.MAC, false);
                if (ContainsKey(args.esl.MAC))
                    Update(args.esl);
            }
        }

        /// <summary>
        /// Poll, command, reactivate and input events all refresh the label the same way, through
        /// Update.
        /// </summary>
        private void EslPollEvent(EslBaseStation ebs, EslEventArgs args)
        {
            Update(args.esl);
        }

        private void EslCommandEvent(EslBaseStation ebs, EslEventArgs args)
        {
            Update(args.esl);
        }

        private void EslReactivateEvent(EslBaseStation ebs, EslEventArgs args)
        {
            Update(args.esl);
        }

        private void EslInputEvent(EslBaseStation ebs, EslEventArgs args)
        {
            Update(args.esl);
        }

        /// <summary>
        /// Stores the column and order, so that reloads re-sort the same way. Labels are grouped by
        /// value in a SortedList, then written ascending from the front or descending from the
        /// back. Labels with equal keys stay in their relative order. Null values take the type's
        /// default, or the label is written after all others if its type has none.
        /// </summary>
        public void Sort(ESL_COLUMNS column, SortOrder order)
        {
            // Stored first so that the signal path and later rebuilds use the same choice.
            gSortColumn = column;
            gSortOrder = order;

            // For LQI, RSSI (dBm) and RSSI (µW) are kept in physically different units; sort each as
            // its own class so a dBm value (e.g. -31) can't overwrite a µW value of the same magnitude
            // under the shared key.
            if (column == ESL_COLUMNS.LQI
                && FilteredList.ToArray().Any(info => info.SignalIsRssi))
            {
                SortBySignal(order);
                return;
            }

            lock (FilteredList)
            lock (FilteredListIndexes)
            try
            {
                // The column maps to a property name read by reflection. A nullable type is
                // unwrapped so that the null defaults below match its underlying type.
                string PropertyName = EslImageInfo.ColumnProperty[column];
                Type PropertyType = ReflectionHelper.GetPropertyType(PropertyName);
                if (Nullable.GetUnderlyingType(PropertyType) != null)
                    PropertyType = Nullable.GetUnderlyingType(PropertyType);

                // SortedList compares keys with the default object comparer, so all keys must be
                // of one mutually comparable type. A mismatch throws and is logged, and the view
                // stays unchanged because nothing has been written yet.
                SortedList<object, List<EslImageInfo>> sortedList = new SortedList<object, List<EslImageInfo>>();
                List<EslImageInfo> skipped = new List<EslImageInfo>();
                // The keys are gathered under the view locks, so the view keeps its size until the
                // rewrite below.
                foreach (EslImageInfo EslInfo in FilteredList.ToArray())
                {
                    object PropValue = ReflectionHelper.GetPropertyValue(EslInfo, PropertyName);

                    if (PropValue != null)
                        PropValue = EslImageInfo.CastProperty(PropValue, PropertyName);

                    if (PropValue == null)
                    {
                        // Null values of string and of the listed number types sort as empty or
                        // zero; for example, a missing float sorts with 0f.
                        if (PropertyType == typeof(string))
                            PropValue = "";
                        else if (PropertyType == typeof(float))
                            PropValue = 0f;
                        else if (PropertyType == typeof(ushort))
                            PropValue = (ushort)0;
                        else if (PropertyType == typeof(uint))
                            PropValue = (uint)0;
                        else if (PropertyType == typeof(int))
                            PropValue = (int)0;
                        else
                        {
                            skipped.Add(EslInfo);
                            continue;
                        }
                    }
                    // Variant keys are compared as their text.
                    if (PropertyName.Equals("Variant"))
                        PropValue = PropValue.ToString();

                    // Labels with equal keys share one bucket, in the order they were met.
                    if (!sortedList.ContainsKey(PropValue))
                        sortedList.Add(PropValue, new List<EslImageInfo>(1));

                    sortedList[PropValue].Add(EslInfo);
                }

                lock (FilteredList)
                lock (FilteredListIndexes)
                {
                    // Ascending fills from index 0 upward. Descending fills from the last index
                    // downward, so among sorted rows the largest key gets the lowest index.
                    int IndexPos = order == SortOrder.Descending ? FilteredList.Count - 1 : 0;
                    foreach (KeyValuePair<object, List<EslImageInfo>> kvp in sortedList)
                    {
                        foreach (EslImageInfo EslInfo in kvp.Value)
                        {
                            FilteredList[IndexPos] = EslInfo;
                            FilteredListIndexes[EslInfo.MAC64] = IndexPos;
                            IndexPos = order == SortOrder.Descending ? IndexPos - 1 : IndexPos + 1;
                        }
                    }
                    // Skipped labels take the positions left over: the end for ascending, the
                    // front for descending. With five labels sorted descending and two skipped,
                    // the sorted three fill indexes 4, 3 and 2, and the skipped two fill 1 and 0.
                    foreach (EslImageInfo EslInfo in skipped)
                    {
                        FilteredList[IndexPos] = EslInfo;
                        FilteredListIndexes[EslInfo.MAC64] = IndexPos;
                        IndexPos = order == SortOrder.Descending ? IndexPos - 1 : IndexPos + 1;
                    }

                    if (FilteredList.Count != 0)
                        OnUpdateListEvent(0, FilteredList.Count - 1);
                }
            }
            catch (Exception ex)
            {
                EslController.LogMessage(ex.Message);
            }
        }

        /// <summary>
        /// Puts RSSI labels ahead of the others, then orders by Signal within each group. A missing
        /// Signal counts as long.MinValue, so within its group it sorts first when ascending and
        /// last when descending. The order is computed from a snapshot outside the locks and
        /// written back under them, and only as many rows as both lists hold are rewritten.
        /// </summary>
        private void SortBySignal(SortOrder order)
        {
            long SignalValue(EslImageInfo info) => info.Signal ?? long.MinValue;

            try
            {
                var orderedQuery = FilteredList.ToArray().OrderBy(info => info.SignalIsRssi ? 0 : 1); // dBm/µW grouping
                orderedQuery = order == SortOrder.Descending
                    ? orderedQuery.ThenByDescending(SignalValue)
                    : orderedQuery.ThenBy(SignalValue);
                List<EslImageInfo> sorted = orderedQuery.ToList();

                lock (FilteredList)
                lock (FilteredListIndexes)
                {
                    for (int i = 0; i < Math.Min(sorted.Count, FilteredList.Count); i++)
                    {
                        FilteredList[i] = sorted[i];
                        FilteredListIndexes[sorted[i].MAC64] = i;
                    }
                    if (FilteredList.Count != 0)
                        OnUpdateListEvent(0, FilteredList.Count - 1);
                }
            }
            catch (Exception ex)
            {
                EslController.LogMessage(ex.Message);
            }
        }

        /// <summary>
        /// Sets all four live criteria at once, so omitted arguments reset them to null, Default or
        /// the all-bits filter, then rebuilds the view.
        /// </summary>
        public void LiveFilter(string SearchString = null, ESL_COLUMNS? SearchColumn = null, MatchType MatchType = MatchType.Default, StatusFilter Filter = (StatusFilter)(-1))
        {
            _SearchString = SearchString;
            _SearchColumn = SearchColumn;
            _MatchType = MatchType;
            _Filter = Filter;
            ReloadFilteredList(Filter);
        }

        /// <summary>
        /// A one-off query that leaves the live view alone. Results are cached per filter, search
        /// text, column and match type only when there is a search string, and for up to 5 seconds.
        /// </summary>
        public List<EslImageInfo> Filter(StatusFilter Filter = (StatusFilter)(-1), string SearchString = null, ESL_COLUMNS? SearchColumn = null, MatchType MatchType = MatchType.Default)
        {
            // Every caller with the same key gets the same stored List instance until the timer
            // drops the cache. Empty searches are recomputed on every call.
            var cacheKey = (Filter, SearchString, SearchColumn, MatchType);
            if (CachedFilteredLists.ContainsKey(cacheKey) && !string.IsNullOrEmpty(SearchString))
            {
                var results = new List<EslImageInfo>();
                CachedFilteredLists.TryGetValue(cacheKey, out results);
                return results;
            }

            var FilteredList = new List<EslImageInfo>();
            foreach (var kvp in List)
            {
                try
                {
                    var esl = kvp.Value;
                    if(esl == null) continue;

                    if (CheckFilter(Filter, esl))
                    {
                        // With a column, the search is split on '|' and a label is kept at the
                        // first part that matches. Without one, the whole string, '|' included, is
                        // checked as one term.
                        if (SearchColumn != null)
                        {
                            string[] searchStrings = SearchString.Split('|');
                            foreach (string searchStr in searchStrings)
                            {
                                if (CheckSearchString(esl, SearchColumn, searchStr.Trim(' '), MatchType))
                                {
                                    FilteredList.Add(esl);
                                    break;
                                }
                            }
                        }
                        else if (CheckSearchString(esl, null, SearchString, MatchType))
                        {
                            FilteredList.Add(esl);
                        }
                    }
                }
                catch { }
            }
            
            // TryAdd keeps the first list stored if two calls race on the same key.
            if(!string.IsNullOrEmpty(SearchString))
                CachedFilteredLists.TryAdd(cacheKey, FilteredList);

            return FilteredList;
        }
    }
}
