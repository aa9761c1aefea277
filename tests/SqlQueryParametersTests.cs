/*
 * Checks the placeholder that SqlQueryParameters.Add returns for each database type. PgSQL and
 * SQLite get a numbered @p name, Oracle a numbered :p name, and Firebird a bare ?.
 */
using System.Data;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    public class SqlQueryParametersTests
    {
        [Fact]
        public void Placeholders_follow_the_engine_and_are_numbered_by_position()
        {
            var pg = new SqlQueryParameters(DBaseType.PgSQL);
            Assert.Equal("@p0", pg.Add("a", DbType.String));
            // A null value is stored as DBNull.Value but still takes the next position number.
            Assert.Equal("@p1", pg.Add(null, DbType.String));
            Assert.Equal(System.DBNull.Value, pg.Parameters[1].Value);

            Assert.Equal(":p0", new SqlQueryParameters(DBaseType.Oracle).Add(1, DbType.Int32));
            Assert.Equal("@p0", new SqlQueryParameters(DBaseType.SQLite).Add(1, DbType.Int32));
            Assert.Equal("?", new SqlQueryParameters(DBaseType.Firebird).Add(1, DbType.Int32));
        }
    }
}
