/*
 * Declares the mod's BepInEx settings, binds them to a config file, and turns the text-valued ones
 * into collections that other code can look up. Bind has to run once with the plugin's ConfigFile
 * before any accessor is called, because each accessor dereferences its entry with the
 * null-forgiving operator. Every accessor reads the entry's current Value and builds a new
 * collection on each call, so a value edited mid-session shows up on the next call. Lists come in
 * two shapes: comma-separated ones go through the lazy Split, and ' | '-separated 'Name : value'
 * ones go through ComponentList, Pairs or WeatherRateList. Malformed entries are logged through
 * Plugin.Log as warnings and skipped rather than thrown, and names are compared ordinally and
 * case-insensitively.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace DraneNex;

/// <summary>
/// A static holder, so there is one set of entries per process. Every ConfigEntry field stays null
/// until Bind assigns it, and the '?' on each type records that.
/// </summary>
internal static class Cfg
{
    /// <summary>
    /// Announce stores this enum, and BepInEx writes an enum setting to the cfg file by its member
    /// name. The member names are therefore the words players type, and renaming one changes which
    /// text a saved file has to contain.
    /// </summary>
    public enum Notice { Tip, Notification, Chat, Off }

    /// <summary>
    /// Several fields are not named like their config keys: Components is key "Weights", Floors is
    /// "MinimumRates", FloorSkipMoons is "MinimumRatesSkipMoons", UnlockerPool is "Pool" and
    /// UnlockerExclude is "Exclude". Players see the key and the section, and BepInEx identifies a
    /// stored value by that pair. Renaming a key or moving it to another section therefore drops
    /// every player's edited value back to the default. Renaming the field is harmless.
    /// </summary>
    public static ConfigEntry<string>? Stock;
    /// <summary>
    /// Read through CrateOnlyList, which splits on commas and keeps both order and duplicates. A
    /// crate-only name that contains a comma cannot be expressed.
    /// </summary>
    public static ConfigEntry<string>? CrateOnly;
    /// <summary>
    /// Read through ComponentList. Entries are split on '|' rather than commas, because the weight
    /// text after the first colon is itself a comma-separated list.
    /// </summary>
    public static ConfigEntry<string>? Components;
    /// <summary>
    /// Read through WeatherRateList, which returns a list of WeatherRate records instead of a
    /// dictionary, so two rules for the same item both survive.
    /// </summary>
    public static ConfigEntry<string>? WeatherNameRates;
    /// <summary>
    /// Read through FloorList, which passes the text to Pairs and then parses each value as a
    /// positive float in invariant culture.
    /// </summary>
    public static ConfigEntry<string>? Floors;
    /// <summary>
    /// Read through FloorSkippedMoons, which stores each moon both as written and with any leading
    /// number removed.
    /// </summary>
    public static ConfigEntry<string>? FloorSkipMoons;
    /// <summary>
    /// Bound with an AcceptableValueRange of 0 to 1, so BepInEx clamps a hand-edited value into
    /// that range before any reader sees it.
    /// </summary>
    public static ConfigEntry<float>? InteriorSpawnerChance;
    /// <summary>
    /// Gates RemovedList. While this is false, RemovedList returns an empty set without reading
    /// Removed at all.
    /// </summary>
    public static ConfigEntry<bool>? RemoveCoinEconomy;
    /// <summary>
    /// A comma-separated list of names. It only takes effect through RemovedList, and only while
    /// RemoveCoinEconomy is on.
    /// </summary>
    public static ConfigEntry<string>? Removed;
    /// <summary>
    /// This entry and every bool field after it down to SyncRadarTarget are bound under the Fixes
    /// section with a default of true. MaxFloorOffset, the one float among them, is bound there as
    /// well.
    /// </summary>
    public static ConfigEntry<bool>? ClampFloorOffsets;
    /// <summary>
    /// Bound with a range of 0.25 to 50 metres, so a saved value outside it is clamped rather than
    /// rejected.
    /// </summary>
    public static ConfigEntry<float>? MaxFloorOffset;
    public static ConfigEntry<bool>? FixSluggerAim;
    public static ConfigEntry<bool>? FixSluggerPointBlank;
    public static ConfigEntry<bool>? GuardChameleonDoorFixer;
    public static ConfigEntry<bool>? FixStoptimeWatch;
    public static ConfigEntry<bool>? FixOxidizerActivation;
    public static ConfigEntry<bool>? ClearStuckActivation;
    public static ConfigEntry<bool>? ReportInteractLocks;
    public static ConfigEntry<bool>? ClearStuckEnemyAnimation;
    public static ConfigEntry<bool>? FixEazyBakeReach;
    public static ConfigEntry<bool>? FixLaserTurretWalls;
    public static ConfigEntry<bool>? FixSnailCatOwner;
    public static ConfigEntry<bool>? SmoothUnlockerVideo;
    public static ConfigEntry<bool>? RestoreWeatherCombos;
    public static ConfigEntry<bool>? TornadoProgression;
    public static ConfigEntry<bool>? WesleyWeatherCombos;
    public static ConfigEntry<bool>? RestoreArmoryApparatusEvents;
    public static ConfigEntry<bool>? NarrowSpiderWallSearch;
    public static ConfigEntry<bool>? FixStuckWebSlowdown;
    public static ConfigEntry<bool>? RepairEmptyTileBounds;
    public static ConfigEntry<bool>? SilenceDeadRadarBlips;
    public static ConfigEntry<bool>? GuardBodyCamSunlight;
    public static ConfigEntry<bool>? DespawnOfficeElevator;
    public static ConfigEntry<bool>? RestorePoseAfterEmote;
    public static ConfigEntry<bool>? SteadyEmoteCamera;
    public static ConfigEntry<bool>? RepairRadarNames;
    public static ConfigEntry<bool>? SyncRadarTarget;
    /// <summary>
    /// The first of four entries in the Unlocker section, alongside UnlockerPool, UnlockerExclude
    /// and Announce. Its default is true.
    /// </summary>
    public static ConfigEntry<bool>? RerollShipUnlocker;
    /// <summary>
    /// Read through UnlockerCategories, which lowercases each comma-separated word and warns about
    /// any word outside the four it recognises.
    /// </summary>
    public static ConfigEntry<string>? UnlockerPool;
    /// <summary>
    /// Read through UnlockerExcluded. The default is empty, so the excluded set starts empty.
    /// </summary>
    public static ConfigEntry<string>? UnlockerExclude;
    /// <summary>
    /// Bound with Notice.Tip as its default.
    /// </summary>
    public static ConfigEntry<Notice>? Announce;
    /// <summary>
    /// An int bound with no acceptable range, so the config layer accepts any integer, negative
    /// ones included. The default is 0.
    /// </summary>
    public static ConfigEntry<int>? MoonListGroupSize;
    /// <summary>
    /// Terminal section, default true.
    /// </summary>
    public static ConfigEntry<bool>? SortUnrankedMoonsByLetter;
    /// <summary>
    /// Its default comes from DefaultMoonListWeatherWidth (16). Like MoonListGroupSize it is bound
    /// without a range.
    /// </summary>
    public static ConfigEntry<int>? MoonListWeatherWidth;
    /// <summary>
    /// Read through WeatherShortNameMap, which expects comma-separated 'Full=Short' pairs.
    /// </summary>
    public static ConfigEntry<string>? WeatherShortNames;
    /// <summary>
    /// Terminal section, default true.
    /// </summary>
    public static ConfigEntry<bool>? ColorMoonListWeather;
    /// <summary>
    /// Declared and bound among the Terminal and Diagnostics entries, but its Bind call names the
    /// Fixes section. The section argument decides where the key lives, not where the call sits.
    /// </summary>
    public static ConfigEntry<bool>? SpeedUpFairAiTurrets;
    /// <summary>
    /// The FrameProbe fields from here down all belong to the Diagnostics section. Each bool switch
    /// among them, this one included, defaults to false.
    /// </summary>
    public static ConfigEntry<bool>? FrameProbe;
    /// <summary>
    /// A float with a default of 3, bound without an acceptable range.
    /// </summary>
    public static ConfigEntry<float>? FrameProbeInterval;
    public static ConfigEntry<bool>? FrameProbeTimers;
    /// <summary>
    /// An int with a default of 10, bound without a range.
    /// </summary>
    public static ConfigEntry<int>? FrameProbeTimerRows;
    public static ConfigEntry<bool>? FrameProbeAblation;
    public static ConfigEntry<float>? FrameProbeAblationDelay;
    public static ConfigEntry<float>? FrameProbeAblationHold;
    /// <summary>
    /// Its default is a comma-separated list of five full type names. Nothing in this class parses
    /// it.
    /// </summary>
    public static ConfigEntry<string>? FrameProbeAblationTypes;

    /// <summary>
    /// The default for WeatherNameRates. Each ' | ' entry has exactly three colon-separated parts,
    /// 'item : text : landings', which is the shape WeatherRateList insists on. For example, 'Ruby
    /// Crystal : eclips : 2' parses to Item "Ruby Crystal", Match "eclips" and Landings 2.
    /// </summary>
    private const string DefaultWeatherNameRates =
        "Ruby Crystal : eclips : 2 | Sapphire Crystal : eclips : 2 | Emerald Crystal : eclips : 2";

    /// <summary>
    /// The default for the Weights key. ComponentList splits each entry at its first colon only, so
    /// 'Spud Tater : lethal_company:valley=+2,lethal_company:marsh=+2' yields the name "Spud Tater"
    /// with the whole remainder, inner colons and comma included, as its weight text. 'none' passes
    /// through as an ordinary non-empty string.
    /// </summary>
    private const string DefaultComponents =
        "Ruby Crystal : none | Sapphire Crystal : none | Emerald Crystal : none" +
        " | Birthday Card : lethal_company:all=+2" +
        " | Disposable Camera : lethal_company:all=+3" +
        " | Music Box : lethal_company:all=+3" +
        " | Rolling Duck : lethal_company:all=+2" +
        " | Scribbled Paper : lethal_company:all=+3" +
        " | Teddy Bear : lethal_company:all=+3" +
        " | Walking Cane : lethal_company:all=+3" +
        " | Wilted Rose : lethal_company:all=+3" +
        " | Spud Tater : lethal_company:valley=+2,lethal_company:marsh=+2" +
        " | Plastic Cake : lethal_company:all=+3" +
        " | Ducky Tube : lethal_company:all=+2" +
        " | Mole Digger : none" +
        " | Nitroglycerin Crate : none" +
        " | Remote Detonator : none";

    /// <summary>
    /// The default for MinimumRates, parsed by FloorList. 'Gold bar : 12' becomes the entry "Gold
    /// bar" → 12f. The concatenated pieces join into a single string, so the comment placed between
    /// them adds nothing to the value.
    /// </summary>
    private const string DefaultFloors =
        "Big bolt : 5 | Metal sheet : 5 | Large axle : 5 | Bottles : 5 | Cookie pan : 5" +
        " | Tea kettle : 5 | Control pad : 6 | Remote : 6 | Magnifying glass : 6 | Airhorn : 6" +
        " | Old phone : 6 | Jar of pickles : 6 | Rubber Ducky : 6 | Homemade flashbang : 6" +
        " | Chemical jug : 6" +
        // The six parts the recipes actually gate on, at 8 landings per copy. They are here
        // rather than in Weights because a weight has to name the moons it applies to, so a moon
        // installed later carries none of them and six of the recipes quietly become vanilla-only.
        // A rate names no moon - it is taken off whatever scrap list a moon spawns from - so a new
        // moon is covered the day it arrives.
        " | Hand Drill : 8 | Rusted Pick Head : 8 | Saw Blade : 8 | Mirror : 8 | Hard Hat : 8" +
        " | Alarm Clock : 8" +
        " | Gold bar : 12";

    /// <summary>
    /// The default column width for MoonListWeatherWidth, in characters.
    /// </summary>
    private const int DefaultMoonListWeatherWidth = 16;

    /// <summary>
    /// The default for WeatherShortNames, in the 'Full=Short, ...' form that WeatherShortNameMap
    /// reads. 'Eclipsed Flare=EFlare' becomes the key "Eclipsed Flare" mapped to "EFlare".
    /// </summary>
    private const string DefaultWeatherShortNames =
        "Stormy=Storm, Rainy=Rain, Foggy=Fog, Flooded=Flood, Eclipsed=Eclip, Eclipsed Flare=EFlare, " +
        "Meteor Shower=Meteor, Tornado=Torn, Earthquakes=Quake, Solar Flare=Flare, Heatwave=Heat, " +
        "Snowfall=Snow, Blizzard=Blizz, Toxic Smog=Smog, Minefield=Mines, Hurricane=Hurr, " +
        "Night Shift=Night, Hallowed=Hallow, Forsaken=Forsak, Dust Clouds=Dust, " +
        "Aurora Borealis=Aurora, Cloudy=Cloud, Blackout=Dark";

    /// <summary>
    /// Binds every entry against the given file. For a section and key already saved in the file,
    /// BepInEx returns the saved value, and the default shown here is used only when no value is
    /// stored. This has to run before any of the list accessors below, because each of them
    /// dereferences its field with '!'.
    /// </summary>
    public static void Bind(ConfigFile c)
    {
        // Shop section. The default holds a single name, so CrateOnlyList returns one element
        // until a player edits it.
        CrateOnly = c.Bind("Shop", "CrateOnly", "Rocket Launcher", "Items that are never sold but can still turn up in CodeRebirth's wooden crates, comma separated." + NL + "A wooden crate gives one random shop item, and the pool it picks from is the terminal's own stock: DawnLib registers every buyable item, and the crate keeps the ones that have a shop entry and no scrap entry. So an item is normally either buyable and cratable or neither, and there is no way to have a thing that can only ever be found. Named here, an item joins the crate pool without joining the store." + NL + "The default is LethalThings' Rocket Launcher. It is registered but unreachable - not scrap, not sold, no spawn weights - and one rocket kills all but a boss outright, so finding one is meant to be the event. It arrives loaded with four; its Missile ammo is bought at the terminal as normal." + NL + "Names are the in-game item names. Anything that does not resolve is named in the log rather than quietly skipped. Empty this to leave crates exactly as CodeRebirth built them.");
        // Shop section with an empty default. With that default, ShopList's Split yields nothing
        // and the shop dictionary comes back empty.
        Stock = c.Bind("Shop", "Stock", "", "Merchant items to sell in the terminal, as a comma-separated list of Name=Price." + NL + "Empty by default: none of CodeRebirth's weapons or tools were buyable in vanilla, and putting them in the store makes every other way of getting one pointless. They are meant to be built instead - see Components below and the recipes in BepInEx/config/CraftingLibrary/. Fill this in to have them on the shelf as well." + NL + "The names are the ones CodeRebirth uses in its own config: look in CodeRebirth.cfg under [Merchant Options] and take the part before the ' | '. Anything in the merchant bundle works, not only weapons - Stoptime Watch, InfiniKey, X-ray Glasses, Lifeform Analyser, Guardsman Phone, WalkieYellie, Mouse Trap, Hand Drill, Hard Hat, FogHorn, Rubber band, Disposable Camera and Yoyo are all there too." + NL + "Prices are guesses, not the merchant's own numbers - those are coin prices baked into the merchant prefab, not readable from config. Tune them to taste." + NL + "The Orbital Strike Caller is deliberately not here. Activating it does not fire anything - it throws itself out of your hands at 30 m/s along your look direction, sets grabbable to false, and only becomes pickable again once it has come to rest on a navmesh and finished its laser. Thrown anywhere it can leave the level it is gone for good, and its LateUpdate logs the rigidbody's speed every frame for as long as it falls - one test produced 127,936 warning lines. Add it back if you want it, but throw it at flat ground outdoors." + NL + "The Guardsman Phone is in the default list for a reason beyond taste: the Loyal Guardsman is left alive by RemoveCoinEconomy and he is a bodyguard, hunting any monster within 45 metres that is not on his blacklist. The phone summons one five metres in front of you three seconds after use, outdoors only. It is the only way to call one on purpose, and with the merchant gone it would otherwise be unobtainable - an enemy switched on with the item that uses it switched off. It is reusable, and it spawns through RoundManager directly, so it ignores the Guardsman's own Max Spawn Count of 1. Price it high or drop it if that is too strong for your lobby." + NL + "Selling an item here does not stop it spawning as scrap. Three of the defaults already drop on their own (Mole Digger, Nitroglycerin Crate, Remote Detonator); to make any of the others drop too, give it a moon weight in CodeRebirth.cfg - '<name> | Preset Moon Weights' - and set its 'Allow Editing Config' to true so a launch does not wipe it." + NL + "Empty this to leave the shop alone.");
        // Bound under the Components section with DefaultComponents. The long description is only
        // what the cfg file shows; ComponentList reads the Value alone.
        Components = c.Bind("Components", "Weights", DefaultComponents, "CodeRebirth scrap to switch on so it can be found and used for crafting, as 'Name : weights' entries separated by ' | '." + NL + "CodeRebirth registers 43 items that have a value, a model and a scan node but no moon weights at all, so no player ever sees them. They are finished content going to waste, which makes them free crafting components - nothing to model, nothing to package." + NL + "The six parts the recipes gate on are not in this list. A weight has to name the moons it applies to and a moon installed later is named by nothing, so they are switched on by MinimumRates instead - see there. What is left here is the rest of the merchant's stock." + NL + "The names are the ones CodeRebirth uses in its own config: look in CodeRebirth.cfg and take the part before the ' | '. The weights are DawnLib's own syntax, the same you would write into '<name> | Preset Moon Weights': a comma-separated list of 'namespace:key=+N', where the key is a moon (lethal_company:titan) or a tag (lethal_company:rocky, lethal_company:all)." + NL + "Setting them here rather than in CodeRebirth.cfg is not a matter of taste. Dusk rewrites '<name> | Preset Moon Weights' from the definition on every launch whenever '<name> | Allow Editing Config' is false, which is the default - so a hand-edited weight lasts exactly until the next start. This writes the definition, which is the thing that wins." + NL + "Write 'none' as the weights to switch an item OFF instead. The Mole Digger, Nitroglycerin Crate and Remote Detonator are the only merchant items CodeRebirth gives weights to, and they are craftable now, so finding one on the floor would make its recipe pointless." + NL + "Only items that do nothing are given weights here. Anything with an ItemActivate of its own - the FogHorn, InfiniKey, Lifeform Analyser, Mouse Trap, Old Booze, Rubber band, Stoptime Watch, WalkieYellie and Ship Upgrade Unlocker - is crafted instead, for the same reason the weapons are: a tool found on the floor is a lottery, a tool you built is a decision. Telling them apart is easy in the decompile, where a merchant item with no behaviour is a 22-line class of netcode boilerplate and nothing else." + NL + "Most of this list is not components at all - it is the rest of the merchant's stock. Nothing in CodeRebirth is 'disabled': the 43 items with no weights each have another way in, and 21 of them still work (meteor craters drop the crystals, burning a wooden crate drops the burnt flesh, the microwave makes the charred food, the Puppeteer drops its needle, Compactor Toby leaves a flattened body). The 22 merchant items are the exception, and this mod is why: RemoveCoinEconomy deletes the Merchant, and he was their only source. Giving them a weight here is restoring what this mod took away, not overriding the author." + NL + "The three crystals the recipes want are cleared to 'none' here rather than given weights. They are meant to be found during an eclipse - see WeatherNameRates - and by meteor shower as they always were: every impact has a 2.5% chance to drop one of the six at random ('MeteorShower | Meteorite Spawn Chance'), which is a better way to find ore than tripping over it in a corridor. The other three of the six are left to the shower alone, since no recipe asks for them." + NL + "Empty this to leave every dormant item dormant.");
        // Components section. WeatherRateList turns this value into WeatherRate records, and an
        // empty or whitespace value gives an empty list.
        WeatherNameRates = c.Bind("Components", "WeatherNameRates", DefaultWeatherNameRates, "Items that turn up while the weather's NAME contains a given word, as 'Name : text : landings' entries separated by ' | '." + NL + "'Ruby Crystal : eclips : 2' means one Ruby every two landings that happen in weather with 'eclips' in its name - so Eclipsed, but also Eclipsed Flare, Eclipsed + Flooded, Rainy > Eclipsed and every other variant a weather mod makes up. The match is case-insensitive and matches anywhere in the name, which is why the word is written short." + NL + "It matches on the NAME because the obvious alternative does not work. DawnLib has a weather track of its own, but it can only name weathers that were registered during startup - fifteen in a pack like this one - and a rule naming anything else is skipped in silence. WeatherTweaks builds twelve combined weathers and ten of them are not in that fifteen, so a key-based eclipse rule reaches about 8% of landings where every eclipse-flavoured weather together is about 17%. A name is the one thing every weather has, so matching on it covers all of them. The log says on the first landing which weathers each rule matches, so a rule that matches nothing is visible rather than silent." + NL + "The rate works the same way as MinimumRates, and counts only the landings that match: at ' : 2' you get one every second eclipse, not one every second landing. It is a floor, so a moon already carrying more keeps what it has, and the moons in MinimumRatesSkipMoons are skipped here too." + NL + "The three meteor crystals use this. Their moon weights are cleared to 'none' in Weights, so an eclipse is the only place they are found besides a meteor shower - which turns a crystal from something you trip over into a reason to route somewhere dangerous on purpose." + NL + "Empty this to give nothing a weather-name rule.");
        // Components section, key MinimumRates, default DefaultFloors.
        Floors = c.Bind("Components", "MinimumRates", DefaultFloors, "Items that must turn up at least this often on every moon, as 'Name : landings' entries separated by ' | '. 'Chemical jug : 6' means one jug every six landings." + NL + "This exists because a crafting part is an input, not loot. Left alone, most of these are carried by a handful of moons and no config anywhere can change that - vanilla weights are baked into each moon's asset, DawnLib only manages content its own mods registered, and LethalLevelLoader's per-moon list REPLACES the scrap and enemy lists rather than merging into them, so switching it on deletes modded content from that moon. This tops the items up directly instead, just before the scrap is rolled." + NL + "It is a rate, not a weight: the number needed is worked out per moon from that moon's pool and how many pieces it spawns, so a moon that drops thirty items and one that drops fifteen both hand you a jug every six landings. Install another scrap mod and the maths follows it." + NL + "It is a floor, never a cap. A moon already carrying more than this keeps what it has, so Metal sheet stays at 100 on Embrion and the map keeps its character. It is also put back after every roll, so landing on one moon five times in a row does not stack it." + NL + "The numbers are a guarantee, not a supply. The filler parts are common vanilla scrap on most moons already, so 5 only matters on the few moons that lack one; the mid parts at 6 close the real holes (Chemical jug was on two moons). The first tuning was 1.5 and 4, and on a moon that rolls ten pieces that put about half of them into crafting parts." + NL + "The six parts the recipes gate on - Hand Drill, Rusted Pick Head, Saw Blade, Mirror, Hard Hat, Alarm Clock - are here rather than in Weights, where CodeRebirth content is normally switched on. A weight has to name the moons it applies to, so a moon installed later carries none of them and six of the recipes quietly become vanilla-only. A rate names no moon, so a new moon is covered the day it arrives. One every eight landings is what their per-moon weights were tuned to deliver, now computed rather than written down." + NL + "Gold bar is here at a deliberately slow rate. Outside Artifice it is close to unfindable, so the one recipe that wants it was really a trip to Artifice - but it is worth 255-525 credits, so a filler rate would move the economy rather than the recipe. One every twelve landings closes the hole and adds about thirty credits a run. The meteor crystals are absent for a different reason: they are meant to be found during an eclipse, see WeatherNameRates." + NL + "Empty this to let every part stay exactly as rare as its own mod left it.");
        // Uses the ConfigDescription overload, because only that form carries an
        // AcceptableValueRange. Here the range is 0 to 1.
        InteriorSpawnerChance = c.Bind("Components", "InteriorSpawnerChance", 0.25f, new ConfigDescription("How often an interior that places its own scrap is allowed to place a crafting part, as a chance from 0 to 1." + NL + "Some interiors carry item spawners of their own (JLL's ItemSpawner) that drop set scrap on top of the moon's roll. Mones' Endless Hall places fifteen to thirty-five Big bolts and Tea kettles a landing this way, the Attic about ten, Underwater Mines a few - real, pickable scrap, all of it crafting parts, against a roll of eight to fifteen pieces. With MinimumRates already guaranteeing those parts everywhere that is a pile of junk for no reason, so each such spawn of a part named in MinimumRates goes ahead only this often. Anything a spawner places that is not a crafting part - the Tower's elevator key, say - is never touched." + NL + "1 leaves every interior exactly as its author built it; 0 stops them placing crafting parts at all.", new AcceptableValueRange<float>(0f, 1f)));
        // Components section. With the default "7 Dine", FloorSkippedMoons returns a set holding
        // both "7 Dine" and "Dine".
        FloorSkipMoons = c.Bind("Components", "MinimumRatesSkipMoons", "7 Dine", "Moons the rates above are not applied to, comma separated. The number is optional - either 'Dine' or '7 Dine' matches, so a moon being renumbered by its author does not quietly drop off this list." + NL + "A moon belongs here when it rolls so many pieces of scrap that one point of weight is already more than the rate asks for. One point is the least an entry can weigh and still exist, so on such a moon no rate can be held to. In this pack that is only Dine: 200-250 pieces a landing from a ten-item table of severed body parts, and no value normalisation in v81 to trim it. Leaving it out keeps it what it is." + NL + "The pool the floor measures is the one at spawn time, with every mod's entries in it - around 400 points on the smallest moons once ImmersiveScrap's flat six per item is counted - not the moon's own short table, so a moon rolling 40 to 55 pieces (Lecaro, Trite, Carnate) still gets a weight of one or two and sits on its rate." + NL + "The log says when a moon needs adding here. A part that cannot be held to its rate is named in a warning on landing, with how many times too often it will turn up.");
        // Economy section, default true, which means RemovedList returns the Removed names out of
        // the box.
        RemoveCoinEconomy = c.Bind("Economy", "RemoveCoinEconomy", true, "Strip out the coin half of CodeRebirth's merchant: coins, dollar bills and wallets stop spawning, enemies stop dropping them, the vending machines and the Merchant himself stop appearing, and the Denomination Analyzer leaves the store so nobody can buy their way into the debt system." + NL + "This is what makes the merchant weapons worth putting in the store - without it you would have two parallel economies. Turn it off to get vanilla CodeRebirth behaviour back with the store items added on top.");
        // Its default is thirteen comma-separated names. RemovedList trims each one and adds it to
        // a case-insensitive set.
        Removed = c.Bind("Economy", "Removed", "Coin, Crisp Dollar Bill, Wallet, Merchant, Military Plane, Common Vending Machine, Uncommon Vending Machine, Rare Vending Machine, Legendary Vending Machine, Debt Collector, Denomination Analyzer, Scrap-a-pult, X-ray Glasses", "Which pieces of the merchant bundle RemoveCoinEconomy takes out, by CodeRebirth config name. Each one is tagged 'unimplemented', which is DawnLib's own marker for content that loads but is never registered - so it does not spawn, is not sold, and does not appear in the bestiary." + NL + "The last two are not coin machinery, they are unfinished: the Scrap-a-pult and the X-ray Glasses both have empty classes in CodeRebirth 1.6.9 - no ItemActivate, no behaviour of any kind, 16 bytes of netcode boilerplate and nothing else - and both are worth 0 as scrap, so there is nothing to keep them for. Other merchant items with no code of their own (Alarm Clock, Ducky Tube, Meteorite Shard, Sally Cube, Gold Rigo, Disposable Camera) are plain valuables that are not supposed to do anything, and are left alone." + NL + "The Loyal Guardsman is deliberately NOT in this list. He is merchant-faction but he spawns on his own weights and needs nothing from the coin system, so he survives as a plain outside enemy. Add 'Guardsman' here if you want him gone." + NL + "Military Plane is the bomber that delivers the Boogey Man, so it goes with the Debt Collector.");
        // The first Bind call in the Fixes section.
        ClampFloorOffsets = c.Bind("Fixes", "ClampFloorOffsets", true, "Stop a dropped item drifting up through the ceiling." + NL + "Items do not fall under physics here: dropping one aims it at the floor plus its verticalOffset and slides it there, through anything in between. That offset is measured at runtime rather than authored - Matty's Fixes does it - and on a model whose renderers sit far from its origin the measurement comes out enormous. Some of CodeRebirth's do: one log had the Rail Slugger asking for 124 metres." + NL + "With this on, an offset past MaxFloorOffset is treated as a bad measurement and the item rests on the floor instead, once, with a line in the log naming it." + NL + "Applies to every item, not only merchant ones, because the fault is in how the offset is measured rather than in who made the item.");
        // The lower bound of 0.25 means this setting cannot be dialled down to zero. A saved 0 is
        // clamped up to 0.25.
        MaxFloorOffset = c.Bind("Fixes", "MaxFloorOffset", 1.5f, new ConfigDescription("How far above the floor an item is allowed to claim it rests, in metres. Every vanilla item measures under 0.25, so the default has a lot of room in it and only catches answers that cannot be about the item at all.", new AcceptableValueRange<float>(0.25f, 50f)));
        FixSluggerAim = c.Bind("Fixes", "FixSluggerAim", true, "Make the Rail Slugger hit what you are looking at." + NL + "The shot leaves your eyes but travels along the direction your body faces, and a body does not tilt up or down - only the camera does. So the beam always flies level, whatever the crosshair says, and anything low enough to look down at is passed straight over. Crouching is the only way to hit a bunker spider with it." + NL + "The rest of the shot already follows the camera - the recoil shoves back along your look direction and the muzzle flash is on the model in your hands - which is why it looks like it fires where you aim." + NL + "With this on, the cast that decides what was hit follows the camera too." + NL + "This is only about the direction the shot travels. Something pressed right up against you is a separate problem with the origin - see FixSluggerPointBlank.");
        FixSluggerPointBlank = c.Bind("Fixes", "FixSluggerPointBlank", true, "Let the Rail Slugger hit an enemy that is already touching you." + NL + "The shot is decided by a sphere cast a metre wide, and a sphere cast reports nothing for a collider it is already inside of when it starts - the sweep begins where the sphere is clear. So a bunker spider mid-maul, a thumper that has just landed on you or a masked in your face all survive a point-blank blast: the gun fires, the battery drains and nothing is hit." + NL + "With this on, the same sphere is also asked what it is touching, and anything found that way is hit for the same damage as any other shot." + NL + "Players are never added this way. A teammate standing in front of you can still be hit exactly as before, but one pressed against you is left alone rather than blasted for standing too close." + NL + "Client-side, like FixSluggerAim: the gun applies its hits on the shooter's own machine, so this follows whoever has it installed and nothing desyncs.");
        GuardChameleonDoorFixer = c.Bind("Fixes", "GuardChameleonDoorFixer", true, "Keep Chameleon's door fixer from cutting level setup short on interiors it does not understand." + NL + "Chameleon's FixDoorMeshes looks at every door in the level as it finishes generating. On some custom interiors (Mones' Underwater Mines for one) a door is missing a material or a mesh, Chameleon trips over it, and the error stops everything that was still to run at that moment: the rest of Chameleon's own touches and any other mod that hooks the same point. The log shows it as an 'Unhandled RPC exception' from Chameleon.Overrides.DoorMaterialsFixer." + NL + "With this on, that one error is caught and logged as a warning and setup carries on. Doors on that interior keep their stock look, which is what they had anyway. Does nothing when Chameleon is not installed.");
        // The description is built from several literals joined with NL. BepInEx writes each line
        // of a description as its own comment line above the key.
        FixStoptimeWatch = c.Bind("Fixes", "FixStoptimeWatch", true, "Stop the Stoptime Watch leaving something behind every time it is used." + NL +
            "It speeds the user up to move through the slowed world by dividing their movement speed by 0.16, and slows them back down afterwards by dividing by 6. Those are not the same number, so every use leaves you about four per cent faster - permanently, and compounding, because movementSpeed is written in exactly one place in the whole game and that is its field initialiser. Nothing resets it: not death, not the end of a round, not a new save. Seventeen uses is roughly double base speed." + NL +
            "This is also why Lategame Upgrades appears to be involved. Running Shoes and the other movement upgrades read movementSpeed and add on top of it, so they amplify a corrupted base without ever writing one; only Sick Beats writes the field, and its symmetric plus-and-minus comes out crooked if the watch multiplies in between. Fixing the watch fixes both." + NL +
            "The same fix also covers hold-to-interact. While time is slowed, whichever trigger you look at has its hold speed multiplied by five so a hold still takes the same real time; the undo reads Time.timeScale live, but the flag that gates it is cleared a full second after the timescale is restored, so stopping a hold in that window leaves the trigger five times faster for good. Doors repair themselves; the ship lever does not." + NL +
            "Local, like the Rail Slugger fixes: the effect only ever touches your own player and your own Unity timescale, so this follows whoever installed it.");
        FixOxidizerActivation = c.Bind("Fixes", "FixOxidizerActivation", true, "Stop the Oxidizer leaving you unable to press E." + NL +
            "Pressing the trigger sets PlayerControllerB.activatingItem, which the game uses to mean 'an item is mid-use' - while it is set, the interact key and every slot switch are ignored. Releasing the trigger is supposed to clear it, but the flamethrower's ItemActivate returns early when its tank is not charged, before it reaches that line. Fill the tank or use the alt-fire supercharge mid-spray and the release runs into that early return, so the flag stays up." + NL +
            "The stock game only clears it when you drop the item or die, which is why dropping the flamethrower appears to fix it and nothing else does." + NL +
            "With this on, letting go of the trigger or putting the flamethrower away clears the flag whatever state the tank is in.");
        ClearStuckActivation = c.Bind("Fixes", "ClearStuckActivation", true, "Clear the interact lock when you are not holding anything." + NL +
            "Same flag as FixOxidizerActivation, but the general case: any item destroyed out of your hands while it was being used - consumed by a crafting recipe, taken by a mod that empties a slot - leaves the flag set with nothing left to clear it." + NL +
            "The test is deliberately the narrowest one that is still worth having: the flag says 'the item I am holding is mid-use', so an empty hand means it is stranded, whatever set it. Anything wider would cancel real animations - a shovel held over the head sets the same flag and stays that way for as long as you hold it.");
        ClearStuckEnemyAnimation = c.Bind("Fixes", "ClearStuckEnemyAnimation", true, "Release a kill animation that never finished." + NL +
            "When an enemy starts killing you the game sets inAnimationWithEnemy, and your death is what clears it. While it is set every interaction is refused - doors, the terminal, picking things up, all of it - and unlike the other interact locks there is no timeout on the player's side." + NL +
            "So anything that stops the death leaves it up for the rest of the round. God mode is the usual cause: an Eyeless Dog mauls someone who cannot die and the animation never completes. It can also happen in ordinary play, because a dog that grabs a second player while already mid-kill sets that player's flag but never runs the coroutine that would clear it." + NL +
            "Cleared when the enemy is dead or gone, or after fifteen seconds with the player still alive. Every real kill animation in the game is shorter than that and ends with a corpse, so this cannot cut one short.");
        ReportInteractLocks = c.Bind("Fixes", "ReportInteractLocks", true, "Write a line to the log when the interact key is pressed and nothing happens." + NL +
            "'E stopped working' has a dozen possible causes in this game and they all look identical from the chair, so this names the field responsible instead of leaving you to guess: press E, get 'Interact was refused. Blocked by: ...' in LogOutput.log." + NL +
            "Worth knowing when you read one: activatingItem and waitingToDropItem only stop you picking things up and changing slots - doors and the terminal still work. inSpecialInteractAnimation is the opposite, blocking every trigger in the level while pickup keeps working. Everything else kills the press outright." + NL +
            "Only fires on a real keypress, so sitting in the terminal or climbing a ladder does not produce a line, and at most one line every two seconds." + NL +
            "Reporting only. It never changes what the key does.");
        FixEazyBakeReach = c.Bind("Fixes", "FixEazyBakeReach", true, "Make the EZ Bake Oven hurt enemies." + NL +
            "Its damage and its netcode are both fine - four hit-damage a second plus explosion force, which is four times a shovel's rate. What fails is finding anything to hit, and there are three candidates: its trigger volume may be on a physics layer that never reports enemies, its GetComponent lookup only answers for enemy colliders that carry the hit component themselves, and its line-of-sight test asks for QueryTriggerInteraction.Collide, which counts every trigger volume in the way as a wall. Vanilla's own melee code uses Ignore for exactly that reason." + NL +
            "With this on, CodeRebirth's tick runs untouched and this only steps in on a tick where it found no enemies at all - so nothing is ever hit twice. The replacement asks the same question over the same baking region, resolves colliders to the enemy they belong to, and uses vanilla's line of sight." + NL +
            "The first time it lands a hit the original missed, it reports which of the three causes it was in LogOutput.log." + NL +
            "Other players are left to CodeRebirth's own code, which works.");
        FixLaserTurretWalls = c.Bind("Fixes", "FixLaserTurretWalls", true, "Stop the laser turret firing through the walls of a custom interior." + NL +
            "Its line of fire is one sphere cast, and the mask that cast uses is Colliders, Room, Player and InteractableObject. Default is not in it. Vanilla interiors keep walls on Room and blocking geometry on Colliders, so the turret behaves there; a custom interior that leaves a wall on layer 0 - which is what an unassigned collider gets - is invisible to that cast, so the beam passes through the wall and burns whoever is standing behind it. Underwater Mines is where this pack met it." + NL +
            "With this on, CodeRebirth's cast runs untouched and the same sweep is then repeated against the Default layer alone, ignoring triggers so that a reverb zone or an out-of-bounds box never stops a laser in mid-air. Whichever hit is nearer is the one used, so the beam can only ever be shortened, never lengthened, and no new damage is possible: a wall is not a player." + NL +
            "The first time a wall stops a shot that would have gone through, it says so in LogOutput.log." + NL +
            "Client-side: the turret damages only the local player, so this follows whoever installed it.");
        // A single description string, like the others. Only its line breaks are written
        // differently.
        SmoothUnlockerVideo = c.Bind("Fixes", "SmoothUnlockerVideo", true, "Stop the game hitching when the Ship Upgrade Unlocker is used." +
            "\nUsing one plays a six-second jingle and a little video on the tablet screen. The video player CodeRebirth built has 'Wait For First Frame' switched on, which asks Unity to hold the game still until the first frame has been decoded and pushed to the texture - a stall on the main thread, paid the moment the item is used, and worst the first time when the decoder is still being set up." +
            "\nThis turns that wait off just before the video starts, so playback begins when it is ready instead of the game waiting for it. The cost is that the video may miss its first frame or two, on a tablet screen, during a jingle. Nothing else about the unlocker changes." +
            "\nThe log line each use prints - pool, grant and jingle in milliseconds - is how to tell whether this is the hitch you are seeing or something else is.");
        FixSnailCatOwner = c.Bind("Fixes", "FixSnailCatOwner", true,
            "Stop every snail cat throwing an unhandled RPC exception when it spawns." + NL +
            "The message that gives a new snail cat its name, size and colour also carries who is holding it, " +
            "and for one that spawned on the floor that is nobody - player id -1. Converting that back to a " +
            "player throws instead of returning null, and CodeRebirth's own null check sits on the line " +
            "after the conversion, so it never runs." + NL +
            "The throw is the last statement in the method, so the cat itself is fine: name, scale, colour " +
            "and light sensor are all applied before it. What you lose is the branch that puts the cat into " +
            "the hands of whoever spawned holding it, which does not apply to a wild one - and what you get " +
            "is a red block in the log every time one appears." + NL +
            "With this on, the lookup returns null for a reference that names nobody, which is the answer " +
            "the next line is already written to handle. Nothing is swallowed: a reference naming a real " +
            "player resolves exactly as before." + NL +
            "Not fixed in CodeRebirth 1.6.11.");
        // Fixes section, default true.
        RestoreWeatherCombos = c.Bind("Fixes", "RestoreWeatherCombos", true,
            "Add the four combined weathers WeatherTweaks skips." + NL +
            "It writes down Stormy + Solar Flare, Foggy + Solar Flare, Foggy + Snowfall and Eclipsed + " +
            "Snowfall, then only creates them if LethalElements reports exactly version 1.3.0. MrovLib " +
            "compares that as a string, and the only LethalElements that runs on v81 is the 1.4.x fork, so " +
            "the four never appear and nothing says so." + NL +
            "With this on they are registered with the same names and the same weights the author wrote " +
            "for them, and skipped if WeatherTweaks has already made them. Does nothing without both " +
            "WeatherTweaks and LethalElements." + NL +
            "Every player needs the same answer here: weathers are matched between host and client by " +
            "name, and a mismatch is reported as 'Weathers are different between clients!'.");
        // The NL pieces here fall in the middle of sentences, so the text wraps at those points in
        // the written file rather than at paragraph ends.
        TornadoProgression = c.Bind("Fixes", "TornadoProgression", true,
            "Let the weather turn into a tornado, and back, partway through the day." + NL +
            "Four ways in - Stormy, clear, Rainy or Foggy - and two ways out, to Stormy or " + NL +
            "to clear. Each has one step and always takes it, somewhere between a third " + NL +
            "and half way through the day." + NL +
            "Note that a day does not start at zero: the game sets globalTime to 100 out " + NL +
            "of a total of 700, so the clock already reads about 0.14 when the ship doors " + NL +
            "open, and more on a moon with a faster day. The usable window for a change is " + NL +
            "roughly 0.2 to 0.85." + NL +
            "A weather arriving mid-day is only safe if it does nothing to the level when " + NL +
            "it starts, so not every weather could do this. CodeRebirth's tornado does: it " + NL +
            "reads the outside AI nodes, borrows some of the level's enemy power budget " + NL +
            "and spawns one tornado twenty seconds later, away from the doors and the " + NL +
            "ship, then kills what it spawned and hands the budget back when it leaves. " + NL +
            "LethalElements' snow does not: it rebuilds the terrain when it starts, so a " + NL +
            "blizzard arriving mid-day would remesh the ground under everyone standing on " + NL +
            "it. There are no snow progressions here for that reason." + NL +
            "Needs CodeRebirth and WeatherTweaks. Every player needs the same answer: " + NL +
            "weathers are matched between host and client by name.");
        WesleyWeatherCombos = c.Bind("Fixes", "WesleyWeatherCombos", true,
            "Combine Wesley's five weathers with the others." + NL +
            "Twenty combinations: Minefield in fog, snow, a blizzard or an eclipse; Forsaken with an " +
            "eclipse, fog, snow, a blizzard, a solar flare or Hallowed; Hallowed after dark or in fog; a " +
            "Hurricane with a flood, an eclipse or a tornado; Earthquakes in fog, in the dark, in a storm, " +
            "a heatwave or a meteor shower." + NL +
            "Each is weighted like WeatherTweaks' own (about ten, against a moon's total near 1,700) and is " +
            "only offered on a moon where every part of it is allowed, so Wesley's own exclusion lists still " +
            "apply. Their scrap multipliers come from WeatherTweaks' rule, the sum of the parts times 0.75, " +
            "unless the config names them." + NL +
            "Needs WeatherTweaks and Wesley's Weathers; a combination whose weather is not registered is " +
            "skipped and said so in the log. Every player needs the same answer here: weathers are matched " +
            "between host and client by name.");
        RestoreArmoryApparatusEvents = c.Bind("Fixes", "RestoreArmoryApparatusEvents", true,
            "Make the Grand Armory's teleporters react to the apparatus being pulled." + NL +
            "Wesley wired eight of that interior's tiles so that pulling the apparatus flips every " +
            "teleporter's animated trigger - what pressing its button does - through an " +
            "ApparatusTakenEvent script from IAmBatby's LethalToolbox. Wesley's Interiors neither ships nor " +
            "declares LethalToolbox, and its last build (1.0.4, July 2024) cannot load on v81, so on every " +
            "install the script is missing and the teleporters ignore the apparatus. The events also handed " +
            "the trigger no player, which the game dereferences, so even with the script present they threw." + NL +
            "With this on, the host flips every teleporter door in the Grand Armory the moment the apparatus " +
            "leaves its dock, and the trigger's own RPC carries it to the other players. Off leaves the " +
            "interior as it loads." + NL +
            "If it finds none, the log says how many it saw at each step rather than claiming success.");
        NarrowSpiderWallSearch = c.Bind("Fixes", "NarrowSpiderWallSearch", true,
            "Put the bunker spider's wall search back to 10m where Arachnophilia widened it to 100m." + NL +
            "Vanilla looks for a climbable wall with a six-ray sweep capped at 10m and a wall ray capped at " +
            "10.1m; a spider with nothing in range simply does not climb. That cap is what keeps the climb " +
            "safe, because the wall it picks becomes the target its mesh walks to while the agent stays put." + NL +
            "Arachnophilia's patch on that method rewrites every float literal it recognises. Four become its " +
            "own settings, which is the mod working as intended, but 10f and 10.1f are rewritten to 100f and " +
            "100.1f with no setting behind them. The spider can then anchor to a wall across the interior and " +
            "spend the climb walking its body there, while SpiderPositionFix - correctly, on its own terms - " +
            "has the agent disabled for the whole climb. The body ends up far from the part you hit, and on " +
            "clients worse still: vanilla's position sync measures against the frozen agent so it stops " +
            "firing, leaving only SpiderPositionFix's 1.5m resync." + NL +
            "With this on, those two constants go back to vanilla and nothing else is touched - " +
            "Arachnophilia's webs, cocoons, speeds, damage, HP and wall heights all stand. Off leaves the " +
            "100m reach in place." + NL +
            "Only applied when Arachnophilia is installed. If its patch ever stops writing those constants " +
            "the log says what it found instead, rather than reporting a fix that changed nothing." + NL +
            "This one is read once at startup, not per call - it rewrites the method rather than running " +
            "inside it - so changing it needs a restart to take effect.");
        // Fixes section, default true.
        FixStuckWebSlowdown = c.Bind("Fixes", "FixStuckWebSlowdown", true,
            "Stop a spider web keeping you slowed after you walk out of it." + NL +
            "A web slows only the player on whose machine it runs, and remembers that it is doing so. It also " +
            "listens for teleports, because a teleport switches the player's collider off for the move and " +
            "Unity then never reports leaving the web. But that listener hears every player's teleport, not " +
            "just yours, and every machine replays a crewmate's trip through a main entrance or fire exit. So " +
            "when somebody uses a door while you are in a web, the web forgets it is slowing you, and walking " +
            "out of it no longer ends the slowdown. You stay slowed until you die or the round ends." + NL +
            "With this on, a web only answers the teleports of the player it slows - your own teleport still " +
            "frees you. Wesley's Arachnohead webs are a copy of the same code and are fixed the same way when " +
            "Wesley's Interior Tools is installed. Off leaves the vanilla behaviour." + NL +
            "Each player's own copy decides their own slowdown; nothing here is networked.");
        // Fixes section, default true.
        RepairEmptyTileBounds = c.Bind("Fixes", "RepairEmptyTileBounds", true,
            "Measure a tile's bounds again where the interior overrode them with an empty box." + NL +
            "A DunGen tile either measures its own bounding volume or carries a hand-drawn override, and that " +
            "box is the only thing the generator collides tiles against. An override left at zero size " +
            "therefore never reports an overlap, so the rest of the interior can be built straight through " +
            "that tile. DunGen logs the mistake and leaves it alone." + NL +
            "Wesley's Deep Sewers ships one: its StartTile - the only tile the flow's Start node can pick - " +
            "overrides its bounds with a box of zero extent, so the entrance room is invisible to the " +
            "generator. LethalLevelLoader carried a fix for exactly that tile until 1.7.13 deleted it, and " +
            "the interior's bundle has not changed since 5.0.0." + NL +
            "With this on, every tile prefab whose override box is empty on all three axes gets its automatic " +
            "bounds back as the lobby loads, before any mod copies them; a box that is merely flat, like the " +
            "LabEntranceSocket in Carnival and Asten Laboratory, is left alone because that one is " +
            "deliberate. Each repair is named in the log. In this pack it is exactly one tile. Off leaves " +
            "them as their author left them." + NL +
            "Every player needs this mod and the same answer here. The game syncs only the map seed and " +
            "every machine generates the interior itself, so bounds are an input to that generation: a " +
            "player who answers differently can be handed a different layout from everyone else, with the " +
            "host's scrap and doors landing inside their walls.");
        // Fixes section, default true.
        SilenceDeadRadarBlips = c.Bind("Fixes", "SilenceDeadRadarBlips", true,
            "Stop a door or turret that outlived its level from throwing once per frame." + NL +
            "Everything the terminal can address by code carries the game's TerminalAccessibleObject, " +
            "whose Update measures the distance to that object's icon on the ship's map screen. The icon " +
            "belongs to the level and is destroyed when the ship leaves; anything that outlives its level " +
            "then dereferences the destroyed icon every frame the local player is standing in the ship. " +
            "One such object logged 5,500 NullReferenceExceptions in a single session here." + NL +
            "With this on, that check is skipped when the icon is gone - which is all it could have done " +
            "anyway - and the first one found is named in the log. This does not stop the object leaking, " +
            "only the cost of it.");
        GuardBodyCamSunlight = c.Bind("Fixes", "GuardBodyCamSunlight", true,
            "Stop OpenBodyCams freezing the picture on a moon whose sun has no indirect light." + NL +
            "Every moon's sun hands the game a direct light and an indirect one, and the game checks both " +
            "before touching either. OpenBodyCams checks only the direct one: each time the body cam renders " +
            "it switches both to suit its target and switches them back before the next camera, and with no " +
            "indirect light both steps throw. The second throw repeats before every camera of every frame " +
            "and each one cancels the frame's rendering, so the screen stops on its last frame while the " +
            "game carries on underneath, until the moon unloads. Wesley's Galetry has such a sun all " +
            "through October, when it puts up its Halloween dressing, and it bites the moment you stand in " +
            "the ship with the monitor in view while its target is outside." + NL +
            "With this on, the direct light stands in for the missing one for the length of those two steps " +
            "only - they only ever switch the indirect light along with the direct one, so nothing looks " +
            "different - and the game never sees the stand-in. Each player's own copy guards their own " +
            "screen. Does nothing without OpenBodyCams installed.");
        DespawnOfficeElevator = c.Bind("Fixes", "DespawnOfficeElevator", true,
            "Remove LC Office's elevator when the ship leaves, and tell it when the apparatus is pulled." + NL +
            "The Office spawns its elevator cabin and the shelf inside it as network objects that survive the " +
            "scene, and relied on a listener its Awake added to LethalLevelLoader's onShipLeave to despawn " +
            "them. The v81 compatibility fix has to skip that Awake and does not add the listener back, so the " +
            "elevator is never removed: it keeps its last position for the rest of the session, inside " +
            "whatever interior generates next - a rack of shelves in a Bunker room, an invisible wall " +
            "around it and a prompt to place an apparatus - and its storage script throws once a frame on " +
            "the position it was following. 754,848 exceptions in one session here." + NL +
            "With this on, the host despawns every copy as the ship leaves, and the second listener the fix " +
            "dropped - the elevator reacting to the apparatus leaving its dock, and the office's message " +
            "screen going blank - is put back too. Does nothing without LC Office installed.");
        RestorePoseAfterEmote = c.Bind("Fixes", "RestorePoseAfterEmote", true,
            "Put a held item back in the hand when a TooManyEmotes emote ends." + NL +
            "The game keeps its hold pose on two animator layers that are entered when you pick an item up or " +
            "move it between slots, and nothing re-enters them when an emote ends. So the arm comes out of " +
            "the emote playing something that is not the hold pose, and the item, which hangs under the " +
            "hand, goes with it. Dropping the item and picking it up fixes it because picking up is what " +
            "re-enters the layer." + NL +
            "TooManyEmotes also copies its own skeleton onto the player every frame of an emote and restores " +
            "nothing, so the bones no clip animates - fingers, mostly - keep the emote's pose as well." + NL +
            "With this on, the pose from just before the emote is written back the moment it stops, and the " +
            "game is told to replay its hold animation, the same parameters it sets itself on a slot change. " +
            "No sound, nothing dropped, nothing networked. Does nothing without TooManyEmotes installed.");
        SteadyEmoteCamera = c.Bind("Fixes", "SteadyEmoteCamera", true,
            "Stop an emote you can walk in from turning you on the spot." + NL +
            "The game keeps your pitch on the camera and your yaw on the body, so the camera's own local yaw " +
            "is always zero. TooManyEmotes relies on that: while you are moving during an emote it copies " +
            "the camera's local rotation onto the emote camera's pivot each frame, and adds whatever yaw " +
            "that pivot holds to your facing. Camera Overhaul writes its lean, its shake and the Bracken " +
            "neck-snap into exactly that local yaw, so the offset is added to your facing once a frame " +
            "instead of once - the view rotates on its own and, because movement follows the body, the same " +
            "key sends you off sideways." + NL +
            "With this on, the pivot's yaw is cleared after the copy - what it would hold on an unmodified " +
            "camera - except while you are holding TooManyEmotes' own rotate-character key, which is the one " +
            "time that yaw is meant to turn you. Pitch and lean are untouched. Does nothing without " +
            "TooManyEmotes, and nothing without a camera mod that leans the view.");
        RepairRadarNames = c.Bind("Fixes", "RepairRadarNames", true,
            "Keep the name on the ship monitor on the crewmate the monitor is showing." + NL +
            "The map screen draws radarTargets[i].name beside a camera pointed at radarTargets[i].transform, " +
            "and the game writes those names by player index when somebody joins. That is only right while " +
            "the list is still in player order, and it does not stay that way: switching a radar booster, " +
            "Wesley's fog reducer or one of CodeRebirth's gals onto the radar re-sorts the whole list - " +
            "players included - by network object id, and MoreCompany appends its extra slots. After that, " +
            "the next person to join writes every name one slot out." + NL +
            "With this on, each entry is named from the player it actually points at, right after the game " +
            "has named them, so the label cannot end up on the wrong body. Duplicate usernames keep the " +
            "numbered suffix the game gives them; boosters and the like name themselves and are left alone.");
        SyncRadarTarget = c.Bind("Fixes", "SyncRadarTarget", true,
            "Put the same crewmate on everybody's ship monitor." + NL +
            "All the game sends when somebody presses the monitor is an index into a list each machine " +
            "builds for itself, so the moment two lists differ the same number means a different person - " +
            "and a client whose list is shorter than the index it is sent ignores the switch outright and is " +
            "pointed somewhere else from then on. Lists drift apart when anything puts itself on the radar " +
            "(which also re-sorts them), and a player who joined after that never got the entry at all." + NL +
            "With this on, the host says which network object its own monitor is showing - a few bytes when " +
            "it changes and once every three seconds otherwise - and each client points its monitor at that " +
            "object wherever it sits in its own list, adding it if it was missed. The game's own switching " +
            "is left alone; this corrects the result. Every player needs this mod for it to work, and the " +
            "host decides.");
        // Unlocker section, default true.
        RerollShipUnlocker = c.Bind("Unlocker", "RerollShipUnlocker", true,
            "Choose what the Ship Upgrade Unlocker can hand out." + NL +
            "As shipped it rolls flat across every ship unlockable that is not already yours. The game's " +
            "list is 34 entries and four of them change how a run plays - the Teleporter, the Inverse " +
            "Teleporter, the Signal translator and the Loud horn. The rest are suits and furniture, so six " +
            "times in seven a two-gate-part recipe pays out a Toilet. Lategame Upgrades' upgrades are not in " +
            "that list at all and could never come up." + NL +
            "With this on the pool is Pool below, and what came out is said in chat." + NL +
            "Off gives CodeRebirth's roll back, unchanged.");
        // Default "upgrades, lategame". UnlockerCategories turns that into the set {"upgrades",
        // "lategame"} and logs no warning.
        UnlockerPool = c.Bind("Unlocker", "Pool", "upgrades, lategame",
            "What the unlocker may roll, as a comma-separated list of:" + NL +
            "  upgrades - ship upgrades that do something. Vanilla's four, plus anything a mod registered as a ship upgrade rather than as decor." + NL +
            "  decor    - furniture and ornaments. The Toilet, the Goldfish, the Dog house." + NL +
            "  suits    - suits, including any a suit mod added." + NL +
            "  lategame - every upgrade in Lategame Upgrades' store that is not yet maxed out. One that is already owned advances a level instead. Ignored when that mod is not installed." + NL +
            "An upgrade is told from an ornament by the game's own alwaysInStock flag, which is what DawnLib sets for a modded ship upgrade and clears for modded decor, so a mod's content is sorted without this mod knowing its names.");
        // Default empty, so UnlockerExcluded starts as an empty set.
        UnlockerExclude = c.Bind("Unlocker", "Exclude", "", "Names the unlocker will never roll, comma-separated." + NL + "Matches the name shown in the store - 'Inverse Teleporter', 'Beekeeper'. Use it to keep one upgrade as something you have to buy.");
        // Bound with the enum default Notice.Tip. The description lists the four members by name,
        // matching how the value is stored.
        Announce = c.Bind("Unlocker", "Announce", Notice.Tip, "Where to say what the unlocker gave. The unlock itself is silent and happens somewhere behind you, so without this the only way to find out is to walk round the ship or open the store." + NL + "  Tip          - the tip box, top left, with a header. The default." + NL + "  Notification - the centred banner, the one that says 'New creature data sent to terminal!'." + NL + "  Chat         - the chat box. Fine unless something in your pack hides it." + NL + "  Off          - nothing here." + NL + "This is per player: turning it off does not stop anyone else being told, and everyone in the lobby is told whoever used the item. A Lategame upgrade that unlocks for one player rather than the crew says whose it is.");
        // Diagnostics section, default false.
        FrameProbe = c.Bind("Diagnostics", "FrameProbe", false, "Log a frame-timing line every few seconds, naming the moon and whether you are inside." + NL + "This is a measuring tool, not a feature. Turn it on while a frame rate needs explaining and off again after - it writes a line to the log every interval for as long as it is on." + NL + "It exists because a frame rate stuck on a flat number cannot be diagnosed from config files. A cap, vsync landing on half the refresh rate, main-thread work and GPU fill all look identical from outside and need completely different fixes. Each line reports the frame time split into main-thread time and time spent waiting, which separates our own code from anything on the present side, plus every value that can pin a frame rate: targetFrameRate, vSyncCount, captureFramerate, timeScale, the display mode and refresh rate, and the resolution the gameplay camera actually renders at, which in this game is not the window size." + NL + "Nothing is changed by any of it. Reading a clock is free and the log line is once an interval, not once a frame.");
        // Bound with the plain (section, key, default, description) overload, so there is no
        // acceptable range attached.
        FrameProbeInterval = c.Bind("Diagnostics", "FrameProbeInterval", 3f, "Seconds between frame-timing lines. Minimum half a second, because a shorter window averages too few frames to mean anything.");
        // This call sits between Diagnostics bindings, but its section argument is "Fixes", and
        // that is where the key is stored.
        SpeedUpFairAiTurrets = c.Bind("Fixes", "SpeedUpFairAiTurrets", true, "Remember the answers Fair AI's turret rewrite works out from scratch every frame." + NL + "Fair AI replaces Turret.Update so turrets can see and shoot modded enemies. The first thing the replacement does, for every turret on every frame, is ask whether one of its own features is switched on - and it answers that by walking every setting in its config file, building two throwaway strings for each one. Fair AI ships 638 settings, so one question costs about 1,900 string allocations, and the setting it asks about is off, so the walk never even stops early. Fifty-seven turrets at 27fps is roughly 2.9 million string allocations a second." + NL + "Measured on Trite, which places 57 turrets: Turret.Update was 23-26ms of a 36ms frame, 75% of it, with garbage collection running three times a second against a 700MB heap. Switching the turrets off took the frame from 36.0ms to 8.9ms. It looks like a graphics problem and is not one - 31ms of that frame was main-thread work against 3ms of waiting, so no shadow, resolution or draw distance setting touches it." + NL + "Those answers can only change when a setting does, so Fair AI's own code works each one out once and it is remembered until one does, which LethalConfig can still do mid-session. The turret's private state, reached through Type.GetField at 21 read sites, 46 writes and 5 method calls in the same per-frame method, is cached the same way - that one is real but far smaller, and on its own it measured no improvement at all." + NL + "Nothing is reimplemented and no turret behaves differently. Does nothing without Fair AI installed, and nothing measurable on a moon with only a few turrets.");
        // Diagnostics section, default false.
        FrameProbeTimers = c.Bind("Diagnostics", "FrameProbeTimers", false, "Time Update, LateUpdate and FixedUpdate on every script in the game and in every installed mod, and name the expensive ones in the log." + NL + "This is the one measurement that needs no suspect. A main-thread cost can live in any of a hundred and thirty-two mods, and switching categories off only tests what somebody thought to list, so instead every per-frame method is wrapped and the time is attributed by full type name. Whatever is eating the frame appears at the top." + NL + "It costs two clock reads and a dictionary lookup per call, against methods that cost microseconds to milliseconds each, and it wraps a few hundred methods at startup which adds a moment to loading. Not something to leave on - turn it off once the answer is in.");
        // An int with a default of 10, bound with no range.
        FrameProbeTimerRows = c.Bind("Diagnostics", "FrameProbeTimerRows", 10, "How many of the most expensive scripts to name per report. Anything under a tenth of a millisecond a frame is left out regardless.");
        // Diagnostics section, default false.
        FrameProbeAblation = c.Bind("Diagnostics", "FrameProbeAblation", false, "After landing, switch categories of the scene off one at a time and log what each one was costing." + NL + "This is how a main-thread cost gets a name. Counting assets cannot do it: the moon under investigation is the heaviest in the pack on five metrics at once, so every one of them is a plausible culprit and at most one is real. Switching a thing off and reading the clock settles it - whatever gives the frame back is the cost, and a category that changes nothing is cleared however large its count." + NL + "Expect about a minute of strangeness after landing: sound cuts out for a few seconds, particles freeze, turrets go inert, distant detail pops in. Each category is restored immediately after it is timed, and again if you leave the moon part way through, so nothing here persists. It runs once per landing." + NL + "Turn this off once the answer is in - it is a measurement, not a feature.");
        // A float with a default of 12, bound without a range.
        FrameProbeAblationDelay = c.Bind("Diagnostics", "FrameProbeAblationDelay", 12f, "Seconds to wait after landing before the first measurement, so that loading, spawning and the first pass of every cache are finished and not being timed.");
        // A float with a default of 4, bound without a range.
        FrameProbeAblationHold = c.Bind("Diagnostics", "FrameProbeAblationHold", 4f, "Seconds to hold each category off while timing it. Longer is steadier and makes the whole run take proportionally longer.");
        // The default lists five full type names, separated by commas.
        FrameProbeAblationTypes = c.Bind("Diagnostics", "FrameProbeAblationTypes", "JLL.Components.DamageTrigger, WesleysInteriorTools.Features.MoldSpikes, JLL.Components.JClientAttatchedObject, JLL.Components.DelayScript, CullFactory.Behaviours.CullingMethods.CullingMethod", "Extra component types to test, in addition to the built-in list of particles, audio, LOD groups, animators, OccludeAudio, turrets and interact triggers." + NL + "Full type names, comma separated, and they must be Behaviours - anything else has no switch to turn. A name that is not loaded is reported and skipped, so listing a type from a mod you do not have is harmless." + NL + "This exists so that a suspect can be added without a rebuild.");
        // Terminal section, with a default of 0.
        MoonListGroupSize = c.Bind("Terminal", "MoonListGroupSize", 0, "How many moons to print before a blank line in the >moons catalogue. 0 is one unbroken list." + NL + "The catalogue is drawn by TerminalFormatter, which puts a blank row after every third moon. That number is written into the method rather than read from anywhere, so there is no setting for it: it is a literal 3 in both TerminalFormatter's Moons node and TerminalUtils' MoonCatalogue, whichever ends up drawing the page. Three was a reasonable default for the game's eleven moons and is a poor one for a pack with sixty-six, where the gaps cost a fifth of the page and split the list against whatever it is sorted by." + NL + "LethalLevelLoader's own 'Moons Catalogue Group Split Count' does not help. It only feeds LethalLevelLoader's text, and TerminalFormatter replaces that page before it is ever used, so the setting reads as if it works and does nothing." + NL + "This rewrites that literal in both mods to whatever is set here. Needs at least one of them; with neither installed nothing is patched and a line says so.");
        // Bound with the shared constant, so changing DefaultMoonListWeatherWidth changes only the
        // default, not a value a player has already saved.
        MoonListWeatherWidth = c.Bind("Terminal", "MoonListWeatherWidth", DefaultMoonListWeatherWidth, "Longest weather name the >moons catalogue prints, in characters. 0 leaves every name at full length." + NL + "The catalogue is a fixed-width table and every cell in a column is padded to that column's widest entry, so one long weather name moves the columns to its right for every moon on the page. With sixty-six moons the name column is 21 characters and the price 5, and the screen is 48 wide, which leaves 16 for the weather before the risk letter no longer fits and wraps onto a row of its own - one letter per moon, all the way down." + NL + "No weather any mod ships on its own comes near it; 'Meteor Shower' is the longest at 13. Combined weathers do: 'Eclipsed + Meteor Shower' is 24." + NL + "Anything longer than this is printed with each of its parts replaced by the short name WeatherShortNames gives it - 'Eclip+Meteor' - or, for a part that setting does not name, WeatherRegistry's own five-letter cut, and trimmed with an ellipsis if even that is too long. Only the catalogue column is touched; the route page, which has the line to itself, keeps the full name." + NL + "TerminalUtils has this same number as planetWeatherWidth and a branch that swaps in the short form when a name reaches it, but the next line overwrites the result with the full name whenever WeatherRegistry is installed, so the branch never survives.");
        // Terminal section, default true.
        SortUnrankedMoonsByLetter = c.Bind("Terminal", "SortUnrankedMoonsByLetter", true, "Sort moons whose risk level is not a plain letter by the letter it starts with." + NL + "Only does anything with TerminalUtils' 'Sort Info Type = Difficulty'. That sort strips + and - off the risk level and looks the rest up in Safe, F, E, D, C, B, A, S; anything it cannot find is given an index past the end of that list, so it lands at the bottom of the catalogue in whatever order it arrived." + NL + "Most of a modded pack's moons are fine. The ones that are not are the moons whose author wrote a joke in the field, and they are not all jokes about difficulty: 'B.. for Bees' is a B, '???' is the game's own unknown marker, and both were being filed after Artifice." + NL + "With this on, a risk level that is not recognised is retried on its first character, so those two sort where they read - and a genuine joke with no letter in it, 'QUACK' or 'I see you', still sorts last, which is the right place for a secret moon. The order itself is read out of TerminalUtils rather than copied here, so it stays correct if that mod changes it.");
        // Terminal section, with DefaultWeatherShortNames as its default.
        WeatherShortNames = c.Bind("Terminal", "WeatherShortNames", DefaultWeatherShortNames, "What each weather is called when a combined weather has to be shortened to fit the >moons catalogue: Full name=Short, comma-separated. Spaces and case in the full name do not matter." + NL + "WeatherRegistry's own short form is the first five letters, which turns 'Stormy + Solar Flare' into 'Storm+Solar' - readable only if you already know which is which. With six letters at most a part, any two combine within MoonListWeatherWidth. A weather not listed here falls back to those five letters.");
        // Terminal section, default true.
        ColorMoonListWeather = c.Bind("Terminal", "ColorMoonListWeather", true, "Colour each weather in the >moons catalogue as the ship's map screen does." + NL + "WeatherRegistry gives every weather a colour and paints the map screen's weather line with it, part by part for a combined weather. The catalogue prints plain text. With this on, each part of the catalogue's weather cell takes the colour the map screen uses for it, so a shortened name reads by colour as well as by letters. Needs WeatherRegistry; off prints plain text.");
    }

    /// <summary>
    /// A const, so using it in Bind above its declaration is fine. The descriptions use bare '\n'
    /// line breaks; one of them writes the escape out directly instead.
    /// </summary>
    private const string NL = "\n";

    /// <summary>
    /// Builds a fresh lookup from full weather name to short name each time it is called. Callers
    /// get their own dictionary and can change it without affecting anything else.
    /// </summary>
    public static Dictionary<string, string> WeatherShortNameMap()
    {
        // The OrdinalIgnoreCase comparer means a lookup for "stormy" finds the "Stormy" entry.
        // Spaces inside a key are kept as written.
        var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // Split has already trimmed each entry and dropped empty ones, so 'entry' never begins or
        // ends with whitespace.
        foreach (var entry in Split(WeatherShortNames!.Value))
        {
            // Takes the first '=', so 'A=B=C' maps the key "A" to the value "B=C".
            var i = entry.IndexOf('=');
            // Rejects an entry with no '=' (i is -1), with '=' first ("=Storm", which has no full
            // name), or with '=' last ("Stormy=", which has no short name). Because the entry is
            // already trimmed, a surviving key and value each hold at least one non-space
            // character.
            if (i <= 0 || i == entry.Length - 1)
            {
                Plugin.Log.LogWarning($"Ignoring WeatherShortNames entry '{entry}': it is not Full name=Short.");
                continue;
            }
            // The indexer overwrites any earlier entry, so when a full name appears twice,
            // differing only in case, the later short name wins.
            map[entry.Substring(0, i).Trim()] = entry.Substring(i + 1).Trim();
        }
        // An empty or whitespace setting returns an empty map. A weather with no entry then has no
        // short name here.
        return map;
    }

    /// <summary>
    /// Returns the crate-only names in the order they were written. Duplicates are kept, because
    /// this is a list and not a set.
    /// </summary>
    public static List<string> CrateOnlyList()
    {
        var items = new List<string>();
        // Each element is already trimmed and non-empty, because Split filters them.
        foreach (var item in Split(CrateOnly!.Value)) items.Add(item);
        return items;
    }

    /// <summary>
    /// Parses Stock into an item-name-to-price dictionary whose keys ignore case.
    /// </summary>
    public static Dictionary<string, int> ShopList()
    {
        // Because keys ignore case, 'Yoyo=50, yoyo=60' ends as a single entry priced 60.
        var shop = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Split(Stock!.Value))
        {
            // Takes the last '=', so a name that itself contains '=' keeps it, and only the text
            // after the final '=' is read as the price.
            var i = entry.LastIndexOf('=');
            // i <= 0 covers both a missing '=' (i is -1) and an entry that starts with '=' and so
            // has no name.
            if (i <= 0) { Plugin.Log.LogWarning($"Ignoring Stock entry '{entry}': it has no =Price."); continue; }
            var name = entry.Substring(0, i).Trim();
            // The price must parse as an int and be zero or more. 'Yoyo=0' is accepted as free,
            // 'Yoyo=-5' parses but is refused, and 'Yoyo=4.5' fails to parse.
            if (!int.TryParse(entry.Substring(i + 1).Trim(), out var price) || price < 0)
            {
                Plugin.Log.LogWarning($"Ignoring Stock entry '{entry}': the price is not a whole number of credits.");
                continue;
            }
            // Later duplicates overwrite earlier ones, the same as in WeatherShortNameMap.
            shop[name] = price;
        }
        return shop;
    }

    /// <summary>
    /// Parses the Weights setting into item name → DawnLib weight text. The weight text is passed
    /// through untouched, so 'none' and malformed weight syntax both reach the caller as they are.
    /// </summary>
    public static Dictionary<string, string> ComponentList()
    {
        var parts = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // Empty or whitespace returns an empty dictionary before any split is done.
        if (string.IsNullOrWhiteSpace(Components!.Value)) return parts;
        // Splits on '|', so 'A : x || B : y' gives one empty piece, and the length check below
        // drops it.
        foreach (var raw in Components.Value.Split('|'))
        {
            var entry = raw.Trim();
            if (entry.Length == 0) continue;
            // The first colon separates the name from the weights, and any later colons belong to
            // the weight text.
            var colon = entry.IndexOf(':');
            // A colon at index 0 means there is no name, and -1 means there is no colon. Either
            // way the entry is warned about and skipped.
            if (colon <= 0)
            {
                Plugin.Log.LogWarning($"Ignoring Components entry '{entry}': it has no ' : weights' after " +
                    "the item name.");
                continue;
            }
            var name = entry.Substring(0, colon).Trim();
            // For 'Teddy Bear : lethal_company:all=+2' this yields "lethal_company:all=+2".
            var weights = entry.Substring(colon + 1).Trim();
            // The name check matters for an entry like ' : x', and the weights check catches 'Name
            // :' with nothing after the colon.
            if (name.Length == 0 || weights.Length == 0)
            {
                Plugin.Log.LogWarning($"Ignoring Components entry '{entry}': the name or the weights " +
                    "are empty.");
                continue;
            }
            // Keys ignore case, so a second entry for the same item replaces the first.
            parts[name] = weights;
        }
        return parts;
    }

    /// <summary>
    /// Turns MinimumRates into item → landings-per-copy. Pairs does the splitting, and this method
    /// only checks the number.
    /// </summary>
    public static Dictionary<string, float> FloorList()
    {
        var floors = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        // Pairs has already dropped entries with no colon or with an empty side, and warned about
        // each one.
        foreach (var kv in Pairs(Floors!.Value, "MinimumRates"))
        {
            // Invariant culture makes '1.5' mean one and a half on every system locale. '1,5'
            // fails, because NumberStyles.Float does not allow a thousands separator.
            if (!float.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var every) || every <= 0f)
            {
                Plugin.Log.LogWarning($"Ignoring MinimumRates entry '{kv.Key} : {kv.Value}': the number " +
                    "after the colon has to be how many landings one copy should take, like '4'.");
                continue;
            }
            // A value such as 'Bottles : 0' or 'Bottles : -2' never gets here, because it was
            // rejected above.
            floors[kv.Key] = every;
        }
        return floors;
    }

    /// <summary>
    /// One weather-name rule. WeatherRateList fills all three fields on every instance it creates,
    /// even though the string fields are declared nullable.
    /// </summary>
    internal struct WeatherRate { public string? Item; public string? Match; public float Landings; }

    /// <summary>
    /// Parses WeatherNameRates into a list in the order written. Two rules for the same item are
    /// both kept.
    /// </summary>
    public static List<WeatherRate> WeatherRateList()
    {
        var rates = new List<WeatherRate>();
        // Empty or whitespace returns an empty list.
        if (string.IsNullOrWhiteSpace(WeatherNameRates!.Value)) return rates;
        // Same '|' splitting and trimming as ComponentList, with blank pieces skipped.
        foreach (var raw in WeatherNameRates.Value.Split('|'))
        {
            var entry = raw.Trim();
            if (entry.Length == 0) continue;
            // Splits on every colon, unlike ComponentList, which splits only on the first. An item
            // name or match text that contains a colon therefore produces more than three parts.
            var parts = entry.Split(':');
            // Exactly three parts are required. 'Ruby Crystal : eclips' gives 2 and 'A : b : c :
            // 2' gives 4, and both are rejected.
            if (parts.Length != 3)
            {
                Plugin.Log.LogWarning($"Ignoring WeatherNameRates entry '{entry}': it needs three parts, " +
                    "like 'Ruby Crystal : eclips : 2'.");
                continue;
            }
            var item = parts[0].Trim();
            var match = parts[1].Trim();
            // Name and match text must be non-empty, and the landings count is parsed in invariant
            // culture and must be above zero. 'Ruby Crystal : eclips : 0' is therefore rejected.
            if (item.Length == 0 || match.Length == 0 ||
                !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var every) || every <= 0f)
            {
                Plugin.Log.LogWarning($"Ignoring WeatherNameRates entry '{entry}': it needs an item name, some " +
                    "text to look for in the weather's name, and how many matching landings one copy " +
                    "should take.");
                continue;
            }
            // Match is stored as written (trimmed), with its case unchanged. Nothing here
            // lowercases it.
            rates.Add(new WeatherRate { Item = item, Match = match, Landings = every });
        }
        return rates;
    }

    // "7 Dine" and "Dine" both mean the same moon. Moon-renumbering packs exist, and a number the author
    // changes should not be how a rate quietly stops applying.
    public static HashSet<string> FloorSkippedMoons()
    {
        // The set ignores case, so "dine" written in lowercase and "Dine" are the same member.
        var skip = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Each moon is already trimmed and non-empty, because Split filters them.
        foreach (var moon in Split(FloorSkipMoons!.Value))
        {
            // The full form is kept as well, so a lookup with the numbered name also matches.
            skip.Add(moon);
            // For "7 Dine" this adds "Dine". For "Dine" it adds "Dine" a second time, which the
            // set ignores.
            skip.Add(Numberless(moon));
        }
        return skip;
    }

    /// <summary>
    /// Strips everything before the first letter of a name. "7 Dine" → "Dine", "20-Rend" → "Rend".
    /// Only leading characters are touched, so "Dine 2" comes back unchanged.
    /// </summary>
    internal static string Numberless(string planetName)
    {
        // Null or empty input is returned as it is, so the loop below never indexes into an empty
        // string.
        if (string.IsNullOrEmpty(planetName)) return planetName;
        // char.IsLetter counts any Unicode letter, so digits, spaces and punctuation are all
        // stripped until the first letter in any alphabet.
        for (int i = 0; i < planetName.Length; i++)
        {
            // A name that already starts with a letter comes back as the same string, so no
            // substring is allocated.
            if (char.IsLetter(planetName[i]))
                return i == 0 ? planetName : planetName.Substring(i);
        }
        // A name with no letters at all, such as "123", is returned whole rather than cut to an
        // empty string.
        return planetName;
    }

    // Name : value pairs separated by '|', the same way Components reads its list.
    private static Dictionary<string, string> Pairs(string list, string setting)
    {
        // Keys ignore case. FloorList relies on this, so 'Bottles : 5' and 'bottles : 6' collapse
        // into one entry holding 6.
        var pairs = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(list)) return pairs;
        // Splits on '|'. An entry can therefore contain commas, but not a literal '|'.
        foreach (var raw in list.Split('|'))
        {
            var entry = raw.Trim();
            if (entry.Length == 0) continue;
            // The first colon ends the name, so a value may contain further colons.
            var colon = entry.IndexOf(':');
            if (colon <= 0)
            {
                Plugin.Log.LogWarning($"Ignoring {setting} entry '{entry}': it has no ' : value' after " +
                    "the item name.");
                continue;
            }
            var name = entry.Substring(0, colon).Trim();
            var value = entry.Substring(colon + 1).Trim();
            if (name.Length == 0 || value.Length == 0)
            {
                Plugin.Log.LogWarning($"Ignoring {setting} entry '{entry}': the name or the value is empty.");
                continue;
            }
            pairs[name] = value;
        }
        return pairs;
    }

    /// <summary>
    /// Returns the names to remove, but only while RemoveCoinEconomy is on. Otherwise the result is
    /// empty, whatever Removed holds.
    /// </summary>
    public static HashSet<string> RemovedList()
    {
        var removed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Returning here skips reading Removed entirely, so its contents have no effect while the
        // switch is off.
        if (!RemoveCoinEconomy!.Value) return removed;
        // Each name is trimmed and non-empty. Because the set ignores case, duplicates that differ
        // only in case collapse.
        foreach (var item in Split(Removed!.Value)) removed.Add(item);
        return removed;
    }

    // Lower-cased so a pool written as 'Upgrades' still matches. An unknown word is named in the log,
    // because a pool that matches nothing would otherwise say 'no pool left', which reads like a bug.
    public static HashSet<string> UnlockerCategories()
    {
        // The set already ignores case. The lowercasing below matters because the check against
        // the four known words uses ordinal '!='.
        var pool = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // 'Upgrades, UPGRADES' becomes the single element "upgrades".
        foreach (var word in Split(UnlockerPool!.Value)) pool.Add(word.ToLowerInvariant());
        // This walks the set, so each unknown word is warned about once, however many times it was
        // written. An empty Pool setting gives an empty set and logs no warning.
        foreach (var word in pool)
        {
            // Compares with exact lowercase literals, which is only correct because every stored
            // word was lowercased above.
            if (word != "upgrades" && word != "decor" && word != "suits" && word != "lategame")
                Plugin.Log.LogWarning($"Pool lists '{word}', which is not one of upgrades, decor, suits " +
                    "or lategame. It matches nothing.");
        }
        return pool;
    }

    /// <summary>
    /// Comma-separated names, case-insensitive. Unlike the Pool words they are not checked against
    /// anything, so a misspelt name is kept without a warning.
    /// </summary>
    public static HashSet<string> UnlockerExcluded()
    {
        var excluded = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var name in Split(UnlockerExclude!.Value)) excluded.Add(name);
        return excluded;
    }

    /// <summary>
    /// The shared comma splitter. It is lazy: nothing is split until enumeration starts. Null, empty
    /// and whitespace-only all yield nothing.
    /// </summary>
    internal static IEnumerable<string> Split(string list)
    {
        // At every call site here the argument is written as 'Setting!.Value', and that argument
        // is evaluated when Split is called. A missing Bind therefore throws at the call, not
        // later when the sequence is enumerated.
        if (string.IsNullOrWhiteSpace(list)) yield break;
        // Splits on commas only. Unlike the '|' parsers, there is no way to write a comma inside
        // an element.
        foreach (var item in list.Split(','))
        {
            var trimmed = item.Trim();
            // Drops pieces that are empty after trimming, so ' a, ,b ,' yields "a" then "b".
            if (trimmed.Length > 0) yield return trimmed;
        }
    }
}
