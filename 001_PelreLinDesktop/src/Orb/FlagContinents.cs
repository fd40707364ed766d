/*
 * Maps flag asset codes to a continent group and gives each group its Chinese display label. Order
 * fixes the sequence of the eight groups and pairs each FlagContinent with its label. Resolve
 * looks a code up in the case-insensitive Map and sends anything blank or unlisted to
 * Organization, and NameZh reads labels back out of Order. The picker ordering walks Order and
 * calls Resolve for each flag, so each flag lands in exactly one group. A code missing from Map
 * shows up in the last group rather than being dropped.
 */
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Orb;

/// <summary>按大洲归类国家/地区（下拉分组用；不含壁纸场景）</summary>
internal enum FlagContinent
{
    /// <summary>亚洲</summary>
    Asia,

    /// <summary>欧洲</summary>
    Europe,

    /// <summary>非洲</summary>
    Africa,

    /// <summary>北美洲</summary>
    NorthAmerica,

    /// <summary>南美洲</summary>
    SouthAmerica,

    /// <summary>大洋洲</summary>
    Oceania,

    /// <summary>南极洲</summary>
    Antarctica,

    /// <summary>国际组织与其他</summary>
    Organization
}

/// <summary>国家码 → 大洲（与 assets/flags 内文件名一致）</summary>
internal static class FlagContinents
{
    /// <summary>派发顺序（与下拉选择器分组一致）</summary>
    internal static readonly Region[] Order =
    {
        new(FlagContinent.Asia, "亚洲"),
        new(FlagContinent.Europe, "欧洲"),
        new(FlagContinent.Africa, "非洲"),
        new(FlagContinent.NorthAmerica, "北美洲"),
        new(FlagContinent.SouthAmerica, "南美洲"),
        new(FlagContinent.Oceania, "大洋洲"),
        new(FlagContinent.Antarctica, "南极洲"),
        new(FlagContinent.Organization, "组织与其他")
    };

    /// <summary>
    /// Resolve never throws for any string, null included, and always returns one of the eight
    /// members, so callers can group by it without a separate unknown bucket. Unknown codes share
    /// the Organization group with the codes the map sends there explicitly.
    /// </summary>
    internal static FlagContinent Resolve(string code)
    {
        // Null, empty and whitespace-only input stop here, before Trim is called on a null
        // reference, and are treated the same as an unlisted code.
        if (string.IsNullOrWhiteSpace(code)) return FlagContinent.Organization;
        // Trim plus the map's OrdinalIgnoreCase comparer makes " CN ", "cn" and "Cn" all resolve
        // to Asia. The key must match a whole entry: hyphenated codes such as "gb-eng" have
        // entries of their own, and a hyphenated code without one, for example "es-xx", falls back
        // to Organization rather than to the continent of its prefix.
        return Map.TryGetValue(code.Trim(), out var continent) ? continent : FlagContinent.Organization;
    }

    /// <summary>
    /// Returns the Chinese label paired with a continent in Order, so the label shown for a group
    /// comes from the same table that sets group order, and editing one entry there changes both.
    /// </summary>
    internal static string NameZh(FlagContinent c)
    {
        // A linear scan is enough here: Order has eight entries, one per enum member, and the
        // first matching entry wins.
        foreach (var r in Order)
        {
            // Enum equality compares the underlying values, so if two Order entries ever shared an
            // Id, the one placed earlier would supply the label.
            if (r.Id == c) return r.NameZh;
        }

        // Reached only for a value outside the declared members, such as an integer cast to
        // FlagContinent, because all eight members appear in Order.
        return "其他";
    }

    /// <summary>
    /// Pairs a continent with its display label; as a readonly record struct it is copied by value
    /// and two instances are equal when both fields match.
    /// </summary>
    internal readonly record struct Region(FlagContinent Id, string NameZh);

    /// <summary>
    /// Keys are flag codes compared ignoring case, so "CN" and "cn" are one key. The entries use
    /// indexer initializers, so a repeated key does not throw during type initialization; the later
    /// assignment silently replaces the earlier one. Map is declared after Order but is only read
    /// when Resolve runs, after all static initializers have finished, so the textual order of the
    /// two fields does not matter. A flag whose code is left out here still appears in the picker,
    /// but under the last group.
    /// </summary>
    private static readonly Dictionary<string, FlagContinent> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ad"] = FlagContinent.Europe,
        ["ae"] = FlagContinent.Asia,
        ["af"] = FlagContinent.Asia,
        ["african_union"] = FlagContinent.Africa,
        ["ag"] = FlagContinent.NorthAmerica,
        ["ai"] = FlagContinent.NorthAmerica,
        ["al"] = FlagContinent.Europe,
        ["am"] = FlagContinent.Asia,
        ["ao"] = FlagContinent.Africa,
        ["aq"] = FlagContinent.Antarctica,
        ["ar"] = FlagContinent.SouthAmerica,
        ["arab"] = FlagContinent.Organization,
        ["as"] = FlagContinent.Oceania,
        ["asean"] = FlagContinent.Organization,
        ["at"] = FlagContinent.Europe,
        ["au"] = FlagContinent.Oceania,
        ["aw"] = FlagContinent.NorthAmerica,
        ["ax"] = FlagContinent.Europe,
        ["az"] = FlagContinent.Asia,
        ["ba"] = FlagContinent.Europe,
        ["bb"] = FlagContinent.NorthAmerica,
        ["bd"] = FlagContinent.Asia,
        ["be"] = FlagContinent.Europe,
        ["bf"] = FlagContinent.Africa,
        ["bg"] = FlagContinent.Europe,
        ["bh"] = FlagContinent.Asia,
        ["bi"] = FlagContinent.Africa,
        ["bj"] = FlagContinent.Africa,
        ["bl"] = FlagContinent.NorthAmerica,
        ["bm"] = FlagContinent.NorthAmerica,
        ["bn"] = FlagContinent.Asia,
        ["bo"] = FlagContinent.SouthAmerica,
        ["bq"] = FlagContinent.NorthAmerica,
        ["br"] = FlagContinent.SouthAmerica,
        ["bs"] = FlagContinent.NorthAmerica,
        ["bt"] = FlagContinent.Asia,
        ["bv"] = FlagContinent.Antarctica,
        ["bw"] = FlagContinent.Africa,
        ["by"] = FlagContinent.Europe,
        ["bz"] = FlagContinent.NorthAmerica,
        ["ca"] = FlagContinent.NorthAmerica,
        ["cc"] = FlagContinent.Asia,
        ["cd"] = FlagContinent.Africa,
        ["cefta"] = FlagContinent.Organization,
        ["cf"] = FlagContinent.Africa,
        ["cg"] = FlagContinent.Africa,
        ["ch"] = FlagContinent.Europe,
        ["ci"] = FlagContinent.Africa,
        ["ck"] = FlagContinent.Oceania,
        ["cl"] = FlagContinent.SouthAmerica,
        ["cm"] = FlagContinent.Africa,
        ["cn"] = FlagContinent.Asia,
        ["co"] = FlagContinent.SouthAmerica,
        ["cp"] = FlagContinent.Organization,
        ["cr"] = FlagContinent.NorthAmerica,
        ["cu"] = FlagContinent.NorthAmerica,
        ["cv"] = FlagContinent.Africa,
        ["cw"] = FlagContinent.NorthAmerica,
        ["cx"] = FlagContinent.Asia,
        ["cy"] = FlagContinent.Asia,
        ["cz"] = FlagContinent.Europe,
        ["de"] = FlagContinent.Europe,
        ["dg"] = FlagContinent.Africa,
        ["dj"] = FlagContinent.Africa,
        ["dk"] = FlagContinent.Europe,
        ["dm"] = FlagContinent.NorthAmerica,
        ["do"] = FlagContinent.NorthAmerica,
        ["dz"] = FlagContinent.Africa,
        ["eac"] = FlagContinent.Africa,
        ["ec"] = FlagContinent.SouthAmerica,
        ["ee"] = FlagContinent.Europe,
        ["eg"] = FlagContinent.Africa,
        ["eh"] = FlagContinent.Africa,
        ["er"] = FlagContinent.Africa,
        ["es"] = FlagContinent.Europe,
        ["es-ct"] = FlagContinent.Europe,
        ["es-ga"] = FlagContinent.Europe,
        ["es-pv"] = FlagContinent.Europe,
        ["et"] = FlagContinent.Africa,
        ["eu"] = FlagContinent.Organization,
        ["fi"] = FlagContinent.Europe,
        ["fj"] = FlagContinent.Oceania,
        ["fk"] = FlagContinent.SouthAmerica,
        ["fm"] = FlagContinent.Oceania,
        ["fo"] = FlagContinent.Europe,
        ["fr"] = FlagContinent.Europe,
        ["ga"] = FlagContinent.Africa,
        ["gb"] = FlagContinent.Europe,
        ["gb-eng"] = FlagContinent.Europe,
        ["gb-nir"] = FlagContinent.Europe,
        ["gb-sct"] = FlagContinent.Europe,
        ["gb-wls"] = FlagContinent.Europe,
        ["gd"] = FlagContinent.NorthAmerica,
        ["ge"] = FlagContinent.Asia,
        ["gf"] = FlagContinent.SouthAmerica,
        ["gg"] = FlagContinent.Europe,
        ["gh"] = FlagContinent.Africa,
        ["gi"] = FlagContinent.Europe,
        ["gl"] = FlagContinent.NorthAmerica,
        ["gm"] = FlagContinent.Africa,
        ["gn"] = FlagContinent.Africa,
        ["gp"] = FlagContinent.NorthAmerica,
        ["gq"] = FlagContinent.Africa,
        ["gr"] = FlagContinent.Europe,
        ["gs"] = FlagContinent.SouthAmerica,
        ["gt"] = FlagContinent.NorthAmerica,
        ["gu"] = FlagContinent.Oceania,
        ["gw"] = FlagContinent.Africa,
        ["gy"] = FlagContinent.SouthAmerica,
        ["hk"] = FlagContinent.Asia,
        ["hm"] = FlagContinent.Antarctica,
        ["hn"] = FlagContinent.NorthAmerica,
        ["hr"] = FlagContinent.Europe,
        ["ht"] = FlagContinent.NorthAmerica,
        ["hu"] = FlagContinent.Europe,
        ["ic"] = FlagContinent.Africa,
        ["id"] = FlagContinent.Asia,
        ["ie"] = FlagContinent.Europe,
        ["il"] = FlagContinent.Asia,
        ["im"] = FlagContinent.Europe,
        ["in"] = FlagContinent.Asia,
        ["io"] = FlagContinent.Asia,
        ["iq"] = FlagContinent.Asia,
        ["ir"] = FlagContinent.Asia,
        ["is"] = FlagContinent.Europe,
        ["it"] = FlagContinent.Europe,
        ["je"] = FlagContinent.Europe,
        ["jm"] = FlagContinent.NorthAmerica,
        ["jo"] = FlagContinent.Asia,
        ["jp"] = FlagContinent.Asia,
        ["ke"] = FlagContinent.Africa,
        ["kg"] = FlagContinent.Asia,
        ["kh"] = FlagContinent.Asia,
        ["ki"] = FlagContinent.Oceania,
        ["km"] = FlagContinent.Africa,
        ["kn"] = FlagContinent.NorthAmerica,
        ["kp"] = FlagContinent.Asia,
        ["kr"] = FlagContinent.Asia,
        ["kw"] = FlagContinent.Asia,
        ["ky"] = FlagContinent.NorthAmerica,
        ["kz"] = FlagContinent.Asia,
        ["la"] = FlagContinent.Asia,
        ["lb"] = FlagContinent.Asia,
        ["lc"] = FlagContinent.NorthAmerica,
        ["li"] = FlagContinent.Europe,
        ["lk"] = FlagContinent.Asia,
        ["lr"] = FlagContinent.Africa,
        ["ls"] = FlagContinent.Africa,
        ["lt"] = FlagContinent.Europe,
        ["lu"] = FlagContinent.Europe,
        ["lv"] = FlagContinent.Europe,
        ["ly"] = FlagContinent.Africa,
        ["ma"] = FlagContinent.Africa,
        ["mc"] = FlagContinent.Europe,
        ["md"] = FlagContinent.Europe,
        ["me"] = FlagContinent.Europe,
        ["mf"] = FlagContinent.NorthAmerica,
        ["mg"] = FlagContinent.Africa,
        ["mh"] = FlagContinent.Oceania,
        ["mk"] = FlagContinent.Europe,
        ["ml"] = FlagContinent.Africa,
        ["mm"] = FlagContinent.Asia,
        ["mn"] = FlagContinent.Asia,
        ["mo"] = FlagContinent.Asia,
        ["mp"] = FlagContinent.Oceania,
        ["mq"] = FlagContinent.NorthAmerica,
        ["mr"] = FlagContinent.Africa,
        ["ms"] = FlagContinent.NorthAmerica,
        ["mt"] = FlagContinent.Europe,
        ["mu"] = FlagContinent.Africa,
        ["mv"] = FlagContinent.Asia,
        ["mw"] = FlagContinent.Africa,
        ["mx"] = FlagContinent.NorthAmerica,
        ["my"] = FlagContinent.Asia,
        ["mz"] = FlagContinent.Africa,
        ["na"] = FlagContinent.Africa,
        ["nc"] = FlagContinent.Oceania,
        ["ne"] = FlagContinent.Africa,
        ["nf"] = FlagContinent.Oceania,
        ["ng"] = FlagContinent.Africa,
        ["ni"] = FlagContinent.NorthAmerica,
        ["nl"] = FlagContinent.Europe,
        ["no"] = FlagContinent.Europe,
        ["np"] = FlagContinent.Asia,
        ["nr"] = FlagContinent.Oceania,
        ["nu"] = FlagContinent.Oceania,
        ["nz"] = FlagContinent.Oceania,
        ["om"] = FlagContinent.Asia,
        ["pa"] = FlagContinent.NorthAmerica,
        ["pc"] = FlagContinent.Oceania,
        ["pe"] = FlagContinent.SouthAmerica,
        ["pf"] = FlagContinent.Oceania,
        ["pg"] = FlagContinent.Oceania,
        ["ph"] = FlagContinent.Asia,
        ["pk"] = FlagContinent.Asia,
        ["pl"] = FlagContinent.Europe,
        ["pm"] = FlagContinent.NorthAmerica,
        ["pn"] = FlagContinent.Oceania,
        ["pr"] = FlagContinent.NorthAmerica,
        ["ps"] = FlagContinent.Asia,
        ["pt"] = FlagContinent.Europe,
        ["pw"] = FlagContinent.Oceania,
        ["py"] = FlagContinent.SouthAmerica,
        ["qa"] = FlagContinent.Asia,
        ["re"] = FlagContinent.Africa,
        ["ro"] = FlagContinent.Europe,
        ["rs"] = FlagContinent.Europe,
        ["ru"] = FlagContinent.Europe,
        ["rw"] = FlagContinent.Africa,
        ["sa"] = FlagContinent.Asia,
        ["sb"] = FlagContinent.Oceania,
        ["sc"] = FlagContinent.Africa,
        ["sd"] = FlagContinent.Africa,
        ["se"] = FlagContinent.Europe,
        ["sg"] = FlagContinent.Asia,
        ["sh"] = FlagContinent.Africa,
        ["sh-ac"] = FlagContinent.Africa,
        ["sh-hl"] = FlagContinent.Africa,
        ["sh-ta"] = FlagContinent.Africa,
        ["si"] = FlagContinent.Europe,
        ["sj"] = FlagContinent.Europe,
        ["sk"] = FlagContinent.Europe,
        ["sl"] = FlagContinent.Africa,
        ["sm"] = FlagContinent.Europe,
        ["sn"] = FlagContinent.Africa,
        ["so"] = FlagContinent.Africa,
        ["sr"] = FlagContinent.SouthAmerica,
        ["ss"] = FlagContinent.Africa,
        ["st"] = FlagContinent.Africa,
        ["sv"] = FlagContinent.NorthAmerica,
        ["sx"] = FlagContinent.NorthAmerica,
        ["sy"] = FlagContinent.Asia,
        ["sz"] = FlagContinent.Africa,
        ["tc"] = FlagContinent.NorthAmerica,
        ["td"] = FlagContinent.Africa,
        ["tf"] = FlagContinent.Antarctica,
        ["tg"] = FlagContinent.Africa,
        ["th"] = FlagContinent.Asia,
        ["tj"] = FlagContinent.Asia,
        ["tk"] = FlagContinent.Oceania,
        ["tl"] = FlagContinent.Asia,
        ["tm"] = FlagContinent.Asia,
        ["tn"] = FlagContinent.Africa,
        ["to"] = FlagContinent.Oceania,
        ["tr"] = FlagContinent.Asia,
        ["tt"] = FlagContinent.NorthAmerica,
        ["tv"] = FlagContinent.Oceania,
        ["tw"] = FlagContinent.Asia,
        ["tz"] = FlagContinent.Africa,
        ["ua"] = FlagContinent.Europe,
        ["ug"] = FlagContinent.Africa,
        ["um"] = FlagContinent.Oceania,
        ["un"] = FlagContinent.Organization,
        ["us"] = FlagContinent.NorthAmerica,
        ["uy"] = FlagContinent.SouthAmerica,
        ["uz"] = FlagContinent.Asia,
        ["va"] = FlagContinent.Europe,
        ["vc"] = FlagContinent.NorthAmerica,
        ["ve"] = FlagContinent.SouthAmerica,
        ["vg"] = FlagContinent.NorthAmerica,
        ["vi"] = FlagContinent.NorthAmerica,
        ["vn"] = FlagContinent.Asia,
        ["vu"] = FlagContinent.Oceania,
        ["wf"] = FlagContinent.Oceania,
        ["ws"] = FlagContinent.Oceania,
        ["xa"] = FlagContinent.Africa,
        ["xk"] = FlagContinent.Europe,
        ["ye"] = FlagContinent.Asia,
        ["yt"] = FlagContinent.Africa,
        ["za"] = FlagContinent.Africa,
        ["zm"] = FlagContinent.Africa,
        ["zw"] = FlagContinent.Africa
    };
}
