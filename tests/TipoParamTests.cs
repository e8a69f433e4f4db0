/*
 * Checks that Tables.TipoParam maps each listed SQL type name to its C# type name and maps
 * nvarchar, which is not listed, to string. The assembly attribute here runs all tests one at a
 * time, so the DatabaseTests never run alongside another test.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVATIA.Tests
{
    public class TipoParamTests
    {
        [Fact]
        public void GivesTheCSharpTypeOfEachKnownSqlTypeAndStringForOthers()
        {
            var expected = new Dictionary<string, string>
            {
                { "varchar", "string" }, { "text", "string" }, { "int", "int" }, { "bigint", "Int64" },
                { "tinyint", "bool" }, { "datetime", "DateTime" }, { "decimal", "decimal" }, { "date", "DateTime" },
            };
            foreach (var pair in expected)
                Assert.Equal(pair.Value, Tables.TipoParam(pair.Key));
            Assert.Equal("string", Tables.TipoParam("nvarchar"));
        }
    }
}
