using System.Text.RegularExpressions;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace FinanceApp.Services;

/// <summary>
/// Service to clean up and normalize merchant names from raw bank descriptions.
///
/// Lookup order (first match wins):
///   1. User rules from the MerchantRule table, if the service has a
///      DbContextFactory wired up. These are user-editable and applied via
///      substring match against the uppercased input.
///   2. Strip generic POS garbage prefixes (POS PURCHASE, DEBIT CARD,
///      RECURRING PAYMENT, etc.).
///   3. Strip leading processor prefixes (SQ *, TST *, PP *), store numbers,
///      phone numbers, and trailing two-letter state codes.
///   4. The hardcoded BrandMap below — used only when there is no factory
///      (as in the test suite), and also the seed for the MerchantRule table.
///   5. Title-case the remainder so unbranded merchants look reasonable.
/// </summary>
public class MerchantCleaningService
{
    /// <summary>
    /// A null factory is what selects the BrandMap fallback in Clean and turns every database
    /// method into a no-op.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext>? _dbFactory;

    // Cache of user rules, loaded lazily on the first call to Clean and
    // refreshed by ReloadRules. Stored as an array so we can iterate
    // without holding the DB context open across requests.
    private bool _userRulesLoaded;
    /// <summary>
    /// This starts empty, so before loading, and on any path that never loads, the user-rule loop
    /// in Clean does nothing.
    /// </summary>
    private (string Pattern, string Replacement)[] _userRules = Array.Empty<(string, string)>();
    /// <summary>
    /// This guards both the lazy first load and the swaps done by reload and seeding, so the flag
    /// and the array are always set together.
    /// </summary>
    private readonly object _loadGate = new();

    public MerchantCleaningService(IDbContextFactory<AppDbContext> dbFactory)
    {
        // With a factory, user rules replace BrandMap at match time. BrandMap then only matters as
        // seed data.
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Parameterless ctor for tests and any caller that doesn't have DI.
    /// With no factory, only the hardcoded BrandMap will be used — the user
    /// rule table is invisible. Deliberate: tests should never be affected
    /// by whatever happens to be in a developer's local database.
    /// </summary>
    public MerchantCleaningService() { }

    /// <summary>
    /// Force the in-memory cache to re-read user rules from the database.
    /// </summary>
    public async Task ReloadRulesAsync()
    {
        // Without a factory there is no table to read, and the BrandMap path in Clean stays in
        // effect.
        if (_dbFactory is null) return;
        try
        {
            // Each reload uses a short-lived context, so no context outlives this method or is
            // shared across threads.
            await using var db = await _dbFactory.CreateDbContextAsync();
            var rules = ToNormalizedCache(
                await db.MerchantRules.Where(r => r.IsActive).ToListAsync());

            lock (_loadGate)
            {
                // The cache is replaced as a whole new array and never mutated in place. Readers
                // that grabbed the old reference keep a consistent snapshot.
                _userRules = rules;
                _userRulesLoaded = true;
            }
        }
        catch
        {
            // Don't crash the caller if the database is down or the table doesn't
            // exist yet (migration race). Clean keeps using the current cache.
        }
    }

    private static (string Pattern, string Replacement)[] ToNormalizedCache(IEnumerable<MerchantRule> rules)
    {
        // Blank or whitespace-only patterns are dropped, because every string contains the empty
        // string and such a rule would match every input. Patterns are uppercased here once, so
        // Clean only has to uppercase the input.
        return rules
            .Where(r => !string.IsNullOrWhiteSpace(r.Pattern))
            .Select(r => (r.Pattern.ToUpperInvariant(), r.ReplaceWith ?? string.Empty))
            // The user's own rules go before the entries seeded from BrandMap, so they take
            // priority over the built-in list (the sort is stable within each part).
            .OrderBy(r => BrandMap.Contains(r))
            .ToArray();
    }

    /// <summary>
    /// Seed the MerchantRule table from BrandMap on first launch so a
    /// brand-new install isn't empty. Idempotent — if there are already
    /// rules in the table, this is a no-op. Call once at app startup.
    /// </summary>
    public async Task SeedBuiltInRulesAsync()
    {
        // With no factory there is nothing to seed. Clean's BrandMap fallback already covers this
        // case.
        if (_dbFactory is null) return;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Any existing row counts, inactive ones included. Once a user has a single rule,
            // BrandMap is never written again, even if every rule is deactivated.
            if (await db.MerchantRules.AnyAsync()) return;

            // Patterns are uppercased on the way in, but replacements keep BrandMap's casing,
            // since they are returned verbatim as display names.
            var rules = BrandMap.Select(pair => new FinanceApp.Data.Models.MerchantRule
            {
                Pattern = pair.pattern.ToUpperInvariant(),
                ReplaceWith = pair.replacement,
                IsActive = true,
            }).ToList();
            db.MerchantRules.AddRange(rules);
            // If saving fails, the catch below leaves the cache untouched. Seeding is then retried
            // on the next startup because the table is still empty.
            await db.SaveChangesAsync();

            // Refresh the in-memory cache synchronously so the next Clean()
            // call sees the seeded rules without a round-trip.
            var rulesArr = ToNormalizedCache(rules.Where(r => r.IsActive));
            // The cache is rebuilt from the entities just saved, in BrandMap order, so no second
            // query is needed after seeding.
            lock (_loadGate)
            {
                // Setting the loaded flag here means a later first Clean call does not query the
                // table again.
                _userRules = rulesArr;
                _userRulesLoaded = true;
            }
        }
        catch
        {
            // Equally silent: seeding can be retried on the next startup.
        }
    }

    /// <summary>
    /// Synchronous lazy load — used on the first Clean call from any caller.
    /// Subsequent calls hit the cache. Uses CreateDbContext (not the async
    /// version) because Clean is still sync. The DB query is cheap (small
    /// table, no joins).
    /// </summary>
    private void EnsureRulesLoaded()
    {
        // Fast path outside the lock. Once the flag is true, later Clean calls never take the lock
        // or touch the database again until a reload replaces the array.
        if (_userRulesLoaded || _dbFactory is null) return;
        lock (_loadGate)
        {
            // Re-check inside the lock so that only one of several threads racing on the first
            // Clean call runs the query.
            if (_userRulesLoaded) return;
            try
            {
                // This uses the synchronous CreateDbContext because Clean is synchronous. The
                // first Clean call blocks on this query while holding the lock.
                using var db = _dbFactory.CreateDbContext();
                var rules = db.MerchantRules.Where(r => r.IsActive).ToList();
                _userRules = ToNormalizedCache(rules);
            }
            catch
            {
                // On a load failure the cache is empty. With a factory present, Clean then skips
                // BrandMap as well and falls through to hygiene plus title-casing only.
                _userRules = Array.Empty<(string, string)>();
            }
            // Mark loaded regardless so a DB outage doesn't hammer the DB on
            // every Clean call. ReloadRulesAsync / SeedBuiltInRulesAsync will
            // refresh it later if needed.
            _userRulesLoaded = true;
        }
    }

    /// <summary>Whether an active rule's pattern appears in the raw text, as in Clean's first step.</summary>
    public bool MatchesRule(string? raw)
    {
        EnsureRulesLoaded();
        var upper = raw?.ToUpperInvariant() + " ";
        return raw != null && _userRules.Any(r => upper.Contains(r.Pattern));
    }

    /// <summary>Clean a raw merchant name.</summary>
    public string? Clean(string? raw)
    {
        // Null, empty and whitespace-only input all give null, before any database access.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        EnsureRulesLoaded();

        // 1. User rules first — they win regardless of input format.
        var rules = _userRules;
        // The array reference was copied into a local above, so a concurrent ReloadRulesAsync
        // swapping in a new array cannot change what this loop walks partway through.
        if (rules.Length > 0)
        {
            // User rules match against the raw input before any prefix, store-number or state
            // stripping. A pattern can therefore key on text such as "POS DEBIT" that the hygiene
            // steps below would remove. A trailing space lets patterns ending in a space match at
            // the end.
            var upper = raw.ToUpperInvariant() + " ";
            foreach (var (pattern, replacement) in rules)
            {
                // The match is an ordinal substring test, so a short pattern matches inside longer
                // words. For example, "CVS" would match any descriptor containing those three
                // letters.
                if (upper.Contains(pattern))
                {
                    // The first pattern in cache order that appears anywhere in the uppercased raw
                    // text wins, and its replacement is returned as-is, with no title-casing. That
                    // replacement may be an empty string, because a null ReplaceWith is cached as
                    // empty.
                    return replacement;
                }
            }
        }

        // 2. No user rule matched — do plain hygiene: strip POS garbage,
        // processor prefixes, store IDs, phone numbers, trailing state codes,
        // then title case.
        var s = raw.Trim();
        // Collapsing runs of whitespace first lets the space-separated prefixes below match input
        // like "POS   PURCHASE".
        s = WhitespaceRun.Replace(s, " ");

        // Only the first matching prefix is stripped, so longer prefixes must sit before shorter
        // ones they start with. For example, "DEBIT" and "POS" are last; if either came first,
        // "POS PURCHASE X" would become "PURCHASE X".
        foreach (var prefix in Prefixes)
        {
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (s.Length == prefix.Length || !char.IsLetter(s[prefix.Length])))
            {
                // Separators left after the prefix are trimmed too. For example, "POS PURCHASE: -
                // *TARGET" becomes "TARGET".
                s = s[prefix.Length..].TrimStart(' ', ':', '-', '*');
                break;
            }
        }

        // The order of these steps matters. The processor regex is anchored at the start, so it
        // runs after the bank prefix is gone. State stripping runs last, so a code is only removed
        // once store numbers and phones no longer trail it. Example: "SQ *BLUE BOTTLE #1234 AZ"
        // becomes "BLUE BOTTLE #1234 AZ", then "BLUE BOTTLE AZ", then "BLUE BOTTLE".
        s = ProcessorPrefix.Replace(s, "");
        // The phone pattern needs whitespace before the number, so digits glued to a word are left
        // alone. For example, " (800) 742-3456" is removed but "X8007423456" is not.
        s = Phone.Replace(s, "");
        s = StoreId.Replace(s, "");
        // This match is case-sensitive and takes any two trailing uppercase letters after a space.
        // For example, "KFC US" becomes "KFC", while "Cafe az" is left unchanged.
        var withState = s.Trim();
        s = TrailingStateCode.Replace(s, "");
        s = s.Trim();

        // If stripping removed everything, the trimmed raw text is title-cased instead, so the
        // result is never empty. TitleCase's split also collapses the whitespace runs the raw text
        // may still have.
        if (s.Length == 0) return TitleCase(raw.Trim());

        // Hardcoded BrandMap fallback: only when there's no DbContextFactory
        // wired up. The parameterless ctor (used by the unit tests) lands
        // here, so the tests get deterministic brand names without any DB.
        // Production with a factory always relies on the MerchantRule table.
        if (_dbFactory is null)
        {
            // BrandMap is matched against the cleaned string, not the raw one, so keys never need
            // to include bank prefixes, store numbers or state codes. It is also tried on the
            // string as it was before state stripping, and a trailing space is appended so keys
            // ending in a space can match at the end.
            var upper = s.ToUpperInvariant() + " ";
            var upperWithState = withState.ToUpperInvariant() + " ";
            foreach (var (pattern, replacement) in BrandMap)
            {
                // BrandMap keys are already uppercase, so the ordinal Contains here compares like
                // with like. The array order decides which key wins.
                if (upper.Contains(pattern) || upperWithState.Contains(pattern))
                {
                    return replacement;
                }
            }
        }

        // This is reached when no rule or brand matched, and always when a factory is present and
        // no user rule matched.
        return TitleCase(s);
    }

    private static string TitleCase(string s)
    {
        // Empty input passes through unchanged. Callers here only pass non-empty strings.
        if (string.IsNullOrEmpty(s)) return s;
        // Splitting with RemoveEmptyEntries also collapses repeated spaces, so the join below
        // produces single spaces.
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Small artifacts we don't want to capitalize in the middle of a phrase.
        var lowerWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "of", "and", "or", "at", "in", "on", "for", "to", "a"
        };
        for (int i = 0; i < words.Length; i++)
        {
            // The whole word is lowercased first, so all-caps bank text loses its caps. For
            // example, "IKEA" becomes "Ikea" unless a rule maps it.
            var w = words[i].ToLowerInvariant();
            // The first word is always capitalized, even when it is a small word. For example,
            // "THE HOME SHOP OF TOYS" becomes "The Home Shop of Toys".
            if (i > 0 && lowerWords.Contains(w))
            {
                words[i] = w;
            }
            else
            {
                // Capitalize the first letter, and the first letter after a hyphen or apostrophe
                var chars = w.ToCharArray();
                // Only the first letter of each segment is raised. The flag resets after a hyphen
                // or apostrophe, so "o'reilly-auto" becomes "O'Reilly-Auto". Leading digits are
                // skipped, so "7eleven" becomes "7Eleven".
                bool done = false;
                for (int c = 0; c < chars.Length; c++)
                {
                    // Non-letters before the first letter leave the flag unset, so a word like
                    // "*shop" becomes "*Shop".
                    if (!done && char.IsLetter(chars[c]))
                    {
                        chars[c] = char.ToUpperInvariant(chars[c]);
                        done = true;
                    }
                    else if (chars[c] == '-' || chars[c] == '\'')
                    {
                        done = false;
                    }
                }
                words[i] = new string(chars);
            }
        }
        // Words are rejoined with single spaces, whatever spacing the input had.
        return string.Join(' ', words);
    }

    /// <summary>
    /// Known brand fragments → normalized names. Keys are matched via `Contains`
    /// against the uppercased input, so the full key should appear as a
    /// contiguous substring in the raw statement descriptor. Order matters:
    /// longer/specific keys must come before shorter/generic ones (e.g.
    /// "AMAZON PRIME" before "AMAZON", "WM SUPERCENTER" before "WM SUPER",
    /// "COSTCO GAS" before "COSTCO"). Generic words like "DOLLAR" alone are
    /// deliberately excluded to avoid false positives.
    /// </summary>
    internal static readonly (string pattern, string replacement)[] BrandMap =
    {
        // ---- Amazon family ----
        ("AMAZON PRIME",                     "Amazon Prime"),
        ("AMAZON WEB SERVICE",               "Amazon Web Services"),
        ("AMAZON MUSIC",                     "Amazon Music"),
        ("KINDLE",                            "Amazon Kindle"),
        ("AUDIBLE",                           "Audible"),
        ("AMZN MKTP",                         "Amazon"),
        ("AMZN DIGITAL",                      "Amazon Digital"),
        ("AMAZON.COM",                        "Amazon"),
        ("AMAZON",                            "Amazon"),

        // ---- Big-box retail ----
        ("WM SUPERCENTER",                    "Walmart"),
        ("WM SUPER",                          "Walmart"),
        ("WALMART",                           "Walmart"),
        ("WAL-MART",                          "Walmart"),
        ("TARGET T-",                         "Target"),
        ("TARGET",                            "Target"),
        ("COSTCO WHSE",                       "Costco"),
        ("COSTCO GAS",                        "Costco Gas"),
        ("COSTCO",                            "Costco"),
        ("SAMS CLUB",                         "Sam's Club"),
        ("SAM'S CLUB",                        "Sam's Club"),
        ("BJS WHOLESALE",                     "BJ's Wholesale"),
        ("DOLLAR GENERAL",                    "Dollar General"),
        ("DOLLAR TREE",                        "Dollar Tree"),
        ("FAMILY DOLLAR",                      "Family Dollar"),

        // ---- Grocery ----
        ("WHOLE FOODS",                        "Whole Foods"),
        ("TRADER JOE",                          "Trader Joe's"),
        ("KROGER",                              "Kroger"),
        ("ALDI",                                "Aldi"),
        ("PUBLIX",                              "Publix"),
        ("SAFEWAY",                             "Safeway"),
        ("WEGMANS",                             "Wegmans"),
        ("SPROUTS",                             "Sprouts"),
        ("FOOD LION",                           "Food Lion"),
        ("HARRIS TEETER",                       "Harris Teeter"),
        ("GIANT EAGLE",                         "Giant Eagle"),
        ("H-E-B",                               "H-E-B"),
        ("HEB ",                                "H-E-B"),
        ("WINN-DIXIE",                          "Winn-Dixie"),
        ("MEIJER",                              "Meijer"),
        ("STOP & SHOP",                         "Stop & Shop"),
        ("SHOPRITE",                            "ShopRite"),
        ("ALBERTSONS",                          "Albertsons"),
        ("VONS",                                "Vons"),
        ("RALPHS",                              "Ralphs"),
        ("FRESH MARKET",                        "The Fresh Market"),
        ("INSTACART",                           "Instacart"),

        // ---- Coffee & fast food ----
        ("STARBUCKS",                           "Starbucks"),
        ("DUNKIN",                              "Dunkin'"),
        ("PEETS COFFEE",                        "Peet's Coffee"),
        ("PEET'S COFFEE",                       "Peet's Coffee"),
        ("MCDONALD",                            "McDonald's"),
        ("CHICK-FIL-A",                         "Chick-fil-A"),
        ("CHICK FIL A",                         "Chick-fil-A"),
        ("CHIPOTLE",                            "Chipotle"),
        ("TACO BELL",                           "Taco Bell"),
        ("SUBWAY",                              "Subway"),
        ("PANERA",                              "Panera"),
        ("WENDY'S",                             "Wendy's"),
        ("WENDYS",                               "Wendy's"),
        ("BURGER KING",                          "Burger King"),
        ("KFC ",                                 "KFC"),
        ("POPEYES",                               "Popeyes"),
        ("SHAKE SHACK",                           "Shake Shack"),
        ("FIVE GUYS",                             "Five Guys"),
        ("IN-N-OUT",                              "In-N-Out"),
        ("IN N OUT",                              "In-N-Out"),
        ("PANDA EXPRESS",                         "Panda Express"),
        ("SONIC DRIVE",                           "Sonic"),
        ("JACK IN THE BOX",                       "Jack in the Box"),
        ("ARBYS",                                 "Arby's"),
        ("ARBY'S",                                "Arby's"),
        ("CULVERS",                               "Culver's"),
        ("CULVER'S",                              "Culver's"),
        ("WHATABURGER",                           "Whataburger"),
        ("RAISING CANE",                          "Raising Cane's"),
        ("DOMINOS",                               "Domino's"),
        ("DOMINO'S",                              "Domino's"),
        ("PIZZA HUT",                             "Pizza Hut"),
        ("PAPA JOHNS",                            "Papa John's"),
        ("LITTLE CAESARS",                        "Little Caesars"),

        // ---- Restaurants ----
        ("OLIVE GARDEN",                          "Olive Garden"),
        ("CHEESECAKE FACTORY",                    "The Cheesecake Factory"),
        ("APPLEBEES",                             "Applebee's"),
        ("APPLEBEE'S",                            "Applebee's"),
        ("TEXAS ROADHOUSE",                      "Texas Roadhouse"),
        ("OUTBACK STEAK",                        "Outback Steakhouse"),
        ("RED LOBSTER",                          "Red Lobster"),
        ("IHOP",                                 "IHOP"),
        ("DENNYS",                               "Denny's"),
        ("DENNY'S",                              "Denny's"),
        ("WAFFLE HOUSE",                         "Waffle House"),
        ("CRACKER BARREL",                       "Cracker Barrel"),
        ("CHEVYS",                               "Chevys"),
        ("QDOBA",                                "Qdoba"),
        ("MOES SOUTHWEST",                       "Moe's Southwest Grill"),

        // ---- Delivery ----
        ("UBER EATS",                            "Uber Eats"),
        ("DOORDASH",                             "DoorDash"),
        ("GRUBHUB",                              "Grubhub"),
        ("POSTMATES",                            "Postmates"),
        ("SEAMLESS",                             "Seamless"),
        ("CAVIAR",                               "Caviar"),
        ("GOPUFF",                               "Gopuff"),

        // ---- Home improvement ----
        ("HOME DEPOT",                           "Home Depot"),
        ("LOWES",                                "Lowe's"),
        ("LOWE'S",                               "Lowe's"),
        ("MENARDS",                              "Menards"),
        ("ACE HARDWARE",                         "Ace Hardware"),
        ("HARBOR FREIGHT",                       "Harbor Freight"),
        ("TRUE VALUE",                           "True Value"),

        // ---- Electronics ----
        ("BEST BUY",                             "Best Buy"),
        ("MICRO CENTER",                         "Micro Center"),
        ("NEWEGG",                               "Newegg"),
        ("BH PHOTO",                             "B&H Photo"),
        ("B&H PHOTO",                            "B&H Photo"),
        ("APPLE STORE",                          "Apple"),
        ("APPLE.COM/BILL",                       "Apple"),
        ("APPLE COM BILL",                       "Apple"),

        // ---- Pharmacy ----
        ("WALGREENS",                            "Walgreens"),
        ("CVS PHARM",                            "CVS Pharmacy"),
        ("CVS/PHARM",                            "CVS Pharmacy"),
        ("CVS",                                  "CVS"),
        ("RITE AID",                             "Rite Aid"),
        ("GOODRX",                               "GoodRx"),

        // ---- Apparel ----
        ("OLD NAVY",                             "Old Navy"),
        ("GAP.COM",                              "Gap"),
        ("BANANA REPUBLIC",                      "Banana Republic"),
        ("H&M ",                                 "H&M"),
        ("ZARA",                                  "Zara"),
        ("UNIQLO",                                "Uniqlo"),
        ("NORDSTROM",                             "Nordstrom"),
        ("MACYS",                                 "Macy's"),
        ("MACY'S",                                "Macy's"),
        ("KOHLS",                                 "Kohl's"),
        ("KOHL'S",                                "Kohl's"),
        ("TJ MAXX",                               "TJ Maxx"),
        ("T.J.MAXX",                              "TJ Maxx"),
        ("MARSHALLS",                             "Marshalls"),
        ("ROSS STORES",                           "Ross"),
        ("ROSS DRESS",                            "Ross"),
        ("BURLINGTON",                            "Burlington"),
        ("SEPHORA",                               "Sephora"),
        ("ULTA BEAUTY",                           "Ulta Beauty"),
        ("ULTA ",                                 "Ulta Beauty"),
        ("BATH & BODY WORKS",                    "Bath & Body Works"),
        ("VICTORIAS SECRET",                      "Victoria's Secret"),
        ("LULULEMON",                             "Lululemon"),
        ("NIKE.COM",                              "Nike"),
        ("NIKE ",                                 "Nike"),
        ("ADIDAS",                                "Adidas"),

        // ---- Streaming & subscriptions ----
        ("NETFLIX",                               "Netflix"),
        ("SPOTIFY",                               "Spotify"),
        ("HULU",                                  "Hulu"),
        ("DISNEY PLUS",                           "Disney+"),
        ("DISNEY+",                               "Disney+"),
        ("HBO MAX",                               "HBO Max"),
        ("MAX.COM",                               "Max"),
        ("PARAMOUNT",                             "Paramount+"),
        ("PEACOCK",                               "Peacock"),
        ("APPLE TV",                              "Apple TV+"),
        ("YOUTUBE PREMIUM",                       "YouTube Premium"),
        ("YOUTUBE TV",                            "YouTube TV"),
        ("YOUTUBE",                               "YouTube"),
        ("TWITCH",                                "Twitch"),
        ("PATREON",                               "Patreon"),
        ("SIRIUSXM",                              "SiriusXM"),
        ("PANDORA",                                "Pandora"),
        ("TIDAL",                                  "Tidal"),
        ("MICROSOFT",                              "Microsoft"),
        ("XBOX ",                                  "Xbox"),
        ("GOOGLE *",                               "Google"),
        ("GOOGLE PLAY",                            "Google Play"),
        ("GOOGLE STORAGE",                         "Google One"),
        ("GOOGLE CLOUD",                           "Google Cloud"),
        ("DROPBOX",                                 "Dropbox"),
        ("ADOBE",                                   "Adobe"),
        ("OPENAI",                                  "OpenAI"),
        ("CHATGPT",                                 "OpenAI"),
        ("ANTHROPIC",                               "Anthropic"),
        ("CLAUDE.AI",                               "Anthropic"),
        ("GITHUB",                                   "GitHub"),
        ("NOTION",                                   "Notion"),
        ("1PASSWORD",                                "1Password"),
        ("LASTPASS",                                 "LastPass"),
        ("NORD VPN",                                 "NordVPN"),
        ("NORDVPN",                                  "NordVPN"),
        ("EXPRESSVPN",                               "ExpressVPN"),

        // ---- Gaming ----
        ("STEAM ",                                   "Steam"),
        ("STEAMPOWERED",                             "Steam"),
        ("PLAYSTATION",                              "PlayStation"),
        ("NINTENDO",                                  "Nintendo"),
        ("EPIC GAMES",                                "Epic Games"),
        ("ROBLOX",                                    "Roblox"),

        // ---- Rideshare & transit ----
        ("UBER TRIP",                                  "Uber"),
        ("UBER *",                                     "Uber"),
        ("UBER ",                                      "Uber"),
        ("LYFT",                                       "Lyft"),

        // ---- Gas ----
        ("SHELL OIL",                                  "Shell"),
        ("SHELL SERVICE",                              "Shell"),
        ("SHELL GAS",                                  "Shell"),
        ("EXXONMOBIL",                                 "ExxonMobil"),
        ("EXXON",                                      "Exxon"),
        ("MOBIL ",                                     "Mobil"),
        ("CHEVRON",                                    "Chevron"),
        ("BP ",                                        "BP"),
        ("BP#",                                        "BP"),
        ("CITGO",                                      "Citgo"),
        ("VALERO",                                     "Valero"),
        ("SUNOCO",                                     "Sunoco"),
        ("MARATHON",                                   "Marathon"),
        ("ARCO ",                                      "ARCO"),
        ("76 GAS",                                     "76"),
        ("SPEEDWAY",                                   "Speedway"),
        ("WAWA",                                       "Wawa"),
        ("SHEETZ",                                      "Sheetz"),
        ("RACETRAC",                                    "RaceTrac"),
        ("CIRCLE K",                                    "Circle K"),
        ("7-ELEVEN",                                    "7-Eleven"),
        ("7 ELEVEN",                                    "7-Eleven"),

        // ---- Airlines & travel ----
        ("DELTA AIR",                                   "Delta Air Lines"),
        ("AMERICAN AIRLINE",                            "American Airlines"),
        ("UNITED AIRLINE",                              "United Airlines"),
        ("SOUTHWEST AIR",                               "Southwest Airlines"),
        ("JETBLUE",                                     "JetBlue"),
        ("ALASKA AIR",                                  "Alaska Airlines"),
        ("SPIRIT AIR",                                  "Spirit Airlines"),
        ("FRONTIER AIR",                                "Frontier Airlines"),
        ("MARRIOTT",                                    "Marriott"),
        ("HILTON",                                      "Hilton"),
        ("HYATT",                                       "Hyatt"),
        ("HOLIDAY INN",                                 "Holiday Inn"),
        ("BEST WESTERN",                                "Best Western"),
        ("AIRBNB",                                      "Airbnb"),
        ("VRBO",                                        "Vrbo"),
        ("EXPEDIA",                                     "Expedia"),
        ("BOOKING.COM",                                 "Booking.com"),
        ("BOOKING ",                                    "Booking.com"),
        ("KAYAK",                                       "Kayak"),
        ("PRICELINE",                                   "Priceline"),
        ("AMTRAK",                                      "Amtrak"),
        ("GREYHOUND",                                   "Greyhound"),

        // ---- Car rental ----
        ("ENTERPRISE RENT",                              "Enterprise Rent-A-Car"),
        ("HERTZ",                                        "Hertz"),
        ("AVIS",                                         "Avis"),
        ("BUDGET RENT",                                  "Budget Rent-A-Car"),

        // ---- Telecom & utilities ----
        ("VERIZON",                                      "Verizon"),
        ("AT&T ",                                        "AT&T"),
        ("ATT*BILL",                                     "AT&T"),
        ("T-MOBILE",                                     "T-Mobile"),
        ("TMOBILE",                                      "T-Mobile"),
        ("SPRINT",                                        "Sprint"),
        ("COMCAST",                                      "Comcast"),
        ("XFINITY",                                      "Xfinity"),
        ("SPECTRUM",                                     "Spectrum"),
        ("COX COMM",                                      "Cox Communications"),
        ("CENTURYLINK",                                   "CenturyLink"),

        // ---- Payments ----
        ("PAYPAL",                                        "PayPal"),
        ("VENMO",                                         "Venmo"),
        ("CASH APP",                                       "Cash App"),
        ("CASHAPP",                                        "Cash App"),
        ("ZELLE",                                          "Zelle"),
        ("APPLE CASH",                                     "Apple Cash"),
        ("APPLE PAY",                                      "Apple Pay"),
        ("GOOGLE PAY",                                     "Google Pay"),
        ("WISE ",                                          "Wise"),
        ("WESTERN UNION",                                  "Western Union"),
        ("MONEYGRAM",                                       "MoneyGram"),
        ("COINBASE",                                       "Coinbase"),
        ("ROBINHOOD",                                      "Robinhood"),

        // ---- Investments ----
        ("FIDELITY",                                       "Fidelity"),
        ("VANGUARD",                                       "Vanguard"),
        ("CHARLES SCHWAB",                                 "Charles Schwab"),
        ("E*TRADE",                                         "E*TRADE"),
        ("ETRADE",                                          "E*TRADE"),

        // ---- Pets ----
        ("PETCO",                                          "Petco"),
        ("PETSMART",                                       "PetSmart"),
        ("CHEWY.COM",                                      "Chewy"),
        ("CHEWY ",                                          "Chewy"),

        // ---- Office & toy ----
        ("STAPLES",                                        "Staples"),
        ("OFFICE DEPOT",                                   "Office Depot"),
        ("TOYS R US",                                      "Toys R Us"),

        // ---- Post offices & shipping ----
        ("USPS.COM",                                       "USPS"),
        ("FEDEX",                                          "FedEx"),
        ("UPS ",                                            "UPS"),

        // ---- DMV & government ----
        ("DMV ",                                            "DMV"),
        ("IRS USATAXPYMT",                                 "IRS"),

        // ---- Insurance ----
        ("STATE FARM",                                     "State Farm"),
        ("GEICO",                                          "GEICO"),
        ("PROGRESSIVE INS",                                "Progressive"),
        ("ALLSTATE",                                       "Allstate"),
        ("USAA ",                                          "USAA"),

        // ---- Dating & fitness ----
        ("HINGE",                                          "Hinge"),
        ("TINDER",                                         "Tinder"),
        ("BUMBLE",                                         "Bumble"),
        ("MATCH.COM",                                      "Match.com"),
        ("PLANET FITNESS",                                 "Planet Fitness"),
        ("LA FITNESS",                                     "LA Fitness"),
        ("24 HOUR FITNESS",                                "24 Hour Fitness"),
        ("EQUINOX",                                        "Equinox"),
        ("CLASSPASS",                                      "ClassPass"),
        ("PELOTON",                                        "Peloton"),

        // ---- Learning ----
        ("COURSERA",                                       "Coursera"),
        ("UDEMY",                                          "Udemy"),
        ("DUOLINGO",                                       "Duolingo"),
        ("KHAN ACADEMY",                                   "Khan Academy"),
    };

    /// <summary>
    /// POS-generic prefixes that leak into descriptions from the bank statement layer.
    /// Only the first matching prefix is stripped, once, at the start of the string.
    /// </summary>
    private static readonly string[] Prefixes =
    {
        "POS PURCHASE",
        "POS DEBIT",
        "POS CREDIT",
        "DEBIT CARD PURCHASE",
        "DEBIT CARD PAYMENT",
        "DEBIT PURCHASE",
        "CREDIT CARD PURCHASE",
        "CHECK CARD PURCHASE",
        "CHECK CARD",
        "CHECKCARD",
        "ACH DEBIT",
        "ACH CREDIT",
        "ONLINE TRANSFER",
        "ELECTRONIC PAYMENT",
        "EXTERNAL WITHDRAWAL",
        "PURCHASE AUTHORIZED ON",
        "RECURRING PAYMENT",
        "VISA PURCHASE",
        "MASTERCARD PURCHASE",
        "DEBIT",
        "POS",
    };

    // ---- Compiled regexes ----
    // Processor prefixes like "SQ *STARBUCKS" or "TST*POPEYES" — strip just the prefix,
    // keeping the following portion which may itself match a brand rule.
    private static readonly Regex ProcessorPrefix =
        new(@"^(?:SQ|TST|SP|PP|PY|IC|TSP)\s*\*\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Phone-number-like patterns: "800-742-3456", "(800) 742-3456", etc.
    private static readonly Regex Phone =
        new(@"\s+\(?\d{3}\)?[-.\s]?\d{3}[-.\s]?\d{4}\b", RegexOptions.Compiled);

    // Store number trailers: "#1234", "STORE #1234".
    private static readonly Regex StoreId =
        new(@"\s+(?:STORE\s+)?#\s*\d+\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Two-letter state codes at the end: "WALMART AZ", "STARBUCKS PHOENIX AZ".
    private static readonly Regex TrailingStateCode =
        new(@"\s+[A-Z]{2}\s*$", RegexOptions.Compiled);

    // Multiple spaces → single space
    private static readonly Regex WhitespaceRun =
        new(@"\s+", RegexOptions.Compiled);
}
