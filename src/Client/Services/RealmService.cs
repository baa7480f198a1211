/*
 * Keeps markets, their ranges and courses, and the versions stored per code in the local Realm
 * database; each method opens its own instance through Realm.GetInstance. There are two ways to
 * store markets: setMarkets saves the market list but keeps the ranges already stored under each
 * code, and setMarket saves one market together with its ranges. clearMarket empties a market's
 * ranges. getRange takes its market code from the "market" preference, so that preference decides
 * which market's ranges are searched.
 */
using System.Collections.Generic;
using System.Linq;
using Client.Data;
using Client.Model;
using Realms;
using Xamarin.Essentials;

namespace Client.Services
{
    /// <summary>
    /// Database locale dei mercati, delle loro linee di business e delle versioni scaricate
    /// </summary>
    public static class RealmService
    {
        /// <summary>
        /// Stores the markets; a market already stored keeps its ranges
        /// </summary>
        public static void setMarkets(List<Market> markets)
        {
            // All markets are written in one Write, so they are committed together.
            Realm realm = Realm.GetInstance();
            realm.Write(() =>
            {
                foreach (Market market in markets)
                {
                    // The stored copy's ranges are moved onto the incoming market because update:
                    // true replaces the whole stored object. Without this, the incoming ranges,
                    // which may be empty, would overwrite the stored ones. Example: stored IT has
                    // range TRK and incoming IT has a new descrizione and no ranges; the result is
                    // IT with the new descrizione and TRK.
                    Market stored = realm.All<Market>().FirstOrDefault(m => m.code == market.code);
                    if (stored != null)
                    {
                        market.ranges.Clear();
                        foreach (Range range in stored.ranges)
                            market.ranges.Add(range);
                    }
                    // With update: true, a new code adds a market and an existing code replaces
                    // the stored one.
                    realm.Add(market, update: true);
                }
            });
        }

        public static List<Market> getMarkets()
        {
            return Realm.GetInstance().All<Market>().ToList();
        }

        public static Market getMarket(string code)
        {
            return Realm.GetInstance().All<Market>().FirstOrDefault(m => m.code == code);
        }

        /// <summary>
        /// Stores the market with its ranges; null leaves everything as it is
        /// </summary>
        public static void setMarket(Market market)
        {
            if (market == null)
                return;
            Realm realm = Realm.GetInstance();
            realm.Write(() => realm.Add(market, update: true));
        }

        public static void clearMarket(string code)
        {
            Realm realm = Realm.GetInstance();
            // An unknown code does nothing because of ?.; for a known code the market itself stays
            // and only its ranges are removed.
            realm.Write(() => realm.All<Market>().FirstOrDefault(m => m.code == code)?.ranges.Clear());
        }

        public static List<Range> getRanges(string marketCode)
        {
            Market market = getMarket(marketCode);
            // An unknown market code gives an empty list rather than null.
            return market != null ? market.ranges.ToList() : new List<Range>();
        }

        /// <summary>
        /// The range of the current market (preference "market")
        /// </summary>
        public static Range getRange(string code)
        {
            // When no market preference is set, the default null is passed, so the search looks
            // for a market whose code is null.
            return getRanges(Preferences.Get("market", null)).FirstOrDefault(r => r.code == code);
        }

        public static void setVersion(string code, int version)
        {
            Realm realm = Realm.GetInstance();
            // code is CourseVersion's primary key, so storing the same code again overwrites its
            // version instead of adding a second entry.
            realm.Write(() => realm.Add(new CourseVersion { code = code, version = version }, update: true));
        }

        public static CourseVersion getVersion(string code)
        {
            // Gives null for a code that was never stored with setVersion.
            return Realm.GetInstance().All<CourseVersion>().FirstOrDefault(v => v.code == code);
        }
    }
}
