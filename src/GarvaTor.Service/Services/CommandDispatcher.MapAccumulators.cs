/*
 * Holds the nested data types that CommandDispatcher uses for map output and rule caching.
 * MapMarkerItem is an immutable marker snapshot. MapRouteAccumulator and MapMarkerAccumulator are
 * mutable. Their identifying fields are fixed when they are constructed, and their counters,
 * coordinates, list flags and app sets can change afterwards. MapMarkerItem has the same fields as
 * MapMarkerAccumulator, except that its app collections are read-only lists rather than sets.
 * CachedManagedRules pairs a list of firewall rules with an expiry instant.
 */
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Written as a record with an explicit constructor and Deconstruct, so it can be built
    /// positionally, taken apart into all twenty values, and copied with a with-expression. Record
    /// equality compares each property with its default comparer. Apps, AppIds and FlowBreakdown
    /// are therefore compared by reference, so two items holding equal but separate lists are not
    /// equal.
    /// </summary>
    private sealed record MapMarkerItem
    {
        /// <summary>
        /// The parameter order here must match the order in Deconstruct. A positional pattern or
        /// deconstruction binds values by position, so adding or reordering a field means changing
        /// both in step.
        /// </summary>
        public MapMarkerItem(
            string Key,
            string Ip,
            string Role,
            string Verdict,
            double? Lat,
            double? Lon,
            string Country,
            string LocalOwner,
            int Count,
            bool FlashRecent,
            string LastTs,
            bool Listed,
            string ListedLevel,
            IReadOnlyList<string> Apps,
            IReadOnlyList<string> AppIds,
            int AllowIn,
            int AllowOut,
            int BlockIn,
            int BlockOut,
            IReadOnlyDictionary<string, int> FlowBreakdown)
        {
            this.Key = Key;
            this.Ip = Ip;
            this.Role = Role;
            this.Verdict = Verdict;
            this.Lat = Lat;
            this.Lon = Lon;
            this.Country = Country;
            this.LocalOwner = LocalOwner;
            this.Count = Count;
            this.FlashRecent = FlashRecent;
            this.LastTs = LastTs;
            this.Listed = Listed;
            this.ListedLevel = ListedLevel;
            // The collections are stored as passed and not copied. The read-only interfaces only
            // stop changes made through this item, so a caller that still holds the underlying
            // list or dictionary can change what the item reports.
            this.Apps = Apps;
            this.AppIds = AppIds;
            this.AllowIn = AllowIn;
            this.AllowOut = AllowOut;
            this.BlockIn = BlockIn;
            this.BlockOut = BlockOut;
            this.FlowBreakdown = FlowBreakdown;
        }

        public string Key { get; init; }
        public string Ip { get; init; }
        public string Role { get; init; }
        public string Verdict { get; init; }
        public double? Lat { get; init; }
        public double? Lon { get; init; }
        public string Country { get; init; }
        public string LocalOwner { get; init; }
        public int Count { get; init; }
        public bool FlashRecent { get; init; }
        public string LastTs { get; init; }
        public bool Listed { get; init; }
        public string ListedLevel { get; init; }
        public IReadOnlyList<string> Apps { get; init; }
        public IReadOnlyList<string> AppIds { get; init; }
        public int AllowIn { get; init; }
        public int AllowOut { get; init; }
        public int BlockIn { get; init; }
        public int BlockOut { get; init; }
        public IReadOnlyDictionary<string, int> FlowBreakdown { get; init; }

        /// <summary>
        /// Hands out the same references that the properties hold. Deconstructing into variables
        /// therefore shares the collections with this item.
        /// </summary>
        public void Deconstruct(
            out string Key,
            out string Ip,
            out string Role,
            out string Verdict,
            out double? Lat,
            out double? Lon,
            out string Country,
            out string LocalOwner,
            out int Count,
            out bool FlashRecent,
            out string LastTs,
            out bool Listed,
            out string ListedLevel,
            out IReadOnlyList<string> Apps,
            out IReadOnlyList<string> AppIds,
            out int AllowIn,
            out int AllowOut,
            out int BlockIn,
            out int BlockOut,
            out IReadOnlyDictionary<string, int> FlowBreakdown)
        {
            Key = this.Key;
            Ip = this.Ip;
            Role = this.Role;
            Verdict = this.Verdict;
            Lat = this.Lat;
            Lon = this.Lon;
            Country = this.Country;
            LocalOwner = this.LocalOwner;
            Count = this.Count;
            FlashRecent = this.FlashRecent;
            LastTs = this.LastTs;
            Listed = this.Listed;
            ListedLevel = this.ListedLevel;
            Apps = this.Apps;
            AppIds = this.AppIds;
            AllowIn = this.AllowIn;
            AllowOut = this.AllowOut;
            BlockIn = this.BlockIn;
            BlockOut = this.BlockOut;
            FlowBreakdown = this.FlowBreakdown;
        }
    }

    /// <summary>
    /// Key, SrcIp and DstIp are get-only, so one instance stands for one fixed source and
    /// destination pair. Every other value has a setter and can be updated in place after the
    /// instance is built.
    /// </summary>
    private sealed class MapRouteAccumulator
    {
        public MapRouteAccumulator(
            string Key,
            string SrcIp,
            string DstIp,
            double? SrcLat,
            double? SrcLon,
            string SrcCountry,
            double? DstLat,
            double? DstLon,
            string DstCountry,
            int Count,
            string LastTs,
            bool Listed,
            string ListedLevel,
            bool SrcListed,
            string SrcListedLevel,
            bool DstListed,
            string DstListedLevel,
            int AllowIn,
            int AllowOut,
            int BlockIn,
            int BlockOut,
            Dictionary<string, int> FlowBreakdown)
        {
            // FlowBreakdown is kept as the caller's own Dictionary instance. Changes made through
            // this property are seen by any other holder of that dictionary, and the reverse is
            // also true.
            this.Key = Key;
            this.SrcIp = SrcIp;
            this.DstIp = DstIp;
            this.SrcLat = SrcLat;
            this.SrcLon = SrcLon;
            this.SrcCountry = SrcCountry;
            this.DstLat = DstLat;
            this.DstLon = DstLon;
            this.DstCountry = DstCountry;
            this.Count = Count;
            this.LastTs = LastTs;
            this.Listed = Listed;
            this.ListedLevel = ListedLevel;
            this.SrcListed = SrcListed;
            this.SrcListedLevel = SrcListedLevel;
            this.DstListed = DstListed;
            this.DstListedLevel = DstListedLevel;
            this.AllowIn = AllowIn;
            this.AllowOut = AllowOut;
            this.BlockIn = BlockIn;
            this.BlockOut = BlockOut;
            this.FlowBreakdown = FlowBreakdown;
            // Both app sets start empty for each instance and compare with OrdinalIgnoreCase.
            // Adding "App" and then "app" leaves a single entry, and Add returns false for the
            // second one.
            this.Apps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.AppIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Key { get; }
        public string SrcIp { get; }
        public string DstIp { get; }
        /// <summary>
        /// The endpoint coordinates and country names are settable, so they can be filled in or
        /// replaced after construction. Being nullable, Lat and Lon can be left without a value.
        /// </summary>
        public double? SrcLat { get; set; }
        public double? SrcLon { get; set; }
        public string SrcCountry { get; set; }
        public double? DstLat { get; set; }
        public double? DstLon { get; set; }
        public string DstCountry { get; set; }
        public int Count { get; set; }
        public string LastTs { get; set; }
        /// <summary>
        /// The route has its own Listed and ListedLevel, separate from the per-endpoint SrcListed
        /// and DstListed flags. The two are set independently and nothing here keeps them
        /// consistent.
        /// </summary>
        public bool Listed { get; set; }
        public string ListedLevel { get; set; }
        public bool SrcListed { get; set; }
        public string SrcListedLevel { get; set; }
        public bool DstListed { get; set; }
        public string DstListedLevel { get; set; }
        /// <summary>
        /// These four counters are plain ints with no bounds check. Arithmetic on them follows the
        /// project's checked or unchecked overflow setting.
        /// </summary>
        public int AllowIn { get; set; }
        public int AllowOut { get; set; }
        public int BlockIn { get; set; }
        public int BlockOut { get; set; }
        /// <summary>
        /// Has only a getter, so the dictionary itself cannot be swapped out, but its entries can
        /// still be added, changed or removed.
        /// </summary>
        public Dictionary<string, int> FlowBreakdown { get; }
        public HashSet<string> Apps { get; }
        public HashSet<string> AppIds { get; }
    }

    /// <summary>
    /// Key, Ip, Role and Verdict are get-only, so these four fix what one marker stands for. Any
    /// other combination of them needs a separate instance, while location, owner, counters and
    /// list status stay mutable.
    /// </summary>
    private sealed class MapMarkerAccumulator
    {
        public MapMarkerAccumulator(
            string Key,
            string Ip,
            string Role,
            string Verdict,
            double? Lat,
            double? Lon,
            string Country,
            string LocalOwner,
            int Count,
            bool FlashRecent,
            string LastTs,
            bool Listed,
            string ListedLevel,
            int AllowIn,
            int AllowOut,
            int BlockIn,
            int BlockOut,
            Dictionary<string, int> FlowBreakdown)
        {
            // FlowBreakdown is stored by reference here as well. It is the same dictionary the
            // caller passed in.
            this.Key = Key;
            this.Ip = Ip;
            this.Role = Role;
            this.Verdict = Verdict;
            this.Lat = Lat;
            this.Lon = Lon;
            this.Country = Country;
            this.LocalOwner = LocalOwner;
            this.Count = Count;
            this.FlashRecent = FlashRecent;
            this.LastTs = LastTs;
            this.Listed = Listed;
            this.ListedLevel = ListedLevel;
            this.AllowIn = AllowIn;
            this.AllowOut = AllowOut;
            this.BlockIn = BlockIn;
            this.BlockOut = BlockOut;
            this.FlowBreakdown = FlowBreakdown;
            // The app sets ignore case, like those on the route accumulator. They start empty
            // whatever the constructor arguments are.
            this.Apps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            this.AppIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Key { get; }
        public string Ip { get; }
        public string Role { get; }
        public string Verdict { get; }
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public string Country { get; set; }
        public string LocalOwner { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// FlashRecent and LastTs are plain settable values. No code here ties them to each other
        /// or to the current time.
        /// </summary>
        public bool FlashRecent { get; set; }
        public string LastTs { get; set; }
        public bool Listed { get; set; }
        public string ListedLevel { get; set; }
        public int AllowIn { get; set; }
        public int AllowOut { get; set; }
        public int BlockIn { get; set; }
        public int BlockOut { get; set; }
        public Dictionary<string, int> FlowBreakdown { get; }
        public HashSet<string> Apps { get; }
        public HashSet<string> AppIds { get; }
    }

    /// <summary>
    /// Pairs a rule list with an absolute expiry instant. A DateTimeOffset compares by its UTC
    /// instant, whatever its stored offset, so freshness checks against it are not affected by the
    /// offset the value was written with.
    /// </summary>
    private sealed record CachedManagedRules(
        IReadOnlyList<FirewallRuleInfo> Rules,
        DateTimeOffset ExpiresUtc);
}
