// Stand-in for TerminalUtils' moons catalogue: MoonCatalogue draws StartOfRound's levels sorted by
// SortDifficulty, with PreviewWeather's weather column and a blank line after every third moon (a
// literal 3). SortDifficulty files a risk level it does not know after every tier; PreviewWeather
// writes the weather's full name as WeatherRegistry knows it, however long, as it ships.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using WeatherRegistry;

namespace TerminalUtils.Nodes
{
    public class MoonCatalogue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetNodeText(TerminalNode node)
        {
            var text = new StringBuilder(node.displayText);
            var levels = InfoTypes.Moons.SortDifficulty.Sort(StartOfRound.Instance.levels.ToList());
            for (int i = 0; i < levels.Count; i++)
            {
                text.Append("* " + levels[i].PlanetName + "  " + InfoTypes.Moons.PreviewWeather.Value(levels[i]) + "  " + levels[i].riskLevel + "\n");
                if ((i + 1) % 3 == 0) text.Append("\n");
            }
            return text.ToString();
        }
    }
}

namespace TerminalUtils.InfoTypes.Moons
{
    public static class SortDifficulty
    {
        public static List<string> difficultyOrder = new List<string> { "Safe", "F", "E", "D", "C", "B", "A", "S" };

        /// <summary>By tier with the signs stripped; a tier not in the list goes after all of them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<SelectableLevel> Sort(List<SelectableLevel> inputList) => inputList.OrderBy(level =>
        {
            int tier = difficultyOrder.IndexOf(level.riskLevel.Trim('+', '-'));
            return tier < 0 ? difficultyOrder.Count : tier;
        }).ToList();
    }

    public static class PreviewWeather
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Value(SelectableLevel inputValue)
        {
            string weather = WeatherManager.GetCurrentWeather(inputValue)?.Name ?? inputValue.currentWeather.ToString();
            return weather == "None" ? "" : weather;
        }
    }
}
