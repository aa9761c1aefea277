/*
 * Gathers, behind one static entry point, the DataTable that each separate helper class exposes:
 * users, roles, products, links, event actions, label status, images, ESL keys, base stations, the
 * three logs and calendar data. Each property reads the helper's member on every access and keeps
 * no copy or cache of its own.
 */
namespace Mivanix.EslControl
{
	public static class TableHelper
	{
		public static System.Data.DataTable Users => AccountTableHelper.UserTable;
		public static System.Data.DataTable Roles => AccountTableHelper.RoleTable;
		public static System.Data.DataTable Products => ProductTableHelper.ProductTable;
		public static System.Data.DataTable Links => LinkTableHelper.LinkTable;
		public static System.Data.DataTable EventActions => EventActionHelper.EventActionTable;
		public static System.Data.DataTable LabelStatus => LabelStatusHelper.LabelStatusTable;
		public static System.Data.DataTable Images => ImageTableHelper.ImageTable;
		public static System.Data.DataTable EslKeys => EslKeysTableHelper.EslKeysTable;
		public static System.Data.DataTable BaseStations => BaseStationTableHelper.BaseStationTable;
		/// <summary>
		/// LogTableHelper backs three properties here: event, change and message logs.
		/// </summary>
		public static System.Data.DataTable EventLog => LogTableHelper.EventLogTable;
		public static System.Data.DataTable ChangeLog => LogTableHelper.ChangeLogTable;
		public static System.Data.DataTable MessageLog => LogTableHelper.LogMessageTable;
		public static System.Data.DataTable ICalendarData => CalendarHelper.ICalendarDataTable;
	}
}
