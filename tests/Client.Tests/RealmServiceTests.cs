/*
 * Checks that RealmService stores markets, their ranges and language versions as the views later
 * read them back, inside a Session that sets DEVICE_DIR to a new temporary directory and starts
 * the server.
 */
using System.Collections.Generic;
using System.Linq;
using Client.Model;
using Client.Services;
using Xamarin.Essentials;
using Xunit;

namespace Client.Tests
{
    [Collection("App")]
    public class RealmServiceTests
    {
        /// <summary>
        /// Gives each range the description market code, space, range code, so Market("FR",
        /// "France", "TRK") yields "FR TRK", the value the test reads back later.
        /// </summary>
        static Market Market(string code, string descrizione, params string[] ranges)
        {
            Market market = new Market { code = code, descrizione = descrizione };
            foreach (string range in ranges)
                market.ranges.Add(new Range { code = range, description = code + " " + range });
            return market;
        }

        [Fact]
        public void MarketsRangesAndVersionsAreKeptAsTheViewsReadThem()
        {
            using (new Session())
            {
                RealmService.setMarkets(new List<Market> { Market("IT", "Italia"), Market("FR", "France") });
                RealmService.setMarket(Market("IT", "Italia", "TRK", "BUS"));
                RealmService.setMarket(Market("FR", "France", "TRK"));
                // A null market is passed, and the call must not throw.
                RealmService.setMarket(null);
                RealmService.setVersion("en", 2);

                // setMarkets again keeps the ranges stored for a market; every call reads a new Realm instance.
                RealmService.setMarkets(new List<Market> { Market("IT", "Italia nuova") });
                Assert.Equal("Italia nuova", RealmService.getMarket("IT").descrizione);
                Assert.Equal(new[] { "TRK", "BUS" }, RealmService.getRanges("IT").Select(r => r.code));
                // Sorted, so the assertion does not depend on the order that getMarkets returns.
                Assert.Equal(new[] { "France", "Italia nuova" }, RealmService.getMarkets().Select(m => m.descrizione).OrderBy(d => d));

                // getRange answers for the current market when two markets hold the same code.
                Preferences.Set("market", "FR");
                Assert.Equal("FR TRK", RealmService.getRange("TRK").description);
                // BUS is stored only under IT, so with FR as the current market no range is found.
                Assert.Null(RealmService.getRange("BUS"));

                // Clearing IT must leave FR's single TRK range in place.
                RealmService.clearMarket("IT");
                Assert.Empty(RealmService.getRanges("IT"));
                Assert.Single(RealmService.getRanges("FR"));

                Assert.Equal(2, RealmService.getVersion("en").version);
                // A version was stored only for "en", so asking for another language gives null.
                Assert.Null(RealmService.getVersion("it"));
            }
        }
    }
}
