/*
 * Covers JsonOperator: a manifest round-trips with Year and Month taken from Timestamp,
 * FromPossibleList accepts a single object or an array, and blank or truncated JSON gives an empty
 * list or null instead of an exception.
 */
using C1DataUsageCommon.Infrastructure.DataTransformer;
using C1DataUsageCommon.Models.DataUsage;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace C1DataUsageCommon.Tests
{
    public class JsonOperatorTests
    {
        private readonly JsonOperator _json = new JsonOperator();

        [Fact]
        public void Manifest_GoesToJsonAndBack_WithYearAndMonthFromItsTimestamp()
        {
            var manifest = new UsageManifest
            {
                ManifestGUID = "m-1",
                MachineID = "PC-1",
                Timestamp = new DateTime(2025, 3, 14).Ticks,
                Activities = new List<ActivitySchema> { new ActivitySchema { Action = "Installed", ProductSKU = "SKU-1", Status = "OK" } }
            };

            var back = _json.FromJson<UsageManifest>(_json.ToJson(manifest));

            Assert.Equal("PC-1", back.MachineID);
            // Timestamp holds ticks, so Year and Month come back as the year and month of the date
            // it was built from.
            Assert.Equal((2025, 3), (back.Year, back.Month));
            Assert.Equal("SKU-1", Assert.Single(back.Activities).ProductSKU);
        }

        [Fact]
        public void FromPossibleList_TakesOneObjectOrAList()
        {
            // The lower-case key still binds to Action, and the spaces around the object are
            // tolerated.
            var one = _json.FromPossibleList<ActivitySchema>(" {\"action\":\"Installed\"} ");
            var list = _json.FromPossibleList<ActivitySchema>("[{\"Action\":\"Installed\"},{\"Action\":\"Repaired\"}]");

            Assert.Equal("Installed", Assert.Single(one).Action);
            Assert.Equal(new[] { "Installed", "Repaired" }, list.Select(a => a.Action));
        }

        [Fact]
        public void BlankOrBrokenJson_GivesAnEmptyListOrDefault()
        {
            Assert.Empty(_json.FromPossibleList<ActivitySchema>("  "));
            Assert.Empty(_json.FromPossibleList<ActivitySchema>("[{\"Action\":"));
            // FromJson returns null for truncated input, so callers must check before using the
            // result.
            Assert.Null(_json.FromJson<UsageManifest>("{\"MachineID\":"));
        }
    }
}
